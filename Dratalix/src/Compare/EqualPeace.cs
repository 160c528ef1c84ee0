/*
 * Defines one step of a matched chain between two text blocks: EqCount items paired from
 * BeginIndex1 and BeginIndex2, then NotEqCount1 and NotEqCount2 unmatched items on each side, with
 * a weight Coef. TryCreate builds a step at the current positions in up to four stages. These are
 * a run of identical or glued terms, a run of pairs with equal normal forms, a short skip guided
 * by termins that share a word, and, only when chaining after a previous step, a pure gap found by
 * look-ahead. Items with a Tag are never paired, and RollBack extends a step backwards over
 * identical untagged terms.
 */
using System;
using System.Linq;
using System.Text;

namespace Dratalix.Compare {
    public class EqualPeace {

        public double Coef;

        public int BeginIndex1;
        public int BeginIndex2;

        public int EqCount;
        public int NotEqCount1;
        public int NotEqCount2;

        /// <summary>
        /// Set when an unmatched stretch still pairs items of equal normal form, or when the
        /// skipped ranges on both sides consist only of analog-substitute termins.
        /// </summary>
        public bool IsNotEqRealEq;
        /// <summary>
        /// Set by TryCreate when any pair it makes has one term starting with a Cyrillic character
        /// and the other not.
        /// </summary>
        public bool IsDiffLangs;

        /// <summary>
        /// Last index covered on each side, unmatched tail included; a step with no items ends at
        /// Begin - 1.
        /// </summary>
        public int EndIndex1 { get { return BeginIndex1 + EqCount + NotEqCount1 - 1; } }
        public int EndIndex2 { get { return BeginIndex2 + EqCount + NotEqCount2 - 1; } }
        public TextBlock Block1;
        public TextBlock Block2;
        public EqualPeace(TextBlock b1 , TextBlock b2) {
            Block1 = b1;
            Block2 = b2;
        }
        /// <summary>
        /// Debug text: the weight, the matched terms up to about 30 characters, then at most 3
        /// unmatched terms per side.
        /// </summary>
        public override string ToString() {
            StringBuilder tmp = new StringBuilder();
            tmp.AppendFormat("{2}{0}: Eq={1} ", Dratalix.Util.MiscHelper.OutDouble(Coef), EqCount, IsDiffLangs ? "DiffLangs " : "");
            for (int i = 0; i < EqCount; i++) {
                tmp.AppendFormat("{0} ", Block1.Items[BeginIndex1 + i].Term);
                if (tmp.Length > 30) {
                    tmp.Append("...");
                    break;
                }
            }
            tmp.AppendFormat("\r\n Neq1={0} ", NotEqCount1);
            for (int i = 0; i < NotEqCount1 && i < 3; i++) {
                tmp.AppendFormat("{0} ", Block1.Items[BeginIndex1 + EqCount + i].Term);
            }
            tmp.AppendFormat("\r\n Neq2={0} ", NotEqCount2);
            for (int i = 0; i < NotEqCount2 && i < 3; i++) {
                tmp.AppendFormat("{0} ", Block2.Items[BeginIndex2 + EqCount + i].Term);
            }
            return tmp.ToString();
        }

        /// <summary>
        /// Moves the start back while the preceding items on both sides are untagged and have
        /// identical terms, growing EqCount. If the earliest absorbed term is ".", one item is
        /// given back, so a rolled-back step never begins with a period.
        /// </summary>
        internal void RollBack() {
            bool dots = false;
            while (BeginIndex1 > 0 && BeginIndex2 > 0) {
                TextItem t1 = Block1.Items[BeginIndex1 - 1];
                TextItem t2 = Block2.Items[BeginIndex2 - 1];
                if (t1.Tag != null || t2.Tag != null) 
                    break;
                if (t1.Term != t2.Term) 
                    break;
                BeginIndex1--;
                BeginIndex2--;
                EqCount++;
                dots = (t1.Term == ".");
            }
            if (dots) {
                BeginIndex1++;
                BeginIndex2++;
                EqCount--;
            }
        }

        /// <summary>
        /// True for the same word or when either word is the other's Analog; null on either side
        /// gives false.
        /// </summary>
        static bool _isEqualWords(Word w1, Word w2) {
            if (w1 == null || w2 == null) 
                return false;
            if (w1 == w2) 
                return true;
            if (w1.Analog == w2) 
                return true;
            if (w2.Analog == w1) 
                return true;
            return false;
        }

        /// <summary>
        /// Counts the words of t1 that have an equal or analog word in t2.
        /// </summary>
        static int _calcEqualCoef(Termin t1, Termin t2) {
            int cou = 0;
            foreach (Word w1 in t1.Words) {
                foreach (Word w2 in t2.Words) {
                    if (_isEqualWords(w1, w2)) {
                        cou++;
                        break;
                    }
                }
            }
            return cou;
        }

        /// <summary>
        /// Matches identical terms, or one token against two glued tokens on the other side,
        /// optionally across a one-character token between them. Example: "e", "-", "mail" against
        /// "email" matches via "e" + "mail", and with movePos the index moves to the last token
        /// used (i1 += 2).
        /// </summary>
        static bool _checkEqu(TextBlock b1, ref int i1, TextBlock b2, ref int i2, bool movePos) {
            if (i1 >= b1.Items.Count || i2 >= b2.Items.Count) 
                return false;
            TextItem it1 = b1.Items[i1];
            TextItem it2 = b2.Items[i2];
            if (it1.Term == it2.Term) 
                return true;
            if ((i1 + 1) < b1.Items.Count) {
                if (it2.Term.StartsWith(it1.Term)) {
                    if ((it1.Term + b1.Items[i1 + 1].Term) == it2.Term) {
                        if (movePos) 
                            i1 = i1 + 1;
                        return true;
                    }
                    if ((i1 + 2) < b1.Items.Count && (it1.Term + b1.Items[i1 + 2].Term) == it2.Term && b1.Items[i1 + 1].Term.Length < 2) {
                        if (movePos) 
                            i1 = i1 + 2;
                        return true;
                    }
                }
            }
            if ((i2 + 1) < b2.Items.Count) {
                if (it1.Term.StartsWith(it2.Term)) {
                    if ((it2.Term + b2.Items[i2 + 1].Term) == it1.Term) {
                        if (movePos) 
                            i2 = i2 + 1;
                        return true;
                    }
                    if ((i2 + 2) < b2.Items.Count && (it2.Term + b2.Items[i2 + 2].Term) == it1.Term && b2.Items[i2 + 1].Term.Length < 2) {
                        if (movePos) 
                            i2 = i2 + 2;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Compares only the scripts of the first characters; a null term on either side gives
        /// false.
        /// </summary>
        static bool _isDifLangs(TextItem it1, TextItem it2) {
            if (it1.Term != null && it2.Term != null) 
                return Dratalix.Morph.LanguageHelper.IsCyrillicChar(it1.Term[0]) != Dratalix.Morph.LanguageHelper.IsCyrillicChar(it2.Term[0]);
            return false;
        }

        /// <summary>
        /// Returns a step at i1, i2, or null when nothing fits or either starting item is tagged.
        /// Stage one is a run of exact or glued matches.
        /// </summary>
        public static EqualPeace TryCreate(TextBlock b1, int i1, TextBlock b2, int i2, EqualPeace last) {
            if (i1 >= b1.Items.Count || i2 >= b2.Items.Count) 
                return null;
            TextItem t1 = b1.Items[i1];
            TextItem t2 = b2.Items[i2];
            if (t1.Tag != null || t2.Tag != null) 
                return null;
            EqualPeace res = null;
            int dif = 0;
            if (_checkEqu(b1, ref i1, b2, ref i2, false)) {
                res = new EqualPeace(b1, b2) { BeginIndex1 = i1, BeginIndex2 = i2 };
                for (; i1 < b1.Items.Count && i2 < b2.Items.Count; i1++, i2++) {
                    t1 = b1.Items[i1];
                    t2 = b2.Items[i2];
                    if (t1.Tag != null || t2.Tag != null) 
                        break;
                    int p1 = i1;
                    int p2 = i2;
                    if (!_checkEqu(b1, ref i1, b2, ref i2, true)) 
                        break;
                    res.EqCount++;
                    // Cross-script pairs weigh 3 times as much. The base weight is the termin's
                    // word count, 1 for a plain word, or a tenth of the term length otherwise, so
                    // a 5-character non-word token adds 0.5.
                    int coef = (_isDifLangs(t1, t2) ? 3 : 1);
                    if (coef > 1) 
                        dif++;
                    if (t1.Termin != null) 
                        res.Coef += (t1.Termin.Words.Count * coef);
                    else if (t2.Termin != null) 
                        res.Coef += (t2.Termin.Words.Count * coef);
                    else if (t1.Word != null || t2.Word != null) 
                        res.Coef += coef;
                    else 
                        res.Coef += (t1.Term.Length / 10.0) * coef;
                    // A glued pair ends the run; its extra tokens count as unmatched on their side.
                    if (i1 != p1 || i2 != p2) {
                        res.NotEqCount1 += i1 - p1;
                        res.NotEqCount2 += i2 - p2;
                        i1++;
                        i2++;
                        break;
                    }
                }
                if (dif == res.EqCount) 
                    res.IsDiffLangs = true;
            }
            if (i1 >= b1.Items.Count || i2 >= b2.Items.Count)
                return res;
            t1 = b1.Items[i1];
            t2 = b2.Items[i2];
            if (t1.Tag != null || t2.Tag != null)
                return res;

            // Stage two: if the items share a normal form or an equal or analog word, they are
            // paired as related but unmatched at half the stage-one weight, until a term match or
            // a normal-form mismatch.
            if (t1.Normal != t2.Normal && !_isEqualWords(t1.Word, t2.Word)) 
            { }
            else {
                if (res == null) 
                    res = new EqualPeace(b1, b2) { BeginIndex1 = i1, BeginIndex2 = i2 };
                for (; i1 < b1.Items.Count && i2 < b2.Items.Count; i1++, i2++) {
                    t1 = b1.Items[i1];
                    t2 = b2.Items[i2];
                    if (t1.Tag != null || t2.Tag != null)
                        break;
                    // A term match is left for the next step.
                    if (_checkEqu(b1, ref i1, b2, ref i2, false)) 
                        break;
                    if (t1.Normal != t2.Normal) {
                        if (!_isEqualWords(t1.Word, t2.Word)) 
                            break;
                    }

                    int coef = (_isDifLangs(t1, t2) ? 3 : 1);
                    if (coef > 1) 
                        dif++;
                    res.NotEqCount1++;
                    res.NotEqCount2++;
                    res.IsNotEqRealEq = true;
                    if (t1.Termin != null) 
                        res.Coef += ((t1.Termin.Words.Count * coef) / 2.0);
                    else if (t2.Termin != null) 
                        res.Coef += ((t2.Termin.Words.Count * coef) / 2.0);
                    else if (t1.Word != null || t2.Word != null) 
                        res.Coef += (0.5 * coef);
                    else 
                        res.Coef += ((t1.Term.Length * coef) / 20.0);
                }
            }
            if (dif > 0 && res != null) 
                res.IsDiffLangs = true;
            if (i1 >= b1.Items.Count || i2 >= b2.Items.Count) 
                return res;
            t1 = b1.Items[i1];
            t2 = b2.Items[i2];
            if (t1.Tag != null || t2.Tag != null) 
                return res;
            // Stage three: differing terms whose termins share a word, or are both analog
            // substitutes, allow a skip to the nearest realignment within 5 items per side, at a
            // position where terms match or normal forms are equal.
            if ((t1.Term != t2.Term) && t1.Termin != null && t2.Termin != null && (_calcEqualCoef(t1.Termin, t2.Termin) > 0 || (b1.Owner.Vector.IsAnalogSubst(t1.Termin) && b2.Owner.Vector.IsAnalogSubst(t2.Termin)))) {
                int kmin = -1;
                int jmin = -1;
                const int MaxCou = 5;
                for (int k = 0; k < MaxCou && (i1 + k) < b1.Items.Count; k++) {
                    for (int j = 0; j < MaxCou && (i2 + j) < b2.Items.Count; j++) {
                        if (k + j == 0) 
                            continue;
                        t1 = b1.Items[i1 + k];
                        t2 = b2.Items[i2 + j];
                        if (t1.Tag != null || t2.Tag != null) 
                            continue;
                        int p1 = i1 + k;
                        int p2 = i2 + j;
                        if (!_checkEqu(b1, ref p1, b2, ref p2, false)) {
                            if (t1.Normal != t2.Normal) 
                                continue;
                        }
                        // The smallest k + j wins; on a tie the first pair found, with the smaller
                        // k, is kept.
                        if (kmin < 0 || (k + j) < (kmin + jmin)) {
                            kmin = k;
                            jmin = j;
                        }
                    }
                }
                if (kmin >= 0) {
                    if (res == null) 
                        res = new EqualPeace(b1, b2) { BeginIndex1 = i1, BeginIndex2 = i2 };
                    // The skip earns a flat 0.5. It counts as related only when both sides skip
                    // something and every skipped item is an analog-substitute termin.
                    res.Coef += 0.5;
                    res.NotEqCount1 += kmin;
                    res.NotEqCount2 += jmin;
                    if (kmin > 0 && jmin > 0) {
                        res.IsNotEqRealEq = true;
                        for (int i = i1; i < (i1 + kmin); i++) {
                            if (b1.Items[i].Termin == null || !b1.Owner.Vector.IsAnalogSubst(b1.Items[i].Termin)) 
                                res.IsNotEqRealEq = false;
                        }
                        for (int i = i2; i < (i2 + jmin); i++) {
                            if (b2.Items[i].Termin == null || !b2.Owner.Vector.IsAnalogSubst(b2.Items[i].Termin)) 
                                res.IsNotEqRealEq = false;
                        }
                    }
                }
            }
            // Stage four runs only when nothing was found and a previous step exists.
            if (res != null || last == null) 
                return res;
            int minj1 = -1;
            int mink1 = -1;
            double mincoef1 = 0;
            const int MAXJ = 5;
            // Tries each offset pair below 5 (except 0, 0) for a fresh step worth more than (k +
            // j) / 3, and keeps the best net value. Example: k = 2, j = 1 costs 1, so a step worth
            // 1.5 there nets 0.5.
            for (int k = 0; k < MAXJ && i1 < b1.Items.Count; k++) {
                for (int j = 0; j < MAXJ && i2 < b2.Items.Count; j++) {
                    if (k + j == 0) 
                        continue;
                    EqualPeace res2 = TryCreate(b1, i1 + k, b2, i2 + j, null);
                    if (res2 == null) 
                        continue;
                    double cc = res2.Coef;
                    cc -= ((k + j) / 3.0);
                    if (cc <= 0) 
                        continue;
                    if (minj1 < 0 || cc > mincoef1) {
                        minj1 = j;
                        mink1 = k;
                        mincoef1 = cc;
                    }
                }
            }
            if (minj1 < 0) 
                return null;
            // The result is a pure gap up to that position, weighted minus a third per skipped
            // item; the caller's next call, made after it advances past the gap, finds the
            // matching step itself.
            res = new EqualPeace(b1, b2) { BeginIndex1 = i1, BeginIndex2 = i2 };
            res.NotEqCount1 = mink1;
            res.NotEqCount2 = minj1;
            res.Coef = -(double)(mink1 + minj1) / 3;
            return res;
        }
    }
}
