/*
 * Counts termin occurrences as a weighted vector keyed by termin id, where a termin with a Real
 * counts under its LastReal id. Add fills the counts, and RecalcStat or AttachFromOther then
 * scales the weights to a vector of length 10 and sorts the items. CalcMult takes a dot product
 * with another vector over items attached to that vector's termins, so it sees only attachments
 * made by AttachFromOther.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratalix.Compare {
    public class SemVector {
        /// <summary>
        /// Sum of the counts of the items that received a weight.
        /// </summary>
        public int TotalCount;

        public List<SemVectorItem> Items = new List<SemVectorItem>();

        /// <summary>
        /// Maps each resolved id to its entry; Items holds the same entries as a list.
        /// </summary>
        Dictionary<int, SemVectorItem> m_Hash = new Dictionary<int, SemVectorItem>();

        public override string ToString() {
            return string.Format("{0} items", Items.Count);
        }

        /// <summary>
        /// Attaches each item to the termin in other built from the same words, found in words by
        /// their normal forms; an item with any unfound word stays unattached. Only items seen at
        /// least twice or attached are weighted.
        /// </summary>
        public void AttachFromOther(TerminsContainer other, WordsContainer words) {
            List<Word> li = new List<Word>();
            foreach (SemVectorItem it in Items) {
                li.Clear();
                it.Attached = null;
                bool bad = false;
                foreach (Word w in it.Termin.LastReal.Words) {
                    Word wi = words.Find(w.LastReal.Normals);
                    if (wi == null) {
                        bad = true;
                        break;
                    }
                    li.Add(wi);
                }
                if (bad) {
                    continue;
                }
                it.Attached = other.Find(li);
            }
            double tot = 0;
            foreach (SemVectorItem it in Items) {
                // Items seen once and not attached are left out of the norm and get weight 0.
                if (it.Count < 2 && it.Attached == null) 
                    continue;
                TotalCount += it.Count;
                tot += (it.Count * it.Count);
            }
            if (TotalCount == 0 || tot <= 0) 
                return;
            tot = Math.Sqrt(tot);
            double tota = 0;
            foreach (SemVectorItem it in Items) {
                if (it.Count < 2 && it.Attached == null) {
                    it.Coef = 0;
                    continue;
                }
                // Weight is count * 10 divided by the square root of the summed squared counts, so
                // counts 3 and 4 give norm 5 and weights 6 and 8.
                it.Coef = (it.Count * 10);
                it.Coef /= tot;
                tota += (it.Coef * it.Coef);
            }
            Items.Sort();
        }

        public SemVectorItem Find(Termin termin) {
            // Resolves through LastReal when the termin has a Real, as Add does.
            int tid = (termin.Real == null ? termin.Id : termin.LastReal.Id);
            SemVectorItem res;
            if (m_Hash.TryGetValue(tid, out res)) 
                return res;
            return null;
        }

        public SemVectorItem Find(int id) {
            SemVectorItem res;
            if (m_Hash.TryGetValue(id, out res)) 
                return res;
            return null;
        }

        /// <summary>
        /// Returns null for a null termin. Otherwise it increments the entry for the resolved id,
        /// or creates one holding the LastReal termin with count 1.
        /// </summary>
        public SemVectorItem Add(Termin termin) {
            if (termin == null) 
                return null;
            int tid = (termin.Real == null ? termin.Id : termin.LastReal.Id);
            SemVectorItem res = Find(tid);
            if (res != null) {
                res.Count++;
                return res;
            }
            res = new SemVectorItem() { Termin = termin.LastReal };
            m_Hash.Add(tid, res);
            Items.Add(res);
            res.Count++;
            return res;
        }

        /// <summary>
        /// Drops entries whose termin now resolves to another existing entry, then recounts
        /// TotalCount and rescales all weights to length 10, as AttachFromOther does but over every
        /// item.
        /// </summary>
        public void RecalcStat() {
            TotalCount = 0;
            List<SemVectorItem> li = new List<SemVectorItem>(Items);
            foreach (SemVectorItem it in li) {
                if (it.Termin.Real != null) {
                    SemVectorItem it0 = Find(it.Termin.LastReal);
                    if (it0 == null) 
                        continue;
                    // The entry is already the one stored for the resolved id, so only its termin
                    // is moved to LastReal.
                    if (it0 == it) {
                        it.Termin = it.Termin.LastReal;
                        continue;
                    }
                    Items.Remove(it);
                    if (m_Hash.ContainsKey(it.Termin.Id)) 
                        m_Hash.Remove(it.Termin.Id);
                }
            }
            double tot = 0;
            foreach (SemVectorItem it in Items) {
                TotalCount += it.Count;
                tot += (it.Count * it.Count);
            }
            if (TotalCount == 0 || tot <= 0) 
                return;
            tot = Math.Sqrt(tot);
            double tota = 0;
            foreach (SemVectorItem it in Items) {
                it.Coef = (it.Count * 10);
                it.Coef /= tot;
                tota += (it.Coef * it.Coef);
            }
            Items.Sort();
        }

        /// <summary>
        /// Termins not in the vector are never analog substitutes.
        /// </summary>
        public bool IsAnalogSubst(Termin termin) {
            SemVectorItem it = Find(termin);
            if (it == null) 
                return false;
            return it.IsAnalogSubst;
        }

        /// <summary>
        /// Sums products of weights for items attached to a termin that vect also holds; items
        /// without a counterpart add nothing.
        /// </summary>
        public double CalcMult(SemVector vect) {
            double mult = 0;
            foreach (SemVectorItem it in Items) {
                if (it.Attached != null) {
                    SemVectorItem it1 = vect.Find(it.Attached);
                    if (it1 != null) 
                        mult += (it.Coef * it1.Coef);
                }
            }
            return mult;
        }
    }
}
