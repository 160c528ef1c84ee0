/*
 * Finds and stores a long matched stretch between two text blocks as a chain of EqualPeace steps,
 * where each step covers some paired items followed by some unmatched items on each side.
 * TryCreate starts a chain at a pair of positions and keeps asking EqualPeace.TryCreate for the
 * next step after the previous one. When the chain breaks, it scans up to 50 items ahead on each
 * side for a recursively built sub-chain to bridge to. Merge joins two fragments over the same
 * blocks, and SetItems writes a fragment into the items' Tag so that later EqualPeace searches
 * skip those items. The key functions build order-independent text keys from the items at a
 * position, and the Out methods render one side of the match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dratalix.Util;

namespace Dratalix.Compare {
    public class EqualFragment {

        /// <summary>
        /// Steps in the order they were chained; the first step's begin and the last step's end
        /// give the fragment's bounds when TryCreate builds it.
        /// </summary>
        public List<EqualPeace> Peaces = new List<EqualPeace>();

        public TextBlock Block1;
        public TextBlock Block2;

        /// <summary>
        /// Summed step weights, where matched items add and skipped gaps subtract. TryCreate
        /// multiplies the total by 6 when any step pairs items of different scripts.
        /// </summary>
        public double Coef;

        /// <summary>
        /// Inclusive item indexes into Block1.Items; the two fields below do the same for
        /// Block2.Items.
        /// </summary>
        public int BeginIndex1;
        public int EndIndex1;
        public int BeginIndex2;
        public int EndIndex2;

        /// <summary>
        /// A fresh GUID string, assigned in TryCreate.
        /// </summary>
        public string Id;

        /// <summary>
        /// Debug text: the step count, then the Block1 terms of the range, with a space before each
        /// term whose source had whitespace before it.
        /// </summary>
        public override string ToString() {
            StringBuilder res = new StringBuilder();
            res.AppendFormat("{0}: ", Peaces.Count);
            for (int i = BeginIndex1; i <= EndIndex1; i++) {
                if (res.Length > 0 && Block1.Items[i].Before != WhitespacesBefore.None) 
                    res.Append(' ');
                res.Append(Block1.Items[i].Term);
            }
            return res.ToString();
        }

        /// <summary>
        /// Stores val in the Tag of every item of one side's range; num 1 selects Block1 and any
        /// other value selects Block2. EqualPeace.TryCreate and RollBack refuse tagged items, so
        /// this keeps the range from being matched again, and passing null clears the mark.
        /// </summary>
        internal void SetItems(int num, EqualFragment val) {
            if (num == 1) {
                for (int i = BeginIndex1; i <= EndIndex1; i++) {
                    Block1.Items[i].Tag = val;
                    
                }
            }
            else {
                for (int i = BeginIndex2; i <= EndIndex2; i++) {
                    Block2.Items[i].Tag = val;
                    
                }
            }
        }
        /// <summary>
        /// Appends fr when it lies after this fragment in the same two blocks, with a gap of 0 to
        /// 50 items on each side and neither gap above half the combined length of both fragments
        /// on both sides. Example: lengths 10 + 8 in Block1 and 9 + 9 in Block2 give (18 + 18) / 2
        /// = 18, so a gap of 20 fails. A refusal returns false before anything changes.
        /// </summary>
        internal bool Merge(EqualFragment fr) {
            if (Block1 != fr.Block1 || Block2 != fr.Block2) 
                return false;
            // nsp1 counts the items strictly between this end and fr's start; a negative value
            // means fr overlaps or precedes this fragment.
            int nsp1 = fr.BeginIndex1 - EndIndex1 - 1;
            int len1 = ((EndIndex1 + 1 - BeginIndex1) + ((fr.EndIndex1 + 1) - fr.BeginIndex1));
            if (nsp1 < 0 || nsp1 > 50) 
                return false;
            int nsp2 = fr.BeginIndex2 - EndIndex2 - 1;
            int len2 = ((EndIndex2 + 1 - BeginIndex2) + ((fr.EndIndex2 + 1) - fr.BeginIndex2));
            if (nsp2 < 0 || nsp2 > 50) 
                return false;
            if (nsp1 > (len1 + len2) / 2) 
                return false;
            if (nsp2 > (len1 + len2) / 2) 
                return false;
            // Bridges the gap with ordinary steps chained from this fragment's last step, stopping
            // once either side reaches fr's start.
            int i1 = EndIndex1 + 1;
            int i2 = EndIndex2 + 1;
            double cf = Coef;
            while (i1 < Block1.Items.Count && i2 < Block2.Items.Count) {
                if ((i1 >= fr.BeginIndex1) || (i2 >= fr.BeginIndex2)) 
                    break;
                EqualPeace pe = EqualPeace.TryCreate(Block1, i1, Block2, i2, Peaces[Peaces.Count - 1]);
                if (pe != null) {
                    Peaces.Add(pe);
                    i1 += (pe.EqCount + pe.NotEqCount1);
                    i2 += (pe.EqCount + pe.NotEqCount2);
                    cf += pe.Coef;
                }
                else 
                    break;
            }
            // The gap step spans from where the chained steps stopped to fr's start, with a weight of
            // minus half the skipped items. Gaps of 3 and 1 items give -2.
            if (((i1 < fr.BeginIndex1) || (i2 < fr.BeginIndex2))) {
                EqualPeace pe = new EqualPeace(Block1, Block2) { BeginIndex1 = i1, BeginIndex2 = i2 };
                pe.NotEqCount1 = Math.Max(0, fr.BeginIndex1 - i1);
                pe.NotEqCount2 = Math.Max(0, fr.BeginIndex2 - i2);
                pe.Coef = -(double)(pe.NotEqCount1 + pe.NotEqCount2) / 2;
                cf += pe.Coef;
                Peaces.Add(pe);
            }
            // The merged fragment takes fr's ends and the sum of both weights plus any bridge
            // steps. fr's step objects are appended by reference, after the bridge.
            EndIndex1 = fr.EndIndex1;
            EndIndex2 = fr.EndIndex2;
            Coef = cf + fr.Coef;
            Peaces.AddRange(fr.Peaces);
            return true;
        }

        /// <summary>
        /// Builds a fragment starting at i1 in b1 and i2 in b2, or returns null when the total
        /// weight is below minCoef or, with minItems above zero, when too few Block1 items are
        /// covered. watchForward enables look-ahead bridging; the recursive look-ahead calls pass
        /// false so that bridges never nest.
        /// </summary>
        public static EqualFragment TryCreate(TextBlock b1, int i1, TextBlock b2, int i2, double minCoef, int minItems, int minTermins, bool watchForward = true) {
            // Without a previous step, EqualPeace skips its final gap search, so the chain cannot
            // open with a pure look-ahead gap.
            EqualPeace pe = EqualPeace.TryCreate(b1, i1, b2, i2, null);
            if (pe == null) 
                return null;
            List<EqualPeace> peaces = new List<EqualPeace>();
            peaces.Add(pe);
            i1 += (pe.EqCount + pe.NotEqCount1);
            i2 += (pe.EqCount + pe.NotEqCount2);
            double coef = pe.Coef;
            // Each item skipped by a look-ahead bridge costs half a point.
            double LENCOEF = 2;
            while (i1 < b1.Items.Count && i2 < b2.Items.Count) {
                pe = EqualPeace.TryCreate(b1, i1, b2, i2, peaces[peaces.Count - 1]);
                if (pe != null) {
                    peaces.Add(pe);
                    i1 += (pe.EqCount + pe.NotEqCount1);
                    i2 += (pe.EqCount + pe.NotEqCount2);
                    coef += pe.Coef;
                }
                else if (!watchForward) 
                    break;
                else {
                    // Tries every offset pair j, k below 50 (except 0, 0) for a non-bridging
                    // sub-fragment whose weight is at least j + k, and scores it as weight minus
                    // (j + k) / 2. Example: j = 2, k = 1 needs weight 3 and so scores at least
                    // 1.5. The best score wins, and a tie keeps the earlier pair.
                    EqualFragment fr = null;
                    double frcoef = 0;
                    int ind1 = -1;
                    int ind2 = -1;
                    const int MAXJ = 50;
                    for (int j = 0; (j < MAXJ) && ((i1 + j) < b1.Items.Count); j++) {
                        for (int k = 0; (k < MAXJ) && ((i2 + k) < b2.Items.Count); k++) {
                            if (j == 0 && k == 0) 
                                continue;
                            EqualFragment res1 = TryCreate(b1, i1 + j, b2, i2 + k, j + k, 0, 0, false);
                            if (res1 == null) 
                                continue;
                            double c1 = res1.Coef - ((j + k) / LENCOEF);
                            if (fr == null || c1 > frcoef) {
                                if ((i1 + j) != res1.BeginIndex1 || ((i2 + k) != res1.BeginIndex2)) {
                                }
                                fr = res1;
                                frcoef = c1;
                                ind1 = j;
                                ind2 = k;
                            }
                        }
                    }
                    // No offset produced a sub-fragment, so the chain ends here.
                    if (fr == null) 
                        break;
                    // The bridge step has no matched items; its unmatched counts are the chosen
                    // offsets, so on each side it ends just before the sub-fragment starts.
                    EqualPeace pk = new EqualPeace(b1, b2) { BeginIndex1 = i1, BeginIndex2 = i2 };
                    pk.NotEqCount1 = ind1;
                    pk.NotEqCount2 = ind2;
                    pk.Coef = -(double)(ind1 + ind2) / LENCOEF;
                    coef += pk.Coef;
                    peaces.Add(pk);
                    int delta = (pk.BeginIndex1 + pk.EqCount + pk.NotEqCount1) - fr.BeginIndex1;
                    if (delta != 0) {
                    }
                    delta = (pk.BeginIndex2 + pk.EqCount + pk.NotEqCount2) - fr.BeginIndex2;
                    if (delta != 0) {
                    }
                    // The sub-fragment's steps and weight are taken over, and the walk resumes
                    // after its end.
                    peaces.AddRange(fr.Peaces);
                    coef += fr.Coef;
                    i1 = fr.EndIndex1 + 1;
                    i2 = fr.EndIndex2 + 1;
                }
            }
            // A single cross-script step multiplies the whole weight by 6.
            foreach (EqualPeace p in peaces) {
                if (p.IsDiffLangs) {
                    coef *= 6;
                    break;
                }
            }
            if (coef < minCoef) 
                return null;
            // i1 minus the first begin counts the Block1 items covered, unmatched ones included. A
            // chain from 10 that stops with i1 = 14 covers 4 items and fails minItems 5.
            if (minItems > 0 && ((i1 - peaces[0].BeginIndex1) < minItems)) 
                return null;
            if (i1 > b1.Items.Count || i2 > b2.Items.Count) {
            }
            // Only the top-level chain rolls back its first step over identical preceding terms.
            // This runs before the bounds are read, so the fragment's begin includes those items,
            // while its weight stays unchanged.
            if (watchForward) 
                peaces[0].RollBack();
            EqualFragment res = new EqualFragment() { Block1 = b1, Block2 = b2, Coef = coef };
            res.BeginIndex1 = peaces[0].BeginIndex1;
            res.EndIndex1 = peaces[peaces.Count - 1].EndIndex1;
            if (res.EndIndex1 != (i1 - 1)) {
            }
            res.BeginIndex2 = peaces[0].BeginIndex2;
            res.EndIndex2 = peaces[peaces.Count - 1].EndIndex2;
            if (res.EndIndex2 != (i2 - 1)) {
            }
            res.Id = Guid.NewGuid().ToString();
            res.Peaces = peaces;
            return res;
        }

        /// <summary>
        /// A word and its analog both yield whichever of their first normal forms sorts first under
        /// string.Compare, so either word gives the same key part.
        /// </summary>
        static string _getNormal(Word w) {
            if (w.Analog == null) 
                return w.Normals[0];
            string n1 = w.Normals[0];
            string n2 = w.Analog.Normals[0];
            int i = string.Compare(n1, n2);
            if (i <= 0) 
                return n1;
            return n2;
        }

        /// <summary>
        /// Prefers the termin-based key. Otherwise it works only at a sentence start: index 0,
        /// after a "." followed by whitespace, or after a newline. From there it collects, up to
        /// the next sentence end, the normal forms of termin items whose multi-character term
        /// begins with a letter and whose normal form is capitalised. It returns them, with a
        /// trailing space, when there are at least 3 and the text exceeds 20 characters.
        /// </summary>
        internal static string GetStartFragKey(TextBlock b, int i) {
            string res = _GetStartFragKey(b, i);
            if (res != null) 
                return res;
            if (i >= b.Items.Count) 
                return null;
            bool ok = false;
            if (i == 0) 
                ok = true;
            else if (b.Items[i - 1].Term == "." && b.Items[i].Before != WhitespacesBefore.None) 
                ok = true;
            else if (b.Items[i].Before == WhitespacesBefore.Newline) 
                ok = true;
            if (!ok) 
                return null;
            StringBuilder tmp = new StringBuilder();
            int cou = 0;
            for (int j = i; j < b.Items.Count; j++) {
                TextItem it = b.Items[j];
                // Stops at the next sentence boundary, using the same "." then whitespace test as
                // the start check.
                if (j > i && b.Items[j - 1].Term == "." && it.Before != WhitespacesBefore.None) 
                    break;
                if (it.Term.Length > 1 && char.IsLetter(it.Term[0]) && !string.IsNullOrEmpty(it.Normal) && char.IsUpper(it.Normal[0])) {
                    if (it.Termin != null) {
                        tmp.AppendFormat("{0} ", it.Normal);
                        cou++;
                        // Collection stops after the 7th form or once the text passes 40
                        // characters.
                        if (tmp.Length > 40 || cou > 6) 
                            break;
                    }
                }
            }
            if (tmp.Length > 20 && cou >= 3) 
                return tmp.ToString();
            return null;
        }

        /// <summary>
        /// Walks a chain of termin items from i, where consecutive termin items may be separated by
        /// a few other items. It gathers the distinct normal forms of termin words into ters and
        /// those of the words in between into text. An analog-substitute termin adds no word but
        /// makes the limit count text words too, and text is merged into ters at the end. Fewer
        /// than 3 words gives null; otherwise the words are sorted and space-joined, so C, A, B
        /// gives "A B C".
        /// </summary>
        static string _GetStartFragKey(TextBlock b, int i) {
            const int TEXTWORDSCOUNT = 4;
            if (i >= b.Items.Count) 
                return null;
            if (b.Items[i].Termin == null) 
                return null;
            List<string> ters = new List<string>();
            List<string> text = new List<string>();
            bool subst = false;
            for (; i < b.Items.Count; ) {
                TextItem it = b.Items[i];
                if (b.Owner.Vector.IsAnalogSubst(it.Termin)) 
                    subst = true;
                else if (it.Word != null) {
                    string no = _getNormal(it.Word);
                    if (!ters.Contains(no)) 
                        ters.Add(no);
                }
                // A repeat of the previous item's termin skips the limit check for this step.
                if (it.Termin != null && i > 0 && b.Items[i - 1].Termin == it.Termin) {
                }
                else if (!subst) {
                    if (ters.Count >= TEXTWORDSCOUNT) 
                        break;
                }
                else if ((ters.Count + text.Count) >= TEXTWORDSCOUNT) 
                    break;
                int cou = 0;
                int j = i + 1;
                // Scans up to 5 items after i for the next termin item, gathering plain words
                // along the way. When all 5 lack a termin, j stops at i + 6, and the chain
                // continues only if that item has one.
                for (; j < b.Items.Count && cou < 5; j++, cou++) {
                    if (b.Items[j].Termin != null) 
                        break;
                    if (b.Items[j].Word != null) {
                        string no = _getNormal(b.Items[j].Word);
                        if (!text.Contains(no)) 
                            text.Add(no);
                    }
                }
                if (j >= b.Items.Count || b.Items[j].Termin == null) 
                    break;
                i = j;
            }
            if (subst) {
                foreach (var s in text) {
                    if (!ters.Contains(s)) 
                        ters.Add(s);
                }
            }
            if (ters.Count < 3) 
                return null;
            ters.Sort();
            StringBuilder tmp = new StringBuilder();
            foreach (string s in ters) {
                if (tmp.Length > 0) 
                    tmp.Append(' ');
                tmp.Append(s);
            }
            return tmp.ToString();
        }

        /// <summary>
        /// Writes only when hideDiffs is true: the items of Block1's range when doc owns Block1,
        /// otherwise those of Block2's range. With hideDiffs false nothing is written.
        /// </summary>
        public void OutJson(StringBuilder res, Document doc, ref int curPage, bool hideDiffs = true, bool hideImages = true) {
            if (hideDiffs) {
                if (Block1.Owner == doc) {
                    for (int i = BeginIndex1; i <= EndIndex1; i++) {
                        Document._outItemJson(res, Block1.Items[i], ref curPage, hideImages);
                    }
                }
                else {
                    for (int i = BeginIndex2; i <= EndIndex2; i++) {
                        Document._outItemJson(res, Block2.Items[i], ref curPage, hideImages);
                    }
                }
            }
        }

        /// <summary>
        /// With hideDiffs, writes doc's side plainly, as OutJson does. Otherwise it walks the
        /// steps, writing doc's matched items, then the other side's unmatched items struck through
        /// in red, then doc's own unmatched items on light yellow. Unmatched items are bold when
        /// the step's IsNotEqRealEq is set.
        /// </summary>
        public void OutHtml(StringBuilder res, Document doc, ref int curPage, bool hideDiffs = false, bool hideImages = false) {
            if (hideDiffs) {
                if (Block1.Owner == doc) {
                    for (int i = BeginIndex1; i <= EndIndex1; i++) {
                        Document._outItem(res, Block1.Items[i], ref curPage, hideImages);
                    }
                }
                else {
                    for (int i = BeginIndex2; i <= EndIndex2; i++) {
                        Document._outItem(res, Block2.Items[i], ref curPage, hideImages);
                    }
                }
            }
            else {
                foreach (var pe in Peaces) {
                    int i1 = (Block1.Owner == doc ? pe.BeginIndex1 : pe.BeginIndex2);
                    // Matched items move the shared page counter through curPage.
                    for (int i = 0; i < pe.EqCount; i++, i1++) {
                        TextItem it = (Block1.Owner == doc ? pe.Block1.Items[i1] : pe.Block2.Items[i1]);
                        Document._outItem(res, it, ref curPage, hideImages);
                    }
                    int cou = (Block1.Owner == doc ? pe.NotEqCount2 : pe.NotEqCount1);
                    if (cou > 0) {
                        int i0 = (Block1.Owner == doc ? pe.BeginIndex2 : pe.BeginIndex1) + pe.EqCount;
                        TextBlock b = (Block1.Owner == doc ? Block2 : Block1);
                        for (int i = 0; i < cou && i0 < b.Items.Count; i++, i0++) {
                            TextItem it = b.Items[i0];
                            // A span opens at the first unmatched item and again at each newline,
                            // and the previous span is closed with a line break.
                            if (i == 0 || it.Before == WhitespacesBefore.Newline) {
                                if (i > 0) 
                                    res.Append("</span><br/>");
                                res.AppendFormat("<span style=\"text-decoration:line-through;color:red;{0}\">", (pe.IsNotEqRealEq ? "font-weight:bold" : ""));
                            }
                            // Unmatched items use a throwaway page counter, so they never move
                            // curPage.
                            int cur = 0;
                            Document._outItem(res, it, ref cur, hideImages);
                        }
                        res.Append("</span>");
                    }
                    cou = (Block1.Owner == doc ? pe.NotEqCount1 : pe.NotEqCount2);
                    if (cou > 0) {
                        int i0 = (Block1.Owner == doc ? pe.BeginIndex1 : pe.BeginIndex2) + pe.EqCount;
                        TextBlock b = (Block1.Owner == doc ? Block1 : Block2);
                        for (int i = 0; i < cou && i0 < b.Items.Count; i++, i0++) {
                            TextItem it = b.Items[i0];
                            if (i == 0 || it.Before == WhitespacesBefore.Newline) {
                                if (i > 0) 
                                    res.Append("</span><br/>");
                                res.AppendFormat("<span style=\"background:lightyellow;{0}\">", (pe.IsNotEqRealEq ? "font-weight:bold" : ""));
                            }
                            int cur = 0;
                            Document._outItem(res, it, ref cur, hideImages);
                        }
                        res.Append("</span>");
                    }
                }
            }
        }

        /// <summary>
        /// Shows doc's matched items on yellow, split at newlines, and doc's own unmatched items on
        /// aqua; the other side's unmatched items produce no output.
        /// </summary>
        public void OutHtml2(StringBuilder res, Document doc, ref int curPage) {
            foreach (var pe in Peaces) {
                int i1 = (Block1.Owner == doc ? pe.BeginIndex1 : pe.BeginIndex2);
                bool open = false;
                for (int i = 0; i < pe.EqCount; i++, i1++) {
                    TextItem it = (Block1.Owner == doc ? pe.Block1.Items[i1] : pe.Block2.Items[i1]);
                    // When a matched item starts a new line, the open yellow span is closed with a
                    // line break, and the next iteration reopens it.
                    if (i > 0 & open && it.Before == WhitespacesBefore.Newline) {
                        res.Append("</span><br/>");
                        open = false;
                    }
                    if (!open) {
                        res.Append("<span style=\"background:yellow\">");
                        open = true;
                    }
                    Document._outItem(res, it, ref curPage, false);
                }
                if (open) 
                    res.Append("</span>");
                int cou = (Block1.Owner == doc ? pe.NotEqCount2 : pe.NotEqCount1);
                if (cou > 0) {
                }
                cou = (Block1.Owner == doc ? pe.NotEqCount1 : pe.NotEqCount2);
                if (cou > 0) {
                    int i0 = (Block1.Owner == doc ? pe.BeginIndex1 : pe.BeginIndex2) + pe.EqCount;
                    TextBlock b = (Block1.Owner == doc ? Block1 : Block2);
                    for (int i = 0; i < cou && i0 < b.Items.Count; i++, i0++) {
                        TextItem it = b.Items[i0];
                        if (i == 0 || it.Before == WhitespacesBefore.Newline) {
                            if (i > 0) 
                                res.Append("</span><br/>");
                            res.AppendFormat("<span style=\"background:aqua;{0}\">", (pe.IsNotEqRealEq ? "font-weight:bold" : ""));
                        }
                        int cur = 0;
                        Document._outItem(res, it, ref cur, false);
                    }
                    res.Append("</span>");
                }
            }
        }
    }
}
