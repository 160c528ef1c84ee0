/*
 * Builds matching highlights for two texts and renders one side of them as HTML. Create analyses
 * both texts with character positions, lets SimTerms.CalcCoef pick the shared decree nodes and up
 * to 25 shared terms, and turns each match into a SimilarHighlighting with ranges in both texts.
 * OutHtml is then called once per text with the same list and a flag that chooses Frags1 or
 * Frags2, so entry k gets the same colour on both sides.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dratalix.Npa.Similar.Internal
{
    class HighlightHelper
    {
        public static List<SimilarHighlighting> Create(string txt1, string txt2)
        {
            // Both sides keep fragment positions (second argument true), and the highlight entries
            // copy them.
            SimTerms te1 = new SimTerms(txt1, true);
            SimTerms te2 = new SimTerms(txt2, true);
            List<SimTerm> eqt = new List<SimTerm>();
            List<SimNpa> eqn = new List<SimNpa>();
            List<SimilarHighlighting> res = new List<SimilarHighlighting>();
            double coef = te1.CalcCoef(te2, eqt, eqn);
            // Decree matches are added before terms, and OutHtml paints in list order, so term
            // colours win where ranges overlap.
            foreach (SimNpa np in eqn)
            {
                if (np.Frags == null || np.Analog == null || np.Analog.Frags == null) 
                    continue;
                SimilarHighlighting sh = new SimilarHighlighting() { IsNpa = true };
                sh.Value = np.Value;
                sh.Frags1.AddRange(np.Frags);
                sh.Frags2.AddRange(np.Analog.Frags);
                res.Add(sh);
            }
            foreach (SimTerm t in eqt)
            {
                if (t.Frags == null)
                    continue;
                // eqt holds terms of the first text only, so the term with the same value in the
                // second text is looked up to get its positions.
                SimTerm t0 = te2.FindTerm(t.Value);
                if (t0 == null || t0.Frags == null)
                    continue;
                SimilarHighlighting sh = new SimilarHighlighting();
                sh.Value = t.Value;
                sh.Frags1.AddRange(t.Frags);
                sh.Frags2.AddRange(t0.Frags);
                res.Add(sh);
            }
            return res;
        }
        /// <summary>
        /// Entry k of the highlight list uses colour k modulo 13, so the 14th entry reuses
        /// lightgreen.
        /// </summary>
        static string[] m_Colors = new string[] { "lightgreen", "lightyellow", "aqua", "orange", "lightpink", "beige", 
            "aquamarine", "chartreuse", "burlyWood", "chocolate", "coral", "cyan", "gold" };

        public static void OutHtml(StringBuilder res, string txt, List<SimilarHighlighting> his, bool first)
        {
            // Colour and bold flags are kept per character. A later entry overwrites an earlier
            // colour on shared characters, while bold set by a decree entry stays.
            string[] cols = new string[txt.Length];
            bool[] bolds = new bool[txt.Length];
            int ii = -1;
            foreach (SimilarHighlighting hi in his)
            {
                List<SimilarHighlightingFragment> frs = (first ? hi.Frags1 : hi.Frags2);
                ii++;
                if (ii >= m_Colors.Length) 
                    ii = 0;
                foreach (SimilarHighlightingFragment fr in frs)
                {
                    for (int i = fr.BeginChar; i <= fr.EndChar; i++)
                    {
                        // Fragment end positions are inclusive, and positions past the end of txt
                        // are ignored.
                        if (i < cols.Length)
                        {
                            cols[i] = m_Colors[ii];
                            if (hi.IsNpa) bolds[i] = true;
                        }
                    }
                }
            }
            bool hasCol = false;
            for (int i = 0; i < txt.Length; i++)
            {
                // A span opens only when a coloured run begins and closes at the first uncoloured
                // character. Adjacent runs of different colours therefore share the first run's
                // style: lightgreen on 0–4 and lightyellow on 5–9 give one lightgreen span.
                if (cols[i] != null && !hasCol)
                {
                    res.AppendFormat(@"<span style=""background:{0}{1}"">", cols[i], (bolds[i] ? ";font-weight:bold" : ""));
                    hasCol = true;
                }
                else if (cols[i] == null && hasCol)
                {
                    res.Append("</span>");
                    hasCol = false;
                }
                // Only '<' and '&' are escaped.
                if (txt[i] == '<') res.Append("&lt;");
                else if (txt[i] == '&') res.Append("&amp;");
                else res.Append(txt[i]);
            }
            if (hasCol) res.Append("</span>");
        }
    }
}
