using System;
using System.Collections.Generic;
using System.Text;

using Dratalix.Ner.Core;
using Dratalix.Morph;

namespace Dratalix.Ner.Law.Internal
{
    class Objs : IComparable<Objs>
    {
        /// <summary>
        /// Coordinated members of the group. The first item alone supplies BeginToken, Preposition,
        /// KeyWord and Refer, and TryParse appends list members here.
        /// </summary>
        public List<ObjItem> Items = new List<ObjItem>();
        /// <summary>
        /// Case, number and gender summary. TryParse copies it from the head noun and resets it to
        /// plural with undefined gender once a list is absorbed. The agreement checks in
        /// _canBeNounForPart and TryParse read it.
        /// </summary>
        public MorphBaseInfo Morph = new MorphBaseInfo();
        public Objs Owner;
        /// <summary>
        /// When set, ToString prefixes the text with AGENT, CreateReferents marks the actant as
        /// agent, and the pure-adjective question override is suppressed.
        /// </summary>
        public bool IsAgent;
        /// <summary>
        /// Question from the control model. CreateReferents uses it for the actant's question, case
        /// and preposition whenever ConvQues is null. MergeWithNext requires both groups to hold
        /// the very same instance.
        /// </summary>
        public Semantic.Utils.ControlModelQuestion Ques;
        /// <summary>
        /// Converted question. When present it takes precedence over Ques in CreateReferents for
        /// the case, preposition and question text.
        /// </summary>
        public Semantic.Utils.ControlModelQuestion ConvQues;
        public bool IsAlwaysAfterVerb;
        public bool IsPureAdjective;
        /// <summary>
        /// Semantic links filled by Verb.CalcLinks during TryParse's genitive check. Null means no
        /// links were computed, and Agent and Pacient then return null.
        /// </summary>
        public List<Semantic.Core.SemanticLink> Links = null;
        /// <summary>
        /// Set by TryParse when the group is a СЛУЧАЙ head followed by an if-clause.
        /// CreateReferents then emits only the part referents and creates no objects or OBJ slots.
        /// </summary>
        public bool Ignorable;
        /// <summary>
        /// Set when the link to the preceding group has a role other than Common or is an idiom.
        /// ToString shows it as a leading marker.
        /// </summary>
        public bool FixPrev;
        /// <summary>
        /// TryCreateSynonym stores here the group that the parsed synonym refers to.
        /// </summary>
        public object Tag;
        /// <summary>
        /// TryCreateSynonym stores here the token that follows the synonym's starting token.
        /// </summary>
        public object Tag2;

        public Objs()
        {
        }
        /// <summary>
        /// Wraps a single noun phrase as the only item.
        /// </summary>
        public Objs(NounPhraseToken npt)
        {
            Items.Add(new ObjItem() { Noun = npt });
        }
        /// <summary>
        /// Wraps an arbitrary token span as the only item, in its Misc slot.
        /// </summary>
        public Objs(MetaToken npt)
        {
            Items.Add(new ObjItem() { Misc = npt });
        }
        /// <summary>
        /// The copy gets cloned items and copies of the flags and of the Morph reference. Ques,
        /// ConvQues, Links, Owner, Tag and Tag2 stay at their defaults in the copy.
        /// </summary>
        public Objs Clone()
        {
            Objs res = new Objs();
            foreach (ObjItem it in Items)
            {
                res.Items.Add(it.Clone());
            }
            res.Ignorable = Ignorable;
            res.IsAlwaysAfterVerb = IsAlwaysAfterVerb;
            res.FixPrev = FixPrev;
            res.Morph = Morph;
            res.IsAgent = IsAgent;
            res.IsPureAdjective = IsPureAdjective;
            return res;
        }
        /// <summary>
        /// Asks every item to drop n from its dependent links. TryParse uses this to detach the
        /// group a participle really modifies from the chain it was parsed into.
        /// </summary>
        public void RemoveNext(Objs n)
        {
            foreach (ObjItem it in Items)
            {
                it.RemoveNext(n);
            }
        }
        /// <summary>
        /// Appends n's items to this group only when the two are compatible and adjacent. A false
        /// result leaves both groups unchanged.
        /// </summary>
        public bool MergeWithNext(Objs n)
        {
            // If either group has a question, both must hold the same question object. Two null
            // questions pass this check.
            if (Ques != null || n.Ques != null)
            {
                if (!object.ReferenceEquals(Ques, n.Ques))
                    return false;
            }
            if (IsSpecial != n.IsSpecial)
                return false;
            Token et = this.EndToken;
            if (et == null || n.BeginToken == null)
                return false;
            bool ok = false;
            // Adjacency passes in three cases: n starts on the token right after this group, n's
            // first item has a recorded conjunction starting there, or a conjunction parsed at
            // that token ends right before n.
            if (et.Next == n.BeginToken)
                ok = true;
            else if (n.Items.Count > 0 && n.Items[0].ConjBefore != null && et.Next == n.Items[0].ConjBefore.BeginToken)
                ok = true;
            if (!ok)
            {
                ConjunctionToken conj = ConjunctionHelper.TryParse(et.Next);
                if (conj != null && conj.EndToken.Next == n.BeginToken)
                    ok = true;
            }
            if (!ok)
                return false;
            // The items are shared with n, not cloned. The Morph, questions and flags of this
            // group stay as they were.
            Items.AddRange(n.Items);
            return true;
        }

        /// <summary>
        /// Returns the conjunction standing between this group and next, allowing one parenthesised
        /// sequence to be skipped first. Null results from an empty group, the end of the text, an
        /// unparsable bracket, no conjunction, or a conjunction that does not end right before
        /// next.
        /// </summary>
        public ConjunctionToken CheckConjBetween(Objs next)
        {
            Token t = this.EndToken;
            if (t == null)
                return null;
            t = t.Next;
            if (t == null)
                return null;
            if (t.IsChar('('))
            {
                BracketSequenceToken br = BracketHelper.TryParse(t, BracketParseAttr.No, 100);
                if (br == null)
                    return null;
                // After a bracket, the conjunction search resumes on the token after the closing
                // bracket.
                t = br.EndToken.Next;
            }
            ConjunctionToken conj = ConjunctionHelper.TryParse(t);
            if (conj == null)
                return null;
            if (conj.EndToken.Next == next.BeginToken)
                return conj;
            return null;
        }

        /// <summary>
        /// Finds the rightmost verb part in the tree. It looks only at the last item: first inside
        /// that item's Next subtree, then inside its Next2 subtree, then at the item's own last
        /// part.
        /// </summary>
        public Verb LastPart
        {
            get
            {
                if (Items.Count == 0)
                    return null;
                ObjItem it = Items[Items.Count - 1];
                Verb p;
                if (it.Next != null)
                {
                    if ((p = it.Next.LastPart) != null)
                        return p;
                }
                if (it.Next2 != null)
                {
                    if ((p = it.Next2.LastPart) != null)
                        return p;
                }
                if (it.Parts.Count > 0)
                    return it.Parts[it.Parts.Count - 1];
                return null;
            }
        }

        /// <summary>
        /// True when the group has more than one item. A single item defers to its Next group,
        /// recursively, so a one-item chain whose deepest Next holds a list also counts as multi.
        /// </summary>
        public bool HasMultiItems
        {
            get
            {
                if (Items.Count > 1)
                    return true;
                else if (Items.Count == 0)
                    return false;
                else if (Items[0].Next == null)
                    return false;
                else
                    return Items[0].Next.HasMultiItems;
            }
        }

        /// <summary>
        /// Text for debugging: markers for FixPrev and IsAgent, the questions followed by ?, the
        /// preposition, then the items joined by commas with и before the last one. For items A, B
        /// and C this yields "A, B и C".
        /// </summary>
        public override string ToString()
        {
            StringBuilder tmp = new StringBuilder();
            if (FixPrev)
                tmp.Append("[<=!!!] ");
            if (IsAgent)
                tmp.Append("AGENT: ");
            if (Ques != null)
                tmp.AppendFormat("{0}?", Ques.SpellingEx);
            if (ConvQues != null)
                tmp.AppendFormat("->{0}?", ConvQues.SpellingEx);
            if (Items.Count > 0)
            {
                if (Preposition != null)
                    tmp.AppendFormat("{0} ", Preposition);
                tmp.Append(Items[0]);
                for (int i = 1; i < Items.Count; i++)
                {
                    tmp.AppendFormat("{0}{1}", i < (Items.Count - 1) ? ", " : " и ", Items[i]);
                }
            }
            return tmp.ToString();
        }

        public Token BeginToken
        {
            get
            {
                return Items.Count == 0 ? null : Items[0].BeginToken;
            }
        }

        /// <summary>
        /// Scans the items backwards and returns the first non-null end token. A trailing item
        /// without tokens therefore does not hide the end of earlier items.
        /// </summary>
        public Token EndToken
        {
            get
            {
                if (Items.Count == 0)
                    return null;
                for (int i = Items.Count - 1; i >= 0; i--)
                {
                    Token t = Items[i].EndToken;
                    if (t != null)
                        return t;
                }
                return null;
            }
        }

        /// <summary>
        /// Both character positions fall back to 0 for a group without tokens, so CompareTo sorts
        /// such groups as if they started at position 0.
        /// </summary>
        public int BeginChar
        {
            get
            {
                Token t = this.BeginToken;
                return t == null ? 0 : t.BeginChar;
            }
        }

        public int EndChar
        {
            get
            {
                Token t = this.EndToken;
                return t == null ? 0 : t.EndChar;
            }
        }

        /// <summary>
        /// Normal form of the first item's noun preposition, or null. Later items' prepositions are
        /// ignored.
        /// </summary>
        public string Preposition
        {
            get
            {
                return (Items.Count > 0 && Items[0].Noun != null && Items[0].Noun.Preposition != null ? Items[0].Noun.Preposition.Normal : null);
            }
        }

        public string KeyWord
        {
            get
            {
                if (Items.Count > 0)
                    return Items[0].KeyWord;
                return null;
            }
        }

        /// <summary>
        /// True when any item is special. MergeWithNext refuses to mix special and non-special
        /// groups, and CreateReferents emits special groups as a single part referent.
        /// </summary>
        public bool IsSpecial
        {
            get
            {
                foreach (ObjItem it in Items)
                {
                    if (it.IsSpecial)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Takes the first non-null abstract question among the items, in item order.
        /// </summary>
        public string AbstractQuestion
        {
            get
            {
                foreach (ObjItem it in Items)
                {
                    string r = it.AbstractQuestion;
                    if (r != null)
                        return r;
                }
                return null;
            }
        }

        public Referent Refer
        {
            get
            {
                if (Items.Count > 0)
                    return Items[0].Refer;
                return null;
            }
        }

        /// <summary>
        /// True when the first item's referent has the type name DECREEPART. TryParse skips such
        /// acts when it looks for the noun a participle modifies.
        /// </summary>
        public bool IsDecreePart
        {
            get
            {
                return Refer != null && Refer.TypeName == "DECREEPART";
            }
        }

        /// <summary>
        /// Agent and Pacient return the first link with the matching role. They depend on Links
        /// having been filled, as TryParse does before reading Pacient.
        /// </summary>
        public Semantic.Core.SemanticLink Agent
        {
            get
            {
                if (Links == null)
                    return null;
                foreach (Semantic.Core.SemanticLink li in Links)
                {
                    if (li.Role == Semantic.Core.SemanticRole.Agent)
                        return li;
                }
                return null;
            }
        }

        public Semantic.Core.SemanticLink Pacient
        {
            get
            {
                if (Links == null)
                    return null;
                foreach (Semantic.Core.SemanticLink li in Links)
                {
                    if (li.Role == Semantic.Core.SemanticRole.Pacient)
                        return li;
                }
                return null;
            }
        }

        /// <summary>
        /// Appends referent tokens for this group to res and links them to the predicate pr. The
        /// result is either one part referent for the whole span, or an actant that holds one
        /// object per result variant of every item, together with part referents for clauses and
        /// inner nouns.
        /// </summary>
        public void CreateReferents(List<ReferentToken> res, LawPredicateReferent pr, bool ontoRegime = false)
        {
            if (BeginToken == null || EndToken == null)
                return;
            // With no question at all, or with any special item, and outside ontoRegime, the whole
            // span becomes a single part referent. That referent is put into pr's REF slot when pr
            // is given, and no actant is created. The && binds tighter, so the test reads: both
            // questions null, or IsSpecial.
            if ((Ques == null && ConvQues == null || IsSpecial) && !ontoRegime)
            {
                MetaToken mt = new MetaToken(BeginToken, EndToken);
                LawObjectReferent objRef = LawHelper.CreatePartReferent(mt);
                if (objRef != null)
                {
                    if (pr != null)
                        pr.AddSlot("REF", objRef, false, 0);
                    res.Add(new ReferentToken(objRef, mt.BeginToken, mt.EndToken, null));
                }
                return;
            }
            // cas and prep are the case and preposition later applied to every object's spelling.
            // ConvQues sets them first, and a preposition found on a noun phrase may fill them
            // later, which also affects the items that follow.
            MorphCase cas = null;
            string prep = null;
            LawActantReferent act = new LawActantReferent();
            if (IsAgent)
                act.IsAgent = true;
            if (ConvQues != null)
            {
                cas = ConvQues.Case;
                prep = ConvQues.Preposition;
                act.Question = ConvQues.SpellingEx;
            }
            else if (Ques != null)
            {
                act.Question = Ques.SpellingEx;
                // Ques contributes its preposition only when the group's own first noun has none,
                // so the preposition is not doubled.
                if (Ques.Preposition != null && Preposition == null)
                    prep = Ques.Preposition;
            }
            // The actant is added to res before its objects. The objects reach it later through
            // OBJ slots.
            res.Add(new ReferentToken(act, BeginToken, EndToken, null));
            string absQues = AbstractQuestion;
            if (absQues != null)
            {
                if (act.Question == null)
                    act.Question = absQues;
                else
                {
                    // Merges the abstract question into the existing question. A slash at index 0
                    // counts as no slash. Examples: "A/B" with "C" gives "A/C"; "A/B" with an
                    // empty abstract question gives "A"; "A" with "C" gives "A/C".
                    int p = act.Question.IndexOf('/');
                    if (p > 0)
                    {
                        if (absQues.Length > 0)
                            act.Question = act.Question.Substring(0, p + 1) + absQues;
                        else
                            act.Question = act.Question.Substring(0, p);
                    }
                    else
                        act.Question = act.Question + "/" + absQues;
                }
            }
            // For a pure adjective group that is not an agent, any earlier question is replaced by
            // the fixed literal.
            if (IsPureAdjective && !IsAgent)
                act.Question = "какой";
            // Collects the inner-noun referents across all items. The list is never cleared, so
            // each object later receives REF slots for every inner noun gathered so far, including
            // those from earlier items.
            List<LawObjectReferent> internals = new List<LawObjectReferent>();
            foreach (ObjItem it in Items)
            {
                // Each item can yield several result variants. Every variant with tokens becomes
                // its own object.
                List<ResVar> vars = it.GetAllResVars();
                bool plural = false;
                // itPrep starts from prep as it stands when this item begins, and the first
                // token's preposition handling may then change it.
                string itPrep = prep;
                foreach (ResVar rv in vars)
                {
                    // The variant's parts are merged before referents are made for them.
                    rv.MergeParts();
                    foreach (Verb part in rv.Parts)
                    {
                        // A part already tagged with a referent gets no second referent.
                        if (part.Tag is LawObjectReferent)
                            continue;
                        LawObjectReferent pref = LawHelper.CreatePartReferent(part);
                        if (pref == null)
                            continue;
                        // Parts marked AttachToRoot go straight to the predicate. In a
                        // non-ignorable group, the other parts are tagged so that the loop near
                        // the end can attach them to this variant's object. In an ignorable group
                        // those parts are emitted but linked to nothing.
                        if (part.AttachToRoot)
                        {
                            if (pr != null)
                                pr.AddSlot("REF", pref, false, 0);
                        }
                        else if (!Ignorable)
                        {
                            pref.Tag = pref;
                            part.Tag = pref;
                        }
                        res.Add(new ReferentToken(pref, part.BeginToken, part.EndToken, null));
                    }
                    // Ignorable groups stop here, after the part referents, and produce no
                    // objects.
                    if (Ignorable)
                        continue;
                    List<MetaToken> toks = rv.Toks;
                    LawObjectReferent obj = new LawObjectReferent();
                    // spel builds the spelling with anaphors resolved, spelOrig the text as
                    // written, and formal a list of normal forms separated by semicolons, with
                    // prepositions in brackets.
                    StringBuilder spel = new StringBuilder();
                    StringBuilder spelOrig = new StringBuilder();
                    StringBuilder formal = new StringBuilder();
                    bool doubt = false;
                    for (int k = 0; k < toks.Count; k++)
                    {
                        // The normal form is singular. For a later token whose end reads as СУД,
                        // the СУДНО form is replaced by СУД.
                        string norm = toks[k].GetNormalCaseText(null, MorphNumber.Singular, MorphGender.Undefined, false);
                        if (norm == "СУДНО" && k > 0 && toks[k].EndToken.IsValue("СУД", null))
                            norm = "СУД";
                        string txt;
                        GetTextAttr attr = GetTextAttr.KeepRegister | GetTextAttr.KeepQuotes;
                        NounPhraseToken npt = toks[k] as NounPhraseToken;
                        string tokPrep = null;
                        // The first token, when it is a plain noun phrase, decides the number, the
                        // preposition and the starting text of the spelling.
                        if (k == 0 && npt != null)
                        {
                            Token t0 = toks[k].BeginToken;
                            plural = (npt.Morph.Number & MorphNumber.Plural) == MorphNumber.Plural;
                            // A plural-capable phrase counts as singular when any of its singular
                            // word forms shares a case with Ques.Case. A form that is ambiguous
                            // between singular and plural therefore follows the singular reading
                            // when that reading fits the question.
                            if (plural && npt.Morph.Number != MorphNumber.Plural && Ques != null && Ques.Case != null)
                            {
                                foreach (MorphBaseInfo wf in npt.Morph.Items)
                                {
                                    if (!(wf.Case & Ques.Case).IsUndefined && wf.Number == MorphNumber.Singular)
                                    {
                                        plural = false;
                                        break;
                                    }
                                }
                            }
                            // Preposition rules, in order. If the phrase has a preposition but
                            // ConvQues has none, the text starts after the preposition. If
                            // ConvQues supplies a preposition the phrase lacks, that one is used.
                            // Otherwise, without ConvQues, Ques's preposition applies when the
                            // phrase has none or only the item's ExPreposition.
                            if (npt.Preposition != null && ConvQues != null && ConvQues.Preposition == null)
                                t0 = npt.Preposition.EndToken.Next;
                            else if (npt.Preposition == null && ConvQues != null && ConvQues.Preposition != null)
                                itPrep = ConvQues.Preposition;
                            else if ((npt.Preposition == null || npt.Preposition == it.ExPreposition) && ConvQues == null && Ques != null && Ques.Preposition != null)
                                itPrep = Ques.Preposition;
                            // A phrase with one adjective placed before it is normalised in the
                            // chosen number and lowercased. Unless the question is the
                            // BaseNominative instance, it is then inflected to the question's
                            // case.
                            if (npt.Adjectives.Count == 1 && npt.Adjectives[0].EndChar < npt.BeginChar)
                            {
                                txt = npt.GetNormalCaseText(null, plural ? MorphNumber.Plural : MorphNumber.Singular, MorphGender.Undefined, false).ToLower();
                                if (Ques != null && Ques != Semantic.Utils.ControlModelQuestion.BaseNominative)
                                    txt = MiscHelper.GetTextMorphVarByCase(txt, Ques.Case, plural);
                            }
                            else
                            {
                                // Otherwise the raw text is taken from t0, keeping letter case and
                                // quotes.
                                txt = MiscHelper.GetTextValue(t0, toks[k].EndToken, attr);
                                // An inner noun is cut out of the text: the text before it and
                                // after it are joined by a space and trimmed. The inner noun gets
                                // its own part referent, tagged with itself, which is emitted and
                                // remembered in internals.
                                if (npt.InternalNoun != null)
                                {
                                    txt = "";
                                    if (t0.EndChar < npt.InternalNoun.BeginChar)
                                        txt = MiscHelper.GetTextValue(t0, npt.InternalNoun.BeginToken.Previous, attr);
                                    txt = string.Format("{0} {1}", txt, MiscHelper.GetTextValue(npt.InternalNoun.EndToken.Next, toks[k].EndToken, attr)).Trim();
                                    LawObjectReferent inner = LawHelper.CreatePartReferent(npt.InternalNoun);
                                    if (inner != null)
                                    {
                                        inner.Tag = inner;
                                        npt.InternalNoun.Tag = inner;
                                        internals.Add(inner);
                                        res.Add(new ReferentToken(inner, npt.InternalNoun.BeginToken, npt.InternalNoun.EndToken, null));
                                    }
                                }
                                // A preposition written before the phrase becomes the group-wide
                                // prep, with the case taken from Ques, when no question has
                                // supplied a preposition already.
                                if (prep == null && npt.Preposition != null && npt.Preposition.EndChar < npt.BeginChar && ConvQues == null)
                                {
                                    prep = npt.Preposition.Normal;
                                    cas = Ques.Case;
                                }
                            }
                        }
                        else if (k == 0 && toks[k] is NounPhraseMultivarToken)
                        {
                            // A multivariant first token gets the same singular check on its
                            // source phrase, uses normalised lowercase text, and can supply prep
                            // and cas. Its case is the case governed by the preposition
                            // intersected with the phrase's case, and it is kept only when that
                            // intersection is not empty.
                            npt = (toks[k] as NounPhraseMultivarToken).Source;
                            plural = (npt.Morph.Number & MorphNumber.Plural) == MorphNumber.Plural;
                            if (plural && npt.Morph.Number != MorphNumber.Plural && Ques != null && Ques.Case != null)
                            {
                                foreach (MorphBaseInfo wf in npt.Morph.Items)
                                {
                                    if (!(wf.Case & Ques.Case).IsUndefined && wf.Number == MorphNumber.Singular)
                                    {
                                        plural = false;
                                        break;
                                    }
                                }
                            }
                            txt = toks[k].GetNormalCaseText(null, plural ? MorphNumber.Plural : MorphNumber.Singular, MorphGender.Undefined, false).ToLower();
                            if (npt.Preposition != null)
                            {
                                if (prep == null && cas == null)
                                {
                                    prep = npt.Preposition.Normal;
                                    MorphCase cc = LanguageHelper.GetCaseAfterPreposition(npt.Preposition.Normal);
                                    cc &= npt.Morph.Case;
                                    if (!cc.IsUndefined)
                                        cas = cc;
                                }
                            }
                        }
                        else
                        {
                            // Tokens after the first keep their written text. tokPrep records
                            // their preposition so that formal can show it in brackets.
                            txt = MiscHelper.GetTextValueOfMetaToken(toks[k], attr);
                            if (toks[k] is NounPhraseMultivarToken)
                            {
                                NounPhraseToken src = (toks[k] as NounPhraseMultivarToken).Source;
                                // An inner noun of a multivariant source that has not been tagged
                                // yet gets a bare object referent spelled as its text. This gives
                                // each inner noun at most one referent.
                                if (src.InternalNoun != null && src.InternalNoun.Tag == null)
                                {
                                    LawObjectReferent inner = new LawObjectReferent();
                                    inner.Spelling = MiscHelper.GetTextValueOfMetaToken(src.InternalNoun, attr);
                                    internals.Add(inner);
                                    inner.Tag = inner;
                                    res.Add(new ReferentToken(inner, src.InternalNoun.BeginToken, src.InternalNoun.EndToken, null));
                                    src.InternalNoun.Tag = inner;
                                }
                                if (src.Preposition != null)
                                    tokPrep = src.Preposition.Normal;
                            }
                            else if (toks[k] is NounPhraseToken)
                            {
                                NounPhraseToken np = toks[k] as NounPhraseToken;
                                // A preposition written before a later noun phrase is prefixed to
                                // its text in lowercase.
                                if (np.Preposition != null && np.Preposition.EndChar < np.BeginChar)
                                    txt = string.Format("{0} {1}", np.Preposition.Normal.ToLower(), txt);
                                if (np.Preposition != null)
                                    tokPrep = np.Preposition.Normal;
                            }
                        }
                        if (k > 0)
                        {
                            spel.Append(' ');
                            spelOrig.Append(' ');
                        }
                        // The formal form gets a separator only between parts with a normal form.
                        // Tokens X and Y, the second carrying preposition P, give "X;[P]Y".
                        if (norm != null && formal.Length > 0)
                        {
                            formal.Append(';');
                            if (tokPrep != null)
                                formal.AppendFormat("[{0}]", tokPrep);
                        }
                        NounPhraseToken npa = toks[k] as NounPhraseToken;
                        // The object is marked doubtful when an anaphoric word outside the listed
                        // set is present, or when the phrase ends in a dictionary pronoun other
                        // than the three listed.
                        if (npa != null && npa.Anafor != null)
                        {
                            Token anaf = npa.Anafor;
                            if (!(anaf.IsValue("ЛЮБОЙ", null) || anaf.IsValue("ИНОЙ", null) || anaf.IsValue("ДРУГОЙ", null) || anaf.IsValue("ВСЯКИЙ", null) || anaf.IsValue("СВОЙ", null) || anaf.IsValue("ТАКОЙ", null) || anaf.IsValue("КАЖДЫЙ", null) || anaf.IsValue("ВЕСЬ", null) || anaf.IsValue("НИКТО", null) || anaf.IsValue("НИЧТО", null)))
                                doubt = true;
                        }
                        if (npt != null && npt.EndToken.GetMorphClassInDictionary().IsPronoun)
                        {
                            if (!(npt.EndToken.IsValue("КАЖДЫЙ", null) || npt.EndToken.IsValue("ДАННЫЙ", null) || npt.EndToken.IsValue("САМ", null)))
                                doubt = true;
                        }
                        // Resolves an anaphor. The pronoun is removed from the text, the
                        // antecedent's text is appended at the end, and formal records the
                        // antecedent's normal form, preceded by the phrase's own normal form when
                        // the anaphor was one of its adjectives.
                        if (npa != null && npa.Anafor != null && npa.AnaforaRef != null)
                        {
                            Token anaf = npa.Anafor;
                            int adjInd = -1;
                            for (int ai = 0; ai < npa.Adjectives.Count; ai++)
                            {
                                if (npa.Adjectives[ai].BeginChar == anaf.BeginChar)
                                {
                                    adjInd = ai;
                                    break;
                                }
                            }
                            // When the anaphor is one of the adjectives, the normal form leaves
                            // that adjective out.
                            if (adjInd >= 0)
                                norm = npa.GetNormalCaseTextWithoutAdjective(adjInd);
                            else
                                norm = toks[k].GetNormalCaseText(null, MorphNumber.Singular, MorphGender.Undefined, false);
                            string anafNorm = anaf.GetNormalCaseText(MorphClass.Pronoun, MorphNumber.Undefined, MorphGender.Undefined, false);
                            npt = npa.AnaforaRef;
                            bool refPlural = anaf.Morph.Number == MorphNumber.Plural;
                            // The token text is analysed again on its own, so character positions
                            // below refer to txt itself. The pronoun is found by matching its
                            // normal form.
                            AnalysisResult ar = ProcessorService.EmptyProcessor.Process(new SourceOfAnalysis(txt), null, null);
                            spelOrig.Append(txt);
                            bool found = false;
                            for (Token tt = ar.FirstToken; tt != null; tt = tt.Next)
                            {
                                if (!tt.IsValue(anafNorm, null))
                                    continue;
                                // With txt "A B C" and B as the pronoun, spel gets "A " and then
                                // "C", giving "A C", and the antecedent is appended after a space.
                                if (tt != ar.FirstToken)
                                    spel.AppendFormat("{0} ", txt.Substring(0, tt.Previous.EndChar + 1));
                                if (tt.Next != null)
                                    spel.Append(txt.Substring(tt.Next.BeginChar));
                                string refTxt = null;
                                // The antecedent is put in genitive when the anaphor was an
                                // adjective, or when it ends a later token that has no
                                // preposition. It is put in the phrase's case when a preposition
                                // is present. If inflection yields nothing, its plain normal form
                                // is used.
                                if (adjInd >= 0 || (npa.Anafor == npa.EndToken && k > 0 && npa.Preposition == null))
                                    refTxt = MiscHelper.GetTextMorphVarByCase(npt.GetNormalCaseText(null, MorphNumber.Undefined, MorphGender.Undefined, false), MorphCase.Genitive, refPlural);
                                else if (npa.Preposition != null)
                                    refTxt = MiscHelper.GetTextMorphVarByCase(npt.GetNormalCaseText(null, MorphNumber.Undefined, MorphGender.Undefined, false), npa.Morph.Case, refPlural);
                                if (refTxt == null)
                                    refTxt = npt.GetNormalCaseText(null, MorphNumber.Undefined, MorphGender.Undefined, false);
                                if (spel.Length > 0 && spel[spel.Length - 1] != ' ')
                                    spel.Append(' ');
                                spel.Append(refTxt.ToLower());
                                if (adjInd >= 0)
                                    formal.AppendFormat("{0};{1}", norm, npt.GetNormalCaseText(null, MorphNumber.Singular, MorphGender.Undefined, false));
                                else
                                    formal.Append(npt.GetNormalCaseText(null, MorphNumber.Singular, MorphGender.Undefined, false));
                                found = true;
                                // A resolved anaphor in the first token takes its case and
                                // preposition from Ques when no case has been set yet.
                                if (k == 0 && cas == null && Ques != null)
                                {
                                    cas = Ques.Case;
                                    itPrep = Ques.Preposition;
                                }
                                break;
                            }
                            // If the pronoun was not found in the text, the whole text is kept and
                            // the genitive antecedent is appended.
                            if (!found)
                            {
                                string refTxt = MiscHelper.GetTextMorphVarByCase(npt.GetNormalCaseText(null, MorphNumber.Undefined, MorphGender.Undefined, false), MorphCase.Genitive, refPlural);
                                if (refTxt == null)
                                    refTxt = npt.GetNormalCaseText(null, MorphNumber.Undefined, MorphGender.Undefined, false);
                                spel.AppendFormat("{0} {1}", txt, refTxt.ToLower());
                                formal.AppendFormat("{0};{1}", norm, npt.GetNormalCaseText(null, MorphNumber.Singular, MorphGender.Undefined, false));
                            }
                            // Skips the plain append below. spelOrig already received the text
                            // before the search.
                            continue;
                        }
                        spel.Append(txt);
                        spelOrig.Append(txt);
                        if (norm != null)
                            formal.Append(norm);
                    }
                    // A variant without tokens yields no object. The object built above is
                    // discarded.
                    if (toks.Count == 0)
                        continue;
                    // The corrected spelling is inflected as a whole to cas in the chosen number.
                    // prep is prefixed unless the text already starts with it, ignoring case, and
                    // it is always bracketed at the front of formal.
                    string str = LawHelper.CorrectText(spel.ToString(), toks[0].BeginToken);
                    if (cas != null)
                    {
                        str = MiscHelper.GetTextMorphVarByCase(str, cas, plural);
                        if (prep != null)
                        {
                            if (!str.StartsWith(prep + " ", StringComparison.OrdinalIgnoreCase))
                                str = string.Format("{0} {1}", prep.ToLower(), str);
                            formal.Insert(0, string.Format("[{0}]", prep));
                        }
                    }
                    else if (itPrep != null)
                    {
                        str = string.Format("{0} {1}", itPrep.ToLower(), str);
                        formal.Insert(0, string.Format("[{0}]", itPrep));
                    }
                    else if (Preposition != null)
                        formal.Insert(0, string.Format("[{0}]", Preposition));
                    obj.Spelling = str;
                    if (doubt)
                        obj.IsDoubt = true;
                    // When anaphora changed the spelling, the original text gets the same
                    // correction, case and preposition treatment and is stored as an extra
                    // SPELLING slot.
                    if (spelOrig.ToString() != spel.ToString())
                    {
                        str = LawHelper.CorrectText(spelOrig.ToString(), toks[0].BeginToken);
                        if (cas != null)
                        {
                            str = MiscHelper.GetTextMorphVarByCase(str, cas, plural);
                            if (prep != null)
                            {
                                if (!str.StartsWith(prep + " ", StringComparison.OrdinalIgnoreCase))
                                    str = string.Format("{0} {1}", prep.ToLower(), str);
                            }
                        }
                        else if (itPrep != null)
                            str = string.Format("{0} {1}", itPrep.ToLower(), str);
                        obj.AddSlot("SPELLING", str, false, 0);
                    }
                    if (formal.Length > 0)
                        obj.Formal = formal.ToString();
                    // The object links every inner-noun referent collected so far, and every part
                    // of this variant that was tagged with a referent.
                    foreach (LawObjectReferent r in internals)
                    {
                        obj.AddSlot("REF", r, false, 0);
                    }
                    foreach (Verb part in rv.Parts)
                    {
                        if (part.Tag is LawObjectReferent)
                            obj.AddSlot("REF", part.Tag, false, 0);
                    }
                    // The object's token spans from the variant's first token to its last, and the
                    // object becomes an OBJ of the actant.
                    res.Add(new ReferentToken(obj, toks[0].BeginToken, toks[toks.Count - 1].EndToken, null));
                    act.AddSlot("OBJ", obj, false, 0);
                }
            }
        }

        /// <summary>
        /// Depth-first search for the group holding an item with this keyword. Each item is checked
        /// before its Next subtree and then its Next2 subtree. It returns the owning group, not the
        /// item.
        /// </summary>
        public Objs FindObjByKeyword(string kw)
        {
            foreach (ObjItem it in Items)
            {
                if (it.KeyWord == kw)
                    return this;
                if (it.Next != null)
                {
                    Objs r = it.Next.FindObjByKeyword(kw);
                    if (r != null)
                        return r;
                }
                if (it.Next2 != null)
                {
                    Objs r = it.Next2.FindObjByKeyword(kw);
                    if (r != null)
                        return r;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks for a local synonym written right after an item's noun or after an item's clause,
        /// and sets the synonym's Tag to the group it names. stack holds the groups on the path
        /// from the outer group down to this one.
        /// </summary>
        public Objs TryCreateSynonym(List<Objs> stack = null)
        {
            foreach (ObjItem it in Items)
            {
                Objs syn = null;
                if (it.Noun != null)
                    syn = LawHelper.TryParseLocSyn(it.Noun.EndToken.Next);
                if (syn != null)
                {
                    syn.Tag2 = it.Noun.EndToken.Next.Next;
                    // The synonym names this group when there is no outer path or when the
                    // keywords match. Otherwise it names an outer group with the same keyword, or
                    // a group found by keyword under the outermost group that starts earlier than
                    // the synonym, or failing that the outermost group itself.
                    if (stack == null || stack.Count == 0 || it.KeyWord == syn.KeyWord)
                    {
                        syn.Tag = this;
                        return syn;
                    }
                    foreach (Objs s in stack)
                    {
                        if (syn.KeyWord == s.KeyWord)
                        {
                            syn.Tag = s;
                            return syn;
                        }
                    }
                    Objs old = stack[0].FindObjByKeyword(syn.KeyWord);
                    if (old != null && old.BeginChar < syn.BeginChar)
                    {
                        syn.Tag = old;
                        return syn;
                    }
                    syn.Tag = stack[0];
                    return syn;
                }
                // Before each recursive call, this group is pushed onto stack. It is popped when
                // nothing is found, so on return stack again matches the path.
                if (it.Next != null)
                {
                    if (stack == null)
                        stack = new List<Objs>();
                    stack.Add(this);
                    syn = it.Next.TryCreateSynonym(stack);
                    if (syn != null)
                        return syn;
                    stack.RemoveAt(stack.Count - 1);
                }
                if (it.Next2 != null)
                {
                    if (stack == null)
                        stack = new List<Objs>();
                    stack.Add(this);
                    syn = it.Next2.TryCreateSynonym(stack);
                    if (syn != null)
                        return syn;
                    stack.RemoveAt(stack.Count - 1);
                }
                // A synonym after an item's clause uses the same fallback chain, except that it
                // skips the keyword match against the item itself and against the intermediate
                // groups on stack.
                if (it.EndToken != null && it.Parts.Count > 0)
                {
                    syn = LawHelper.TryParseLocSyn(it.EndToken.Next);
                    if (syn != null)
                    {
                        syn.Tag2 = it.EndToken.Next.Next;
                        if (stack == null || stack.Count == 0)
                        {
                            syn.Tag = this;
                            return syn;
                        }
                        Objs old = stack[0].FindObjByKeyword(syn.KeyWord);
                        if (old != null && old.BeginChar < syn.BeginChar)
                        {
                            syn.Tag = old;
                            return syn;
                        }
                        syn.Tag = stack[0];
                        return syn;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps the link with the highest Rank among the items. On a tie the earlier item wins,
        /// because the comparison is strict.
        /// </summary>
        public Semantic.Core.SemanticLink CalcLink(object next)
        {
            Semantic.Core.SemanticLink best = null;
            foreach (ObjItem it in Items)
            {
                Semantic.Core.SemanticLink li = it.CalcLink(next);
                if (li != null)
                {
                    if (best == null || best.Rank < li.Rank)
                        best = li;
                }
            }
            return best;
        }
        /// <summary>
        /// Returns 2 when some item's noun ends in СРОК and the number's first unit is of Time
        /// kind, and -1 otherwise, including for null input or an empty group.
        /// </summary>
        public int CanBeNext(Measure.Internal.NumbersWithUnitToken num)
        {
            if (num == null || Items.Count == 0)
                return -1;
            foreach (ObjItem it in Items)
            {
                Measure.MeasureKind mk = Measure.MeasureKind.Undefined;
                if (num.Units.Count > 0)
                    mk = num.Units[0].Unit.Kind;
                if (it.Noun != null)
                {
                    if (it.Noun.EndToken.IsValue("СРОК", null) && mk == Measure.MeasureKind.Time)
                        return 2;
                }
            }
            return -1;
        }

        /// <summary>
        /// Succeeds if any item can take noun as a dependent. When prep's preposition is given and
        /// noun has none, the noun is tried a second time with that preposition borrowed, then
        /// reset to null. The reset restores the noun because its preposition was null before.
        /// </summary>
        public bool CanBeNext(NounPhraseToken noun, NounPhraseToken prep = null)
        {
            foreach (ObjItem it in Items)
            {
                if (it.CanBeNext(noun))
                    return true;
                if (prep != null && prep.Preposition != null && noun.Preposition == null)
                {
                    noun.Preposition = prep.Preposition;
                    bool ok = it.CanBeNext(noun);
                    noun.Preposition = null;
                    if (ok)
                        return true;
                }
            }
            return false;
        }
        public bool CanBeNextInf(VerbPhraseToken v)
        {
            foreach (ObjItem it in Items)
            {
                if (it.CanBeNextInf(v))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks whether this group agrees with the word that starts a participle clause. A verb
        /// is tested through its first verb's morphology; a noun through its first token and, if
        /// that fails, its first adjective's last token.
        /// </summary>
        public bool CanBeNounForPart(LawItemToken it)
        {
            if (it.Verb != null)
                return _canBeNounForPart(it.Verb.FirstVerb.Morph);
            if (it.Noun != null)
            {
                if (_canBeNounForPart(it.Noun.BeginToken.Morph))
                    return true;
                if (it.Noun.Adjectives.Count > 0)
                {
                    if (_canBeNounForPart(it.Noun.Adjectives[0].EndToken.Morph))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Case, gender and number must each overlap whenever both sides define them, with three
        /// allowed exceptions. A nominative form matches an accusative group whose gender is not
        /// Feminie. A masculine form matches a neuter group. A plural form matches when a comma or
        /// and comes right before the group.
        /// </summary>
        bool _canBeNounForPart(MorphBaseInfo mv)
        {
            if (!Morph.Case.IsUndefined && !mv.Case.IsUndefined)
            {
                if ((Morph.Case & mv.Case).IsUndefined)
                {
                    if (mv.Case.IsNominative && Morph.Case.IsAccusative && Morph.Gender != MorphGender.Feminie)
                    {
                    }
                    else
                        return false;
                }
            }
            if (Morph.Gender != MorphGender.Undefined && mv.Gender != MorphGender.Undefined)
            {
                if ((Morph.Gender & mv.Gender) == 0)
                {
                    if (Morph.Gender == MorphGender.Neuter && (mv.Gender & MorphGender.Masculine) != 0)
                    {
                    }
                    else
                        return false;
                }
            }
            if (Morph.Number != MorphNumber.Undefined && mv.Number != MorphNumber.Undefined)
            {
                if ((Morph.Number & mv.Number) == 0)
                {
                    if (mv.Number == MorphNumber.Plural && this.BeginToken != null && this.BeginToken.Previous != null && this.BeginToken.Previous.IsCommaAnd)
                    {
                    }
                    else
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Parses one group starting at its[i], recursing for its dependents. It returns null when
        /// nothing fits and otherwise leaves i on the last token consumed.
        /// </summary>
        public static Objs TryParse(List<LawItemToken> its, ref int i, LawStack st)
        {
            if (i >= its.Count)
                return null;
            // Nesting deeper than level 20 stops the recursion.
            if (st.Level > 20)
                return null;
            LawItemToken it = its[i];
            // A dummy token becomes a group with only a Misc item and takes no dependents.
            if (it.Dummy != null)
                return new Objs(it.Dummy);
            if (it.Noun == null && it.Num == null && !it.IsParticiple)
                return null;
            Objs res = new Objs();
            // A participle with no noun or no adjectives may begin a participle clause that
            // follows its noun. ok decides whether to try that reading.
            if (it.IsParticiple && (it.Noun == null || it.Noun.Adjectives.Count == 0))
            {
                bool ok = true;
                // If the participle ends the list or a conjunction follows, the reading is kept
                // only when a chain of conjunction plus participle pairs contains an and or an or.
                // For example participle, comma, participle, и, participle passes: j steps by two
                // over each pair and stops at the non-comma conjunction.
                if (i + 1 >= its.Count || its[i + 1].Conj != null)
                {
                    ok = false;
                    for (int j = i + 1; j < (its.Count - 1); j++)
                    {
                        if (its[j].Conj == null)
                            break;
                        if (!its[j].IsCommaAnd && !its[j].IsOr)
                            break;
                        if (!its[j + 1].IsParticiple)
                            break;
                        if (!its[j].IsComma)
                        {
                            ok = true;
                            break;
                        }
                        j++;
                    }
                }
                // A participle phrase ending in ДАННЫЙ keeps this reading only when a conjunction
                // comes right before it.
                if (ok && it.Noun != null && it.Noun.EndToken.IsValue("ДАННЫЙ", null))
                {
                    if (i > 0 && its[i - 1].Conj != null)
                    {
                    }
                    else
                        ok = false;
                }
                if (ok)
                {
                    // Parses the participle with its arguments on a copy of the index. The acts of
                    // its last listed verb are then searched for the noun the participle modifies.
                    int ii = i;
                    Verb vrb = Verb.TryParse(its, ref ii, st, false, true);
                    if (vrb == null)
                        return null;
                    Verb last = vrb;
                    if (vrb.ListVerbs.Count > 0)
                        last = vrb.ListVerbs[vrb.ListVerbs.Count - 1];
                    // cou counts noun-headed groups seen while walking the acts. It is not reset
                    // between acts.
                    int cou = 0;
                    for (int vi = 0; vi < last.Acts.Count; vi++)
                    {
                        Objs v = last.Acts[vi];
                        if (!last.IsAfter(v))
                            continue;
                        if (v.IsDecreePart)
                            continue;
                        Objs part = null;
                        Objs partPrev = null;
                        Objs vv = v;
                        // Walks one act's chain of dependents and keeps as part the group that
                        // agrees with the participle's noun or verb. A group whose preposition
                        // differs from the verb's own preposition is not tested.
                        while (vv != null)
                        {
                            if (vv.Items.Count > 0 && vv.Items[0].Noun != null)
                                cou++;
                            if (vv.Preposition != null && (it.Verb == null || it.Verb.Preposition == null || it.Verb.Preposition.Normal != vv.Preposition))
                            {
                            }
                            else if (vv.Items.Count > 0 && !vv.Morph.Case.IsUndefined)
                            {
                                bool acc = false;
                                if (Semantic.Core.SemanticHelper.CheckMorphAccord(vv.Morph, false, (it.Noun != null ? it.Noun.Morph : it.Verb.LastVerb.Morph), true))
                                    acc = true;
                                else if (vv.Items.Count > 1 && vv.Items[0].Noun != null)
                                {
                                    if (Semantic.Core.SemanticHelper.CheckMorphAccord(vv.Items[0].Noun.Morph, false, (it.Noun != null ? it.Noun.Morph : it.Verb.LastVerb.Morph), true))
                                        acc = true;
                                }
                                if (!acc && st.VerbTok != null && st.VerbTok.IsParticiple && st.VerbTok.Verb != null)
                                {
                                    if (Semantic.Core.SemanticHelper.CheckMorphAccord(vv.Morph, false, st.VerbTok.Verb.Morph, true))
                                        acc = true;
                                }
                                if (acc)
                                {
                                    // A group strongly linked to the previous chain group is that
                                    // group's dependent, so it is not chosen.
                                    if (partPrev != null && LawHelper.CheckStrongLink(partPrev.Items[0].Noun, vv.Items[0].Noun))
                                    {
                                    }
                                    else
                                    {
                                        // If the outer participle verb strongly governs the group
                                        // already chosen but not this one, the earlier choice
                                        // stays.
                                        if (part != null && st.VerbTok != null)
                                        {
                                            if (LawHelper.CheckStrongLink(st.VerbTok.Verb, part.Items[0].Noun) && !LawHelper.CheckStrongLink(st.VerbTok.Verb, vv.Items[0].Noun))
                                                acc = false;
                                        }
                                        if (acc)
                                        {
                                            part = vv;
                                            // When the chosen group hangs off the first item of a
                                            // multi-item previous group, the other items are
                                            // dropped from that previous group. The search ends
                                            // once more than two nouns have been counted.
                                            if (partPrev != null && partPrev.Items.Count > 1 && partPrev.Items[0].Next == vv)
                                                partPrev.Items.RemoveRange(1, partPrev.Items.Count - 1);
                                            if (cou > 2)
                                                break;
                                        }
                                    }
                                }
                            }
                            if (vv.Items.Count == 0)
                                break;
                            partPrev = null;
                            // The walk follows the first item's Next when there is one, and
                            // otherwise the last item's Next. Only the first path records
                            // partPrev.
                            if (vv.Items[0].Next != null)
                            {
                                partPrev = vv;
                                vv = vv.Items[0].Next;
                            }
                            else
                                vv = vv.Items[vv.Items.Count - 1].Next;
                        }
                        if (part == null)
                            continue;
                        // When another agreeing act without a mismatched preposition follows and
                        // fewer than two nouns were counted, this act is skipped in favour of
                        // later ones. It is kept only if the previous chain group strongly links
                        // to that next act or a conjunction follows the chosen group.
                        if (vi + 1 < last.Acts.Count && cou < 2)
                        {
                            Objs next = last.Acts[vi + 1];
                            if (next.Preposition == null || (it.Verb != null && it.Verb.Preposition != null && it.Verb.Preposition.Normal == next.Preposition))
                            {
                                if (next.Items[0].Noun != null && Semantic.Core.SemanticHelper.CheckMorphAccord(next.Morph, false, (it.Noun != null ? it.Noun.Morph : it.Verb.LastVerb.Morph), true))
                                {
                                    if (partPrev != null && LawHelper.CheckStrongLink(partPrev.Items[0].Noun, next.Items[0].Noun))
                                    {
                                    }
                                    else if (ConjunctionHelper.TryParse(part.EndToken.Next) != null)
                                    {
                                    }
                                    else
                                        continue;
                                }
                            }
                        }
                        // The chosen group and everything after it leave the verb's acts. If the
                        // group sat deeper in a chain, it is detached from that chain and only the
                        // later acts are dropped; the group itself becomes the result.
                        if (part == v)
                            last.Acts.RemoveRange(vi, last.Acts.Count - vi);
                        else
                        {
                            v.RemoveNext(part);
                            v = part;
                            if ((vi + 1) < last.Acts.Count)
                                last.Acts.RemoveRange(vi + 1, last.Acts.Count - vi - 1);
                        }
                        // Each item of the result receives the participle and its listed verbs as
                        // parts.
                        foreach (ObjItem oi in v.Items)
                        {
                            oi.Parts.Add(vrb);
                            oi.Parts.AddRange(vrb.ListVerbs);
                        }
                        // For a one-token participle whose chosen noun phrase starts with a
                        // dictionary pronoun, that pronoun moves to the end of the verb, and the
                        // noun loses its first token and first adjective.
                        if (v.Items[0].Noun != null && vrb.BeginToken == vrb.EndToken && v.Items[0].Noun.BeginToken != v.Items[0].Noun.EndToken && v.Items[0].Noun.BeginToken.GetMorphClassInDictionary().IsPronoun)
                        {
                            last.EndToken = v.Items[0].Noun.BeginToken;
                            v.Items[0].Noun.BeginToken = v.Items[0].Noun.BeginToken.Next;
                            if (v.Items[0].Noun.Adjectives.Count > 0)
                                v.Items[0].Noun.Adjectives.RemoveAt(0);
                        }
                        // The noun inherits the token's Prep, or otherwise the participle's
                        // preposition, when it has none of its own.
                        if (it.Prep != null && v.Items[0].Noun.Preposition == null)
                            v.Items[0].Noun.Preposition = it.Prep;
                        if (it.Verb != null && it.Verb.Preposition != null && v.Items[0].Noun.Preposition == null)
                            v.Items[0].Noun.Preposition = it.Verb.Preposition;
                        // i moves to the token ending where the group ends, or to its.Count if
                        // there is none. A group without an end token advances i by one.
                        if (v.EndToken == null)
                            i += 1;
                        else
                        {
                            for (; i < its.Count; i++)
                            {
                                if (its[i].EndToken.EndChar == v.EndToken.EndChar)
                                    break;
                            }
                        }
                        return v;
                    }
                }
            }
            if (it.Noun == null && it.Num == null)
                return null;
            // A number without a noun is returned at once, with no dependents.
            res.Items.Add(new ObjItem() { Noun = it.Noun, Misc = it.Num });
            if (it.Noun == null)
                return res;
            res.Items[0].IsAnimated = it.IsAnimate;
            // The group is marked a pure adjective when the phrase's head noun ends before the
            // phrase begins.
            if (it.Noun.Noun.EndChar < it.Noun.BeginChar)
                res.IsPureAdjective = true;
            res.Morph.Case = it.Noun.Morph.Case;
            res.Morph.Number = it.Noun.Morph.Number;
            res.Morph.Gender = it.Noun.Morph.Gender;
            // InternalMeta is set by the participle lookahead further down on a later noun. Here
            // it becomes a verb part of that noun's group.
            if (it.InternalMeta != null)
                res.Items[0].Parts.Add(new Verb(it.InternalMeta));
            // A group whose keyword repeats that of its immediate parent is rejected, except for
            // ОРГАН.
            if (st.Parents != null)
            {
                if (st.Parents[st.Parents.Count - 1].KeyWord == res.KeyWord)
                {
                    if (res.KeyWord == "ОРГАН")
                    {
                    }
                    else
                        return null;
                }
            }
            // Nested calls get a stack with list parsing enabled and this group as the innermost
            // parent.
            LawStack st1 = new LawStack(st) { IgnoreList = false };
            if (st1.Parents == null)
                st1.Parents = new List<Objs>();
            st1.Parents.Add(res);

            // Absorbs tokens after the head until a strong delimiter, a token that must not attach
            // to the previous one, or an explicit break.
            for (int j = i + 1; j < its.Count; j++)
            {
                it = its[j];
                if (it.StrongDelim || it.DontAttachToPrev)
                    break;
                // A one-token question word opens a clause. Its parts join the first item, and a
                // comma after it is consumed too.
                if (it.IsQues && it.BeginToken == it.EndToken)
                {
                    int k = j;
                    Objs ques = PartsHelper.TryParse(its, ref k, st);
                    if (ques != null)
                    {
                        res.Items[0].Parts.AddRange(ques.Items[0].Parts);
                        j = i = k;
                        if ((j + 1) < its.Count && its[j + 1].IsComma)
                        {
                            j++;
                            i++;
                        }
                        continue;
                    }
                }
                bool decreepart = false;
                // Computes the semantic link from this group to the following noun, or to the
                // number when there is no noun.
                Semantic.Core.SemanticLink li = (it.Num != null && it.Noun == null) ? res.CalcLink(it.Num) : res.CalcLink(it.Noun);
                // With no direct link, a participle right after the head is parsed as a group to
                // compute the link. decreepart notes that this happened.
                if (li == null && it.IsParticiple && j == (i + 1))
                {
                    int k = j;
                    Objs part = TryParse(its, ref k, st1);
                    if (part != null)
                    {
                        li = res.CalcLink(part);
                        decreepart = true;
                    }
                }
                // A group already ending with its last verb part takes no further dependent
                // through a link.
                if (li != null && res.LastPart != null)
                {
                    Verb last = res.LastPart;
                    if (last != null && last.EndToken == res.EndToken)
                        li = null;
                }
                // A dependent is tried when a link exists, in onto regime, or when the token
                // insists on attaching to the previous one.
                if (!(li == null && !st.OntoRegime) || it.AttachToPrev)
                {
                    int k = j;
                    Objs next = TryParse(its, ref k, st1);
                    if (next != null)
                    {
                        // Checks the parents. If an outer parent links to next as an idiom, or as
                        // Strong or Pacient while this link is weaker, next is left to that
                        // parent. Exceptions are the same base non-idiom question, and an
                        // instrumental, prepositionless group under a modelled genitive link,
                        // which also defers. Deferring ends this group's loop.
                        if (st.Parents != null && li != null && !li.Idiom && !it.AttachToPrev)
                        {
                            bool idiom = false;
                            foreach (Objs p in st.Parents)
                            {
                                Semantic.Core.SemanticLink lipar = p.CalcLink(next);
                                if (lipar != null && lipar.Idiom && !li.Idiom)
                                {
                                    idiom = true;
                                    break;
                                }
                                if (lipar != null && (lipar.Role == Semantic.Core.SemanticRole.Strong || lipar.Role == Semantic.Core.SemanticRole.Pacient) &&
                                    li.Role != Semantic.Core.SemanticRole.Strong && li.Role != Semantic.Core.SemanticRole.Pacient)
                                {
                                    if (lipar.Question == li.Question && lipar.Question.IsBase && !lipar.Idiom)
                                    {
                                    }
                                    else
                                    {
                                        idiom = true;
                                        break;
                                    }
                                }
                                if (li.Modelled && lipar != null && !lipar.Modelled && lipar.Role != Semantic.Core.SemanticRole.Common)
                                {
                                    if (p == st.Parents[st.Parents.Count - 1] && 
                                        res.Preposition == null && res.Morph.Case.IsInstrumental && 
                                        li.Question == Semantic.Utils.ControlModelQuestion.BaseGenetive)
                                    {
                                        idiom = true;
                                        break;
                                    }
                                }
                            }
                            if (idiom)
                                break;
                        }
                        // Checks the governing verbs in the same way. An idiomatic verb link, or
                        // one that rule-based checks prefer, makes this group stop so that the
                        // verb takes next.
                        if (st.VerbTok != null && !st.OntoRegime && li != null && !li.Idiom && !it.AttachToPrev)
                        {
                            bool idiom = false;
                            foreach (Verb v in st.Verbs)
                            {
                                Semantic.Core.SemanticLink lipar = v.CalcLink(next);
                                if (lipar == null)
                                    continue;
                                if (lipar.Idiom)
                                {
                                    idiom = true;
                                    break;
                                }
                                // A Common genitive link competes with a verb's accusative Pacient
                                // link. The genitive reading survives only if some other group
                                // already serves as that verb's Pacient: a parent, a list member
                                // or this group, an act without an agent, or the prepositionless
                                // noun right after next. Computing this overwrites those groups'
                                // Links.
                                if (li.Question == Semantic.Utils.ControlModelQuestion.BaseGenetive)
                                {
                                    if (li.Role == Semantic.Core.SemanticRole.Common && lipar.Role == Semantic.Core.SemanticRole.Pacient && lipar.Question == Semantic.Utils.ControlModelQuestion.BaseAccusative)
                                    {
                                        bool ok = false;
                                        if (st.Parents != null)
                                        {
                                            foreach (Objs p in st.Parents)
                                            {
                                                p.Links = v.CalcLinks(p, false);
                                                if (p.Pacient != null)
                                                    ok = true;
                                            }
                                        }
                                        if (ok)
                                            continue;
                                        if (st.List != null)
                                        {
                                            foreach (Objs p in st.List)
                                            {
                                                p.Links = v.CalcLinks(p, false);
                                                if (p.Pacient != null)
                                                    ok = true;
                                            }
                                        }
                                        else
                                        {
                                            res.Links = v.CalcLinks(res, false);
                                            if (res.Pacient != null)
                                                ok = true;
                                        }
                                        if (ok)
                                            continue;
                                        foreach (Objs a in v.Acts)
                                        {
                                            a.Links = v.CalcLinks(a, false);
                                            if (a.Pacient != null && a.Agent == null)
                                            {
                                                ok = true;
                                                break;
                                            }
                                        }
                                        if (ok)
                                            continue;
                                        int jj = k + 1;
                                        if (jj < its.Count && its[jj].Prep == null && its[jj].Noun != null)
                                        {
                                            Objs obj = TryParse(its, ref jj, st);
                                            if (obj != null)
                                            {
                                                obj.Links = v.CalcLinks(obj, false);
                                                if (obj.Pacient != null)
                                                    ok = true;
                                            }
                                        }
                                        if (!ok)
                                        {
                                            idiom = true;
                                            break;
                                        }
                                    }
                                }
                                else if (lipar.Role == Semantic.Core.SemanticRole.Strong && li.Role != Semantic.Core.SemanticRole.Strong)
                                {
                                    // A Strong verb link beats a weaker link from this group,
                                    // unless both use the same question without a preposition.
                                    if (lipar.Question == li.Question && lipar.Question.Preposition == null)
                                    {
                                    }
                                    else
                                    {
                                        idiom = true;
                                        break;
                                    }
                                }
                                else if (li.Role == Semantic.Core.SemanticRole.Common)
                                {
                                    // A Common link from this group yields to any verb link whose
                                    // question has a preposition.
                                    if (lipar.Question.Preposition != null)
                                    {
                                        idiom = true;
                                        break;
                                    }
                                }
                            }
                            if (idiom)
                                break;
                        }
                        // The dependent goes to the last item's Next. If no earlier item has a
                        // dependent yet, all items share it: items A and B plus dependent C give
                        // A.Next = B.Next = C.
                        if (res.Items[res.Items.Count - 1].Next == null)
                        {
                            i = j = k;
                            if (li != null)
                            {
                                if (li.Role != Semantic.Core.SemanticRole.Common || li.Idiom)
                                    next.FixPrev = true;
                            }
                            res.Items[res.Items.Count - 1].Next = next;
                            k = 0;
                            for (; k < (res.Items.Count - 1); k++)
                            {
                                if (res.Items[k].Next != null)
                                    break;
                            }
                            if (k == (res.Items.Count - 1))
                            {
                                k = 0;
                                for (; k < (res.Items.Count - 1); k++) 
                                    res.Items[k].Next = next;
                            }
                        }
                        else if (res.Items.Count == 1 && res.Items[res.Items.Count - 1].Next2 == null)
                        {
                            // A single item that already has a Next takes a second dependent in
                            // Next2. Any further dependent ends the group.
                            if (li != null)
                            {
                                if (li.Role != Semantic.Core.SemanticRole.Common || li.Idiom)
                                    next.FixPrev = true;
                            }
                            res.Items[res.Items.Count - 1].Next2 = next;
                            i = j = k;
                        }
                        else
                            break;
                        continue;
                    }
                }
                // A noun that the innermost parent's first item could take as a dependent ends
                // this group, leaving it for the parent.
                if (it.Noun != null && st.Parents != null && st.Parents[st.Parents.Count - 1].Items[0].CanBeNext(it.Noun))
                    break;
                // A participle after the group either marks a later agreeing noun or becomes a
                // clause. If it was already used for the link, the group ends.
                if (it.IsParticiple)
                {
                    if (decreepart)
                        break;
                    bool vi = false;
                    // Looks ahead for a prepositionless noun that agrees with the participle's
                    // verb form before a finite verb or a strong delimiter. The participle span up
                    // to that noun becomes the noun's InternalMeta, and parsing resumes at the
                    // noun.
                    for (int k = j + 1; k < its.Count; k++)
                    {
                        LawItemToken inn = its[k];
                        if ((inn.Verb != null || inn.VerbNoun != null) && !inn.IsParticiple)
                            break;
                        if (inn.StrongDelim)
                            break;
                        if (inn.Noun != null && inn.Noun.Preposition == null && it.Verb != null)
                        {
                            if (Semantic.Core.SemanticHelper.CheckMorphAccord(inn.Noun.Morph, false, it.Verb.FirstVerb.VerbMorph, true))
                            {
                                inn.InternalMeta = new MetaToken(it.BeginToken, inn.BeginToken.Previous);
                                vi = true;
                                j = k - 1;
                                break;
                            }
                        }
                    }
                    if (vi)
                        continue;
                    int jj = j;
                    // Otherwise the participle clause is parsed and its parts join the first item.
                    Objs next = PartsHelper.TryParse(its, ref jj, st);
                    if (next != null)
                    {
                        res.Items[0].Parts.AddRange(next.Items[0].Parts);
                        j = i = jj;
                        continue;
                    }
                }
                // An infinitive the group can govern becomes a dependent group. Under a single
                // governing verb, or one not ending in an infinitive, it attaches only when a
                // comma precedes it.
                if (it.IsInfinitive && res.CanBeNextInf(it.Verb))
                {
                    if (st.VerbTok != null && st.VerbTok.Verb != null)
                    {
                        if (st.VerbTok.Verb.LastVerb == st.VerbTok.Verb.FirstVerb || !st.VerbTok.Verb.LastVerb.IsVerbInfinitive)
                        {
                            if (j > 0 && its[j - 1].IsComma)
                            {
                            }
                            else
                                break;
                        }
                    }
                    // The infinitive item carries its VerbNoun as Next. The new group fills the
                    // last item's Next, or Next2 if Next is already taken.
                    Objs nex = new Objs();
                    nex.Items.Add(new ObjItem() { Inf = it.Verb });
                    if (it.VerbNoun != null)
                        nex.Items[0].Next = new Objs(it.VerbNoun);
                    if (res.Items[res.Items.Count - 1].Next == null)
                        res.Items[res.Items.Count - 1].Next = nex;
                    else
                        res.Items[res.Items.Count - 1].Next2 = nex;
                    i = j;
                    bool break2 = false;
                    // Parses the object after each infinitive and extends the group across
                    // coordinated infinitives. After a non-comma conjunction one more object is
                    // parsed and the loop ends.
                    for (; j < its.Count; j++)
                    {
                        int jj = j + 1;
                        Objs next = TryParse(its, ref jj, st1);
                        if (next != null)
                        {
                            nex.Items[nex.Items.Count - 1].Next = next;
                            i = j = jj;
                        }
                        if (break2)
                            break;
                        if ((j + 2) < its.Count && (its[j + 1].IsComma || its[j + 1].IsAnd || its[j + 1].IsOr) && its[j + 2].IsInfinitive)
                        {
                            nex.Items.Add(new ObjItem() { Inf = its[j + 1].Verb });
                            if (!its[j + 1].IsComma)
                                break2 = true;
                            j++;
                        }
                        else
                            break;
                    }
                }
                else
                {
                    // A СЛУЧАЙ head followed by an if-clause takes the clause as parts and becomes
                    // ignorable. Inside a parent, the whole parse fails instead.
                    if (it.Conj != null && it.Conj.Typ == ConjunctionType.If)
                    {
                        if (res.Items[0].KeyWord == "СЛУЧАЙ")
                        {
                            int jj = j + 1;
                            Objs next = PartsHelper.TryParse(its, ref jj, st);
                            if (next != null)
                            {
                                if (st.Parents != null)
                                    return null;
                                res.Ignorable = true;
                                res.Items[0].Parts.AddRange(next.Items[0].Parts);
                                j = i = jj;
                                if ((j + 1) < its.Count && its[j + 1].IsComma)
                                {
                                    j++;
                                    i++;
                                }
                                continue;
                            }
                        }
                    }
                    // A clause introduced by an include or except conjunction is attached as
                    // parts, and the remaining checks still run on the same token.
                    if (it.Conj != null && (it.Conj.Typ == ConjunctionType.Include || it.Conj.Typ == ConjunctionType.Except))
                    {
                        int jj = j + 1;
                        Objs next = PartsHelper.TryParse(its, ref jj, st);
                        if (next != null)
                        {
                            res.Items[0].Parts.AddRange(next.Items[0].Parts);
                            j = i = jj;
                        }
                    }
                    // After a comma or a but, decides whether the following tokens form a clause
                    // describing this group rather than a list member: an agreeing participle, a
                    // which-clause up to two nouns ahead, an adverb part, a pronoun with a
                    // participle, or a participle before a decree part.
                    if (it.Conj != null && (it.IsComma || it.Conj.Typ == ConjunctionType.But) && (j + 1) < its.Count && !st.OntoRegime)
                    {
                        bool andpart = false;
                        if (its[j + 1].IsParticiple && res.CanBeNounForPart(its[j + 1]))
                        {
                            andpart = true;
                            // An agreeing multi-token participle phrase that is similar to the
                            // head is treated as a list member, not a clause.
                            if (it.IsComma && its[j + 1].Noun != null && its[j + 1].Noun.BeginToken != its[j + 1].EndToken)
                            {
                                if (Semantic.Core.SemanticHelper.CheckMorphAccord(res.Morph, false, its[j + 1].Noun.Morph, false))
                                {
                                    if (LawHelper.CanBeLike(res.Items[0], new ObjItem() { Noun = its[j + 1].Noun }))
                                        andpart = false;
                                }
                            }
                            else if (it.IsComma)
                            {
                                // After a comma, a list whose last member joins by a non-comma
                                // conjunction and has no parts also means list, not clause.
                                int jj = j;
                                int cou = 0;
                                LawStack st2 = new LawStack(st);
                                if (st2.List == null)
                                    st2.List = new List<Objs>();
                                st2.List.Add(res);
                                List<ObjItem> li1 = ListHelper.TryParse(its, ref jj, ref cou, res, st2);
                                if (li1 != null)
                                {
                                    if (li1[li1.Count - 1].ConjBefore != null && !li1[li1.Count - 1].ConjBefore.IsComma)
                                    {
                                        if (li1[li1.Count - 1].Parts.Count == 0)
                                            andpart = false;
                                    }
                                }
                            }
                        }
                        else if (its[j + 1].IsWhich)
                            andpart = true;
                        else if ((its[j + 1].Noun != null && (j + 2) < its.Count && its[j + 2].IsWhich))
                            andpart = true;
                        else if ((its[j + 1].Noun != null && (j + 4) < its.Count && its[j + 2].IsAnd && its[j + 3].Noun != null && its[j + 4].IsWhich))
                            andpart = true;
                        else if (it.IsComma && PartsHelper.CheckAdverbPart(its, j, st))
                            andpart = true;
                        else if (it.IsComma && its[j + 1].Noun != null && its[j + 1].Noun.EndToken.Morph.Class.IsPronoun && (j + 2) < its.Count && its[j + 2].IsParticiple)
                            andpart = true;
                        else if (it.IsComma && its[j + 1].IsParticiple && (j + 2) < its.Count && its[j + 2].IsDecreePart)
                            andpart = true;
                        if (andpart)
                        {
                            // The clause is parsed with this group on the stack's list, and its
                            // parts join the first item. A comma after it is consumed only when no
                            // list starts there.
                            int jj = j + 1;
                            LawStack st2 = new LawStack(st);
                            if (st2.List == null)
                                st2.List = new List<Objs>();
                            st2.List.Add(res);
                            Objs next = PartsHelper.TryParse(its, ref jj, st2);
                            if (next != null)
                            {
                                res.Items[0].Parts.AddRange(next.Items[0].Parts);
                                j = i = jj;
                                if ((j + 1) < its.Count && its[j + 1].IsComma)
                                {
                                    jj = j + 1;
                                    int cou = 0;
                                    List<ObjItem> m = ListHelper.TryParse(its, ref jj, ref cou, res, st);
                                    if (m == null)
                                    {
                                        j++;
                                        i++;
                                    }
                                }
                                continue;
                            }
                        }
                    }
                    // Comma, and, or, or a hyphen after a decree part may begin a list. The items
                    // ListHelper returns are appended, and the group becomes plural with undefined
                    // gender.
                    if (!st.IgnoreList)
                    {
                        if ((it.Conj != null && (it.IsComma || it.IsAnd || it.IsOr)) ||
                            (it.IsHiphen && res.IsDecreePart))
                        {
                            int jj = j;
                            int cou = 0;
                            List<ObjItem> li1 = ListHelper.TryParse(its, ref jj, ref cou, res, st);
                            if (li1 != null)
                            {
                                res.Morph.Number = MorphNumber.Plural;
                                res.Morph.Gender = MorphGender.Undefined;
                                res.Items.AddRange(li1);
                                i = j = jj;
                                li1 = res.Items;
                                // Lifts into the main list the extra members of a later item's
                                // dependent group of three or more items when they are all nouns,
                                // none is similar to its first member, and their cases fit the
                                // group. They are inserted right after that item.
                                for (int f = 1; f < li1.Count; f++)
                                {
                                    if (li1[f].BeginToken == null)
                                        continue;
                                    // The last item, joined by a non-comma conjunction and with a
                                    // small or missing dependent, stops this redistribution.
                                    if (li1[f].ConjBefore != null && li1[f].ConjBefore.Typ != ConjunctionType.Comma && (f == (li1.Count - 1) && (li1[f].Next == null || li1[f].Next.Items.Count < 3)))
                                        break;
                                    if (li1[f].Next == null || li1[f].Next.Items.Count < 3)
                                        continue;
                                    Objs ls = li1[f].Next;
                                    int ki = 1;
                                    for (; ki < ls.Items.Count; ki++)
                                    {
                                        if (ls.Items[ki].Noun == null)
                                            break;
                                        if (LawHelper.CanBeLike(ls.Items[0], ls.Items[ki]))
                                            break;
                                        if (!ls.Items[ki].Noun.Morph.Case.IsUndefined && !res.Morph.Case.IsUndefined)
                                        {
                                            MorphCase mm = ls.Items[ki].Noun.Morph.Case & res.Morph.Case;
                                            if (mm.IsUndefined)
                                                break;
                                        }
                                    }
                                    if (ki < ls.Items.Count)
                                        continue;
                                    for (ki = 1; ki < ls.Items.Count; ki++)
                                        li1.Insert(f + ki, ls.Items[ki]);
                                    ls.Items.RemoveRange(1, ls.Items.Count - 1);
                                }
                                // Walking backwards, a bare item followed by a simply joined noun
                                // item that has a dependent shares that dependent. Sharing needs a
                                // strong or idiomatic link, or a plain inanimate noun without
                                // adjectives that is not a referent. It stops when the dependent
                                // resembles an earlier item.
                                jj = li1.Count - 2;
                                for (; jj >= 0; jj--)
                                {
                                    if (li1[jj + 1].Next != null && li1[jj].Next == null && li1[jj].Parts.Count == 0 && li1[jj + 1].ConjBefore != null && li1[jj + 1].ConjBefore.IsSimple && li1[jj + 1].Noun != null)
                                    {
                                        bool dif = true;
                                        for (int m = 0; m <= jj; m++)
                                        {
                                            if (LawHelper.CanBeLike(li1[m], li1[jj + 1].Next.Items[0]))
                                                dif = false;
                                        }
                                        if (!dif)
                                            break;
                                        List<Semantic.Core.SemanticLink> links = Semantic.Core.SemanticHelper.TryCreateLinks(li1[jj].Noun, li1[jj + 1].Next.Items[0].Noun, null);
                                        if (links.Count > 0)
                                        {
                                            if ((links[0].Role == Semantic.Core.SemanticRole.Strong || links[0].Idiom) || (li1[jj].Noun.Adjectives.Count == 0 && !li1[jj].IsAnimated && !(li1[jj].Noun.Noun.BeginToken is ReferentToken)))
                                                li1[jj].Next = li1[jj + 1].Next;
                                        }
                                    }
                                }
                                // If only the last item has a dependent, every earlier item can
                                // take it and none resembles it, and no item's keyword appears
                                // among the parents, all items share it.
                                if (li1[0].Next == null && li1[li1.Count - 1].Next != null)
                                {
                                    for (jj = 0; jj < (li1.Count - 1); jj++)
                                    {
                                        if (li1[jj].Next != null)
                                            break;
                                        if (!li1[jj].CanBeNext(li1[li1.Count - 1].Next.Items[0].Noun))
                                            break;
                                        if (LawHelper.CanBeLike(li1[jj], li1[li1.Count - 1].Next.Items[0]))
                                            break;
                                    }
                                    if (jj >= (li1.Count - 1))
                                    {
                                        for (jj = 0; jj < li1.Count; jj++)
                                        {
                                            if (LawHelper.ContainsKeyword(st.Parents, li1[jj].KeyWord))
                                                break;
                                        }
                                        if (jj >= li1.Count)
                                        {
                                            for (jj = 0; jj < (li1.Count - 1); jj++)
                                                li1[jj].Next = li1[li1.Count - 1].Next;
                                        }
                                    }
                                }
                                for (jj = 0; jj < (res.Items.Count - 1); jj++)
                                {
                                    if (res.Items[jj + 1].ConjBefore != null && !res.Items[jj + 1].ConjBefore.IsSimple)
                                        continue;
                                    // A single non-singular adjective on an item is copied to the
                                    // next simply joined bare noun, unless the first item has
                                    // parts, the second has a preposition, or only the second item
                                    // has a dependent.
                                    if (res.Items[jj].Noun != null && res.Items[jj].Noun.Adjectives.Count == 1 && (res.Items[jj].Next == null || res.Items[jj].Next == res.Items[jj + 1].Next) && res.Items[jj].Noun.Adjectives[0].Morph.Number != MorphNumber.Singular)
                                    {
                                        if (res.Items[jj + 1].Noun != null && res.Items[jj + 1].Noun.Adjectives.Count == 0)
                                        {
                                            if (res.Items[jj].Parts.Count == 0 && res.Items[jj + 1].Preposition == null)
                                            {
                                                if (res.Items[jj].Next == null && res.Items[jj + 1].Noun.Adjectives.Count == 0 && res.Items[jj + 1].Next != null)
                                                {
                                                }
                                                else
                                                    res.Items[jj + 1].Noun.Adjectives.Add(res.Items[jj].Noun.Adjectives[0]);
                                            }
                                        }
                                    }
                                    // A preposition carries over as ExPreposition to the next
                                    // prepositionless noun when the case it governs overlaps with
                                    // that noun's case.
                                    if (res.Items[jj].Noun != null && (res.Items[jj].Noun.Preposition != null || res.Items[jj].ExPreposition != null) && res.Items[jj + 1].Noun != null && res.Items[jj + 1].Noun.Preposition == null)
                                    {
                                        PrepositionToken pr = res.Items[jj].ExPreposition;
                                        if (pr == null)
                                            pr = res.Items[jj].Noun.Preposition;
                                        MorphCase cc = LanguageHelper.GetCaseAfterPreposition(pr.Normal);
                                        if (!(cc & res.Items[jj + 1].Noun.Morph.Case).IsUndefined)
                                            res.Items[jj + 1].ExPreposition = pr;
                                    }
                                }
                                jj = res.Items.Count - 2;
                                for (; jj >= 0; jj--)
                                {
                                    // Walking backwards, a bare item takes the parts of the simply
                                    // joined item after it, so a clause after the last member
                                    // covers the earlier members too.
                                    if (res.Items[jj].Next == null && res.Items[jj].Parts.Count == 0 && res.Items[jj + 1].Next == null && res.Items[jj + 1].Parts.Count > 0)
                                    {
                                        if (res.Items[jj + 1].ConjBefore != null && !res.Items[jj + 1].ConjBefore.IsSimple)
                                        {
                                        }
                                        else
                                            res.Items[jj].Parts.AddRange(res.Items[jj + 1].Parts);
                                    }
                                }
                                if (st.Parents == null)
                                {
                                    // At top level, a complex and-conjunction after the list
                                    // followed by a group with a compatible case extends the list
                                    // with that group's items.
                                    if ((j + 1) < its.Count && its[j + 1].IsAnd && its[j + 1].Conj != null && !its[j + 1].Conj.IsSimple)
                                    {
                                        int ii = j + 2;
                                        Objs sec = TryParse(its, ref ii, st);
                                        if (sec != null && sec.Items.Count > 0)
                                        {
                                            if (!(sec.Morph.Case & res.Morph.Case).IsUndefined)
                                            {
                                                res.Items.AddRange(sec.Items);
                                                j = i = ii;
                                            }
                                        }
                                    }
                                }
                                // Inside a parent, a list parse that reports a nonzero count ends
                                // this group.
                                if (cou > 0 && st.Parents != null)
                                {
                                    break;
                                }
                                continue;
                            }
                        }
                    }
                    if (it.Dummy != null)
                    {
                        // A dummy token that starts with a comma followed by an adjective becomes
                        // a verb part holding that token as its act.
                        if (it.Dummy.BeginToken.IsComma && it.Dummy.BeginToken.Next.GetMorphClassInDictionary().IsAdjective)
                        {
                            Verb v = new Verb();
                            v.Acts.Add(new Objs(it.Dummy));
                            res.Items[0].Parts.Add(v);
                            i = j;
                            continue;
                        }
                    }
                    // Any other token ends the group.
                    break;
                }
            }
            return res;
        }

        /// <summary>
        /// Orders groups by start position only, so groups starting at the same character compare
        /// equal whatever their length.
        /// </summary>
        public int CompareTo(Objs other)
        {
            if (this.BeginChar < other.BeginChar)
                return -1;
            if (this.BeginChar > other.BeginChar)
                return 1;
            return 0;
        }
    }
}
