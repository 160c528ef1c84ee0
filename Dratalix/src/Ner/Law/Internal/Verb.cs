/*
 * Builds and interprets one predicate clause of a legal text. TryParse scans a list of
 * LawItemToken from a given index into a Verb tree: a Root verb token, argument groups in Acts,
 * subordinate clauses in Parts, and coordinated verbs in ListVerbs. Correct flattens that tree
 * into a list, copies shared arguments, modal and internal reference between neighbouring verbs,
 * then runs CalculateRoles on each verb in order to pick agent and patient questions through
 * CalcLinks. CreateReferent then emits predicate, part and actant referents. CreatePredicate reads
 * ConvertReflex, which CalculateRoles sets, so the predicate keyword depends on Correct having run
 * first.
 */
namespace Dratalix.Ner.Law.Internal {
    using System.Collections.Generic;
    using System.Linq;
    using System;
    using System.Text;

    /// <summary>
    /// Begin and end are computed from Root, Prefix, Acts and ListVerbs instead of being fixed at
    /// construction, so the span widens as TryParse and Correct attach tokens.
    /// </summary>
    class Verb : Dratalix.Ner.MetaToken
    {
        /// <summary>
        /// Renders the prefix, then the root in angle brackets, then each act and each chained verb
        /// separated by spaces. With prefix P, root R, one act A and one chained verb V the result
        /// is "P &lt;R&gt; A V", where V is rendered recursively in the same format.
        /// </summary>
        public override string ToString()
        {
            StringBuilder tmp = new StringBuilder();
            if (Prefix != null) 
                tmp.AppendFormat("{0} ", Prefix);
            if (Root != null) 
                tmp.AppendFormat("<{0}>", Root.ToString());
            foreach (Objs a in this.Acts) 
            {
                tmp.AppendFormat(" {0}", a);
            }
            foreach (Verb v in this.ListVerbs) 
            {
                tmp.AppendFormat(" {0}", v);
            }
            return tmp.ToString();
        }
        /// <summary>
        /// The prefix wins when present, but a leading comma in it is stepped over so the clause
        /// starts at the word after the comma. Otherwise the root's begin is used, and the first
        /// act replaces it only when that act ends before the root starts. Acts after the first are
        /// never checked, so an act placed ahead of the verb must already sit at index 0.
        /// </summary>
        public override Dratalix.Ner.Token BeginToken
        {
            get
            {
                if (Prefix != null) 
                {
                    if (Prefix.BeginToken.IsComma) 
                        return Prefix.BeginToken.Next;
                    else 
                        return Prefix.BeginToken;
                }
                // Example: root at chars 20-30 and Acts[0] at chars 0-12 gives Acts[0].BeginToken.
                // If Acts[0] sits at chars 35-40, the root's begin is kept. A null root with a
                // non-empty first act also takes the act's begin.
                Dratalix.Ner.Token res = (this.Root == null ? null : this.Root.BeginToken);
                if (Acts.Count > 0 && Acts[0].BeginToken != null) 
                {
                    if (res == null || (Acts[0].BeginToken.EndChar) < res.BeginChar) 
                        res = Acts[0].BeginToken;
                }
                return res;
            }
            set
            {
                // The setter stores the token and refreshes character info, but the getter above
                // recomputes the value and does not read the stored token.
                if (this.m_BeginToken != value && (this.m_BeginToken != this)) 
                {
                    this.m_BeginToken = value;
                    this._RefreshCharsInfo();
                }
            }
        }
        /// <summary>
        /// An explicitly set end wins. Otherwise the last chained verb with an end is used, then
        /// the last act, and the root's end when nothing else supplied one or the root ends later.
        /// </summary>
        public override Dratalix.Ner.Token EndToken
        {
            get
            {
                if (this.m_EndToken != null) 
                    return this.m_EndToken;
                Dratalix.Ner.Token res = null;
                if (ListVerbs.Count > 0) 
                {
                    // The walk runs from the last chained verb backwards and stops at the first
                    // one whose own EndToken is not null. That is a recursive call, so nested
                    // chains are measured too.
                    for (int i = ListVerbs.Count - 1; i >= 0; i--) 
                    {
                        if ((res = ListVerbs[i].EndToken) != null) 
                            break;
                    }
                }
                if (res == null && Acts.Count > 0) 
                    res = Acts[Acts.Count - 1].EndToken;
                if (this.Root != null) 
                {
                    if (res == null || (this.Root.EndChar) > res.EndChar) 
                        res = this.Root.EndToken;
                }
                return res;
            }
            set
            {
                this.m_EndToken = value;
            }
        }
        Dratalix.Ner.Token m_EndToken;
        /// <summary>
        /// Passes null tokens to the base class because both ends are derived from the members
        /// through the overridden properties.
        /// </summary>
        public Verb() : base(null, null, null)
        {
        }
        /// <summary>
        /// Wraps a single meta token as the only act. TryParse uses this to turn a root's internal
        /// reference into a part verb.
        /// </summary>
        public Verb(Dratalix.Ner.MetaToken mt) : base(null, null, null)
        {
            this.Acts.Add(new Objs(mt));
        }
        /// <summary>
        /// The main verb token of the clause. IsAfter, IsBefore, Correct and CalculateRoles
        /// dereference it without a check, so every Verb that reaches them needs a root. TryParse
        /// returns null rather than a rootless Verb.
        /// </summary>
        public LawItemToken Root;
        /// <summary>
        /// A token placed before the clause, such as the comma in front of a subordinate part. Only
        /// BeginToken and ToString read it.
        /// </summary>
        public LawItemToken Prefix;
        /// <summary>
        /// Argument groups of this verb, both before and after the root. Correct and CalculateRoles
        /// reorder, merge, split and clone entries here.
        /// </summary>
        public List<Objs> Acts = new List<Objs>();
        /// <summary>
        /// Subordinate clauses and internal references attached to the verb. CreateReferent turns
        /// each one into a part referent under a REF slot.
        /// </summary>
        public List<Verb> Parts = new List<Verb>();
        /// <summary>
        /// Verbs coordinated with this one. Correct shares acts and modal between them in order,
        /// and CreateReferent recurses into each after the main predicate.
        /// </summary>
        public List<Verb> ListVerbs = new List<Verb>();
        /// <summary>
        /// Dummy tokens collected by TryParse. CreateReferent turns them into REF slots of the
        /// predicate.
        /// </summary>
        public List<Dratalix.Ner.MetaToken> Miscs = new List<Dratalix.Ner.MetaToken>();
        public bool AttachToRoot;
        /// <summary>
        /// Counts acts that end before the root begins and are not forced to the after side. An act
        /// overlapping the root counts on neither side. Root must be non-null.
        /// </summary>
        public int BeforeActsCount
        {
            get
            {
                int res = 0;
                foreach (Objs a in Acts) 
                {
                    if (this.IsBefore(a)) 
                        res++;
                }
                return res;
            }
        }
        /// <summary>
        /// Counts acts that begin after the root ends or are flagged always-after. Together with
        /// BeforeActsCount this lets Correct see which side of the verb already has arguments.
        /// </summary>
        public int AfterActsCount
        {
            get
            {
                int res = 0;
                foreach (Objs a in Acts) 
                {
                    if (this.IsAfter(a)) 
                        res++;
                }
                return res;
            }
        }
        /// <summary>
        /// The IsAlwaysAfterVerb flag overrides position. Correct sets it so that a lone leading
        /// argument of a chained verb is handled as an object.
        /// </summary>
        public bool IsAfter(Objs a)
        {
            return (a.IsAlwaysAfterVerb || a.BeginChar > this.Root.EndChar);
        }
        /// <summary>
        /// Example with the root at chars 10-20: an act at 0-8 is before, one at 25-30 is after,
        /// and one at 15-22 is neither. A flagged act is never before, even at 0-8.
        /// </summary>
        public bool IsBefore(Objs a)
        {
            return (!a.IsAlwaysAfterVerb && a.EndChar < this.Root.BeginChar);
        }
        /// <summary>
        /// Builds a full predicate for the root only to inspect its keyword. A null keyword, or the
        /// bare keyword "быть" that CreatePredicate falls back to when no verb word was found,
        /// counts as empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                LawPredicateReferent v = this.CreatePredicate(this.Root);
                string kw = v.Keyword;
                if (kw == (null) || kw == "быть") 
                    return true;
                return false;
            }
        }
        /// <summary>
        /// Accepts v only when it starts at the token right after this verb's end, or right after a
        /// single conjunction that directly follows that end. Example: "A and B" with this ending
        /// at A merges B, while "A, then B" merges B only if the conjunction parser covers ", then"
        /// as one conjunction. On success v is appended to ListVerbs, and neither span is otherwise
        /// changed.
        /// </summary>
        public bool MergeWithNext(Verb v)
        {
            Dratalix.Ner.Token end = this.EndToken;
            if (end == null || v.BeginToken == null) 
                return false;
            bool ok = false;
            if (end.Next == v.BeginToken) 
                ok = true;
            if (!ok) 
            {
                Dratalix.Ner.Core.ConjunctionToken cnj = Dratalix.Ner.Core.ConjunctionHelper.TryParse(end.Next);
                if (cnj != null) 
                {
                    if (cnj.EndToken.Next == v.BeginToken) 
                        ok = true;
                }
            }
            if (!ok) 
                return false;
            this.ListVerbs.Add(v);
            return true;
        }
        /// <summary>
        /// Asks for links without the fallback mode and prefers the first idiomatic link. Otherwise
        /// it takes the head of the list, which CalcLinks fills so that forced instrument, patient
        /// and agent links come first.
        /// </summary>
        public Dratalix.Semantic.Core.SemanticLink CalcLink(object obj)
        {
            List<Dratalix.Semantic.Core.SemanticLink> li = this.CalcLinks(obj, false);
            if (li == null || li.Count == 0) 
                return null;
            foreach (Dratalix.Semantic.Core.SemanticLink l in li) 
            {
                if (l.Idiom) 
                    return l;
            }
            return li[0];
        }
        /// <summary>
        /// Collects semantic links between the root and obj, which may be an Objs group, an ObjItem
        /// or any meta token. Other types and a null root yield null. A group is replaced by an
        /// abstract slave spanning it, with its preposition and a copy of its morphology, so the
        /// semantic helper sees the group as one dependent. The root's own questions for agent,
        /// patient and instrument then override what the helper found.
        /// </summary>
        public List<Dratalix.Semantic.Core.SemanticLink> CalcLinks(object obj, bool always)
        {
            if (this.Root == null) 
                return null;
            string prep = null;
            Dratalix.Morph.MorphBaseInfo bi = null;
            Dratalix.Morph.MorphBaseInfo bi0 = null;
            // Set for an animate masculine first noun whose case reads as both nominative and
            // accusative. That form cannot tell subject from object, so the last step drops the
            // patient link when an agent link is also present.
            bool nomNom = false;
            if (obj is Objs) 
            {
                Objs o = obj as Objs;
                if (o.Items[0].IsAnimated && (o.Morph.Gender & Dratalix.Morph.MorphGender.Masculine) == Dratalix.Morph.MorphGender.Masculine) 
                {
                    if (o.Morph.Case.IsNominative && o.Morph.Case.IsAccusative) 
                        nomNom = true;
                }
                Semantic.Core.SemanticAbstractSlave ss = new Dratalix.Semantic.Core.SemanticAbstractSlave(o.BeginToken, o.EndToken);
                prep = ss.Preposition = o.Preposition;
                ss.Morph = new Dratalix.Ner.MorphCollection(null);
                bi = ss.Morph;
                ss.Morph.CopyFrom(o.Morph);
                ss.Source = o.Items[0].Noun;
                // The first noun's own morphology is kept only for groups of two or more items. It
                // feeds the nominative retry below when the merged morphology of the group fails.
                if (o.Items.Count > 1 && o.Items[0].Noun != null) 
                    bi0 = o.Items[0].Noun.Morph;
                obj = ss;
            }
            // An item is reduced to its noun, or to its misc token when it has no noun.
            if (obj is ObjItem) 
                obj = (obj as ObjItem).Noun ?? (obj as ObjItem).Misc;
            if (!(obj is Dratalix.Ner.MetaToken)) 
                return null;
            // A plain noun phrase supplies its own preposition only when the group path did not
            // already set one.
            if (obj is Dratalix.Ner.Core.NounPhraseToken && prep == null && (obj as Dratalix.Ner.Core.NounPhraseToken).Preposition != null) 
                prep = (obj as Dratalix.Ner.Core.NounPhraseToken).Preposition.Normal;
            if (bi == null) 
                bi = (obj as Dratalix.Ner.MetaToken).Morph;
            var res = new List<Dratalix.Semantic.Core.SemanticLink>();
            // With a nominalized verb or a separate real verb, links from the finite root verb are
            // limited to an active agent, a passive patient or a question with a preposition. The
            // remaining links come from the real verb when present, otherwise from the verb noun.
            if (this.Root.VerbNoun != null || this.Root.RealVerb != null) 
            {
                if (this.Root.Verb != null) 
                {
                    List<Dratalix.Semantic.Core.SemanticLink> li = Dratalix.Semantic.Core.SemanticHelper.TryCreateLinks(this.Root.Verb, obj as Dratalix.Ner.MetaToken, this.Root.Onto);
                    if (li != null) 
                    {
                        foreach (Dratalix.Semantic.Core.SemanticLink l in li) 
                        {
                            if (l.Role == Dratalix.Semantic.Core.SemanticRole.Agent && !l.IsPassive) 
                                res.Add(l);
                            else if (l.Role == Dratalix.Semantic.Core.SemanticRole.Pacient && l.IsPassive) 
                                res.Add(l);
                            else if (l.Question != null && l.Question.Preposition != null) 
                                res.Add(l);
                        }
                    }
                }
                if (this.Root.RealVerb != null) 
                {
                    List<Dratalix.Semantic.Core.SemanticLink> li = Dratalix.Semantic.Core.SemanticHelper.TryCreateLinks(this.Root.RealVerb.Verb, obj as Dratalix.Ner.MetaToken, this.Root.Onto);
                    if (li != null) 
                        res.AddRange(li);
                }
                else 
                {
                    List<Dratalix.Semantic.Core.SemanticLink> li = Dratalix.Semantic.Core.SemanticHelper.TryCreateLinks(this.Root.VerbNoun, obj as Dratalix.Ner.MetaToken, this.Root.Onto);
                    if (li != null) 
                        res.AddRange(li);
                }
            }
            else if (this.Root.Verb != null) 
            {
                var li = Dratalix.Semantic.Core.SemanticHelper.TryCreateLinks(this.Root.Verb, obj as Dratalix.Ner.MetaToken, this.Root.Onto);
                if (li != null && li.Count > 0) 
                    res.AddRange(li);
                else if (bi0 != null && bi0.Case.IsNominative && prep == null) 
                {
                    Dratalix.Semantic.Core.SemanticAbstractSlave ss = new Dratalix.Semantic.Core.SemanticAbstractSlave((obj as Dratalix.Ner.MetaToken).BeginToken, (obj as Dratalix.Ner.MetaToken).EndToken);
                    ss.Morph = new Dratalix.Ner.MorphCollection(null);
                    ss.Morph.CopyFrom(bi0);
                    li = Dratalix.Semantic.Core.SemanticHelper.TryCreateLinks(this.Root.Verb, ss, this.Root.Onto);
                    if (li != null && li.Count > 0 && li[0].Question == Semantic.Utils.ControlModelQuestion.BaseNominative) 
                        res.AddRange(li);
                }
            }
            // A declared agent question replaces every agent link found so far. The exception is a
            // root whose agent must come before the verb while obj lies after it, where nothing is
            // changed. The inserted agent gets rank 2 and copies the idiom flag of the current
            // head link.
            if (this.Root.VerbAgent != null && bi != null) 
            {
                if (this.Root.VerbAgentBeforeVerb && (obj as Dratalix.Ner.MetaToken).BeginChar > this.Root.EndChar) 
                {
                }
                else 
                {
                    for (int i = res.Count - 1; i >= 0; i--) 
                    {
                        if (res[i].Role == Dratalix.Semantic.Core.SemanticRole.Agent) 
                            res.RemoveAt(i);
                    }
                    if (this.Root.VerbAgent.Check(prep, bi.Case)) 
                        res.Insert(0, new Dratalix.Semantic.Core.SemanticLink() { Role = Dratalix.Semantic.Core.SemanticRole.Agent, Rank = 2, Question = this.Root.VerbAgent, Idiom = res.Count > 0 ? res[0].Idiom : false });
                }
            }
            // A declared patient question replaces patient links the same way. The instrument
            // question below only inserts a Strong link without removing any. Because each insert
            // goes to index 0, when all three apply the final order is Strong, Pacient, Agent, and
            // CalcLink then returns the Strong link.
            if (this.Root.VerbPacient != null) 
            {
                for (int i = res.Count - 1; i >= 0; i--) 
                {
                    if (res[i].Role == Dratalix.Semantic.Core.SemanticRole.Pacient) 
                        res.RemoveAt(i);
                }
                if (this.Root.VerbPacient.Check(prep, bi.Case)) 
                    res.Insert(0, new Dratalix.Semantic.Core.SemanticLink() { Role = Dratalix.Semantic.Core.SemanticRole.Pacient, Rank = 2, Question = this.Root.VerbPacient });
            }
            if (this.Root.VerbInstrument != null) 
            {
                if (this.Root.VerbInstrument.Check(prep, bi.Case)) 
                    res.Insert(0, new Dratalix.Semantic.Core.SemanticLink() { Role = Dratalix.Semantic.Core.SemanticRole.Strong, Rank = 2, Question = this.Root.VerbInstrument });
            }
            // Fallback used only with always set: when nothing matched and obj has a preposition,
            // the first concrete question with that exact preposition becomes a Common link. Its
            // case must overlap the object's case, or the object's case must be undefined. Only
            // one such link is added.
            if (res.Count == 0 & always && bi != null && prep != null) 
            {
                foreach (Dratalix.Semantic.Utils.ControlModelQuestion q in Dratalix.Semantic.Utils.ControlModelQuestion.Items) 
                {
                    if (!q.IsAbstract && q.Case != null) 
                    {
                        if (q.Preposition == prep) 
                        {
                            if (!(q.Case & bi.Case).IsUndefined || bi.Case.IsUndefined) 
                            {
                                Semantic.Core.SemanticLink link = new Dratalix.Semantic.Core.SemanticLink();
                                link.Role = Dratalix.Semantic.Core.SemanticRole.Common;
                                link.Question = q;
                                res.Add(link);
                                break;
                            }
                        }
                    }
                }
            }
            // Only the first agent and the first patient are considered. At most one patient link
            // is removed, and the agent stays.
            if (nomNom) 
            {
                foreach (Dratalix.Semantic.Core.SemanticLink li in res) 
                {
                    if (li.Role == Dratalix.Semantic.Core.SemanticRole.Agent) 
                    {
                        foreach (Dratalix.Semantic.Core.SemanticLink li2 in res) 
                        {
                            if (li2.Role == Dratalix.Semantic.Core.SemanticRole.Pacient) 
                            {
                                res.Remove(li2);
                                break;
                            }
                        }
                        break;
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Parses one clause from its[i]. It returns null when i is out of range, when the stack is
        /// deeper than 10 levels, which bounds the recursion through Objs and PartsHelper, or when
        /// no root was found. On success i is left at the last token consumed, not the one after
        /// it. Callers advance past it the same way this loop does after j = jj.
        /// </summary>
        public static Verb TryParse(List<LawItemToken> its, ref int i, LawStack st, bool inf = false, bool partsRegime = false)
        {
            if (i >= its.Count) 
                return null;
            if (st.Level > 10) 
                return null;
            Verb res = new Verb();
            // A child stack whose Verbs list holds only the new verb, so nested group parsing sees
            // this clause as its governing verb.
            LawStack ls = new LawStack(st);
            ls.Verbs = new List<Verb>();
            ls.Verbs.Add(res);
            // Index of the last token taken into the clause. Delimiters that are skipped without
            // use do not move it, so trailing commas stay unconsumed.
            int ii = 0;
            Verb cur = res;
            for (int j = i; j < its.Count; j++) 
            {
                LawItemToken v = its[j];
                // In parts mode the first token becomes the root whatever its kind, for example a
                // participle that opens a subordinate part.
                if (partsRegime && j == i) 
                {
                    res.Root = v;
                    ii = j;
                    continue;
                }
                // The first finite, non-participle verb becomes the root, and a second one ends
                // the clause. Infinitives qualify only when inf is set. An internal reference
                // inside the root is kept as a separate part verb.
                if (v.Verb != null && !v.IsParticiple && ((!v.IsInfinitive || inf))) 
                {
                    if (res.Root != null) 
                        break;
                    if (v.InternalMeta != null) 
                        res.Parts.Add(new Verb(v.InternalMeta));
                    res.Root = v;
                    ii = j;
                    continue;
                }
                // A definition-style modal token can serve as the root when no verb has been seen.
                if (v.VerbModal == LawModalKind.Def && res.Root == null) 
                {
                    res.Root = v;
                    ii = j;
                    continue;
                }
                if (j == i) 
                {
                    // An infinitive at the start continues an outer clause when it follows a
                    // comma-and, an or, or a strong delimiter and the outer stack has a verb. It
                    // inherits that verb's modal when its own is undefined.
                    if (v.Verb != null && v.IsInfinitive) 
                    {
                        if (st.VerbTok != null && res.BeforeActsCount == 0 && res.Root == null) 
                        {
                            if (i > 0) 
                            {
                                if (its[i - 1].IsCommaAnd || its[i - 1].IsOr || its[i - 1].StrongDelim) 
                                {
                                    if (res.Root != null) 
                                        break;
                                    if (v.VerbModal == LawModalKind.Undefined) 
                                        v.VerbModal = st.VerbTok.VerbModal;
                                    res.Root = v;
                                    ii = j;
                                    continue;
                                }
                            }
                        }
                    }
                }
                // In parts mode a participle without a noun after a conjunction starts a new
                // chained verb, but only when the root itself is a participle, so coordinated
                // participles stay together.
                if ((v.IsParticiple && v.Noun == null) && partsRegime && j > 0) 
                {
                    if (its[j - 1].Conj != null) 
                    {
                        if (res.Root != null && res.Root.IsParticiple) 
                        {
                            ii = j;
                            res.ListVerbs.Add((cur = new Verb() { Root = v }));
                            continue;
                        }
                    }
                }
                int jj;
                Objs o;
                if ((v.Noun != null || v.Num != null || v.IsParticiple)) 
                {
                    // A noun equal to the root's VerbNoun0 value, followed by a noun that has a
                    // verb form, produces a chained verb. Its root is a clone of the main root
                    // with that following noun. Both tokens are consumed, and the second becomes
                    // the new current verb.
                    if (res.Root != null && res.Root.VerbNoun0 != null && v.Noun != null) 
                    {
                        if (v.Noun.EndToken.IsValue(res.Root.VerbNoun0, null)) 
                        {
                            if ((j + 1) < its.Count) 
                            {
                                if (its[j + 1].Noun != null) 
                                {
                                    if (LawHelper.FindVerbForNoun(its[j + 1].Noun, cur.Root.Verb, Dratalix.Morph.MorphAspect.Undefined) != null) 
                                    {
                                        Verb vv = new Verb();
                                        vv.Root = res.Root.CloneVerbNoun(its[j + 1].Noun);
                                        res.ListVerbs.Add(vv);
                                        cur = vv;
                                        ii = (j + 1);
                                        j++;
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                    jj = j;
                    o = Objs.TryParse(its, ref jj, ls);
                    if (o != null) 
                    {
                        if (j > 0) 
                        {
                            // A group after a comma-and or an or whose first noun has a verb form
                            // and no parts may be another nominalized predicate. When its
                            // preposition or case fits the root's verb noun, each item becomes its
                            // own chained verb, cloned from the root, with the item's dependents
                            // as acts.
                            if (its[j - 1].IsCommaAnd || its[j - 1].IsOr) 
                            {
                                if (o.Items.Count > 0) 
                                {
                                    if (o.Items[0].Parts.Count == 0 && LawHelper.FindVerbForNoun(o.Items[0].Noun, cur.Root == null ? null : cur.Root.Verb, Dratalix.Morph.MorphAspect.Undefined) != null) 
                                    {
                                        bool ok = false;
                                        if (res.Root != null) 
                                        {
                                            if (res.Root.VerbNoun != null) 
                                            {
                                                if (res.Root.VerbNoun.Preposition != null && o.Preposition == res.Root.VerbNoun.Preposition.Normal) 
                                                    ok = true;
                                                else if (res.Root.VerbNounPrep != null && o.Preposition == res.Root.VerbNounPrep) 
                                                    ok = true;
                                                else if (!((res.Root.VerbNoun.Morph.Case & o.Morph.Case)).IsUndefined && o.Preposition == null) 
                                                    ok = true;
                                                else if (o.Preposition == null && (cur.AfterActsCount == 0 || res.Root.VerbNoun.Preposition == null)) 
                                                    ok = true;
                                            }
                                        }
                                        if (ok) 
                                        {
                                            foreach (ObjItem x in o.Items) 
                                            {
                                                Verb vv = new Verb();
                                                vv.Root = res.Root.CloneVerbNoun(x.Noun);
                                                if (x.Next != null) 
                                                    vv.Acts.Add(x.Next);
                                                if (x.Next2 != null) 
                                                    vv.Acts.Add(x.Next2);
                                                res.ListVerbs.Add(vv);
                                                cur = vv;
                                            }
                                            ii = jj;
                                            j = jj;
                                            continue;
                                        }
                                        // If the group instead fits the outer clause's verb noun
                                        // by the same tests, the clause stops before it so the
                                        // outer verb can take it.
                                        if (st.VerbTok != null && st.VerbTok.VerbNoun != null) 
                                        {
                                            if (st.VerbTok.VerbNoun.Preposition != null && o.Preposition == st.VerbTok.VerbNoun.Preposition.Normal) 
                                                break;
                                            else if (st.VerbTok.VerbNounPrep != null && st.VerbTok.VerbNounPrep == o.Preposition) 
                                                break;
                                            else if (o.Preposition == null && (cur.AfterActsCount == 0 || st.VerbTok.VerbNoun.Preposition == null)) 
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                        if (j > 0) 
                        {
                            // A group after a conjunction that is followed by a finite verb opens
                            // a new coordinated clause. That verb is parsed recursively with
                            // infinitives allowed, the group is prepended as its act, and parsing
                            // resumes after the nested clause.
                            if (its[j - 1].Conj != null) 
                            {
                                if (cur.Root != null) 
                                {
                                    if (!cur.Root.IsParticiple) 
                                    {
                                        if ((jj + 1) < its.Count) 
                                        {
                                            if (its[jj + 1].Verb != null) 
                                            {
                                                if (!its[jj + 1].IsParticiple) 
                                                {
                                                    int jj2 = jj + 1;
                                                    Verb vb = TryParse(its, ref jj2, ls, true, false);
                                                    if (vb != null) 
                                                    {
                                                        vb.Acts.Add(o);
                                                        res.ListVerbs.Add(vb);
                                                        cur = vb;
                                                        ii = (j = jj2);
                                                        continue;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // A group running from "СЛЕДУЮЩИЙ" to "ПРАВО" is not kept as an argument.
                        // It only sets the current verb's modal to Can when undefined.
                        if (o.BeginToken != null && o.EndToken != null && o.BeginToken.IsValue("СЛЕДУЮЩИЙ", null) && o.EndToken.IsValue("ПРАВО", null)) 
                        {
                            if (cur.Root != null) 
                            {
                                if (cur.Root.VerbModal == LawModalKind.Undefined) 
                                    cur.Root.VerbModal = LawModalKind.Can;
                            }
                        }
                        else 
                        {
                            // Idiom checks decide which verb owns the group. It returns to the
                            // main verb when the main root forms an idiom with the group's noun
                            // and the current chained verb does not. The clause ends when the
                            // outer verb forms an idiom the current one does not.
                            if (cur != res) 
                            {
                                if (LawHelper.CheckIdiomLink(res.Root.Verb, its[j].Noun)) 
                                {
                                    if (!LawHelper.CheckIdiomLink(cur.Root.Verb, its[j].Noun)) 
                                        cur = res;
                                }
                            }
                            if (st.VerbTok != null && cur.Root != null) 
                            {
                                if (LawHelper.CheckIdiomLink(st.VerbTok.Verb, its[j].Noun)) 
                                {
                                    if (!LawHelper.CheckIdiomLink(cur.Root.Verb, its[j].Noun)) 
                                    {
                                        break;
                                    }
                                }
                            }
                            cur.Acts.Add(o);
                        }
                        ii = (j = jj);
                        continue;
                    }
                }
                if (v.IsComma && (j + 1) < its.Count) 
                {
                    // A comma followed by a relative word opens a subordinate part. The comma is
                    // stored as that part's prefix, so the part's BeginToken starts after it.
                    if (its[j + 1].IsWhich) 
                    {
                        jj = j + 1;
                        Objs o2 = PartsHelper.TryParse(its, ref jj, st);
                        if (o2 != null) 
                        {
                            o2.Items[0].Parts[0].Prefix = v;
                            res.Parts.AddRange(o2.Items[0].Parts);
                            ii = (j = jj);
                            continue;
                        }
                    }
                }
                // Commas, "and" and "or" are passed over without being consumed, so a clause never
                // ends on them.
                if (v.IsComma) 
                {
                }
                else if (v.IsAnd) 
                {
                }
                else if (v.IsOr) 
                {
                }
                else 
                {
                    if (v.Conj != null) 
                    {
                        // A conjunction may introduce subordinate parts. The new stack carries the
                        // current verb, so those parts can refer back to it.
                        jj = j + 1;
                        LawStack ls2 = new LawStack(st);
                        if (cur != null) 
                        {
                            if (ls2.Verbs == null) 
                                ls2.Verbs = new List<Verb>();
                            ls2.Verbs.Add(cur);
                        }
                        Objs o2 = PartsHelper.TryParse(its, ref jj, ls2);
                        if (o2 != null) 
                        {
                            res.Parts.AddRange(o2.Items[0].Parts);
                            ii = (j = jj);
                            continue;
                        }
                    }
                    if (v.StrongDelim) 
                    {
                        // A strong delimiter ends the clause only in parts mode or when it is
                        // marked as breaking verbs. Otherwise it is skipped.
                        if (partsRegime || v.VerbBreakDelim) 
                            break;
                    }
                    else if (v.ToString() == "?") 
                    {
                    }
                    else if (v.Dummy != null) 
                    {
                        res.Miscs.Add(v.Dummy);
                        ii = j;
                    }
                    else 
                    {
                        // An infinitive after a finite, non-participle root whose last verb is not
                        // an infinitive completes that root. When the root needs a real verb, the
                        // first infinitive becomes it and later ones become chained verbs.
                        // Otherwise the infinitive is merged into the root's verb.
                        if (v.IsInfinitive) 
                        {
                            if (res.Root != null) 
                            {
                                if (res.Root.Verb != null) 
                                {
                                    if (!res.Root.Verb.LastVerb.IsVerbInfinitive) 
                                    {
                                        if (!res.Root.IsParticiple) 
                                        {
                                            if (res.Root.NeedRealVerb) 
                                            {
                                                if (res.Root.RealVerb == null) 
                                                    res.Root.RealVerb = v;
                                                else 
                                                    res.ListVerbs.Add((cur = new Verb() { Root = v }));
                                            }
                                            else 
                                                res.Root.Verb.MergeWith(v.Verb);
                                            ii = j;
                                            continue;
                                        }
                                    }
                                }
                            }
                        }
                        // A participle right after a comma opens a participial part. The comma
                        // becomes its prefix.
                        if (v.IsParticiple && j > 0) 
                        {
                            if (its[j - 1].IsComma) 
                            {
                                jj = j;
                                Objs o2 = PartsHelper.TryParse(its, ref jj, st);
                                if (o2 != null) 
                                {
                                    o2.Items[0].Parts[0].Prefix = its[j - 1];
                                    res.Parts.AddRange(o2.Items[0].Parts);
                                    ii = (j = jj);
                                    continue;
                                }
                            }
                        }
                        // Any other verb token ends the clause so the next TryParse call can start
                        // there.
                        if (v.Verb != null) 
                            break;
                    }
                }
            }
            if (res.Root == null) 
                return null;
            i = ii;
            return res;
        }
        /// <summary>
        /// Flattens this verb, its chained verbs, theirs, and one level below into a list in
        /// document order. Four passes over that list follow: clean acts, share objects backwards,
        /// share subjects, modal and reference forwards, then compute roles. Each chained verb in
        /// the list needs a non-null root.
        /// </summary>
        public void Correct()
        {
            List<Verb> lst = new List<Verb>();
            lst.Add(this);
            foreach (Verb v in this.ListVerbs) 
            {
                lst.Add(v);
                foreach (Verb ve in v.ListVerbs) 
                {
                    lst.Add(ve);
                    lst.AddRange(ve.ListVerbs);
                }
            }
            foreach (Verb v in lst) 
            {
                for (int i = v.Acts.Count - 1; i >= 0; i--) 
                {
                    Objs o = v.Acts[i];
                    if (o.BeginToken == null && o.EndToken == null) 
                        v.Acts.RemoveAt(i);
                }
                // For a chained verb whose only act lies before its root, links are computed
                // early. Without an agent link the act is flagged always-after, so later passes
                // treat it as an object and not as a subject.
                if (v != lst[0] && v.Acts.Count == 1 && v.IsBefore(v.Acts[0])) 
                {
                    Objs o = v.Acts[0];
                    o.Links = v.CalcLinks(o, false);
                    if (o.Agent == null) 
                        o.IsAlwaysAfterVerb = true;
                }
            }
            // The walk runs backwards so an object can flow through a whole run. In "check, sign
            // and send the report" the last verb's after-act is cloned into the middle verb, then
            // from there into the first. Objects are copied only into a verb with no after-acts
            // and only from a neighbour with no before-acts. Parts are copied too when the
            // receiving verb has none.
            for (int i = lst.Count - 2; i >= 0; i--) 
            {
                Verb v0 = lst[i];
                if (v0.AfterActsCount == 0 && (i + 1) < lst.Count && lst[i + 1].AfterActsCount > 0) 
                {
                    if (lst[i + 1].BeforeActsCount == 0) 
                    {
                        foreach (Objs a in lst[i + 1].Acts) 
                        {
                            if (lst[i + 1].IsAfter(a)) 
                                v0.Acts.Add(a.Clone());
                        }
                        if (v0.Parts.Count == 0) 
                            v0.Parts.AddRange(lst[i + 1].Parts);
                    }
                }
            }
            // Forward pass: the internal reference and modal of a verb pass to the next verb when
            // it lacks them. A verb without before-acts receives clones of the previous verb's
            // non-after acts. Because the pass runs forward, a subject at the head of the chain
            // reaches every verb.
            for (int i = 1; i < lst.Count; i++) 
            {
                if (lst[i - 1].Root.InternalMeta != null) 
                {
                    if (lst[i].Root.InternalMeta == null) 
                        lst[i].Root.InternalMeta = lst[i - 1].Root.InternalMeta;
                }
                if (lst[i].BeforeActsCount == 0 && lst[i - 1].BeforeActsCount > 0) 
                {
                    foreach (Objs a in lst[i - 1].Acts) 
                    {
                        if (!lst[i - 1].IsAfter(a)) 
                            lst[i].Acts.Add(a.Clone());
                    }
                }
                if (lst[i].Root.VerbModal == LawModalKind.Undefined) 
                    lst[i].Root.VerbModal = lst[i - 1].Root.VerbModal;
            }
            // Roles are computed in list order with the previous verb as context, so each verb
            // sees the roles its predecessor already settled.
            for (int i = 0; i < lst.Count; i++) 
            {
                lst[i].CalculateRoles(i > 0 ? lst[i - 1] : null);
            }
        }
        /// <summary>
        /// Assigns each act a question (Ques) and a converted question (ConvQues) and marks the
        /// agent. It works in stages: split off instruments, compute links, merge coordinated
        /// groups, choose the best agent and patient by rank, recover roles from nested dependents,
        /// then assign questions to the remaining acts. It may add, remove, reorder and replace
        /// acts, and it sets ConvertReflex for passive-like constructions.
        /// </summary>
        void CalculateRoles(Verb prev)
        {
            int i;
            for (i = 0; i < Acts.Count; i++) 
            {
                Objs o = Acts[i];
                if (this.IsAfter(o)) 
                    continue;
                if (o.IsSpecial) 
                    continue;
                List<Objs> li0 = new List<Objs>();
                // Collects the chain of dependents hanging from each group's last item, including
                // Next2 branches. The group itself is at index 0.
                for (Objs oo = o; oo != null; oo = oo.Items[oo.Items.Count - 1].Next) 
                {
                    li0.Add(oo);
                    if (oo.Items[oo.Items.Count - 1].Next2 != null) 
                        li0.Add(oo.Items[oo.Items.Count - 1].Next2);
                    if (oo.Items[oo.Items.Count - 1].Next == null) 
                        break;
                }
                for (int ii = 1; ii < li0.Count; ii++) 
                {
                    Objs oo = li0[ii];
                    // A prepositional dependent that links to the verb as Strong is detached and
                    // becomes its own act after the group. The decrement makes the shortened group
                    // be checked again for further instruments.
                    if (oo.Preposition == null || oo.FixPrev) 
                        continue;
                    Semantic.Core.SemanticLink sl = this.CalcLink(oo);
                    if (sl != null && sl.Role == Semantic.Core.SemanticRole.Strong) 
                    {
                        o.RemoveNext(oo);
                        this.Acts.Insert(i + 1, oo);
                        i--;
                        break;
                    }
                }
            }
            List<Objs> agents = new List<Objs>();
            List<Objs> paciens = new List<Objs>();
            // Sorting uses the ordering defined by Objs, and the later neighbour tests rely on it.
            Acts.Sort();
            for (i = 0; i < Acts.Count; i++) 
            {
                Objs o = Acts[i];
                if (o.Items.Count == 0) 
                    continue;
                if (o.Ignorable) 
                    continue;
                o.Links = this.CalcLinks(o, true);
                // An agent after the verb is dropped when the previous verb has an agent before
                // its own root, because that subject is already shared. Only the first agent link
                // is removed, and only from this act.
                if (this.IsAfter(o) && o.Agent != null && prev != null) 
                {
                    foreach (Objs a in prev.Acts) 
                    {
                        if (a.IsAgent && prev.IsBefore(a)) 
                        {
                            foreach (Semantic.Core.SemanticLink ll in o.Links) 
                            {
                                if (ll.Role == Semantic.Core.SemanticRole.Agent) 
                                {
                                    o.Links.Remove(ll);
                                    break;
                                }
                            }
                        }
                    }
                }
                // An act with no links is merged with the next act when a conjunction joins them,
                // neither has a preposition and their cases overlap. The merged clone is plural
                // with the shared case, and it replaces both only if it gains links.
                if (o.Links.Count == 0 && (i + 1) < Acts.Count) 
                {
                    Objs o2 = Acts[i + 1];
                    if (o.CheckConjBetween(o2) != null) 
                    {
                        if (o2.Preposition == null && o.Preposition == null && !((o.Morph.Case & o2.Morph.Case)).IsUndefined) 
                        {
                            Objs oo = o.Clone();
                            oo.Items.AddRange(o2.Items);
                            oo.Morph.Number = Dratalix.Morph.MorphNumber.Plural;
                            oo.Morph.Case = (o.Morph.Case & o2.Morph.Case);
                            oo.Links = this.CalcLinks(oo, false);
                            if (oo.Links.Count > 0) 
                            {
                                Acts[i] = (o = oo);
                                Acts.RemoveAt(i + 1);
                            }
                        }
                    }
                }
                // For definition-style clauses an unprepositioned argument not after the verb is
                // forced to be a rank-1 nominative agent, unless the root's declared patient
                // already matched it. An argument after the verb is forced to a rank-1 patient.
                if (this.Root.VerbModal == LawModalKind.Def && o.Preposition == null && !this.IsAfter(o) && (this.Root.VerbPacient == null || o.Pacient == null)) 
                {
                    o.Links = new List<Semantic.Core.SemanticLink>();
                    o.Links.Add(new Semantic.Core.SemanticLink() { Role = Semantic.Core.SemanticRole.Agent, Rank = 1, Question = Semantic.Utils.ControlModelQuestion.BaseNominative });
                }
                else if (this.IsBefore(o) && prev != null && prev.HasBeforeAgent(o) != null) 
                {
                    o.Links = new List<Semantic.Core.SemanticLink>();
                    o.Links.Add(new Semantic.Core.SemanticLink() { Role = Semantic.Core.SemanticRole.Agent, Rank = 3, Question = prev.HasBeforeAgent(o) });
                }
                else if (this.Root.VerbModal == LawModalKind.Def && this.IsAfter(o)) 
                {
                    o.Links = new List<Semantic.Core.SemanticLink>();
                    o.Links.Add(new Semantic.Core.SemanticLink() { Role = Semantic.Core.SemanticRole.Pacient, Rank = 1, Question = Semantic.Utils.ControlModelQuestion.BaseNominative });
                }
                if (o.Agent != null) 
                    agents.Add(o);
                if (o.Pacient != null) 
                    paciens.Add(o);
            }
            // If either role is still missing, the first pair of adjacent unlinked,
            // unprepositioned acts with overlapping case that a conjunction joins directly is
            // merged. The merged act replaces both only if it fills a missing role.
            if (paciens.Count == 0 || agents.Count == 0) 
            {
                for (i = 0; i < (Acts.Count - 1); i++) 
                {
                    Objs o = Acts[i];
                    Objs o2 = Acts[i + 1];
                    if (((o.Links != null && o.Links.Count > 0)) || ((o2.Links != null && o2.Links.Count > 0))) 
                        continue;
                    if (o.Preposition != null || o2.Preposition != null) 
                        continue;
                    if ((o.Morph.Case & o2.Morph.Case).IsUndefined) 
                        continue;
                    Dratalix.Ner.Core.ConjunctionToken cnj = Dratalix.Ner.Core.ConjunctionHelper.TryParse(o.EndToken.Next);
                    if (cnj != null) 
                    {
                        if (cnj.EndToken.Next == o2.BeginToken) 
                        {
                            Objs oo = o.Clone();
                            oo.MergeWithNext(o2.Clone());
                            oo.Morph = new Dratalix.Morph.MorphBaseInfo() { Case = (o.Morph.Case & o2.Morph.Case), Number = Dratalix.Morph.MorphNumber.Plural };
                            oo.Links = this.CalcLinks(oo, false);
                            if (((oo.Pacient != null && paciens.Count == 0)) || ((oo.Agent != null && agents.Count == 0))) 
                            {
                                Acts.RemoveAt(i);
                                Acts[i] = oo;
                                if (oo.Pacient != null && paciens.Count == 0) 
                                    paciens.Add(oo);
                                else 
                                    agents.Add(oo);
                                break;
                            }
                        }
                    }
                }
            }
            // Next fallback: the first noun alone of an unlinked, unprepositioned group with two
            // or more items may carry a missing role. The first such group found stops the search.
            if (paciens.Count == 0 || agents.Count == 0) 
            {
                for (i = 0; i < Acts.Count; i++) 
                {
                    Objs o = Acts[i];
                    if (((o.Links != null && o.Links.Count > 0)) || o.Preposition != null) 
                        continue;
                    if (o.Items.Count < 2) 
                        continue;
                    Semantic.Core.SemanticLink l = this.CalcLink(o.Items[0].Noun);
                    if (l == null) 
                        continue;
                    if (l.Role == Semantic.Core.SemanticRole.Agent && agents.Count == 0) 
                        agents.Add(o);
                    else if (l.Role == Semantic.Core.SemanticRole.Pacient && paciens.Count == 0) 
                        paciens.Add(o);
                    else 
                        continue;
                    o.Links = new List<Semantic.Core.SemanticLink>();
                    o.Links.Add(l);
                    break;
                }
            }
            // Picks the agent–patient pair of distinct acts with the largest rank sum. Example:
            // agents A (2) and B (1), patients B (3) and C (1), gives pairs A+B = 5, A+C = 3 and
            // B+C = 4, so A and B win. Ties keep the pair found first.
            double rnk = -1;
            Objs agent = null;
            Objs paci = null;
            foreach (Objs a in agents) 
            {
                foreach (Objs p in paciens) 
                {
                    if (p != a) 
                    {
                        double d = a.Agent.Rank + p.Pacient.Rank;
                        if (d > rnk) 
                        {
                            rnk = d;
                            agent = a;
                            paci = p;
                        }
                    }
                }
            }
            rnk = -1;
            // Without a pair, the highest-ranked agent is taken alone. An act that is also a
            // patient and sits after the verb is skipped when no patient was chosen, so an object
            // is not promoted to subject.
            if (agent == null) 
            {
                foreach (Objs a in agents) 
                {
                    if (a != paci) 
                    {
                        if (a.Agent.Rank > rnk) 
                        {
                            if (paci == null && paciens.Contains(a) && this.IsAfter(a)) 
                                continue;
                            rnk = a.Agent.Rank;
                            agent = a;
                        }
                    }
                }
            }
            rnk = -1;
            if (paci == null) 
            {
                foreach (Objs p in paciens) 
                {
                    if (p != agent) 
                    {
                        if (p.Pacient.Rank > rnk) 
                        {
                            rnk = p.Pacient.Rank;
                            paci = p;
                        }
                    }
                }
            }
            // With no agent yet, the dependent chain of the last before-act is searched from its
            // tail. An element becomes the agent if the verb links to it as active agent, or as
            // passive patient while no patients exist, and if its own head links to it with lower
            // rank or not at all. It is then detached and inserted as a separate act.
            if (agent == null && this.BeforeActsCount > 0) 
            {
                for (i = 0; i < Acts.Count; i++) 
                {
                    if (this.IsBefore(Acts[i]) && (i == (Acts.Count - 1) || this.IsAfter(Acts[i + 1]))) 
                    {
                        List<Objs> li0 = new List<Objs>();
                        for (Objs o = Acts[i]; o != null; o = o.Items[o.Items.Count - 1].Next) 
                        {
                            li0.Add(o);
                            if (o.Items[o.Items.Count - 1].Next == null) 
                                break;
                        }
                        for (int ii = li0.Count - 2; ii >= 0; ii--) 
                        {
                            if (li0[ii + 1].FixPrev) 
                                continue;
                            Semantic.Core.SemanticLink l = this.CalcLink(li0[ii + 1]);
                            if (l != null) 
                            {
                                if (l.Role == Semantic.Core.SemanticRole.Agent && !l.IsPassive) 
                                {
                                }
                                else if (l.Role == Semantic.Core.SemanticRole.Pacient && l.IsPassive) 
                                {
                                    if (paciens.Count == 0) 
                                    {
                                    }
                                    else 
                                        continue;
                                }
                                else 
                                    continue;
                                Semantic.Core.SemanticLink l2 = li0[ii].CalcLink(li0[ii + 1]);
                                if (l2 == null || l.Rank > l2.Rank) 
                                {
                                    agent = li0[ii + 1];
                                    agent.Links = new List<Semantic.Core.SemanticLink>();
                                    agent.Links.Add(l);
                                    l.Role = Semantic.Core.SemanticRole.Agent;
                                    li0[ii].RemoveNext(agent);
                                    this.Acts.Insert(i + 1, agent);
                                    break;
                                }
                            }
                        }
                        if (agent != null) 
                            break;
                    }
                }
            }
            // When the root has no verb noun and only one role was found, before the verb, the
            // missing role is searched among dependents of the other acts. An unprepositioned
            // dependent with a patient link, or with an accusative non-agent link on an active,
            // non-reflexive verb, becomes the patient. Otherwise one with an agent link becomes
            // the agent. A nested hit is detached and appended as its own act.
            if (this.Root.VerbNoun == null && (agent == null || paci == null) && ((agent != null && this.IsBefore(agent)) || (paci != null && this.IsBefore(paci)))) 
            {
                for (i = 0; i < Acts.Count; i++) 
                {
                    Objs o = Acts[i];
                    if (!this.IsBefore(o)) 
                    {
                        List<Objs> li0 = new List<Objs>();
                        for (Objs oo = o; oo != null; oo = oo.Items[oo.Items.Count - 1].Next) 
                        {
                            li0.Add(oo);
                            if (oo.Items[oo.Items.Count - 1].Next == null) 
                                break;
                        }
                        for (int ii = 0; ii < li0.Count; ii++) 
                        {
                            Objs oo = li0[ii];
                            if (oo.Preposition != null) 
                                continue;
                            Semantic.Core.SemanticLink l = this.CalcLink(oo);
                            if (l == null) 
                                continue;
                            if (agent != null) 
                            {
                                if (l.Role == Semantic.Core.SemanticRole.Pacient) 
                                    paci = oo;
                                else if (l.Role != Semantic.Core.SemanticRole.Agent && l.Question == Semantic.Utils.ControlModelQuestion.BaseAccusative && !this.Root.Verb.LastVerb.IsVerbPassive && !this.Root.Verb.LastVerb.IsVerbReversive) 
                                {
                                    paci = oo;
                                    l.Role = Semantic.Core.SemanticRole.Pacient;
                                }
                                else 
                                    continue;
                            }
                            else 
                            {
                                if (l.Role != Semantic.Core.SemanticRole.Agent) 
                                    continue;
                                agent = oo;
                            }
                            oo.Links = new List<Semantic.Core.SemanticLink>();
                            oo.Links.Add(l);
                            if (ii > 0) 
                            {
                                li0[ii - 1].RemoveNext(oo);
                                Acts.Add(oo);
                            }
                            break;
                        }
                        if (agent != null && paci != null) 
                            break;
                    }
                }
            }
            // From here paciens holds only the chosen patient plus its direct neighbours.
            paciens.Clear();
            if (paci != null) 
                paciens.Add(paci);
            if (paci != null) 
            {
                // Other patient-linked acts whose first link is Strong keep only that first link,
                // so they read as instruments and not as rival objects.
                foreach (Objs o in this.Acts) 
                {
                    if (o.Pacient != null) 
                    {
                        if (o != agent && o != paci) 
                        {
                            if (o.Links[0].Role == Semantic.Core.SemanticRole.Strong) 
                                o.Links.RemoveRange(1, o.Links.Count - 1);
                        }
                    }
                }
                // Extends the patient to adjacent acts on the same side of the verb with the same
                // preposition that also have patient links, such as separate acts in an
                // enumeration. Each direction stops at the first act that does not qualify.
                int pi = this.Acts.IndexOf(paci);
                for (int j = pi - 1; j >= 0; j--) 
                {
                    Objs o = this.Acts[j];
                    if (o != agent && this.IsBefore(o) == this.IsBefore(paci) && o.Preposition == paci.Preposition) 
                    {
                        if (o.Pacient != null) 
                            paciens.Add(o);
                        else 
                            break;
                    }
                    else 
                        break;
                }
                for (int j = pi + 1; j < this.Acts.Count; j++) 
                {
                    Objs o = this.Acts[j];
                    if (o != agent && this.IsBefore(o) == this.IsBefore(paci) && o.Preposition == paci.Preposition) 
                    {
                        if (o.Pacient != null) 
                            paciens.Add(o);
                        else 
                            break;
                    }
                    else 
                        break;
                }
            }
            // The agent's converted question is the root's declared conversion, otherwise
            // nominative when it was asked differently. An instrumental agent also sets
            // ConvertReflex, so CreatePredicate strips the reflexive ending to turn the passive
            // into an active predicate.
            if (agent != null && agent.Agent != null) 
            {
                agent.IsAgent = true;
                agent.Ques = agent.Agent.Question;
                if (this.Root.VerbAgentConv != null) 
                    agent.ConvQues = this.Root.VerbAgentConv;
                else if (agent.Ques != Semantic.Utils.ControlModelQuestion.BaseNominative) 
                {
                    agent.ConvQues = Semantic.Utils.ControlModelQuestion.BaseNominative;
                    if (agent.Ques == Semantic.Utils.ControlModelQuestion.BaseInstrumental) 
                        this.ConvertReflex = true;
                }
            }
            // A patient converts to the root's declared form when that differs, to nominative in
            // definition clauses, or otherwise to accusative. A non-accusative patient with no
            // agent also sets ConvertReflex.
            foreach (Objs p in paciens) 
            {
                if (p.Pacient == null) 
                    continue;
                p.Ques = p.Pacient.Question;
                if (this.Root.VerbPacientConv != null) 
                {
                    if (this.Root.VerbPacientConv != p.Ques) 
                        p.ConvQues = this.Root.VerbPacientConv;
                }
                else if (this.Root.VerbModal == LawModalKind.Def) 
                {
                    if (p.Ques != Semantic.Utils.ControlModelQuestion.BaseNominative) 
                        p.ConvQues = Semantic.Utils.ControlModelQuestion.BaseNominative;
                }
                else if (p.Ques != Semantic.Utils.ControlModelQuestion.BaseAccusative) 
                {
                    if (agent == null) 
                        this.ConvertReflex = true;
                    p.ConvQues = Semantic.Utils.ControlModelQuestion.BaseAccusative;
                }
            }
            this.CorrectIdioms();
            // Acts that have links but still no question get one. First they may copy a question
            // from the previous act: that act must be followed directly by a comma and have a
            // question and a preposition, this act must have no preposition, and the cases must
            // overlap. This carries a preposition across an enumeration.
            for (i = 0; i < Acts.Count; i++) 
            {
                Objs o = Acts[i];
                if (o.Links == null || o.Links.Count == 0 || o.Ques != null) 
                    continue;
                if (i > 0) 
                {
                    Objs o0 = Acts[i - 1];
                    if (o0.EndToken != null) 
                    {
                        if (o0.EndToken.Next.IsComma) 
                        {
                            if (o0.Ques != null && o0.Preposition != null && o.Preposition == null) 
                            {
                                if (!((o0.Morph.Case & o.Morph.Case)).IsUndefined) 
                                {
                                    o.Ques = o0.Ques;
                                    o.ConvQues = o0.ConvQues;
                                    continue;
                                }
                            }
                        }
                    }
                }
                if (o.Ques == null) 
                {
                    // A leftover agent link is used only while no agent has been chosen. Unlike
                    // the earlier step, any non-nominative question here sets ConvertReflex, not
                    // only the instrumental.
                    if (o.Agent != null) 
                    {
                        if (agent == null) 
                        {
                            o.Ques = o.Agent.Question;
                            agent = o;
                            agent.IsAgent = true;
                            if (this.Root.VerbAgentConv != null) 
                                agent.ConvQues = this.Root.VerbAgentConv;
                            else if (agent.Ques != Semantic.Utils.ControlModelQuestion.BaseNominative) 
                            {
                                agent.ConvQues = Semantic.Utils.ControlModelQuestion.BaseNominative;
                                this.ConvertReflex = true;
                            }
                        }
                    }
                }
                if (o.Ques == null) 
                {
                    if (o.Pacient != null) 
                    {
                        o.Ques = o.Pacient.Question;
                        paciens.Add(o);
                        if (this.Root.VerbPacientConv != null) 
                            o.ConvQues = this.Root.VerbPacientConv;
                        else if (o.Ques != Semantic.Utils.ControlModelQuestion.BaseAccusative) 
                            o.ConvQues = Semantic.Utils.ControlModelQuestion.BaseAccusative;
                    }
                }
                // Otherwise the first link that is neither agent nor patient gives the question. A
                // match with the root's instrument question applies its declared conversion.
                foreach (Semantic.Core.SemanticLink ll in o.Links) 
                {
                    if (ll.Role == Semantic.Core.SemanticRole.Agent || ll.Role == Semantic.Core.SemanticRole.Pacient) 
                        continue;
                    o.Ques = ll.Question;
                    if (this.Root.VerbInstrument == o.Ques) 
                    {
                        if (this.Root.VerbInstrumentConv != null) 
                            o.ConvQues = this.Root.VerbInstrumentConv;
                    }
                    break;
                }
            }
            // An unassigned, unprepositioned act on the same side as the previous act and joined
            // to it by a conjunction is folded into the tail of that act's dependent chain. Its
            // items are appended there when the cases overlap, and the act is removed.
            for (i = 1; i < Acts.Count; i++) 
            {
                Objs o = Acts[i];
                if (o.Ques != null) 
                    continue;
                if (this.IsAfter(o) != this.IsAfter(Acts[i - 1])) 
                    continue;
                if (o.Preposition != null) 
                    continue;
                Objs o0 = Acts[i - 1];
                Dratalix.Ner.Core.ConjunctionToken cnj = o0.CheckConjBetween(o);
                if (cnj == null) 
                    continue;
                for (Objs oo = o0; oo != null; ) 
                {
                    if (oo.Items.Count == 0) 
                        break;
                    ObjItem oi = oo.Items[oo.Items.Count - 1];
                    if (oi.Next == null) 
                    {
                        if (!((oo.Morph.Case & o.Morph.Case)).IsUndefined) 
                        {
                            oo.Items.AddRange(o.Items);
                            Acts.RemoveAt(i);
                            i--;
                            break;
                        }
                    }
                    oo = oi.Next;
                }
            }
            // The root's dummy token becomes an extra act, with a trailing comma trimmed off its
            // end.
            if (this.Root.Dummy != null) 
            {
                Objs o = new Objs();
                o.Items.Add(new ObjItem() { Misc = this.Root.Dummy });
                if (this.Root.Dummy.EndToken.IsComma) 
                    this.Root.Dummy.EndToken = this.Root.Dummy.EndToken.Previous;
                Acts.Add(o);
            }
            // A verb still without an agent borrows the previous verb's before-agent. The same
            // object is inserted at the front, not a clone.
            if (prev != null) 
            {
                bool hasAgent = false;
                foreach (Objs o in Acts) 
                {
                    if (o.IsAgent) 
                        hasAgent = true;
                }
                if (!hasAgent) 
                {
                    foreach (Objs o in prev.Acts) 
                    {
                        if (o.IsAgent && prev.IsBefore(o)) 
                        {
                            this.Acts.Insert(0, o);
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Finds an agent among this verb's non-after acts that starts at the same character as o.
        /// The clones made in Correct share their source's start, so this identifies a shared
        /// subject and returns its question.
        /// </summary>
        Semantic.Utils.ControlModelQuestion HasBeforeAgent(Objs o)
        {
            foreach (Objs v in Acts) 
            {
                if (!this.IsAfter(v)) 
                {
                    if (v.BeginChar == o.BeginChar) 
                    {
                        if (v.IsAgent) 
                            return v.Ques;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Emits the predicate and its related referents into res, in this order: predicate,
        /// internal reference, misc references, actants and part references, then chained verbs,
        /// then local synonym predicates. Each chained verb recurses into the same list. With the
        /// listed idiom keyword and chained verbs present, this predicate and its actants are
        /// suppressed and only the chained verbs are emitted.
        /// </summary>
        public void CreateReferent(List< Dratalix.Ner.ReferentToken> res)
        {
            if (this.Root == null) 
                return;
            LawPredicateReferent pred = this.CreatePredicate(this.Root);
            bool idiom = false;
            if (pred.Keyword == "возлагаться следовать" && this.ListVerbs.Count > 0) 
                idiom = true;
            if (!idiom) 
                res.Add(new Dratalix.Ner.ReferentToken(pred, this.Root.BeginToken, this.Root.EndToken, null));
            if (this.Root.InternalMeta != null) 
            {
                LawObjectReferent r = LawHelper.CreatePartReferent(this.Root.InternalMeta);
                if (r != null) 
                {
                    pred.AddSlot("REF", r, false, 0);
                    if (!idiom) 
                        res.Add(new Dratalix.Ner.ReferentToken(r, this.Root.InternalMeta.BeginToken, this.Root.InternalMeta.EndToken, null));
                }
            }
            foreach (Dratalix.Ner.MetaToken m in this.Miscs) 
            {
                LawObjectReferent r = LawHelper.CreatePartReferent(m);
                if (r != null) 
                {
                    pred.AddSlot("REF", r, false, 0);
                    if (!idiom) 
                        res.Add(new Dratalix.Ner.ReferentToken(r, m.BeginToken, m.EndToken, null));
                }
            }
            // Adjacent acts are merged when Objs allows it, but never across the root. A pair with
            // one act before and one after the verb stays separate.
            for (int i = 0; i < (Acts.Count - 1); i++) 
            {
                if (Acts[i].EndChar < this.Root.BeginChar && Acts[i + 1].BeginChar > this.Root.EndChar) 
                    continue;
                if (Acts[i].MergeWithNext(Acts[i + 1])) 
                {
                    Acts.RemoveAt(i + 1);
                    i--;
                }
            }
            // Marks where this verb's actants start, so the deduplication below touches only
            // referents added by this call.
            int cou = res.Count;
            if (!idiom) 
            {
                foreach (Objs a in Acts) 
                {
                    a.CreateReferents(res, pred, false);
                }
                foreach (Verb v in this.Parts) 
                {
                    LawObjectReferent r = LawHelper.CreatePartReferent(v);
                    if (r != null) 
                    {
                        pred.AddSlot("REF", r, false, 0);
                        res.Add(new Dratalix.Ner.ReferentToken(r, v.BeginToken, v.EndToken, null));
                    }
                }
                // Actants are merged by question, with agents keyed separately. Example: two
                // non-agent actants asking the same question become one ACTANT slot. The second
                // one's objects move into the first, and its referent token is removed from res.
                // Tagged actants are skipped.
                Dictionary<string, LawActantReferent> hash = new Dictionary<string, LawActantReferent>();
                for (int i = cou; i < res.Count; i++) 
                {
                    LawActantReferent ac = res[i].Referent as LawActantReferent;
                    if (ac == null) 
                        continue;
                    if (ac.Tag != null) 
                        continue;
                    var str = ac.Question ?? "";
                    if (ac.IsAgent) 
                        str += " (agent)";
                    if (!hash.ContainsKey(str)) 
                    {
                        pred.AddSlot("ACTANT", ac, false, 0);
                        hash.Add(str, ac);
                    }
                    else 
                    {
                        foreach (LawObjectReferent o in ac.Objects) 
                        {
                            hash[str].AddSlot("OBJ", o, false, 0);
                        }
                        res.RemoveAt(i);
                        i--;
                    }
                }
            }
            // A chained verb with no modal of its own inherits this predicate's modal before
            // emitting.
            foreach (Verb v in this.ListVerbs) 
            {
                if (v.Root.VerbModal == LawModalKind.Undefined) 
                    v.Root.VerbModal = pred.Modal;
                v.CreateReferent(res);
            }
            // For each act that yields a local synonym, a separate predicate with the Locsyn modal
            // is placed at the synonym's marker token. The synonym acts as nominative agent, the
            // original as nominative non-agent object, and the untagged actants produced by both
            // are linked to that predicate.
            foreach (Objs a in Acts) 
            {
                Objs synonym = a.TryCreateSynonym(null);
                if (synonym == null) 
                    continue;
                Objs orig = synonym.Tag as Objs;
                if (orig == null) 
                    continue;
                LawPredicateReferent pred2 = new LawPredicateReferent();
                pred2.Modal = LawModalKind.Locsyn;
                res.Add(new Dratalix.Ner.ReferentToken(pred2, synonym.Tag2 as Dratalix.Ner.Token, synonym.Tag2 as Dratalix.Ner.Token, null));
                synonym.IsAgent = true;
                if (synonym.Ques == null) 
                    synonym.Ques = Semantic.Utils.ControlModelQuestion.BaseNominative;
                else 
                    synonym.ConvQues = Semantic.Utils.ControlModelQuestion.BaseNominative;
                int cou1 = res.Count;
                synonym.CreateReferents(res, pred2, false);
                orig.IsAgent = false;
                orig.Ques = null;
                orig.ConvQues = Semantic.Utils.ControlModelQuestion.BaseNominative;
                orig.CreateReferents(res, pred2, false);
                for (int i = cou1; i < res.Count; i++) 
                {
                    LawActantReferent ac = res[i].Referent as LawActantReferent;
                    if (ac == null) 
                        continue;
                    if (ac.Tag != null) 
                        continue;
                    pred2.AddSlot("ACTANT", ac, false, 0);
                }
                // When the synonym predicate has two actants of two objects each, the second
                // object of each moves into a new pair of actants under a second Locsyn predicate.
                // That splits one double correspondence into two single ones.
                if (pred2.Actants.Count == 2) 
                {
                    if (pred2.Actants[0].Objects.Count == 2 && pred2.Actants[1].Objects.Count == 2) 
                    {
                        LawPredicateReferent pred3 = new LawPredicateReferent();
                        pred3.Modal = LawModalKind.Locsyn;
                        res.Add(new Dratalix.Ner.ReferentToken(pred3, synonym.Tag2 as Dratalix.Ner.Token, synonym.Tag2 as Dratalix.Ner.Token, null));
                        LawActantReferent ac1 = new LawActantReferent();
                        ac1.IsAgent = true;
                        ac1.Question = "кто/что";
                        res.Add(new Dratalix.Ner.ReferentToken(ac1, synonym.Tag2 as Dratalix.Ner.Token, synonym.Tag2 as Dratalix.Ner.Token, null));
                        LawActantReferent ac2 = new LawActantReferent();
                        ac2.Question = "кто/что";
                        res.Add(new Dratalix.Ner.ReferentToken(ac2, synonym.Tag2 as Dratalix.Ner.Token, synonym.Tag2 as Dratalix.Ner.Token, null));
                        pred3.AddSlot("ACTANT", ac1, false, 0);
                        pred3.AddSlot("ACTANT", ac2, false, 0);
                        Dratalix.Ner.Slot s = pred2.Actants[0].FindSlot("OBJ", pred2.Actants[0].Objects[1], true);
                        pred2.Actants[0].Slots.Remove(s);
                        ac1.AddSlot("OBJ", s.Value, false, 0);
                        s = pred2.Actants[1].FindSlot("OBJ", pred2.Actants[1].Objects[1], true);
                        pred2.Actants[1].Slots.Remove(s);
                        ac2.AddSlot("OBJ", s.Value, false, 0);
                    }
                }
            }
        }
        /// <summary>
        /// Builds the predicate for token v: a keyword from its verb words or verb noun, a modal,
        /// negation, and PROPERTY slots from adverbs and adjectives. Returns null for a null token.
        /// When v has a real verb, that verb's predicate is returned instead and inherits this
        /// modal if it has none, so the root's own keyword and properties are discarded.
        /// </summary>
        LawPredicateReferent CreatePredicate(LawItemToken v)
        {
            if (v == null) 
                return null;
            LawPredicateReferent pred = new LawPredicateReferent();
            LawModalKind mod = v.VerbModal;
            bool wantNo = false;
            StringBuilder kw = new StringBuilder();
            // The verb form of the nominalized verb, when there is one, becomes the keyword in
            // place of the verb words. A distinct perfective form is kept as an extra keyword.
            string reversive = v.VerbNounWord ?? (v.VerbNoun == null ? null : LawHelper.FindVerbForNoun(v.VerbNoun, v.Verb, Dratalix.Morph.MorphAspect.Undefined));
            string reversive2 = null;
            if (reversive != null && v.VerbNounWord == null) 
            {
                reversive2 = LawHelper.FindVerbForNoun(v.VerbNoun, v.Verb, Dratalix.Morph.MorphAspect.Perfective);
                if (reversive2 != null && reversive2 == reversive) 
                    reversive2 = null;
            }
            // When the verb extends past v's own span, the scan reaches its end. adv1 marks where
            // that extension starts, so that verb words inside v's own span are ignored.
            int max = v.EndChar;
            int adv1 = 0;
            if (v.Verb != null && (v.Verb.EndChar) > v.EndChar) 
            {
                adv1 = v.EndChar + 1;
                max = v.Verb.EndChar;
            }
            for (var t = v.BeginToken; t != null && t.EndChar <= max; t = t.Next) 
            {
                if (reversive == "ОБЕСПЕЧИВАТЬ" && t.IsValue("НА", null)) 
                {
                    string wf = reversive + "СЯ";
                    if (Dratalix.Morph.MorphologyService.GetWordBaseInfo(wf, Dratalix.Morph.MorphLang.RU, true, true) != null) 
                    {
                        reversive = wf;
                        reversive2 = null;
                    }
                }
                // Tokens between the end of v and the start of the last verb are skipped, as are
                // tokens inside the internal reference.
                if ((t.EndChar) > v.EndChar && v.Verb != null && t.EndChar < v.Verb.LastVerb.BeginChar) 
                    continue;
                if (v.InternalMeta != null) 
                {
                    if (t.BeginChar >= v.InternalMeta.BeginChar && !(t.EndChar > v.InternalMeta.EndChar)) 
                        continue;
                }
                // A leading negation, or any negation while no modal is known, becomes a pending
                // prohibition. After a known modal it only negates the predicate. A negation
                // directly before the first keyword verb is turned back into plain negation
                // further down.
                if (t.IsValue("НЕ", null)) 
                {
                    if (mod == LawModalKind.Undefined || ((t == v.BeginToken && !(mod == LawModalKind.CanNot)))) 
                        wantNo = true;
                    else 
                        pred.Not = true;
                    continue;
                }
                if (t.Tag == v) 
                    continue;
                // A modal term sets the modal and is skipped. CanNot is never overwritten. A
                // one-token Banned term after a Can or Must modal changes nothing and falls
                // through to the word-class checks.
                Dratalix.Ner.Core.TerminToken trm = LawItemToken.m_Verbs.TryParse(t, Dratalix.Ner.Core.TerminParseAttr.No);
                if (trm != null) 
                {
                    if (((LawModalKind)trm.Termin.Tag) == LawModalKind.Banned && trm.EndToken == t) 
                    {
                        if (((mod == LawModalKind.Can || mod == LawModalKind.Must))) 
                        {
                        }
                        else 
                        {
                            if (!(mod == LawModalKind.CanNot)) 
                                mod = (LawModalKind)trm.Termin.Tag;
                            t = trm.EndToken;
                            continue;
                        }
                    }
                    else 
                    {
                        if (!(mod == LawModalKind.CanNot)) 
                            mod = (LawModalKind)trm.Termin.Tag;
                        t = trm.EndToken;
                        continue;
                    }
                }
                Dratalix.Morph.MorphClass wcl = t.GetMorphClassInDictionary();
                if (t.IsValue("БЫТЬ", null)) 
                    continue;
                if (t.IsValue("ДОЛЖНЫЙ", null)) 
                {
                    if (mod == LawModalKind.Undefined) 
                        mod = LawModalKind.Must;
                }
                else if (wcl.IsVerb) 
                {
                    // With a nominalized verb, verb words add nothing to the keyword.
                    if (reversive != null) 
                        continue;
                    if (adv1 > 0) 
                    {
                        if (t.BeginChar < adv1) 
                            continue;
                    }
                    if (t is Dratalix.Ner.TextToken) 
                    {
                        string tmp = t.GetNormalCaseText(Dratalix.Morph.MorphClass.Verb, Dratalix.Morph.MorphNumber.Undefined, Dratalix.Morph.MorphGender.Undefined, false);
                        // When roles were converted to the active voice, a reflexive ending is
                        // stripped if the rest is still a known verb, so the keyword names the
                        // active verb. "ЯВЛЯТЬСЯ" is normalized to "БЫТЬ".
                        if (tmp.EndsWith("СЯ") && this.ConvertReflex) 
                        {
                            string wf = tmp.Substring(0, tmp.Length - 2);
                            Dratalix.Morph.MorphWordForm inf_ = Dratalix.Morph.MorphologyService.GetWordBaseInfo(wf, null, false, true);
                            if (inf_ != null && inf_.Class.IsVerb) 
                                tmp = wf;
                        }
                        else if (tmp == "ЯВЛЯТЬСЯ") 
                            tmp = "БЫТЬ";
                        if (t.Previous != null && t.Previous.IsValue("НЕ", null) && kw.Length == 0) 
                        {
                            wantNo = false;
                            pred.Not = true;
                        }
                        kw.AppendFormat("{0} ", tmp);
                    }
                }
                else if (wcl.IsAdverb && !wcl.IsPreposition && !wcl.IsPronoun) 
                    pred.AddSlot("PROPERTY", t.GetNormalCaseText(Dratalix.Morph.MorphClass.Adverb, Dratalix.Morph.MorphNumber.Undefined, Dratalix.Morph.MorphGender.Undefined, false).ToLower(), false, 0);
                else if (wcl.IsAdjective && t is Dratalix.Ner.TextToken && !wcl.IsNoun) 
                {
                    // Adjectives become properties. A short form ending in "О" is used directly,
                    // and "ОТВЕТСТВЕННЫЙ" is folded into the keyword. Otherwise the last two
                    // letters of the singular normal form are replaced by "О", and the result is
                    // kept only if morphology reports an adverb or a short form.
                    if (t.IsValue("ГОСУДАРСТВЕННЫЙ", null)) 
                        continue;
                    if (t.Morph.ContainsAttr("к.ф.", null) && (t as Dratalix.Ner.TextToken).Term.EndsWith("О")) 
                        pred.AddSlot("PROPERTY", (t as Dratalix.Ner.TextToken).Term.ToLower(), false, 0);
                    else if (t.IsValue("ОТВЕТСТВЕННЫЙ", null)) 
                    {
                        if (kw.Length == 0) 
                            kw.Append("быть");
                        kw.Append(" ответственным");
                    }
                    else 
                    {
                        string str = t.GetNormalCaseText(Dratalix.Morph.MorphClass.Adjective, Dratalix.Morph.MorphNumber.Singular, Dratalix.Morph.MorphGender.Undefined, false);
                        str = str.Substring(0, str.Length - 2) + "О";
                        Dratalix.Morph.MorphWordForm bi = Dratalix.Morph.MorphologyService.GetWordBaseInfo(str, null, true, true);
                        if (bi != null && (bi.Class.IsAdverb || bi.ContainsAttr("к.ф.", null))) 
                            pred.AddSlot("PROPERTY", str.ToLower(), false, 0);
                    }
                }
            }
            if (reversive != null) 
            {
                // An adjectival form becomes a compound keyword. For example "ОБЯЗАННЫЙ" gives
                // "быть обязанным": the lowercase form loses its last letter and gains "м".
                if (reversive.EndsWith("ЫЙ")) 
                {
                    if (kw.Length == 0) 
                        kw.Append("быть");
                    kw.AppendFormat(" {0}м", reversive.ToLower().Substring(0, reversive.Length - 1));
                }
                else 
                    kw.Append(reversive.ToLower());
                if (wantNo && mod == LawModalKind.Undefined) 
                {
                    wantNo = false;
                    pred.Not = true;
                }
            }
            else if (v.VerbNoun != null) 
                kw.Append(Dratalix.Ner.Core.MiscHelper.GetTextValueOfMetaToken(v.VerbNoun, Dratalix.Ner.Core.GetTextAttr.No).ToLower());
            // An empty keyword falls back to "быть", except in definition clauses.
            if (kw.Length == 0 && mod != LawModalKind.Def) 
                kw.Append("быть");
            // A pending prohibition makes the modal Banned, and so does Must combined with
            // negation. CanNot is stored as Can with the negation flag.
            if (wantNo) 
                mod = LawModalKind.Banned;
            else if (mod == LawModalKind.Must && pred.Not && kw.Length > 0) 
            {
                pred.Not = false;
                mod = LawModalKind.Banned;
            }
            if (mod != LawModalKind.Undefined) 
            {
                if (mod == LawModalKind.CanNot) 
                {
                    pred.Modal = LawModalKind.Can;
                    pred.Not = true;
                }
                else 
                    pred.Modal = mod;
            }
            pred.Keyword = kw.ToString().Trim().ToLower();
            if (pred.Keyword.IndexOf(' ') < 0 && reversive2 != null) 
                pred.AddSlot("KEYWORD", reversive2.ToLower(), false, 0);
            foreach (Dratalix.Ner.TextToken adv in v.Adverbs) 
            {
                pred.AddSlot("PROPERTY", adv.Term.ToLower(), false, 0);
            }
            if (v.RealVerb != null) 
            {
                LawPredicateReferent p2 = this.CreatePredicate(v.RealVerb);
                if (p2 != null) 
                {
                    if (p2.Modal == LawModalKind.Undefined) 
                    {
                        if (mod != LawModalKind.Undefined) 
                            p2.Modal = mod;
                    }
                    return p2;
                }
            }
            return pred;
        }
        /// <summary>
        /// Set by CalculateRoles when agent or patient questions were converted, and read by
        /// CreatePredicate to drop the reflexive ending.
        /// </summary>
        bool ConvertReflex;
        /// <summary>
        /// Rewrites arguments where the root is a semantically weak verb and the real action sits
        /// in a noun. Such a noun becomes the root's verb noun, and the noun's own dependents take
        /// its place as arguments. It also fixes roles for the two listed naming and defining
        /// verbs. The loop revisits an index with i-- after each replacement, so a substituted act
        /// is checked again.
        /// </summary>
        void CorrectIdioms()
        {
            if (this.Root == null) 
                return;
            // vmn is computed once before the loop, so later iterations still compare against the
            // verb noun present on entry even after the loop replaces it.
            Dratalix.Morph.MorphWordForm root = this.Root.Verb == null ? null : this.Root.Verb.LastVerb.VerbMorph;
            string vmn = this.Root.VerbNoun == null ? null : Dratalix.Semantic.Core.SemanticHelper.GetKeyword(this.Root.VerbNoun);
            string tmp;
            for (int i = 0; i < Acts.Count; i++) 
            {
                Objs o = this.Acts[i];
                // An agent made of a single one-token noun "ДЕЯТЕЛЬНОСТЬ" with a dependent hands
                // the agent role to that dependent, converted to nominative. This is skipped for a
                // plain existential verb without a verb noun.
                if (o.IsAgent && o.Items.Count == 1 && o.Items[0].Noun != null) 
                {
                    if (o.Items[0].Noun.BeginToken == o.Items[0].Noun.EndToken && o.Items[0].Next != null) 
                    {
                        if (o.Items[0].BeginToken.IsValue("ДЕЯТЕЛЬНОСТЬ", null)) 
                        {
                            if (this.Root.VerbNoun == null && this.Root.Verb.LastVerb.IsVerbBe) 
                                continue;
                            Semantic.Core.SemanticLink kk = o.CalcLink(o.Items[0].Next);
                            if (kk != null) 
                            {
                                Objs oo = o.Items[0].Next;
                                oo.IsAgent = true;
                                oo.Ques = kk.Question;
                                oo.ConvQues = Semantic.Utils.ControlModelQuestion.BaseNominative;
                                this.Acts[i] = oo;
                                continue;
                            }
                        }
                    }
                }
                // A single-noun act with a verb form may be the real predicate. It qualifies with
                // one of the listed root verbs when it is a patient, with "ПОДЛЕЖАТЬ" when some
                // act is an agent or nominative, or with one of the listed verb nouns when it is a
                // patient. A preceding unprepositioned act on the same side disqualifies it.
                if (o.Items.Count == 1 && o.Items[0].Noun != null) 
                {
                    if (this.Root.RealVerb == null && root != null) 
                    {
                        if ((tmp = LawHelper.FindVerbForNoun(o.Items[0].Noun, this.Root.Verb, Dratalix.Morph.MorphAspect.Undefined)) != null) 
                        {
                            bool ok = false;
                            Objs ag = null;
                            if (this.Root.VerbNoun == null) 
                            {
                                if (root.NormalCase == "ДОПУСКАТЬСЯ" || root.NormalCase == "ПРЕДСТАВЛЯТЬ" || root.NormalCase == "ОСУЩЕСТВЛЯТЬ" || root.NormalCase == "ПРОВОДИТЬ" || root.NormalCase == "ДОПУСТИМОЕ" || root.NormalCase == "ОСУЩЕСТВЛЯТЬСЯ" || root.NormalCase == "ОБЕСПЕЧИВАТЬ" || root.NormalCase == "ПРОИЗВОДИТЬ" || root.NormalCase == "ПРОИЗВЕСТИ") 
                                    ok = o.Pacient != null;
                                else if (root.NormalCase == "ПОДЛЕЖАТЬ") 
                                {
                                    foreach (Objs oo in this.Acts) 
                                    {
                                        if (oo.IsAgent || oo.Ques == Semantic.Utils.ControlModelQuestion.BaseNominative) 
                                        {
                                            ok = true;
                                            ag = oo;
                                            break;
                                        }
                                    }
                                }
                            }
                            else if (vmn == "ОБЕСПЕЧЕНИЕ" || vmn == "ОСУЩЕСТВЛЕНИЕ" || vmn == "ПРОВЕДЕНИЕ" || vmn == "ПРЕДСТАВЛЕНИЕ") 
                                ok = (o.Pacient != null);
                            if (ok && i > 0) 
                            {
                                if (this.IsAfter(this.Acts[i - 1]) == this.IsAfter(o)) 
                                {
                                    if (this.Acts[i - 1].Preposition == null) 
                                        ok = false;
                                }
                            }
                            if (ok) 
                            {
                                // The noun becomes the verb noun. Its second dependent is inserted
                                // after it with a converted question, and its first dependent
                                // replaces it, becoming the agent when its link says so. With no
                                // first dependent the act is removed.
                                this.Root.VerbNoun = o.Items[0].Noun;
                                if (root.NormalCase == "ДОПУСКАТЬСЯ" && this.Root.VerbModal == LawModalKind.Undefined) 
                                    this.Root.VerbModal = LawModalKind.Can;
                                Objs oo = o.Items[0].Next;
                                Objs oo2 = o.Items[0].Next2;
                                if (oo2 != null) 
                                {
                                    Semantic.Core.SemanticLink l = o.CalcLink(oo2);
                                    if (l != null) 
                                    {
                                        oo2.Ques = l.Question;
                                        if (l.Role == Semantic.Core.SemanticRole.Pacient || l.Question == Semantic.Utils.ControlModelQuestion.BaseGenetive) 
                                            oo2.ConvQues = Semantic.Utils.ControlModelQuestion.BaseAccusative;
                                    }
                                    this.Acts.Insert(i + 1, oo2);
                                }
                                if (oo != null) 
                                {
                                    this.Acts[i] = oo;
                                    Semantic.Core.SemanticLink l = o.CalcLink(oo);
                                    if (l != null && l.Role == Semantic.Core.SemanticRole.Agent) 
                                    {
                                        oo.Ques = l.Question;
                                        oo.IsAgent = true;
                                        if (l.Role == Semantic.Core.SemanticRole.Agent || l.Question == Semantic.Utils.ControlModelQuestion.BaseInstrumental) 
                                            oo.ConvQues = Semantic.Utils.ControlModelQuestion.BaseNominative;
                                    }
                                    else 
                                        oo.Links = this.CalcLinks(oo, false);
                                    // With "ПОДЛЕЖАТЬ" the clause becomes an obligation, and the
                                    // former subject is demoted to an accusative object of the
                                    // nominalized action.
                                    if (ag != null) 
                                    {
                                        if (root.NormalCase == "ПОДЛЕЖАТЬ") 
                                        {
                                            if (this.Root.VerbModal == LawModalKind.Undefined) 
                                                this.Root.VerbModal = LawModalKind.Must;
                                            ag.IsAgent = false;
                                            ag.ConvQues = Semantic.Utils.ControlModelQuestion.BaseAccusative;
                                        }
                                    }
                                }
                                else 
                                    this.Acts.RemoveAt(i);
                                i--;
                                continue;
                            }
                        }
                    }
                }
                // A patient "ВОЗМОЖНОСТЬ" with exactly one dependent under the listed providing
                // verb or noun is replaced by that dependent. Its parts move to this verb, and its
                // genitive question converts to accusative.
                if (o.Items.Count == 1 && o.Pacient != null && o.KeyWord == "ВОЗМОЖНОСТЬ") 
                {
                    if (o.Items[0].Next != null && o.Items[0].Next2 == null) 
                    {
                        if ((root != null && root.NormalCase == "ОБЕСПЕЧИТЬ") || vmn == "ОБЕСПЕЧЕНИЕ") 
                        {
                            this.Parts.AddRange(o.Items[0].Parts);
                            this.Acts[i] = o.Items[0].Next;
                            this.Acts[i].ConvQues = Semantic.Utils.ControlModelQuestion.BaseAccusative;
                            this.Acts[i].Ques = Semantic.Utils.ControlModelQuestion.BaseGenetive;
                            i--;
                            continue;
                        }
                    }
                }
                // A patient "МЕРА" under one of the listed verbs, or "ПРАВО" under "ИМЕТЬ", passes
                // the predicate to its dependent noun when that noun has a verb form. The "ПРАВО"
                // case also sets the modal to Can, or to Banned when the verb is negated.
                if (o.Items.Count == 1 && o.Pacient != null) 
                {
                    if (o.Items[0].Next != null && o.Items[0].Next.Items.Count == 1 && root != null) 
                    {
                        int u = 0;
                        if (o.KeyWord == "МЕРА") 
                        {
                            if (root.NormalCase == "ПРИМЕНИТЬ" || root.NormalCase == "ПРИМЕНЯТЬ" || root.NormalCase == "ПРИНИМАТЬ" || root.NormalCase == "ПРИНЯТЬ") 
                                u = 1;
                        }
                        else if (o.KeyWord == "ПРАВО") 
                        {
                            if (root.NormalCase == "ИМЕТЬ") 
                                u = 2;
                        }
                        if (u > 0) 
                        {
                            if (LawHelper.FindVerbForNoun(o.Items[0].Next.Items[0].Noun, this.Root.Verb, Dratalix.Morph.MorphAspect.Undefined) == null) 
                                u = 0;
                        }
                        if (u > 0) 
                        {
                            this.Root.VerbNoun = o.Items[0].Next.Items[0].Noun;
                            if (this.Root.InternalMeta == null && o.Items[0].Noun != null && o.Items[0].Noun.InternalNoun != null) 
                                this.Root.InternalMeta = new Dratalix.Ner.MetaToken(o.Items[0].Noun.BeginToken, o.Items[0].Noun.InternalNoun.EndToken, null);
                            if (u == 2) 
                            {
                                if (this.Root.VerbModal == LawModalKind.Undefined) 
                                {
                                    if (this.Root.Verb != null && this.Root.Verb.LastVerb.Not) 
                                        this.Root.VerbModal = LawModalKind.Banned;
                                    else 
                                        this.Root.VerbModal = LawModalKind.Can;
                                }
                            }
                            Objs oo = o.Items[0].Next.Items[0].Next;
                            Objs oo2 = o.Items[0].Next.Items[0].Next2;
                            if (oo2 != null) 
                            {
                                Semantic.Core.SemanticLink l = o.CalcLink(oo2);
                                if (l != null) 
                                {
                                    oo2.Ques = l.Question;
                                    if (l.Role == Semantic.Core.SemanticRole.Pacient || l.Question == Semantic.Utils.ControlModelQuestion.BaseGenetive) 
                                        oo2.ConvQues = Semantic.Utils.ControlModelQuestion.BaseAccusative;
                                }
                                this.Acts.Insert(i + 1, oo2);
                            }
                            if (oo != null) 
                            {
                                this.Acts[i] = oo;
                                oo.Links = this.CalcLinks(oo, false);
                            }
                            else 
                                this.Acts.RemoveAt(i);
                            i--;
                        }
                        else 
                            continue;
                    }
                    else 
                        continue;
                }
                else 
                    continue;
            }
            // For "ИМЕНОВАТЬ" with exactly two acts and no modal, the clause becomes a definition.
            // The act marked agent, or else the only instrumental one, moves to index 0, and both
            // convert to nominative.
            if (this.Root.Verb != null && this.Root.Verb.LastVerb.EndToken.IsValue("ИМЕНОВАТЬ", null)) 
            {
                if (this.Acts.Count == 2 && this.Root.VerbModal == LawModalKind.Undefined) 
                {
                    if (this.Acts[0].IsAgent) 
                    {
                        this.Acts[1].ConvQues = Semantic.Utils.ControlModelQuestion.BaseNominative;
                        this.Root.VerbModal = LawModalKind.Def;
                    }
                    else if (this.Acts[1].IsAgent) 
                    {
                        this.Acts[0].ConvQues = Semantic.Utils.ControlModelQuestion.BaseNominative;
                        this.Root.VerbModal = LawModalKind.Def;
                        Objs oo = this.Acts[0];
                        this.Acts[0] = this.Acts[1];
                        this.Acts[1] = oo;
                    }
                    else if (this.Acts[0].Morph.Case.IsInstrumental && !this.Acts[1].Morph.Case.IsInstrumental) 
                    {
                        this.Acts[0].IsAgent = true;
                        this.Acts[0].ConvQues = Semantic.Utils.ControlModelQuestion.BaseNominative;
                        this.Root.VerbModal = LawModalKind.Def;
                        this.Acts[1].ConvQues = Semantic.Utils.ControlModelQuestion.BaseNominative;
                    }
                    else if (!this.Acts[0].Morph.Case.IsInstrumental && this.Acts[1].Morph.Case.IsInstrumental) 
                    {
                        this.Acts[1].IsAgent = true;
                        this.Acts[0].ConvQues = Semantic.Utils.ControlModelQuestion.BaseNominative;
                        this.Root.VerbModal = LawModalKind.Def;
                        this.Acts[1].ConvQues = Semantic.Utils.ControlModelQuestion.BaseNominative;
                        Objs oo = this.Acts[0];
                        this.Acts[0] = this.Acts[1];
                        this.Acts[1] = oo;
                    }
                }
            }
            else if (this.Root.Verb != null && this.Root.Verb.LastVerb.EndToken.IsValue("ПОНИМАТЬ", null) && this.Acts.Count >= 2 && this.Acts[0].Preposition == "ПОД") 
            {
                this.Root.VerbModal = LawModalKind.Def;
                foreach (Objs ac in this.Acts) 
                {
                    ac.ConvQues = Semantic.Utils.ControlModelQuestion.BaseNominative;
                    ac.IsAgent = false;
                }
                this.Acts[0].IsAgent = true;
            }
        }
    }
}
