/*
 * Splits Russian legal text into a flat sequence of LawItemToken items: noun phrases, verb phrases
 * with their modality (can, must, banned and so on), conjunctions, numbers, adverbs, strong
 * delimiters and spans that cite a law or document. TryParseList walks the tokens and calls
 * TryParse at each position. It passes the items parsed so far, so TryParse can look back at
 * earlier items and sometimes call itself on later tokens. After the walk, TryParseList links
 * pronoun-like nouns to earlier noun items through AnaforaRef. Initialize must run before any
 * parsing, because TryParse reads the static termin collections that Initialize builds.
 */
using System;
using System.Collections.Generic;

using Dratalix.Ner.Core;
using Dratalix.Ner.Measure.Internal;
using Dratalix.Ner.Decree.Internal;

namespace Dratalix.Ner.Law.Internal
{
    /// <summary>
    /// One element of a parsed clause. Its kind is given by which fields are set rather than by a
    /// type tag; several may be set together (for example Num with Noun), and ToString checks them
    /// in a fixed priority.
    /// </summary>
    class LawItemToken : MetaToken
    {
        /// <summary>
        /// Modality found for a verb item, or given directly (Def for a spaced dash); Undefined
        /// means none was found, and IsInfinitive only holds while it stays Undefined.
        /// </summary>
        public LawModalKind VerbModal = LawModalKind.Undefined;
        
        /// <summary>
        /// Noun phrase of a noun item; TryParse clears it again when a МЕРА phrase is turned into a
        /// verb item that borrows an earlier verb.
        /// </summary>
        public NounPhraseToken Noun;
        
        /// <summary>
        /// Number with unit; when the number ends in a plain NumberToken and a noun item follows,
        /// TryParse also fills Noun and extends the span over it.
        /// </summary>
        public NumbersWithUnitToken Num;
        
        public VerbPhraseToken Verb;
        
        /// <summary>
        /// Noun phrase attached to Verb as its nominal complement, such as the ДЛЯ phrase after
        /// ПРЕДНАЗНАЧАТЬ or the phrase after ИМЕТЬ ПРАВО НА.
        /// </summary>
        public NounPhraseToken VerbNoun;
        
        /// <summary>
        /// Lemma of the head of the verb complement ("МЕРА", "УЧАСТИЕ", "ОСУЩЕСТВЛЕНИЕ"); a later
        /// МЕРА noun searches prevs for a verb item tagged "МЕРА" to reuse its verb and modality.
        /// </summary>
        public String VerbNoun0;

        /// <summary>
        /// Verb lemma that stands in for a verb-plus-noun construction, e.g. "ИНФОРМИРОВАТЬ" for a
        /// СВЕДЕНИЕ phrase or "ИЗВИНЯТЬСЯ" for ПРИНОСИТЬ ИЗВИНЕНИЕ.
        /// </summary>
        public String VerbNounWord;

        /// <summary>
        /// Preposition text recorded for VerbNoun; in this file it is set only to "В", in the
        /// УЧАСТВОВАТЬ В МЕРОПРИЯТИЕ branch.
        /// </summary>
        public String VerbNounPrep;
        
        /// <summary>
        /// Question form for the agent role; each role has a plain and a Conv question, and
        /// TryParse usually sets them as a pair (ЗАПРЕЩАТЬСЯ gives BaseDative with a BaseNominative
        /// Conv).
        /// </summary>
        public Dratalix.Semantic.Utils.ControlModelQuestion VerbAgent;

        public Dratalix.Semantic.Utils.ControlModelQuestion VerbAgentConv;

        /// <summary>
        /// Question form for the pacient role, set for constructions such as ПОДВЕРГАТЬ in a
        /// reflexive or passive form, or ПРИНОСИТЬ ИЗВИНЕНИЕ.
        /// </summary>
        public Dratalix.Semantic.Utils.ControlModelQuestion VerbPacient;

        public Dratalix.Semantic.Utils.ControlModelQuestion VerbPacientConv;

        /// <summary>
        /// Question form for the instrument role; set only in the СВЕДЕНИЕ branch, as BaseGenetive
        /// with a BaseAccusative Conv.
        /// </summary>
        public Dratalix.Semantic.Utils.ControlModelQuestion VerbInstrument;

        public Dratalix.Semantic.Utils.ControlModelQuestion VerbInstrumentConv;

        /// <summary>
        /// Set for a ПОДВЕРГАТЬСЯ verb when its noun complement is accepted in the general
        /// support-verb branch.
        /// </summary>
        public bool VerbAgentAsPacient;

        /// <summary>
        /// Set by the ВОЗЛАГАТЬ ОБЯЗАННОСТЬ branches, where the agent is marked by an "на что"
        /// question.
        /// </summary>
        public bool VerbAgentBeforeVerb;

        /// <summary>
        /// Span taken into the item without being its content: a law-citation span right after the
        /// verb, or a НЕОБХОДИМОСТЬ or ПОРЯДОК phrase placed between a support verb and its real
        /// complement.
        /// </summary>
        public MetaToken InternalMeta;
        
        public List<TextToken> Adverbs = new List<TextToken>();
        
        /// <summary>
        /// Conjunction of a conjunction item; IsComma, IsAnd and IsOr look only at its type.
        /// </summary>
        public ConjunctionToken Conj;
        
        public TextToken Adverb;
        
        /// <summary>
        /// Law-citation span produced by _tryParseDummy, either as a whole item or as the part
        /// after an ИМЕТЬ ПРАВО phrase.
        /// </summary>
        public MetaToken Dummy;

        /// <summary>
        /// Set for ";" and for a comma followed by a hyphen; the anaphora search in TryParseList
        /// stops at such an item.
        /// </summary>
        public bool StrongDelim;

        public bool VerbBreakDelim;

        /// <summary>
        /// Result of MiscHelper.IsTokenAnimate on the noun phrase's end token, computed when a noun
        /// item is built.
        /// </summary>
        public bool IsAnimate;

        /// <summary>
        /// Preposition in front of the item: the verb phrase's own preposition, or one that
        /// TryParse consumed before calling itself on the rest.
        /// </summary>
        public PrepositionToken Prep;

        /// <summary>
        /// Set when ВОЗЛАГАТЬ ОБЯЗАННОСТЬ is followed by neither a verb nor a matching verbal noun,
        /// so the item carries modality and agent but no action.
        /// </summary>
        public bool NeedRealVerb;

        /// <summary>
        /// Item that a clone was made from; CloneVerb sets it to the source item.
        /// </summary>
        public LawItemToken RealVerb;
        
        /// <summary>
        /// Set by TryParseList on every item after the first inside square brackets.
        /// </summary>
        public bool AttachToPrev;

        /// <summary>
        /// Set on the item that TryParse returns in place of a СЛЕДУЮЩИЙ phrase, i.e. the item
        /// after the colon or line break.
        /// </summary>
        public bool DontAttachToPrev;

        public bool DontList;
        
        /// <summary>
        /// Count of finite verbs and conjunctions between a pronoun and a candidate antecedent,
        /// written during the anaphora pass; lower means closer. A candidate found through VerbNoun
        /// gets one less.
        /// </summary>
        public int Coef;

        public LawItemToken(Token b, Token e)
            : base(b, e, null)
        {
        }
        
        /// <summary>
        /// Builds an item that spans npt, uses npt as VerbNoun and copies the modality, verb, role
        /// questions and flags from this item. Noun, Num, Conj, InternalMeta, VerbNounWord, the
        /// delimiter flags and RealVerb are not copied.
        /// </summary>
        public LawItemToken CloneVerbNoun(NounPhraseToken npt)
        {
            LawItemToken res = new LawItemToken(npt.BeginToken, npt.EndToken);
            res.VerbNoun = npt;
            res.VerbModal = this.VerbModal;
            res.Verb = this.Verb;
            res.VerbAgent = this.VerbAgent;
            res.VerbAgentConv = this.VerbAgentConv;
            res.VerbPacient = this.VerbPacient;
            res.VerbPacientConv = this.VerbPacientConv;
            res.VerbInstrument = this.VerbInstrument;
            res.VerbInstrumentConv = this.VerbInstrumentConv;
            res.VerbAgentAsPacient = this.VerbAgentAsPacient;
            res.VerbNounPrep = this.VerbNounPrep;
            res.VerbNoun0 = this.VerbNoun0;
            res.VerbAgentBeforeVerb = this.VerbAgentBeforeVerb;
            return res;
        }
        
        /// <summary>
        /// Like CloneVerbNoun, but the clone spans mt, keeps this item's VerbNoun and points
        /// RealVerb back at this item.
        /// </summary>
        public LawItemToken CloneVerb(MetaToken mt)
        {
            LawItemToken res = new LawItemToken(mt.BeginToken, mt.EndToken);
            res.VerbNoun = this.VerbNoun;
            res.VerbModal = this.VerbModal;
            res.Verb = this.Verb;
            res.VerbAgent = this.VerbAgent;
            res.VerbAgentConv = this.VerbAgentConv;
            res.VerbPacient = this.VerbPacient;
            res.VerbPacientConv = this.VerbPacientConv;
            res.VerbInstrument = this.VerbInstrument;
            res.VerbInstrumentConv = this.VerbInstrumentConv;
            res.VerbAgentAsPacient = this.VerbAgentAsPacient;
            res.VerbNounPrep = this.VerbNounPrep;
            res.VerbNoun0 = this.VerbNoun0;
            res.VerbAgentBeforeVerb = this.VerbAgentBeforeVerb;
            res.RealVerb = this;
            return res;
        }

        /// <summary>
        /// Returns text in a fixed priority: Noun (with the number in front if Num is also set),
        /// then Verb (as "verb/noun" when VerbNoun is set), VerbNoun, Conj, Adverb, Num, Dummy,
        /// "!!!" for a strong delimiter, and "?" for an empty item.
        /// </summary>
        public override string ToString()
        {
            if (this.Noun != null)
            {
                if (this.Num != null) 
                    return string.Format("{0} {1}", this.Num.ToString(), this.Noun.ToString());
                return this.Noun.ToString();
            }
            if (this.Verb != null)
            {
                if (this.VerbNoun != null) 
                    return string.Format("{0}/{1}", this.Verb.ToString(), this.VerbNoun.ToString());
                return this.Verb.ToString();
            }
            if (this.VerbNoun != null) 
                return this.VerbNoun.ToString();
            if (this.Conj != null) 
                return this.Conj.ToString();
            if (this.Adverb != null) 
                return this.Adverb.ToString();
            if (this.Num != null) 
                return this.Num.ToString();
            if (this.Dummy != null) 
                return this.Dummy.ToString();
            if (this.StrongDelim) 
                return "!!!";
            return "?";
        }

        /// <summary>
        /// True only for a conjunction item of comma type; a strong delimiter such as ", -" has no
        /// Conj, so it returns false here.
        /// </summary>
        public override bool IsComma
        {
            get { return this.Conj != null && this.Conj.Typ == ConjunctionType.Comma; }
        }

        public override bool IsAnd
        {
            get { return this.Conj != null && this.Conj.Typ == ConjunctionType.And; }
        }

        public override bool IsOr
        {
            get { return this.Conj != null && this.Conj.Typ == ConjunctionType.Or; }
        }

        /// <summary>
        /// A verb item defers to its first verb. A noun phrase counts only without a preposition,
        /// and only when its first adjective is a verb form in the dictionary, or when it has no
        /// adjectives (or only the anaphor one) and its head's dictionary class includes verb.
        /// </summary>
        public bool IsParticiple
        {
            get
            {
                if (this.Verb != null) 
                    return this.Verb.FirstVerb.IsParticiple;
                if (this.Noun == null) 
                    return false;
                if (this.Noun.Preposition != null) 
                    return false;
                if (this.Noun.Adjectives.Count > 0 && this.Noun.Adjectives[0].BeginToken.GetMorphClassInDictionary().IsVerb) 
                    return true;
                if (this.Noun.Adjectives.Count == 0 || (this.Noun.Adjectives.Count == 1 && this.Noun.Adjectives[0].BeginToken == this.Noun.Anafor))
                {
                    // Looks up the head noun's dictionary class, so a head that can also be read
                    // as a verb makes the phrase count as a participle.
                    Dratalix.Morph.MorphClass cla = this.Noun.Noun.EndToken.GetMorphClassInDictionary();
                    if (cla.IsVerb)
                    {
                        // The МЕРА head is excluded from this case even when its dictionary class
                        // includes verb.
                        if (this.Noun.Noun.EndToken.IsValue("МЕРА", null)) 
                        {
                        }
                        else 
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Holds only for a phrase with a single verb in infinitive form and no modality, so an
        /// infinitive that got a modal marker is not treated as a bare infinitive.
        /// </summary>
        public bool IsInfinitive
        {
            get { return this.Verb != null && this.Verb.FirstVerb == this.Verb.LastVerb && this.Verb.FirstVerb.IsVerbInfinitive && this.VerbModal == LawModalKind.Undefined; }
        }

        /// <summary>
        /// Checks the phrase's last token against the seven interrogative words, then its first
        /// content token (after any preposition) against КТО, ЧТО and ЧЕЙ.
        /// </summary>
        public bool IsQues
        {
            get
            {
                if (this.Noun == null) 
                    return false;
                if (this.Noun.EndToken.IsValue("КТО", null) || this.Noun.EndToken.IsValue("ЧТО", null) || this.Noun.EndToken.IsValue("ЧЕЙ", null) || this.Noun.EndToken.IsValue("КАК", null) || this.Noun.EndToken.IsValue("ГДЕ", null) || this.Noun.EndToken.IsValue("КУДА", null) || this.Noun.EndToken.IsValue("КОГДА", null)) 
                    return true;
                // Skips the preposition so that a phrase such as "О ЧЁМ" is tested on the word
                // after it.
                Token t = this.Noun.BeginToken;
                if (this.Noun.Preposition != null)
                    t = this.Noun.Preposition.EndToken.Next;
                if (t.IsValue("КТО", null) || t.IsValue("ЧТО", null) || t.IsValue("ЧЕЙ", null)) 
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Extends IsQues with the relative words КОТОРЫЙ, КАКОЙ and ТАКОЙ, checked at the end of
        /// the phrase and at its first token after any preposition.
        /// </summary>
        public bool IsWhich
        {
            get
            {
                if (this.Noun == null) 
                    return false;
                if (this.IsQues) 
                    return true;
                if (this.Noun.EndToken.IsValue("КОТОРЫЙ", null) || this.Noun.EndToken.IsValue("КАКОЙ", null) || this.Noun.EndToken.IsValue("ТАКОЙ", null)) 
                    return true;
                Token t = this.Noun.BeginToken;
                if (this.Noun.Preposition != null)
                    t = this.Noun.Preposition.EndToken.Next;
                if (t.IsValue("КОТОРЫЙ", null) || t.IsValue("КАКОЙ", null) || t.IsValue("ТАКОЙ", null)) 
                    return true;
                return false;
            }
        }

        /// <summary>
        /// True when the noun phrase ends in a referent whose type name is "DECREEPART".
        /// </summary>
        public bool IsDecreePart
        {
            get
            {
                if (this.Noun != null && (this.Noun.EndToken is ReferentToken)) 
                    return (this.Noun.EndToken.GetReferent().TypeName == "DECREEPART");
                return false;
            }
        }

        /// <summary>
        /// Returns null when the item has no begin token or the token's kit has no ontology;
        /// otherwise returns the ontology's Tag through "as", which gives null when the Tag is not
        /// an Ontology.
        /// </summary>
        public Ontology Onto
        {
            get
            {
                Token t = this.BeginToken;
                if (t == null) 
                    return null;
                if (t.Kit.Ontology == null) 
                    return null;
                return t.Kit.Ontology.Tag as Ontology;
            }
        }

        /// <summary>
        /// Parses one item at t and returns null when nothing fits. The attempts run in order:
        /// strong delimiters, a law-citation span, a noun phrase with many corrections, a verb
        /// phrase with modality and support-verb constructions, conjunction, number, adverb, spaced
        /// dash, adjective forms, and finally a leading preposition. prevs are the items already
        /// parsed in the clause and are read for context, never changed. The onto flag turns off
        /// the citation attempt.
        /// </summary>
        public static LawItemToken TryParse(Token t, List<LawItemToken> prevs, bool onto)
        {
            if (t == null) 
                return null;
            // ", -" counts as one strong delimiter spanning both tokens.
            if (t.IsComma && t.Next != null && t.Next.IsHiphen) 
                return new LawItemToken(t, t.Next) { StrongDelim = true };
            if (t.IsChar(';')) 
                return new LawItemToken(t, t) { StrongDelim = true };
            Dratalix.Morph.MorphClass mc;
            NounPhraseToken np;
            bool be;
            VerbPhraseToken vrb;
            ConjunctionToken cit;
            NumbersWithUnitToken num;
            MetaToken dummy;
            // In ontology mode (onto true) citation spans are not recognised, so words such as
            // ПОРЯДОК are parsed as ordinary nouns.
            if (!onto) 
            {
                dummy = LawItemToken._tryParseDummy(t);
                if (dummy != null) 
                    return new LawItemToken(t, dummy.EndToken) { Dummy = dummy };
            }
            mc = t.GetMorphClassInDictionary();
            np = NounPhraseHelper.TryParse(t, LawItemToken.m_Attrs, 0, null);
            // When the phrase's class includes noun together with other classes, its morph items
            // are filtered through RemoveItems with a mask that combines noun, adjective, pronoun
            // and verb.
            if (np != null && np.Morph.Class.IsNoun && !np.Morph.Class.Equals(Dratalix.Morph.MorphClass.Noun)) 
                np.Morph.RemoveItems(new Dratalix.Morph.MorphBaseInfo() { Class = Dratalix.Morph.MorphClass.Noun | Dratalix.Morph.MorphClass.Adjective | Dratalix.Morph.MorphClass.Pronoun | Dratalix.Morph.MorphClass.Verb });
            // "ОДИН ИЗ" becomes a one-token noun item, so the following ИЗ phrase can be parsed as
            // a separate item.
            if (np == null && t.IsValue("ОДИН", null) && t.Next != null && t.Next.IsValue("ИЗ", null)) 
                np = new NounPhraseToken(t, t) { Noun = new MetaToken(t, t, null), Morph = t.Morph };
            // Interrogative adverbs and КАК become one-token noun items, which lets IsQues
            // recognise them later.
            if (np == null && (t.Morph.ContainsAttr("вопр.нар.", null) || t.IsValue("КАК", null))) 
                np = new NounPhraseToken(t, t) { Noun = new MetaToken(t, t, null), Morph = t.Morph };
            // An adjective right after a БЫТЬ-type verb is parsed again, once for each earlier
            // nominative noun without a preposition, with that noun passed to
            // NounPhraseHelper.TryParse; the first success is kept.
            if (np == null && mc.IsAdjective && prevs.Count > 0) 
            {
                LawItemToken pr = prevs[prevs.Count - 1];
                if (pr.Verb != null && pr.Verb.LastVerb.IsVerbBe) 
                {
                    foreach (LawItemToken v in prevs)
                    {
                        if (v.Noun != null && v.Noun.Morph.Case.IsNominative && v.Noun.Preposition == null) 
                        {
                            np = NounPhraseHelper.TryParse(t, LawItemToken.m_Attrs, 0, v.Noun.Noun);
                            if (np != null) 
                                break;
                        }
                    }
                }
            }
            be = false;
            // A lone ВЕСТИ is not a noun here; be is passed to VerbPhraseHelper.TryParse further
            // down instead.
            if (np != null && np.BeginToken == np.EndToken && np.EndToken.IsValue("ВЕСТИ", null)) 
            {
                np = null;
                be = true;
            }
            // A word whose dictionary class includes verb does not start a noun phrase that ends
            // in a referent; parsing goes on to the verb branch.
            if (np != null && mc.IsVerb && (np.EndToken is ReferentToken)) 
                np = null;
            // With at least two earlier items, a noun phrase without a preposition is tried as a
            // verb phrase instead when it follows "participle verb, conjunction" or when any token
            // after its first is a verb form in the dictionary. If the verb parse fails, the noun
            // phrase is kept.
            if (np != null && prevs.Count > 1 && np.Preposition == null) 
            {
                bool ok = false;
                if (prevs[prevs.Count - 1].Conj != null && prevs[prevs.Count - 2].IsParticiple && prevs[prevs.Count - 2].Verb != null) 
                    ok = true;
                else 
                {
                    for (Token tt = t.Next; tt != null && tt.EndChar < np.EndChar; tt = tt.Next)
                    {
                        if (tt.GetMorphClassInDictionary().IsVerb) 
                            ok = true;
                    }
                }
                if (ok) 
                {
                    VerbPhraseToken vrbb = VerbPhraseHelper.TryParse(t, true, false, false);
                    if (vrbb != null) 
                        return new LawItemToken(vrbb.BeginToken, vrbb.EndToken) { Verb = vrbb };
                }
            }
            // When the first "adjective" is really a noun form, the phrase is parsed again with
            // that adjective's EndChar as the limit argument, but only in the cases below that set
            // ok.
            if (np != null && np.Adjectives.Count > 0 && np.Adjectives[0].BeginToken.GetMorphClassInDictionary().IsNoun) 
            {
                bool ok = false;
                ConjunctionToken cit0 = null;
                if (np.Adjectives.Count > 1 && np.Adjectives[1].BeginToken.GetMorphClassInDictionary().IsVerb) 
                    ok = true;
                else if ((cit0 = ConjunctionHelper.TryParse(np.Adjectives[0].EndToken.Next)) != null) 
                {
                    // Two adjectives joined by И or ИЛИ are kept together as one phrase; any other
                    // conjunction after the first adjective splits it.
                    if ((cit0.Typ == ConjunctionType.And || cit0.Typ == ConjunctionType.Or) && np.Adjectives.Count == 2) 
                    {
                    }
                    else 
                        ok = true;
                }
                else if (np.Adjectives[0].BeginToken.GetMorphClassInDictionary().IsVerb) 
                {
                    // ДАННЫЙ splits only after БАЗА or БАНК, УПОЛНОМОЧЕННЫЙ never splits, and any
                    // other verbal first adjective splits.
                    if (t.IsValue("ДАННЫЙ", null)) 
                    {
                        if (t.Previous != null && (t.Previous.IsValue("БАЗА", null) || t.Previous.IsValue("БАНК", null))) 
                            ok = true;
                    }
                    else if (np.Adjectives[0].BeginToken.IsValue("УПОЛНОМОЧЕННЫЙ", null)) 
                    {
                    }
                    else 
                        ok = true;
                }
                if (ok) 
                    np = NounPhraseHelper.TryParse(t, LawItemToken.m_Attrs, np.Adjectives[0].EndChar, null);
            }
            if (np != null) 
            {
                // Marks the phrase as MultiNouns when a conjunction appears anywhere before the
                // head noun.
                for (Token tt = t; tt != null && tt.EndChar < np.Noun.BeginChar; tt = tt.Next)
                {
                    if (ConjunctionHelper.TryParse(tt) != null) 
                    {
                        np.MultiNouns = true;
                        break;
                    }
                }
                // The verbal adjective directly before the internal noun is moved into it,
                // together with the leading adverbs that start no later than that adjective; only
                // the first matching adjective is moved.
                if (np.InternalNoun != null) 
                {
                    foreach (MetaToken a in np.Adjectives)
                    {
                        if (a.EndToken.Next == np.InternalNoun.BeginToken && a.EndToken.GetMorphClassInDictionary().IsVerb) 
                        {
                            np.InternalNoun.Adjectives.Insert(0, a);
                            np.InternalNoun.BeginToken = a.BeginToken;
                            np.Adjectives.Remove(a);
                            // Takes adverbs from the front while they start at or before the
                            // adjective. Example: adverbs at chars 10 and 30 and the adjective at
                            // 20 move only the first adverb, which also becomes the internal
                            // noun's begin token.
                            while (np.Adverbs != null && np.Adverbs.Count > 0)
                            {
                                if (np.Adverbs[0].BeginChar > a.BeginChar) 
                                    break;
                                if (np.InternalNoun.Adverbs == null) 
                                {
                                    np.InternalNoun.Adverbs = new List<TextToken>();
                                    np.InternalNoun.BeginToken = np.Adverbs[0];
                                }
                                np.InternalNoun.Adverbs.Add(np.Adverbs[0]);
                                np.Adverbs.RemoveAt(0);
                            }
                            break;
                        }
                    }
                }
                // A single verbal adjective followed directly by the anaphor becomes part of a new
                // internal noun parsed from the anaphor, and the outer phrase then has no
                // adjectives and no anaphor.
                if (np.Adjectives.Count == 1 && np.Adjectives[0].EndToken.GetMorphClassInDictionary().IsVerb && np.Anafor != null && np.Anafor == np.Adjectives[0].EndToken.Next) 
                {
                    NounPhraseToken npp = NounPhraseHelper.TryParse(np.Anafor, LawItemToken.m_Attrs, np.Anafor.EndChar, null);
                    np.InternalNoun = npp;
                    npp.BeginToken = np.Adjectives[0].BeginToken;
                    npp.Adjectives.Add(np.Adjectives[0]);
                    np.Adjectives.Clear();
                    np.Anafor = null;
                }
                // A СЛЕДУЮЩИЙ phrase (except one headed by ПРАВО) announces a list. The item after
                // a colon, or at the start of the next line, is returned in its place and marked
                // DontAttachToPrev; when none parses, the phrase stays an ordinary noun.
                if (np.Adjectives.Count > 0 && np.Adjectives[0].BeginToken.IsValue("СЛЕДУЮЩИЙ", null) && !np.Noun.EndToken.IsValue("ПРАВО", null)) 
                {
                    Token tt = np.EndToken.Next;
                    LawItemToken li = null;
                    if (tt != null && tt.IsChar(':')) 
                        li = LawItemToken.TryParse(tt.Next, prevs, onto);
                    else if (tt != null && tt.IsNewlineBefore) 
                        li = LawItemToken.TryParse(tt, prevs, onto);
                    if (li != null) 
                    {
                        li.DontAttachToPrev = true;
                        return li;
                    }
                }
                // Takes a trailing "БЫ ТО НЕ/НИ БЫТЬ" into the phrase by moving both the phrase
                // end and te three tokens forward.
                Token te = np.EndToken;
                if (te.IsValue("БЫ", null) && te.Next != null && te.Next.IsValue("ТО", null) && te.Next.Next != null) 
                {
                    if (te.Next.Next.IsValue("НЕ", null) || te.Next.Next.IsValue("НИ", null)) 
                    {
                        if (te.Next.Next.Next != null && te.Next.Next.Next.IsValue("БЫТЬ", null)) 
                        {
                            np.EndToken = te.Next.Next.Next;
                            te = te.Next.Next.Next;
                        }
                    }
                }
                LawItemToken res = new LawItemToken(t, te) { Noun = np };
                res.IsAnimate = MiscHelper.IsTokenAnimate(np.EndToken);
                // A МЕРА noun after a verb item tagged "МЕРА" becomes that verb's complement
                // again. It matches "МЕРА ПО" plus a dative, or "МЕРА, НАПРАВЛЕННЫЙ НА ...". The
                // search runs from the newest earlier item, so the nearest such verb supplies Verb
                // and VerbModal.
                if (np.Noun.EndToken.IsValue("МЕРА", null)) 
                {
                    LawItemToken prev = null;
                    for (int i = prevs.Count - 1; i >= 0; i--)
                    {
                        if (prevs[i].Verb != null && prevs[i].VerbNoun0 == "МЕРА") 
                        {
                            prev = prevs[i];
                            break;
                        }
                    }
                    if (prev != null) 
                    {
                        NounPhraseToken npp = NounPhraseHelper.TryParse(np.EndToken.Next, NounPhraseParseAttr.ParsePreposition, 0, null);
                        if (npp != null && npp.Preposition != null && npp.Preposition.Normal == "ПО" && npp.Morph.Case.IsDative) 
                        {
                            res.EndToken = npp.EndToken;
                            res.VerbNoun0 = "МЕРА";
                            res.Noun = null;
                            res.VerbNoun = npp;
                            res.VerbModal = prev.VerbModal;
                            res.Verb = prev.Verb;
                        }
                        else if (np.EndToken.Next != null && np.EndToken.Next.IsComma && np.EndToken.Next.Next != null && np.EndToken.Next.Next.IsValue("НАПРАВЛЕННЫЙ", null)) 
                        {
                            npp = NounPhraseHelper.TryParse(np.EndToken.Next.Next.Next, NounPhraseParseAttr.ParsePreposition, 0, null);
                            if (npp != null && npp.Preposition != null && npp.Preposition.Normal == "НА") 
                            {
                                res.EndToken = npp.EndToken;
                                res.VerbNoun0 = "МЕРА";
                                res.Noun = null;
                                res.VerbNoun = npp;
                                res.VerbModal = prev.VerbModal;
                                res.Verb = prev.Verb;
                            }
                        }
                    }
                }
                return res;
            }
            // A noun phrase always returns before this point, so the verb branch only runs when no
            // noun phrase was found or it was discarded above.
            vrb = VerbPhraseHelper.TryParse(t, true, false, be);
            if (vrb != null) 
            {
                LawItemToken res = new LawItemToken(t, vrb.EndToken) { Verb = vrb, Prep = vrb.Preposition };
                // Scans the verb's tokens for a modal termin. The first hit sets the modality from
                // the termin's Tag and stops the scan; a НЕ before the first verb instead gives
                // Banned and also stops it.
                for (Token tt = t; tt != null && tt.EndChar <= vrb.EndChar; tt = tt.Next)
                {
                    TerminToken tok = LawItemToken.m_Verbs.TryParse(tt, TerminParseAttr.No);
                    if (tok != null) 
                    {
                        res.VerbModal = (LawModalKind)tok.Termin.Tag;
                        // "НЕ ОБЯЗАН" gives CanNot instead of the Must that ОБЯЗАН carries.
                        if ((tt.IsValue("ОБЯЗАН", null) && tt.Previous != null && tt.Previous.IsValue("НЕ", null))) 
                            res.VerbModal = LawModalKind.CanNot;
                        // A Banned verb that follows a conjunction after a Can or Must verb takes
                        // that earlier modality, so both coordinated verbs share it.
                        if ((res.VerbModal == LawModalKind.Banned && prevs != null && prevs.Count > 1 && prevs[prevs.Count - 1].Conj != null) && ((prevs[prevs.Count - 2].VerbModal == LawModalKind.Can || prevs[prevs.Count - 2].VerbModal == LawModalKind.Must))) 
                            res.VerbModal = prevs[prevs.Count - 2].VerbModal;
                        break;
                    }
                    if (tt.IsValue("НЕ", null)) 
                    {
                        if (tt.BeginChar < vrb.FirstVerb.BeginChar) 
                        {
                            res.VerbModal = LawModalKind.Banned;
                            break;
                        }
                    }
                }
                // The branches below test the lemma of the last verb in the phrase, while
                // res.EndToken keeps moving as complements are absorbed.
                Token last = vrb.LastVerb.EndToken;
                // A citation span right after the verb is absorbed as InternalMeta, so the
                // complements checked next start after it.
                MetaToken dum = LawItemToken._tryParseDummy(res.EndToken.Next);
                if (dum != null) 
                {
                    res.InternalMeta = dum;
                    res.EndToken = dum.EndToken;
                }
                if (vrb.FirstVerb.Normal == "ЗАПРЕЩАТЬСЯ") 
                {
                    res.VerbAgent = Dratalix.Semantic.Utils.ControlModelQuestion.BaseDative;
                    res.VerbAgentConv = Dratalix.Semantic.Utils.ControlModelQuestion.BaseNominative;
                }
                // ПОДЛЕЖАТЬ gives Must, or Banned when the first verb is negated.
                if (last.IsValue("ПОДЛЕЖАТЬ", null)) 
                    res.VerbModal = (vrb.FirstVerb.Not ? LawModalKind.Banned : LawModalKind.Must);
                // ИМЕТЬ, ОБЛАДАТЬ or ПРЕДОСТАВЛЯТЬ followed by a ПРАВО phrase. A citation after
                // ПРАВО is stored as Dummy, the ПРАВО tokens are tagged with res, and then a
                // following verb phrase is merged into vrb or an НА phrase becomes VerbNoun.
                // Either one sets Can when no modality was found.
                if (last.IsValue("ИМЕТЬ", null) || last.IsValue("ОБЛАДАТЬ", null) || last.IsValue("ПРЕДОСТАВЛЯТЬ", null)) 
                {
                    NounPhraseToken npt = NounPhraseHelper.TryParse(res.EndToken.Next, NounPhraseParseAttr.No, 0, null);
                    if (npt != null && npt.EndToken.IsValue("ПРАВО", null)) 
                    {
                        // A reflexive verb, as in ПРЕДОСТАВЛЯТЬСЯ ПРАВО, marks the agent with a
                        // dative question.
                        if (vrb.LastVerb.IsVerbReversive) 
                        {
                            res.VerbAgent = Dratalix.Semantic.Utils.ControlModelQuestion.BaseDative;
                            res.VerbAgentConv = Dratalix.Semantic.Utils.ControlModelQuestion.BaseNominative;
                        }
                        Token te = npt.EndToken.Next;
                        dum = LawItemToken._tryParseDummy(te);
                        if (dum != null) 
                        {
                            te = dum.EndToken.Next;
                            res.Dummy = dum;
                        }
                        for (Token tt = npt.BeginToken; tt != null && ((te == null || tt.EndChar < te.BeginChar)); tt = tt.Next)
                        {
                            tt.Tag = res;
                        }
                        VerbPhraseToken vrb2 = VerbPhraseHelper.TryParse(te, false, false, false);
                        if (vrb2 != null) 
                        {
                            // Appends the second verb's items so that vrb covers both verbs; vrb
                            // and res then end at the second verb.
                            vrb.Items.AddRange(vrb2.Items);
                            res.EndToken.Tag = res;
                            res.EndToken = vrb.EndToken = vrb2.EndToken;
                            if (res.VerbModal == LawModalKind.Undefined) 
                                res.VerbModal = LawModalKind.Can;
                        }
                        NounPhraseToken npt2 = NounPhraseHelper.TryParse(te, NounPhraseParseAttr.ParsePreposition, 0, null);
                        if (npt2 != null && npt2.Preposition != null && npt2.Preposition.Normal == "НА") 
                        {
                            res.EndToken = npt2.EndToken;
                            res.VerbNoun = npt2;
                            if (res.VerbModal == LawModalKind.Undefined) 
                                res.VerbModal = LawModalKind.Can;
                        }
                    }
                    // ПРЕДОСТАВЛЯТЬ ИНФОРМАЦИЯ with a known verb for the noun takes the noun as
                    // complement and returns at once, skipping the later checks.
                    if ((npt != null && npt.EndToken.IsValue("ИНФОРМАЦИЯ", null) && last.IsValue("ПРЕДОСТАВЛЯТЬ", null)) && LawHelper.FindVerbForNoun(npt, res.Verb, Dratalix.Morph.MorphAspect.Undefined) != null) 
                    {
                        res.EndToken = npt.EndToken;
                        res.VerbNoun = npt;
                        return res;
                    }
                }
                // ПРЕДНАЗНАЧАТЬ ДЛЯ: the ДЛЯ phrase becomes the complement, the default modality
                // is Must and the agent is asked in the nominative.
                if (last.IsValue("ПРЕДНАЗНАЧАТЬ", null) || last.IsValue("ПРЕДНАЗНАЧИТЬ", null)) 
                {
                    NounPhraseToken npt = NounPhraseHelper.TryParse(res.EndToken.Next, NounPhraseParseAttr.ParsePreposition, 0, null);
                    if (npt != null && npt.Preposition != null && npt.Preposition.Normal == "ДЛЯ") 
                    {
                        res.EndToken = npt.EndToken;
                        res.VerbNoun = npt;
                        if (res.VerbModal == LawModalKind.Undefined) 
                            res.VerbModal = LawModalKind.Must;
                        res.VerbAgent = Dratalix.Semantic.Utils.ControlModelQuestion.BaseNominative;
                    }
                }
                // ПРОЯВЛЯТЬ or ОБЕСПЕЧИВАТЬ with an accusative noun that has a matching verb: the
                // noun becomes the complement, with Must by default. ОБЕСПЕЧИВАТЬ УЧАСТИЕ is left
                // unchanged.
                if (last.IsValue("ПРОЯВЛЯТЬ", null) || last.IsValue("ПРОЯВИТЬ", null) || last.IsValue("ОБЕСПЕЧИТЬ", null) || last.IsValue("ОБЕСПЕЧИВАТЬ", null)) 
                {
                    NounPhraseToken npt = NounPhraseHelper.TryParse(res.EndToken.Next, NounPhraseParseAttr.No, 0, null);
                    if (npt != null && npt.Morph.Case.IsAccusative && LawHelper.FindVerbForNoun(npt, res.Verb, Dratalix.Morph.MorphAspect.Undefined) != null) 
                    {
                        if ((last.IsValue("ОБЕСПЕЧИТЬ", null) || last.IsValue("ОБЕСПЕЧИВАТЬ", null)) && npt.Noun.EndToken.IsValue("УЧАСТИЕ", null)) { }
                        else 
                        {
                            res.EndToken = npt.EndToken;
                            res.VerbNoun = npt;
                            if (res.VerbModal == LawModalKind.Undefined) 
                                res.VerbModal = LawModalKind.Must;
                        }
                    }
                }
                // ПОДВЕРГАТЬ with a dative noun that has a matching verb: the pacient is asked in
                // the nominative when the verb is reflexive or passive, and the item returns.
                if (last.IsValue("ПОДВЕРГАТЬ", null) || last.IsValue("ПОДВЕРГНУТЬ", null)) 
                {
                    NounPhraseToken npt = NounPhraseHelper.TryParse(res.EndToken.Next, NounPhraseParseAttr.No, 0, null);
                    if (npt != null && npt.Morph.Case.IsDative && LawHelper.FindVerbForNoun(npt, res.Verb, Dratalix.Morph.MorphAspect.Undefined) != null) 
                    {
                        res.EndToken = npt.EndToken;
                        if (last.Morph.ContainsAttr("возвр.", null) || vrb.IsVerbPassive || vrb.LastVerb.VerbMorph.Misc.Voice == Dratalix.Morph.MorphVoice.Passive) 
                            res.VerbPacient = Dratalix.Semantic.Utils.ControlModelQuestion.BaseNominative;
                        res.VerbNoun = npt;
                        return res;
                    }
                }
                // ПРЕДСТАВЛЯТЬ САМ is a definition construction (Def), returned at once.
                if (last.IsValue("ПРЕДСТАВЛЯТЬ", null)) 
                {
                    NounPhraseToken npt = NounPhraseHelper.TryParse(res.EndToken.Next, NounPhraseParseAttr.ParsePreposition | NounPhraseParseAttr.ParsePronouns, 0, null);
                    if (npt != null && npt.EndToken.IsValue("САМ", null)) 
                    {
                        res.EndToken = npt.EndToken;
                        res.VerbModal = LawModalKind.Def;
                        return res;
                    }
                }
                // УЧАСТВОВАТЬ В plus a nominal action takes that action as complement, going one
                // level deeper through a genitive after ОСУЩЕСТВЛЕНИЕ. УЧАСТВОВАТЬ В МЕРОПРИЯТИЕ
                // takes the phrase after МЕРОПРИЯТИЕ instead and records "В" as the preposition.
                if (last.IsValue("УЧАСТВОВАТЬ", null)) 
                {
                    NounPhraseToken npt = NounPhraseHelper.TryParse(res.EndToken.Next, NounPhraseParseAttr.ParsePreposition, 0, null);
                    if (npt != null && npt.Preposition != null && npt.Preposition.Normal == "В" && LawHelper.FindVerbForNoun(npt, res.Verb, Dratalix.Morph.MorphAspect.Undefined) != null) 
                    {
                        res.EndToken = npt.EndToken;
                        res.VerbNoun = npt;
                        if (npt.EndToken.IsValue("ОСУЩЕСТВЛЕНИЕ", null)) 
                        {
                            NounPhraseToken npt1 = NounPhraseHelper.TryParse(res.EndToken.Next, NounPhraseParseAttr.No, 0, null);
                            if (npt1 != null && npt1.Morph.Case.IsGenitive && LawHelper.FindVerbForNoun(npt1, res.Verb, Dratalix.Morph.MorphAspect.Undefined) != null) 
                            {
                                res.EndToken = npt1.EndToken;
                                res.VerbNoun = npt1;
                            }
                        }
                    }
                    else if (npt != null && npt.Preposition != null && npt.Preposition.Normal == "В" && npt.EndToken.IsValue("МЕРОПРИЯТИЕ", null)) 
                    {
                        NounPhraseToken npt1 = NounPhraseHelper.TryParse(npt.EndToken.Next, NounPhraseParseAttr.ParsePreposition, 0, null);
                        if (npt1 != null && LawHelper.FindVerbForNoun(npt1, res.Verb, Dratalix.Morph.MorphAspect.Undefined) != null) 
                        {
                            res.VerbNounPrep = "В";
                            res.EndToken = npt1.EndToken;
                            res.VerbNoun = npt1;
                        }
                    }
                }
                // ПОМОЩЬ, СОДЕЙСТВИЕ or ПОДДЕРЖКА after these verbs is the complement, with Must
                // by default. СВЕДЕНИЕ (as in ДОВОДИТЬ ДО СВЕДЕНИЕ) is mapped to ИНФОРМИРОВАТЬ
                // with its own role questions.
                if (last.IsValue("ПРИХОДИТЬ", null) || last.IsValue("ОКАЗЫВАТЬ", null) || last.IsValue("ПРЕДОСТАВЛЯТЬ", null) || last.IsValue("ДОВОДИТЬ", null)) 
                {
                    NounPhraseToken npt = NounPhraseHelper.TryParse(res.EndToken.Next, NounPhraseParseAttr.ParsePreposition, 0, null);
                    if (npt != null && ((npt.EndToken.IsValue("ПОМОЩЬ", null) || npt.EndToken.IsValue("СОДЕЙСТВИЕ", null) || npt.EndToken.IsValue("ПОДДЕРЖКА", null)))) 
                    {
                        res.EndToken = npt.EndToken;
                        res.VerbNoun = npt;
                        if (res.VerbModal == LawModalKind.Undefined) 
                            res.VerbModal = LawModalKind.Must;
                    }
                    else if (npt != null && npt.EndToken.IsValue("СВЕДЕНИЕ", null)) 
                    {
                        res.EndToken = npt.EndToken;
                        res.VerbNoun = npt;
                        if (res.VerbModal == LawModalKind.Undefined) 
                            res.VerbModal = LawModalKind.Must;
                        res.VerbNounWord = "ИНФОРМИРОВАТЬ";
                        res.VerbPacient = Dratalix.Semantic.Utils.ControlModelQuestion.BaseNominative;
                        res.VerbPacientConv = Dratalix.Semantic.Utils.ControlModelQuestion.FindBySpel("о чём");
                        res.VerbInstrument = Dratalix.Semantic.Utils.ControlModelQuestion.BaseGenetive;
                        res.VerbInstrumentConv = Dratalix.Semantic.Utils.ControlModelQuestion.BaseAccusative;
                    }
                }
                // ВОЗЛАГАТЬ ОБЯЗАННОСТЬ always ends in Must with an "на что" agent. A following
                // verb item is returned in place of res. Otherwise a following noun (no
                // preposition, or ПО) with a matching verb becomes the complement. Otherwise res
                // is returned with NeedRealVerb set.
                if (last.IsValue("ВОЗЛАГАТЬ", null) || last.IsValue("ВОЗЛОЖИТЬ", null)) 
                {
                    NounPhraseToken npt = NounPhraseHelper.TryParse(res.EndToken.Next, NounPhraseParseAttr.ParsePreposition, 0, null);
                    if (npt != null && npt.EndToken.IsValue("ОБЯЗАННОСТЬ", null)) 
                    {
                        // Calls TryParse on the tokens after ОБЯЗАННОСТЬ with the same prevs; the
                        // result is used only to read its Verb or Noun.
                        LawItemToken vrb2 = LawItemToken.TryParse(npt.EndToken.Next, prevs, onto);
                        if (vrb2 != null && vrb2.Verb != null) 
                        {
                            vrb2.VerbAgent = Dratalix.Semantic.Utils.ControlModelQuestion.FindBySpel("на что");
                            vrb2.VerbAgentConv = Dratalix.Semantic.Utils.ControlModelQuestion.BaseNominative;
                            vrb2.VerbModal = LawModalKind.Must;
                            vrb2.VerbAgentBeforeVerb = true;
                            return vrb2;
                        }
                        if (vrb2 != null && vrb2.Noun != null && ((vrb2.Noun.Preposition == null || vrb2.Noun.Preposition.Normal == "ПО")) && LawHelper.FindVerbForNoun(vrb2.Noun, res.Verb, Dratalix.Morph.MorphAspect.Undefined) != null) 
                        {
                            res.VerbModal = LawModalKind.Must;
                            res.VerbAgent = Dratalix.Semantic.Utils.ControlModelQuestion.FindBySpel("на что");
                            res.VerbAgentConv = Dratalix.Semantic.Utils.ControlModelQuestion.BaseNominative;
                            res.VerbNoun = vrb2.Noun;
                            res.EndToken = vrb2.EndToken;
                            res.VerbAgentBeforeVerb = true;
                            return res;
                        }
                        res.NeedRealVerb = true;
                        res.VerbModal = LawModalKind.Must;
                        res.VerbAgent = Dratalix.Semantic.Utils.ControlModelQuestion.FindBySpel("на что");
                        res.VerbAgentConv = Dratalix.Semantic.Utils.ControlModelQuestion.BaseNominative;
                        res.EndToken = npt.EndToken;
                        return res;
                    }
                }
                // ПРИНОСИТЬ ИЗВИНЕНИЕ and ПРИНОСИТЬ ПРИСЯГА are mapped to the verbs ИЗВИНЯТЬСЯ and
                // ПРИСЯГАТЬ, with a dative pacient and Must by default.
                if (last.IsValue("ПРИНОСИТЬ", null)) 
                {
                    NounPhraseToken npt = NounPhraseHelper.TryParse(res.EndToken.Next, NounPhraseParseAttr.ParsePreposition, 0, null);
                    if (npt != null && npt.EndToken.IsValue("ИЗВИНЕНИЕ", null)) 
                    {
                        if (res.VerbModal == LawModalKind.Undefined) 
                            res.VerbModal = LawModalKind.Must;
                        res.VerbPacient = Dratalix.Semantic.Utils.ControlModelQuestion.BaseDative;
                        res.VerbPacientConv = Dratalix.Semantic.Utils.ControlModelQuestion.FindBySpel("перед чем");
                        res.VerbNounWord = "ИЗВИНЯТЬСЯ";
                        res.EndToken = npt.EndToken;
                        return res;
                    }
                    if (npt != null && npt.EndToken.IsValue("ПРИСЯГА", null)) 
                    {
                        if (res.VerbModal == LawModalKind.Undefined) 
                            res.VerbModal = LawModalKind.Must;
                        res.VerbPacient = Dratalix.Semantic.Utils.ControlModelQuestion.BaseDative;
                        res.VerbNounWord = "ПРИСЯГАТЬ";
                        res.EndToken = npt.EndToken;
                        return res;
                    }
                }
                // НЕСТИ ОТВЕТСТВЕННОСТЬ is mapped to ОТВЕТСТВЕННЫЙ; its modality is left as the
                // scan set it.
                if (last.IsValue("НЕСТИ", null)) 
                {
                    NounPhraseToken npt = NounPhraseHelper.TryParse(res.EndToken.Next, NounPhraseParseAttr.ParsePreposition, 0, null);
                    if (npt != null && npt.EndToken.IsValue("ОТВЕТСТВЕННОСТЬ", null)) 
                    {
                        res.VerbNounWord = "ОТВЕТСТВЕННЫЙ";
                        res.EndToken = npt.EndToken;
                        return res;
                    }
                }
                // Support verbs such as ПРИНИМАТЬ, ОСУЩЕСТВЛЯТЬ and ПРОВОДИТЬ take their meaning
                // from the noun that follows. The branches handle МЕРА, УЧАСТИЕ, ДЕЯТЕЛЬНОСТЬ and
                // НАПРАВЛЕНИЕ, then a general nominal action.
                if (last.IsValue("ПРИНИМАТЬ", null) || last.IsValue("ПРЕДПРИНИМАТЬ", null) || last.IsValue("УЧАСТВОВАТЬ", null) || last.IsValue("ПРИНЯТЬ", null) || last.IsValue("ПРЕДПРИНЯТЬ", null) || last.IsValue("ОСУЩЕСТВЛЯТЬ", null) || last.IsValue("ПРОВОДИТЬ", null) || last.IsValue("ПОДВЕРГАТЬ", null)) 
                {
                    NounPhraseToken npt = NounPhraseHelper.TryParse(res.EndToken.Next, NounPhraseParseAttr.ParsePreposition, 0, null);
                    // НЕОБХОДИМОСТЬ or ПОРЯДОК not followed by a comma is stepped over as
                    // InternalMeta, and the next phrase is parsed as the real complement.
                    if (npt != null && ((npt.EndToken.IsValue("НЕОБХОДИМОСТЬ", null) || npt.EndToken.IsValue("ПОРЯДОК", null)))) 
                    {
                        Token tt = npt.EndToken.Next;
                        if (tt == null || !tt.IsComma) 
                        {
                            res.InternalMeta = npt;
                            res.EndToken = npt.EndToken;
                            npt = NounPhraseHelper.TryParse(res.EndToken.Next, NounPhraseParseAttr.ParsePreposition, 0, null);
                        }
                    }
                    // МЕРА follows the same two patterns as in the noun branch. The item returns
                    // even when neither matches, leaving only the verb.
                    if (npt != null && npt.EndToken.IsValue("МЕРА", null)) 
                    {
                        NounPhraseToken npt1 = NounPhraseHelper.TryParse(npt.EndToken.Next, NounPhraseParseAttr.ParsePreposition, 0, null);
                        if (npt1 != null && npt1.Preposition != null && npt1.Preposition.Normal == "ПО" && npt1.Morph.Case.IsDative) 
                        {
                            res.EndToken = npt1.EndToken;
                            res.VerbNoun0 = "МЕРА";
                            res.VerbNoun = npt1;
                            if (res.VerbModal == LawModalKind.Undefined) 
                                res.VerbModal = LawModalKind.Must;
                        }
                        else if (npt.EndToken.Next != null && npt.EndToken.Next.IsComma && npt.EndToken.Next.Next != null && npt.EndToken.Next.Next.IsValue("НАПРАВЛЕННЫЙ", null)) 
                        {
                            npt1 = NounPhraseHelper.TryParse(npt.EndToken.Next.Next.Next, NounPhraseParseAttr.ParsePreposition, 0, null);
                            if (npt1 != null && npt1.Preposition != null && npt1.Preposition.Normal == "НА") 
                            {
                                res.EndToken = npt1.EndToken;
                                res.VerbNoun0 = "МЕРА";
                                res.VerbNoun = npt1;
                                if (res.VerbModal == LawModalKind.Undefined) 
                                    res.VerbModal = LawModalKind.Must;
                            }
                        }
                        return res;
                    }
                    // With УЧАСТИЕ В, the item ends at УЧАСТИЕ and is mapped to УЧАСТВОВАТЬ. When
                    // the В phrase is ОСУЩЕСТВЛЕНИЕ plus a genitive with a matching verb, that
                    // genitive becomes the complement instead and the mapping is cleared.
                    if (npt != null && npt.EndToken.IsValue("УЧАСТИЕ", null)) 
                    {
                        NounPhraseToken npt1 = NounPhraseHelper.TryParse(npt.EndToken.Next, NounPhraseParseAttr.ParsePreposition, 0, null);
                        if (npt1 != null && npt1.Preposition != null && npt1.Preposition.Normal == "В") 
                        {
                            res.EndToken = npt.EndToken;
                            res.VerbNoun0 = "УЧАСТИЕ";
                            res.VerbNounWord = "УЧАСТВОВАТЬ";
                            if (npt1.EndToken.IsValue("ОСУЩЕСТВЛЕНИЕ", null)) 
                            {
                                NounPhraseToken npt2 = NounPhraseHelper.TryParse(npt1.EndToken.Next, NounPhraseParseAttr.No, 0, null);
                                if (npt2 != null && npt2.Morph.Case.IsGenitive && LawHelper.FindVerbForNoun(npt2, res.Verb, Dratalix.Morph.MorphAspect.Undefined) != null) 
                                {
                                    res.EndToken = npt2.EndToken;
                                    res.VerbNoun0 = "ОСУЩЕСТВЛЕНИЕ";
                                    res.VerbNounWord = null;
                                    res.VerbNoun = npt2;
                                }
                            }
                        }
                        return res;
                    }
                    // ДЕЯТЕЛЬНОСТЬ without adjectives: НА ОСНОВА plus a genitive or a ПО phrase
                    // with a matching verb refines the complement, otherwise the item is mapped to
                    // ДЕЙСТВОВАТЬ. The default modality is Must.
                    if (npt != null && npt.EndToken.IsValue("ДЕЯТЕЛЬНОСТЬ", null) && npt.Adjectives.Count == 0) 
                    {
                        if (res.VerbModal == LawModalKind.Undefined) 
                            res.VerbModal = LawModalKind.Must;
                        res.VerbNoun = npt;
                        res.EndToken = npt.EndToken;
                        NounPhraseToken npt1 = NounPhraseHelper.TryParse(npt.EndToken.Next, NounPhraseParseAttr.ParsePreposition, 0, null);
                        if (npt1 != null && npt1.Preposition != null && npt1.Preposition.Normal == "НА" && npt1.EndToken.IsValue("ОСНОВА", null)) 
                        {
                            NounPhraseToken npt2 = NounPhraseHelper.TryParse(npt1.EndToken.Next, NounPhraseParseAttr.No, 0, null);
                            if (npt2 != null && npt2.Morph.Case.IsGenitive) 
                            {
                                res.EndToken = npt2.EndToken;
                                res.VerbNoun = npt2;
                            }
                        }
                        else if (npt1 != null && npt1.Preposition != null && npt1.Preposition.Normal == "ПО" && LawHelper.FindVerbForNoun(npt1, res.Verb, Dratalix.Morph.MorphAspect.Undefined) != null) 
                        {
                            res.EndToken = npt1.EndToken;
                            res.VerbNoun = npt1;
                        }
                        else 
                            res.VerbNounWord = "ДЕЙСТВОВАТЬ";
                        return res;
                    }
                    // НАПРАВЛЕНИЕ, optionally followed by a comma and КАК, takes the next noun
                    // with a matching verb as complement, asking the pacient in the genitive with
                    // an accusative Conv.
                    if (npt != null && npt.EndToken.IsValue("НАПРАВЛЕНИЕ", null)) 
                    {
                        if (res.VerbModal == LawModalKind.Undefined) 
                            res.VerbModal = LawModalKind.Must;
                        res.VerbAgent = Dratalix.Semantic.Utils.ControlModelQuestion.BaseNominative;
                        Token tt = npt.EndToken.Next;
                        if (tt != null && tt.IsComma) 
                            tt = tt.Next;
                        if (tt != null && tt.IsValue("КАК", null)) 
                            tt = tt.Next;
                        NounPhraseToken b = NounPhraseHelper.TryParse(tt, NounPhraseParseAttr.No, 0, null);
                        if (b != null && LawHelper.FindVerbForNoun(b, res.Verb, Dratalix.Morph.MorphAspect.Undefined) != null) 
                        {
                            res.EndToken = b.EndToken;
                            res.VerbNoun = b;
                            res.VerbPacient = Dratalix.Semantic.Utils.ControlModelQuestion.BaseGenetive;
                            res.VerbPacientConv = Dratalix.Semantic.Utils.ControlModelQuestion.BaseAccusative;
                        }
                        return res;
                    }
                    if (npt == null) 
                        return res;
                    // The general case accepts УЧАСТИЕ, or a prepositionless noun with a matching
                    // verb after ПРОВОДИТЬ, ОСУЩЕСТВЛЯТЬ or ПОДВЕРГАТЬ; otherwise res keeps only
                    // the verb.
                    bool ok = false;
                    if (npt.EndToken.IsValue("УЧАСТИЕ", null)) 
                        ok = true;
                    else if (LawHelper.FindVerbForNoun(npt, res.Verb, Dratalix.Morph.MorphAspect.Undefined) != null && npt.Preposition == null && ((last.IsValue("ПРОВОДИТЬ", null) || last.IsValue("ОСУЩЕСТВЛЯТЬ", null) || last.IsValue("ПОДВЕРГАТЬ", null)))) 
                        ok = true;
                    if (ok) 
                    {
                        res.VerbNoun = npt;
                        res.EndToken = npt.EndToken;
                        if (last.IsValue("ПОДВЕРГАТЬСЯ", null)) 
                            res.VerbAgentAsPacient = true;
                    }
                }
                // ЯВЛЯТЬСЯ asks both pacient questions in the instrumental, whichever branch ran
                // before.
                if (last.IsValue("ЯВЛЯТЬСЯ", null)) 
                    res.VerbPacient = res.VerbPacientConv = Dratalix.Semantic.Utils.ControlModelQuestion.BaseInstrumental;
                return res;
            }
            cit = ConjunctionHelper.TryParse(t);
            if (cit != null) 
                return new LawItemToken(t, cit.EndToken) { Conj = cit };
            // A number with unit may be preceded by "В ТЕЧЕНИЕ"; the begin token is then moved
            // back to t so those words belong to the item.
            num = NumbersWithUnitToken.TryParse(t, null, NumberWithUnitParseAttr.No);
            if (num == null && t.Next != null && t.IsValue("В", null) && t.Next.IsValue("ТЕЧЕНИЕ", null)) 
                num = NumbersWithUnitToken.TryParse(t.Next.Next, null, NumberWithUnitParseAttr.No);
            if (num != null) 
            {
                num.BeginToken = t;
                LawItemToken res = new LawItemToken(t, num.EndToken) { Num = num };
                // A bare number followed by a noun item takes over that noun, its morph and its
                // end, so a number with its counted noun is one item.
                if (num.EndToken is NumberToken) 
                {
                    LawItemToken li1 = LawItemToken.TryParse(num.EndToken.Next, prevs, onto);
                    if (li1 != null && li1.Noun != null) 
                    {
                        res.Noun = li1.Noun;
                        res.Morph = li1.Morph;
                        res.EndToken = li1.EndToken;
                    }
                }
                return res;
            }
            // An adverb, or a word that is both Misc and adjective, becomes an adverb item as long
            // as it is a text token and not a conjunction.
            if ((mc.IsAdverb || (mc.IsMisc && mc.IsAdjective)) && (t is TextToken) && !mc.IsConjunction) 
            {
                LawItemToken res = new LawItemToken(t, t);
                res.Adverb = t as TextToken;
                return res;
            }
            // A dash with spaces on both sides is a definition marker (Def), before ЭТО or before
            // a noun phrase; the ЭТО is included in the span.
            if (t.IsHiphen && t.IsWhitespaceAfter && t.IsWhitespaceBefore) 
            {
                if (t.Next != null && t.Next.IsValue("ЭТО", null)) 
                    return new LawItemToken(t, t.Next) { VerbModal = LawModalKind.Def };
                if (NounPhraseHelper.TryParse(t.Next, NounPhraseParseAttr.No, 0, null) != null) 
                    return new LawItemToken(t, t) { VerbModal = LawModalKind.Def };
            }
            // Adjectives listed in m_AdjNouns act as one-word nouns. Other adjectives are tried as
            // verb phrases, and ОБЯЗАТЕЛЬНЫЙ followed by ИСПОЛНЕНИЕ or ВЫПОЛНЕНИЕ gives Must, with
            // an instrumental agent and a nominative pacient.
            if (mc.IsAdjective) 
            {
                if (LawItemToken.m_AdjNouns.TryParse(t, TerminParseAttr.No) != null) 
                {
                    NounPhraseToken npt = new NounPhraseToken(t, t) { Morph = t.Morph };
                    npt.Noun = new MetaToken(t, t, null);
                    return new LawItemToken(t, t) { Noun = npt };
                }
                vrb = VerbPhraseHelper.TryParse(t, true, true, false);
                if (vrb != null) 
                {
                    LawItemToken res = new LawItemToken(t, vrb.EndToken) { Verb = vrb };
                    if (res.EndToken.IsValue("ОБЯЗАТЕЛЬНЫЙ", null)) 
                    {
                        NounPhraseToken npt = NounPhraseHelper.TryParse(res.EndToken.Next, NounPhraseParseAttr.ParsePreposition, 0, null);
                        if (npt != null && (npt.EndToken.IsValue("ИСПОЛНЕНИЕ", null) || npt.EndToken.IsValue("ВЫПОЛНЕНИЕ", null))) 
                        {
                            res.EndToken.Tag = res;
                            res.VerbModal = LawModalKind.Must;
                            res.VerbNoun = npt;
                            res.VerbAgent = Dratalix.Semantic.Utils.ControlModelQuestion.BaseInstrumental;
                            res.VerbPacient = Dratalix.Semantic.Utils.ControlModelQuestion.BaseNominative;
                            res.EndToken = npt.EndToken;
                            return res;
                        }
                    }
                    return res;
                }
            }
            // A preposition not handled above is placed in front of the item parsed after it. The
            // returned item gets the preposition as Prep and begins at t.
            if (mc.IsPreposition) 
            {
                PrepositionToken p = PrepositionHelper.TryParse(t);
                if (p != null) 
                {
                    LawItemToken li = LawItemToken.TryParse(p.Next, prevs, onto);
                    if (li != null) 
                    {
                        li.Prep = p;
                        li.BeginToken = t;
                        return li;
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// Builds the item list for a clause starting at t and returns null when the first position
        /// cannot be parsed. It handles square brackets and skips parenthesised groups; a token
        /// that parses as nothing still becomes a bare item. The walk stops at a one-character
        /// token after which a sentence can start. An anaphora pass then runs over the list.
        /// </summary>
        public static List<LawItemToken> TryParseList(Token t, bool onto)
        {
            if (t == null) 
                return null;
            List<LawItemToken> items = new List<LawItemToken>();
            // Bracket state: 0 outside brackets, 1 just after "[", 2 once the first item inside
            // has been added; only items added in state 2 get AttachToPrev.
            int inBr = 0;
            if (t.IsChar('[')) 
            {
                inBr = 1;
                t = t.Next;
            }
            LawItemToken i0 = LawItemToken.TryParse(t, items, onto);
            if (i0 == null) 
                return null;
            items.Add(i0);
            t = i0.EndToken.Next;
            for (; t != null; t = t.Next)
            {
                if (t.IsChar(']')) 
                {
                    inBr = 0;
                    continue;
                }
                if (t.IsChar('[')) 
                {
                    inBr = 1;
                    continue;
                }
                // Passing the growing items list as prevs gives each TryParse call the full left
                // context parsed so far.
                i0 = LawItemToken.TryParse(t, items, onto);
                if (i0 == null) 
                {
                    if (t.IsChar('(')) 
                    {
                        BracketSequenceToken br = BracketHelper.TryParse(t, BracketParseAttr.No, 100);
                        if (br != null) 
                        {
                            t = br.EndToken;
                            continue;
                        }
                    }
                    // An unparsed one-character token, such as a full stop, ends the list when the
                    // next token can begin a sentence; otherwise it is kept as an empty item.
                    if (t.LengthChar == 1) 
                    {
                        if (MiscHelper.CanBeStartOfSentence(t.Next)) 
                            break;
                    }
                    i0 = new LawItemToken(t, t);
                }
                if (inBr == 1) 
                    inBr = 2;
                else if (inBr == 2) 
                    i0.AttachToPrev = true;
                items.Add(i0);
                // The loop's own step then moves t past the item's end, so multi-token items are
                // not parsed again.
                t = i0.EndToken;
            }
            // Anaphora pass: a personal pronoun or КОТОРЫЙ heading a noun phrase becomes its
            // anaphor. The pass then resolves anaphors that are personal pronouns, КОТОРЫЙ or
            // СВОЙ.
            for (int i = 1; i < items.Count; i++)
            {
                i0 = items[i];
                if (i0.Noun != null && i0.Noun.Anafor == null && (i0.Noun.Noun.EndToken.Morph.Class.IsPersonalPronoun || i0.Noun.Noun.EndToken.IsValue("КОТОРЫЙ", null))) 
                    i0.Noun.Anafor = i0.Noun.Noun.EndToken;
                if ((i0.Noun == null || i0.Noun.Anafor == null || (!i0.Noun.Anafor.Morph.Class.IsPersonalPronoun && !i0.Noun.Anafor.IsValue("КОТОРЫЙ", null) && !i0.Noun.Anafor.IsValue("СВОЙ", null)))) 
                    continue;
                List<LawItemToken> nounitems = new List<LawItemToken>();
                bool isAn = false;
                int depth = 0;
                // Searches backwards for agreeing noun candidates. When the pronoun has no
                // preposition, the item directly before it is passed over.
                for (int j = i - 1; j >= 0; j--)
                {
                    LawItemToken ii = items[j];
                    if (j == (i - 1) && i0.Noun.Preposition == null) 
                    {
                    }
                    else 
                    {
                        if (ii.StrongDelim) 
                            break;
                        // A finite verb adds one to depth; once an animate candidate has been
                        // found, the first finite verb after it ends the search.
                        if (ii.Verb != null && !ii.IsParticiple && !ii.IsInfinitive) 
                        {
                            if (isAn) 
                                break;
                            depth++;
                        }
                        if (ii.Conj != null) 
                            depth++;
                        NounPhraseToken n = ii.Noun ?? ii.VerbNoun;
                        if (n == null) 
                            continue;
                        // Only candidates with a known number are kept. Number must overlap the
                        // anaphor's, and gender must overlap too unless the candidate is plural.
                        bool number = false;
                        if (n.Morph.Number != Dratalix.Morph.MorphNumber.Undefined) 
                        {
                            if ((i0.Noun.Anafor.Morph.Number & n.Morph.Number) == Dratalix.Morph.MorphNumber.Undefined) 
                                continue;
                            number = true;
                            if (n.Morph.Number != Dratalix.Morph.MorphNumber.Plural && (i0.Noun.Anafor.Morph.Gender & n.Morph.Gender) == Dratalix.Morph.MorphGender.Undefined) 
                                continue;
                        }
                        if (!number) 
                            continue;
                        // An idiomatic semantic link to the pronoun makes this candidate the only
                        // one and ends the search.
                        List<Dratalix.Semantic.Core.SemanticLink> li0 = Dratalix.Semantic.Core.SemanticHelper.TryCreateLinks(i0.Noun, n, null);
                        if (li0 != null && li0.Count > 0 && li0[0].Idiom) 
                        {
                            nounitems.Clear();
                            nounitems.Add(ii);
                            break;
                        }
                        // Animate candidates take priority: the first one clears any inanimate
                        // candidates found so far, and a singular anaphor stops at the first
                        // animate match.
                        bool isA = MiscHelper.IsTokenAnimate(n.Noun.EndToken);
                        if (isA) 
                        {
                            if (!isAn) 
                                nounitems.Clear();
                            isAn = true;
                            nounitems.Add(ii);
                            ii.Coef = depth;
                            if (i0.Noun.Anafor.Morph.Number == Dratalix.Morph.MorphNumber.Singular) 
                                break;
                        }
                        else if (!isAn) 
                        {
                            nounitems.Add(ii);
                            ii.Coef = depth;
                            if (ii.Noun == null) 
                                ii.Coef--;
                        }
                    }
                }
                // A link is made when there is exactly one candidate, or when all are inanimate
                // and the nearest has a lower Coef than the next. Example: Coef values 0 and 1
                // pick the first; 1 and 1 leave the anaphor unlinked.
                if (nounitems.Count == 1 || (!isAn && nounitems.Count > 1 && nounitems[0].Coef < nounitems[1].Coef)) 
                    i0.Noun.AnaforaRef = nounitems[0].Noun ?? nounitems[0].VerbNoun;
            }
            // A pronoun or СВОЙ in the first item is linked forward to the second item's noun when
            // number overlaps and, for a non-plural noun, gender overlaps as well.
            if (items.Count > 1 && items[0].Noun != null && items[0].Noun.Anafor != null && items[1].Noun != null) 
            {
                if (items[0].Noun.Anafor.Morph.Class.IsPersonalPronoun || items[0].Noun.Anafor.IsValue("СВОЙ", null)) 
                {
                    bool ok = false;
                    NounPhraseToken n = items[1].Noun;
                    if (n.Morph.Number != Dratalix.Morph.MorphNumber.Undefined) 
                    {
                        if ((items[0].Noun.Anafor.Morph.Number & n.Morph.Number) != Dratalix.Morph.MorphNumber.Undefined) 
                        {
                            ok = true;
                            if (n.Morph.Number != Dratalix.Morph.MorphNumber.Plural) 
                            {
                                if ((items[0].Noun.Anafor.Morph.Gender & n.Morph.Gender) == Dratalix.Morph.MorphGender.Undefined) 
                                    ok = false;
                            }
                        }
                    }
                    if (ok) 
                        items[0].Noun.AnaforaRef = items[1].Noun;
                }
            }
            return items;
        }
        
        /// <summary>
        /// Recognises citation phrases such as the lemma sequence "В ПОРЯДОК , УСТАНОВЛЕННЫЙ
        /// ЗАКОН". It scans forward, skipping commas, И, prepositions, pronouns and ИСКЛЮЧЕНИЕ, and
        /// sets flags for role nouns, participles or verbs of establishing, СООТВЕТСТВИЕ and law
        /// references. It stops at the first other token and succeeds for role+prm+law or det+law.
        /// The span runs from t to the last significant token, plus one trailing comma.
        /// </summary>
        static MetaToken _tryParseDummy(Token t)
        {
            bool role = false;
            bool prm = false;
            bool law = false;
            bool det = false;
            bool partOfDoc = false;
            Token det1 = null;
            for (Token tt = t; tt != null; tt = tt.Next)
            {
                // After a DECREEPART referent, a hyphen is also skipped, so a range of document
                // parts stays inside one span.
                if (tt.IsCommaAnd) { }
                else if (partOfDoc && tt.IsHiphen) 
                {
                }
                else if (tt.IsValue("СООТВЕТСТВИЕ", null)) 
                    det = true;
                else if (tt.Morph.Class.IsPreposition || tt.Morph.Class.IsPronoun) 
                {
                }
                else if (tt.IsValue("ИСКЛЮЧЕНИЕ", null)) 
                {
                }
                else if ((tt.IsValue("ПОРЯДОК", null) || tt.IsValue("УСЛОВИЕ", null) || tt.IsValue("СЛУЧАЙ", null)) || tt.IsValue("ОСНОВАНИЕ", null)) 
                {
                    // det1 records the last significant token and becomes the end of the returned
                    // span.
                    role = true;
                    det1 = tt;
                }
                else if ((tt.IsValue("ПРЕДУСМОТРЕННЫЙ", null) || tt.IsValue("УСТАНОВЛЕННЫЙ", null) || tt.IsValue("ОПРЕДЕЛЯЕМЫЙ", null)) || tt.IsValue("ОСУЩЕСТВЛЯЕМЫЙ", null)) 
                {
                    prm = true;
                    det1 = tt;
                }
                else if ((tt.IsValue("ПРЕДУСМОТРЕТЬ", null) || tt.IsValue("УСТАНОВИТЬ", null)) || tt.IsValue("ОПРЕДЕЛИТЬ", null)) 
                {
                    prm = true;
                    det1 = tt;
                }
                else if ((tt.IsValue("ПРЕДУСМАТРИВАТЬ", null) || tt.IsValue("УСТАНАВЛИВАТЬ", null)) || tt.IsValue("ОПРЕДЕЛЯТЬ", null)) 
                {
                    prm = true;
                    det1 = tt;
                }
                else 
                {
                    // A noun phrase headed by ЗАКОН or ЗАКОНОДАТЕЛЬСТВО counts as a law. The scan
                    // then jumps to its end, taking in an "О ..." name found by DecreeToken and a
                    // following GEO referent, and the loop's step moves past them.
                    NounPhraseToken np = NounPhraseHelper.TryParse(tt, NounPhraseParseAttr.No, 0, null);
                    if (np != null) 
                    {
                        if (np.EndToken.IsValue("ЗАКОН", null) || np.EndToken.IsValue("ЗАКОНОДАТЕЛЬСТВО", null)) 
                        {
                            law = true;
                            det1 = (tt = np.EndToken);
                            if (tt.Next != null && tt.Next.IsValue("О", null)) 
                            {
                                DecreeToken dt1 = DecreeToken.TryAttachName(tt.Next, "ЗАКОН", false, false);
                                if (dt1 != null) 
                                    det1 = (tt = dt1.EndToken);
                            }
                            if (tt.Next != null && tt.Next.GetReferent() != null && tt.Next.GetReferent().TypeName == "GEO") 
                                det1 = (tt = tt.Next);
                            continue;
                        }
                    }
                    Referent r = tt.GetReferent();
                    if (r != null) 
                    {
                        // DECREE, DECREEPART and ORGANIZATION referents also count as law
                        // references; DECREEPART also allows the hyphen skip above.
                        if (((r.TypeName == "DECREE" || r.TypeName == "DECREEPART")) || r.TypeName == "ORGANIZATION") 
                        {
                            if (r.TypeName == "DECREEPART") 
                                partOfDoc = true;
                            law = true;
                            det1 = tt;
                            continue;
                        }
                    }
                    break;
                }
            }
            // Example: ПОРЯДОК sets role, УСТАНОВЛЕННЫЙ sets prm and ЗАКОН sets law, so the span
            // is accepted; ПОРЯДОК followed only by ЗАКОН lacks prm and gives null.
            if (((role && prm && law) || (det && law))) 
            {
                if (det1.Next != null && det1.Next.IsComma) 
                    det1 = det1.Next;
                return new MetaToken(t, det1, null);
            }
            return null;
        }
        
        /// <summary>
        /// Options for every main noun-phrase parse in TryParse: adverbs, prepositions, pronouns
        /// and verbs are taken in, numerals count as adjectives and a referent may act as the noun.
        /// </summary>
        static NounPhraseParseAttr m_Attrs = NounPhraseParseAttr.ParseAdverbs | NounPhraseParseAttr.ReferentCanBeNoun | NounPhraseParseAttr.ParsePreposition | NounPhraseParseAttr.ParsePronouns | NounPhraseParseAttr.ParseVerbs | NounPhraseParseAttr.ParseNumericAsAdjective;
        
        /// <summary>
        /// Modal termins, each with a LawModalKind in its Tag that TryParse casts back; filled by
        /// Initialize.
        /// </summary>
        internal static TerminCollection m_Verbs;
        
        /// <summary>
        /// Adjectives that TryParse treats as one-word nouns; filled by Initialize.
        /// </summary>
        static TerminCollection m_AdjNouns;

        /// <summary>
        /// Tells whether two verb items are morphologically parallel. Each must have a verb, both
        /// or neither must be infinitive, and their first verbs must agree in number, gender (when
        /// known), reflexivity, tense, person, mood and voice. Participles must both be participles
        /// with overlapping case.
        /// </summary>
        public bool CanBeSimilarVerb(LawItemToken v, bool onlyLast)
        {
            if (v == null) 
                return false;
            if (v.Verb != null) 
            {
                if (this.Verb == null) 
                    return false;
                if (v == null || v.Verb == null) 
                    return false;
                bool inf1 = this.Verb.LastVerb.IsVerbInfinitive;
                bool inf2 = v.Verb.LastVerb.IsVerbInfinitive;
                if ((inf1 | inf2)) 
                {
                    if (inf1 != inf2) 
                        return false;
                    // With onlyLast, two infinitive phrases count as similar at once when either
                    // of them has more than one verb, without the morphology checks.
                    if (onlyLast) 
                    {
                        if (this.Verb.FirstVerb != this.Verb.LastVerb || v.Verb.FirstVerb != v.Verb.LastVerb) 
                            return true;
                    }
                }
                Dratalix.Morph.MorphWordForm m1 = this.Verb.FirstVerb.VerbMorph;
                Dratalix.Morph.MorphWordForm m2 = v.Verb.FirstVerb.VerbMorph;
                if ((m1.Number & m2.Number) == Dratalix.Morph.MorphNumber.Undefined) 
                    return false;
                // Gender fails only when the two genders do not overlap and at least one of them
                // is defined, so two verbs with undefined gender pass.
                if ((m1.Gender & m2.Gender) == Dratalix.Morph.MorphGender.Undefined) 
                {
                    if (m1.Gender != Dratalix.Morph.MorphGender.Undefined || m2.Gender != Dratalix.Morph.MorphGender.Undefined) 
                        return false;
                }
                bool rev1 = m1.ContainsAttr("возвр.", null);
                bool rev2 = m2.ContainsAttr("возвр.", null);
                if (rev1 != rev2) 
                    return false;
                if (m1.Misc.Tense != m2.Misc.Tense || m1.Misc.Person != m2.Misc.Person || m1.Misc.Mood != m2.Misc.Mood || m1.Misc.Voice != m2.Misc.Voice) 
                    return false;
                if ((this.IsParticiple || v.IsParticiple)) 
                {
                    if (this.IsParticiple != v.IsParticiple) 
                        return false;
                    if ((m1.Case & m2.Case).IsUndefined) 
                        return false;
                }
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Fills the static termin collections that TryParse reads: three modal termins with their
        /// variants (Can, Banned, Must) and the two adjective nouns. It must be called before any
        /// parsing.
        /// </summary>
        public static void Initialize()
        {
            LawItemToken.m_Verbs = new TerminCollection();
            Termin t = new Termin("ИМЕТЬ ПРАВО", null, false) { Tag = LawModalKind.Can };
            t.AddVariant("ОБЛАДАТЬ ПРАВОМ", false);
            t.AddVariant("ВПРАВЕ", false);
            t.AddVariant("ДОПУСТИМО", false);
            t.AddVariant("МОЧЬ", false);
            LawItemToken.m_Verbs.Add(t);
            t = new Termin("ЗАПРЕЩАТЬ", null, false) { Tag = LawModalKind.Banned };
            t.AddVariant("ЗАПРЕТИТЬ", false);
            t.AddVariant("НЕДОПУСТИМО", false);
            LawItemToken.m_Verbs.Add(t);
            t = new Termin("ОБЯЗАН", null, false) { Tag = LawModalKind.Must };
            LawItemToken.m_Verbs.Add(t);
            LawItemToken.m_AdjNouns = new TerminCollection();
            m_AdjNouns.Add(new Termin("СОВЕРШЕННОЛЕТНИЙ", null, false));
            m_AdjNouns.Add(new Termin("НЕСОВЕРШЕННОЛЕТНИЙ", null, false));
        }
    }
}
