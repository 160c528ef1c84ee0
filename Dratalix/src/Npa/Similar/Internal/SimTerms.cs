/*
 * Turns a text into a comparable vector: keyword terms with relative frequencies, plus a tree of
 * the decrees and decree parts it mentions. The constructor runs the shared keyword processor and
 * sends keywords that refer to decrees or decree parts into Npas through _addNpa and _addPart;
 * other keywords go into Terms. CalcCoef compares two such vectors. The index stores them with
 * Serialize and rebuilds them with Deserialize on an instance made from a null text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Dratalix.Morph.Internal;
using Dratalix.Ner;
using Dratalix.Ner.Decree;
using Dratalix.Npa.Doc;
using Dratalix.Npa.Doc.Internal;

namespace Dratalix.Npa.Similar.Internal
{
    public class SimTerms
    {
        /// <summary>
        /// Created once by the static constructor and shared by every instance.
        /// </summary>
        static Processor m_Proc;
        static SimTerms()
        {
            m_Proc = ProcessorService.CreateSpecificProcessor("KEYWORD");
        }

        public List<SimTerm> Terms = new List<SimTerm>();
        public List<SimNpa> Npas = new List<SimNpa>();

        /// <summary>
        /// A linear scan that returns the first term with exactly this value.
        /// </summary>
        public SimTerm FindTerm(string val)
        {
            foreach (SimTerm t in Terms)
            {
                if (t.Value == val)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// The score is the cosine of Tf × Idf weights over terms plus a bonus for shared decree
        /// nodes, so it can exceed 1. Idf is taken from this instance's terms and applied to both
        /// sides. When eqTerms is given it receives up to 25 shared terms, largest product first;
        /// eqNpas receives the deepest matched decree nodes.
        /// </summary>
        public double CalcCoef(SimTerms te, List<SimTerm> eqTerms, List<SimNpa> eqNpas)
        {
            double res = 0;
            double r2 = 0;
            double r3 = 0;
            List<TermWithCoef> ts = new List<TermWithCoef>();
            // Example: this side has a (Tf 50, Idf 2) and b (Tf 50, Idf 1), and the other side has
            // a (Tf 100). Then res = 100 × 200 = 20000, r2 = 10000 + 2500 and r3 = 40000, giving
            // 20000 / √(5·10⁸) ≈ 0.894.
            foreach (SimTerm t in Terms)
            {
                double di = t.Tf * t.Idf;
                SimTerm io = te.FindTerm(t.Value);
                if (io != null)
                {
                    double dio = io.Tf * t.Idf;
                    res += di * dio;
                    r2 += di * di;
                    r3 += dio * dio;
                    if (eqTerms != null)
                        ts.Add(new TermWithCoef() { Value = t, Coef = di * dio });
                }
                else
                    r2 += di * di;
            }
            // Terms found only on the other side enter its norm as Tf squared.
            foreach (SimTerm t in te.Terms)
            {
                if (FindTerm(t.Value) == null)
                    r3 += t.Tf * t.Tf;
            }
            // If either side has no weighted terms, the term part is 0 before the decree bonus.
            if (r2 == 0 || r3 == 0)
                res = 0;
            else
                res = res / Math.Sqrt(r2 * r3);
            if (eqTerms != null)
            {
                ts.Sort();
                if (ts.Count > 25) ts.RemoveRange(25, ts.Count - 25);
                foreach (TermWithCoef t in ts)
                {
                    eqTerms.Add(t.Value);
                }
            }
            List<SimNpa> eq = new List<SimNpa>();
            foreach (SimNpa np in Npas)
            {
                // Links from an earlier call are cleared first, because Search calls this
                // repeatedly on the same query instance.
                np.ClearAnalogs();
                foreach (SimNpa n in te.Npas)
                {
                    if (n.Value == np.Value)
                        np.SetAnalogs(n);
                }
                if (np.Analog == null)
                    continue;
                eq.Clear();
                np.GetAnalogs(eq);
                // Each deepest match adds 0.5 when only the decree itself matched and 1 for each
                // matched part, so two matched parts of one decree add 2.
                foreach (SimNpa e in eq)
                {
                    if (e == np) res += 0.5;
                    else res += 1;
                    if (eqNpas != null)
                        eqNpas.Add(e);
                }
            }
            return res;
        }

        class TermWithCoef : IComparable<TermWithCoef>
        {
            public SimTerm Value;

            public double Coef;

            public override string ToString()
            {
                return string.Format("{0}: {1}", Coef, Value);
            }

            /// <summary>
            /// Sorts by descending Coef, so the strongest shared terms come first.
            /// </summary>
            public int CompareTo(TermWithCoef other)
            {
                if (Coef > other.Coef) return -1;
                else if (Coef < other.Coef) return 1;
                return 0;
            }
        }

        public SimTerms(string txt, bool outFrags)
        {
            // A null text leaves both lists empty, ready for Deserialize.
            if (txt == null)
                return;
            AnalysisResult ar = m_Proc.Process(new SourceOfAnalysis(txt), null, null);
            int sumOc = 0;
            foreach (Referent r in ar.Entities)
            {
                Ner.Keyword.KeywordReferent e = r as Ner.Keyword.KeywordReferent;
                if (e == null)
                    continue;
                // Annotation keywords are skipped. Referent keywords that point to a decree or
                // decree part become SimNpa nodes instead of terms, and other keywords fall
                // through to their VALUE.
                if (e.Typ == Ner.Keyword.KeywordType.Annotation)
                    continue;
                if (e.Typ == Ner.Keyword.KeywordType.Referent)
                {
                    Referent re = e.GetSlotValue("REF") as Referent;
                    if (re is Ner.Decree.DecreeReferent)
                    {
                        _addNpa(re as Ner.Decree.DecreeReferent);
                        continue;
                    }
                    if (re is Ner.Decree.DecreePartReferent)
                    {
                        _addPart(re as Ner.Decree.DecreePartReferent);
                        continue;
                    }
                }
                string val = e.GetStringValue("VALUE");
                if (val == null)
                    continue;
                // Tf starts as the occurrence count; decree references do not count toward sumOc.
                SimTerm st = new SimTerm() { Value = val, Tf = r.Occurrence.Count };
                Terms.Add(st);
                sumOc += r.Occurrence.Count;
                if (outFrags)
                {
                    st.Frags = new List<SimilarHighlightingFragment>();
                    foreach (TextAnnotation oc in r.Occurrence)
                    {
                        st.Frags.Add(new SimilarHighlightingFragment() { BeginChar = oc.BeginChar, EndChar = oc.EndChar, Text = oc.GetText() });
                    }
                }
            }
            // Turns Tf into a percentage of all term occurrences, so counts 2, 3 and 5 become 20,
            // 30 and 50.
            if (sumOc > 0)
            {
                foreach (SimTerm t in Terms)
                {
                    t.Tf = (t.Tf * 100f) / sumOc;
                }
            }
        }

        /// <summary>
        /// Builds the name key from type, year and number when all three are known. Otherwise it
        /// uses the type alone for the literal type checked here, type plus name when there is no
        /// number, and the referent's own text form in any other case. Decrees with the same key
        /// merge into one node, and positions come from the first referent only.
        /// </summary>
        SimNpa _addNpa(DecreeReferent d)
        {
            string nam = null;
            string typ = d.Typ;
            int year = 0;
            if (d.Date.HasValue)
                year = d.Date.Value.Year;
            string num = d.Number;
            string nam0 = d.Name;
            if (year > 0 && num != null && typ != null)
                nam = string.Format("{0} {1} {2}", typ, year, num);
            else if (typ == "КОНСТИТУЦИЯ")
                nam = typ;
            else if (nam0 != null && num == null && typ != null)
                nam = string.Format("{0} {1}", typ, nam0);
            else
                nam = d.ToStringEx(true, null, 0);
            foreach (SimNpa nn in Npas)
            {
                if (nn.Value == nam)
                    return nn;
            }
            SimNpa np = new SimNpa() { Value = nam };
            Npas.Add(np);
            np.Frags = new List<SimilarHighlightingFragment>();
            foreach (TextAnnotation oc in d.Occurrence)
            {
                np.Frags.Add(new SimilarHighlightingFragment() { BeginChar = oc.BeginChar, EndChar = oc.EndChar, Text = oc.GetText() });
            }
            return np;
        }

        SimNpa _addPart(DecreePartReferent dp)
        {
            if (dp.Owner == null)
                return null;
            SimNpa npa = _addNpa(dp.Owner);
            List<DocPartBase> doc = DocPartBaseHelper.CreateDocParts(dp);
            if (doc == null || doc.Count == 0)
                return null;
            // After reversing, each element is nested under the node built for the one before it,
            // starting from the decree. Document and Subdocument entries are skipped.
            doc.Reverse();
            for (int i = 0; i < doc.Count; i++)
            {
                if (doc[i].Typ == DocPartTyp.Document || doc[i].Typ == DocPartTyp.Subdocument)
                    continue;
                string nam = doc[i].ToRusString(true, 0);
                SimNpa s1 = null;
                foreach (SimNpa ch in npa.Subs)
                {
                    if (ch.Value == nam)
                    {
                        s1 = ch;
                        break;
                    }
                }
                if (s1 == null)
                {
                    npa.Subs.Add(s1 = new SimNpa() { Value = nam });
                    // A new part node takes every occurrence of the part reference. An existing
                    // node with the same name is reused without adding positions.
                    s1.Frags = new List<SimilarHighlightingFragment>();
                    foreach (TextAnnotation oc in dp.Occurrence)
                    {
                        s1.Frags.Add(new SimilarHighlightingFragment() { BeginChar = oc.BeginChar, EndChar = oc.EndChar, Text = oc.GetText() });
                    }
                }
                npa = s1;
            }
            // Returns the innermost node. It returns null when there is no owner or no parts, even
            // though the owning decree has already been added.
            return npa;
        }

        /// <summary>
        /// Layout: an int term count, each term, an int decree count, then each decree tree.
        /// </summary>
        public byte[] Serialize()
        {
            using (MemoryStream s = new MemoryStream())
            {
                SimDictNode.SerializeInt(s, Terms.Count);
                foreach (SimTerm t in Terms)
                {
                    t.Serialize(s);
                }
                SimDictNode.SerializeInt(s, Npas.Count);
                foreach (SimNpa n in Npas)
                {
                    n.Serialize(s);
                }
                return s.ToArray();
            }
        }
        /// <summary>
        /// Appends to the existing lists, so it fits an instance built from a null text.
        /// </summary>
        public void Deserialize(byte[] buf)
        {
            ByteArrayWrapper s = new ByteArrayWrapper(buf);
            int pos = 0;
            int cou = s.DeserializeInt(ref pos);
            for (; cou > 0; cou--)
            {
                SimTerm t = new SimTerm();
                t.Deserialize(s, ref pos);
                Terms.Add(t);
            }
            cou = s.DeserializeInt(ref pos);
            for (; cou > 0; cou--)
            {
                SimNpa n = new SimNpa();
                n.Deserialize(s, ref pos);
                Npas.Add(n);
            }
        }
    }
}
