/*
 * Compares two analysed documents in three stages and records shared fragments. First it checks
 * for exact equality: the same number of blocks, the same item counts and the same Terms, with a
 * mismatch allowed only where the first document's Term starts with "IMG_". It then links words by
 * their normal forms and links semantic vector items whose words all have such links. The products
 * of their coefficients are summed into CosinusCoef, and a few unmatched items are marked as
 * substitutes. Finally it indexes start keys of the second document's items and scans the first
 * document greedily to build or merge EqualFragments. Create overwrites the Analog, IsAnalogSubst
 * and item Tag fields in both documents, so each comparison replaces the marks left by the
 * previous one.
 */
using System;
using System.Collections.Generic;

using Dratalix.Ner;
using Dratalix.Util;
using Dratalix.Morph;
using Dratalix.Unitext;
using Dratalix.Ner.Bank.Internal;
using Dratalix.Ner.Measure.Internal;
using Dratalix.Ner.Phone.Internal;
using Dratalix.Ner.Money.Internal;
using Dratalix.Ner.Instrument.Internal;
using Dratalix.Ner.TransportKeyword.Internal;
using Dratalix.Ner.EpNerCoref.Internal;
using Dratalix.Ner.Uri.Internal;
using Dratalix.Ner.Core;
using Dratalix.Ner.Person.Internal;
using Dratalix.Ner.Measure;
using Dratalix.Ner.Bank;
using Dratalix.Ner.Uri;
using Dratalix.Ner.PersonProperty.Internal;
using Dratalix.Ner.Geo.Internal;
using Dratalix.Ner.Org;
using Dratalix.Ner.Geo;
using Dratalix.Ner.GoodsServices.Internal;
using Dratalix.Ner.Money;
using Dratalix.Ner.Keyword.Internal;
using Dratalix.Ner.Org.Internal;
using Dratalix.Ner.Phone;
using Dratalix.Ner.NamedEntity.Internal;
using Dratalix.Ner.Person;
using Dratalix.Ner.ThesisToken;
using Dratalix.Ner.Titlepage.Internal;
using Dratalix.Ner.Titlepage;
using Dratalix.Ner.Decree.Internal;
using Dratalix.Ner.PersonProperty;
using Dratalix.Ner.Booklink.Internal;
using Dratalix.Ner.Date.Internal;
using Dratalix.Ner.Definition;
using Dratalix.Ner.Denomination;
using Dratalix.Ner.ExtOntology;
using Dratalix.Ner.Address.Internal;
using Dratalix.Ner.Decree;
using Dratalix.Ner.Denomination.Internal;
using Dratalix.Ner.NamedEntity;
using Dratalix.Ner.Booklink;
using Dratalix.Ner.Address;
using Dratalix.Ner.Keyword;
using Dratalix.Ner.Date;
using Dratalix.Ner.EpNerCoref;
using Dratalix.Ner.DecreeChange.Internal;
using Dratalix.Ner.DecreeChange;
using Dratalix.Ner.Definition.Internal;
using Dratalix.Ner.ThesisToken.Internal;
using Dratalix.Ner.ExtOntology.Internal;
using Dratalix.Ner.GoodsServices;
using Dratalix.Ner.Structure.Internal;
using Dratalix.Ner.Structure;

namespace Dratalix.Compare
{
    /// <summary>
    /// Компаратор документов
    /// </summary>
    public class DocComparer
    {
        public Document Doc1;
        public Document Doc2;
        
        /// <summary>
        /// The fragments in the order they were found; the scan in Create treats the last element
        /// as the one a new match may merge into.
        /// </summary>
        public List<EqualFragment> Frags = new List<EqualFragment>();
        
        /// <summary>
        /// The sum of v.Coef * v2.Coef over the paired vector items, truncated to an int.
        /// </summary>
        public int CosinusCoef;
        
        public bool IsEqualDocs;
        
        /// <summary>
        /// Returns null for a null or empty list and delegates when the list has one entry.
        /// Otherwise Doc2 stays null and the fragments of every pairwise comparison are gathered
        /// together. Each second document that is structurally equal to a1 gets a1 as its Tag.
        /// </summary>
        public static DocComparer Create(Document a1, List<Document> li2)
        {
            if (li2 == null || li2.Count == 0) 
                return null;
            if (li2.Count == 1) 
                return Create(a1, li2[0]);
            DocComparer res = new DocComparer() { Doc1 = a1 };
            foreach (Document a2 in li2) 
            {
                DocComparer cmr = Create(a1, a2);
                if (cmr != null) 
                {
                    res.Frags.AddRange(cmr.Frags);
                    if (cmr.IsEqualDocs) 
                        a2.Tag = a1;
                }
            }
            return res;
        }
        
        public static DocComparer Create(Document a1, Document a2)
        {
            DocComparer res = new DocComparer() { Doc1 = a1, Doc2 = a2 };
            bool equ = true;
            if (a1.Blocks.Count != a2.Blocks.Count) 
                equ = false;
            else 
            {
                for (int i = 0; i < a1.Blocks.Count; i++) 
                {
                    if (a1.Blocks[i].Items.Count != a2.Blocks[i].Items.Count) 
                    {
                        equ = false;
                        break;
                    }
                    for (int j = 0; j < a1.Blocks[i].Items.Count; j++) 
                    {
                        TextItem it1 = a1.Blocks[i].Items[j];
                        TextItem it2 = a2.Blocks[i].Items[j];
                        if (it1.Term != it2.Term) 
                        {
                            if (!it1.Term.StartsWith("IMG_")) 
                            {
                                equ = false;
                                break;
                            }
                        }
                    }
                    if (!equ) 
                        break;
                }
            }
            res.IsEqualDocs = equ;
            // Clears stale links in the second document, so a word left unpaired by this run keeps
            // no analog from an earlier comparison.
            foreach (Word w in a2.Wc.Words) 
            {
                if (w != null) 
                    w.Analog = null;
            }
            foreach (Word w in a1.Wc.Words) 
            {
                if (w == null) 
                    continue;
                w.Analog = null;
                // Pairing is mutual. If two words of a1 find the same word in a2, that word ends
                // up pointing back to the last of them.
                Word aw = a2.Wc.Find(w.Normals);
                if (aw != null) 
                {
                    w.Analog = aw;
                    aw.Analog = w;
                }
            }
            // These are the total occurrence counts of each document's vector, later used for the
            // 5% threshold.
            long nn1 = 0;
            long nn2 = 0;
            foreach (SemVectorItem v in a1.Vector.Items) 
            {
                v.Analog = null;
                v.IsAnalogSubst = false;
                nn1 += v.Count;
            }
            foreach (SemVectorItem v in a2.Vector.Items) 
            {
                v.Analog = null;
                v.IsAnalogSubst = false;
                nn2 += v.Count;
            }
            double coefSum = 0;
            List<Word> analogs = new List<Word>();
            foreach (SemVectorItem v in a1.Vector.Items) 
            {
                analogs.Clear();
                foreach (Word w in v.Termin.Words) 
                {
                    if (w.Analog != null) 
                        analogs.Add(w.Analog);
                }
                // A vector item is paired only when every word of its termin has an analog; the
                // analog words are then looked up as a termin of a2.
                if (analogs.Count != v.Termin.Words.Count) 
                    continue;
                Termin t2 = a2.Tc.Find(analogs);
                if (t2 == null) 
                    continue;
                SemVectorItem v2 = a2.Vector.Find(t2);
                if (v2 == null) 
                    continue;
                v.Analog = v2;
                v2.Analog = v;
                coefSum += v.Coef * v2.Coef;
            }
            for (int i = 0; i < 2; i++) 
            {
                // For example, if nn1 is 400 then cnt is 20. Unmatched items with counts 6, 8 and
                // 7 give running sums of 6, 14 and 21, so only the first two are marked. No more
                // than the first 10 unmatched items can ever be marked.
                int cnt = (int)(0.05 * (i == 0 ? nn1 : nn2));
                int nn = 0;
                int maxWords = 10;
                int numWords = 0;
                foreach (SemVectorItem v in (i == 0 ? a1.Vector.Items : a2.Vector.Items)) 
                {
                    if (v.Analog == null) 
                    {
                        nn += v.Count;
                        numWords++;
                        if ((nn < cnt) && (numWords <= maxWords)) 
                            v.IsAnalogSubst = true;
                    }
                }
            }
            res.CosinusCoef = (int)coefSum;
            // Because of the loop bound below, a block needs more than minBlockWords items to
            // offer any fragment start.
            int minBlockWords = 10;
            int minEqWords = 5;
            foreach (TextBlock b in a1.Blocks) 
            {
                if (b.IsIgnored || b.Items.Count == 0) 
                    continue;
                for (int i = 0; i < b.Items.Count; i++) 
                {
                    b.Items[i].Tag = null;
                }
            }
            // Maps each start key of a2 to every block and index where it occurs; items with a
            // null key cannot start a fragment.
            Dictionary<string, List<BlockStart>> dic = new Dictionary<string, List<BlockStart>>();
            foreach (TextBlock b in a2.Blocks) 
            {
                if (b.IsIgnored || b.Items.Count == 0) 
                    continue;
                for (int i = 0; i < b.Items.Count; i++) 
                {
                    b.Items[i].Tag = null;
                    string key = EqualFragment.GetStartFragKey(b, i);
                    if (key == null) 
                        continue;
                    List<BlockStart> li;
                    if (!dic.TryGetValue(key, out li)) 
                        dic.Add(key, li = new List<BlockStart>());
                    li.Add(new BlockStart() { Block = b, Index = i });
                }
            }
            foreach (TextBlock b1 in a1.Blocks) 
            {
                if (b1.IsIgnored || b1.Items.Count == 0) 
                    continue;
                for (int i1 = 0; i1 < b1.Items.Count - minBlockWords; i1++) 
                {
                    TextItem it1 = b1.Items[i1];
                    if (it1.Tag != null) 
                        continue;
                    string key = EqualFragment.GetStartFragKey(b1, i1);
                    if (key == null) 
                        continue;
                    List<BlockStart> li;
                    if (!dic.TryGetValue(key, out li)) 
                        continue;

                    // This is the most recent fragment so far, possibly from an earlier block; it
                    // is used both to score candidates and as the merge target.
                    EqualFragment efLast0 = res.Frags.Count == 0 ? null : res.Frags[res.Frags.Count - 1];

                    EqualFragment ef0 = null;
                    foreach (BlockStart bs in li) 
                    {
                        if (equ) 
                        {
                            // When the documents are structurally equal, a start in a block with
                            // the same Id is skipped.
                            if (b1.Id == bs.Block.Id) 
                                continue;
                        }
                        // If this a2 item already belongs to a fragment, that fragment's items on
                        // this side are released for TryCreate and restored right after. The
                        // candidate is kept only if it begins at the same index as the owning
                        // fragment on that side.
                        EqualFragment efTag = bs.Block.Items[bs.Index].Tag as EqualFragment;
                        if (efTag != null) 
                            efTag.SetItems(bs.Block == efTag.Block1 ? 1 : 2, null);
                        // The truncated Coef of the best candidate so far is passed as a
                        // threshold, starting from 0.
                        EqualFragment ef = EqualFragment.TryCreate(b1, i1, bs.Block, bs.Index, ef0 == null ? 0 : (int)ef0.Coef, minBlockWords, minEqWords, true);
                        if (efTag != null) 
                            efTag.SetItems(bs.Block == efTag.Block1 ? 1 : 2, efTag);
                        if (ef == null) 
                            continue;
                        if (efTag != null) 
                        {
                            if (bs.Block == efTag.Block1) 
                            {
                                if (efTag.BeginIndex1 != ef.BeginIndex1) 
                                    continue;
                            }
                            else if (efTag.BeginIndex2 != ef.BeginIndex2) 
                                continue;
                        }
                        // The score is halved when the candidate is not in the same block pair as
                        // the last fragment. Inside that pair, if it starts within 20 items after
                        // the last end in a1 but more than 100 items away in a2, it is divided by
                        // r2/10 using integer division; for example, r2 = 250 divides it by 25.
                        double xx = ef.Coef;
                        if (efLast0 != null) 
                        {
                            if (efLast0.Block1 != b1 || efLast0.Block2 != bs.Block) 
                                xx /= 2;
                            else 
                            {
                                int r1 = i1 - efLast0.EndIndex1;
                                int r2 = bs.Index - efLast0.EndIndex2;
                                if (r2 < 0) 
                                    r2 = -r2;
                                if (r1 < 20 && (r2 > 100)) 
                                    xx /= (r2 / 10);
                            }
                        }
                        // The adjusted score xx is compared with the best candidate's unadjusted
                        // Coef.
                        if (ef0 == null || xx > ef0.Coef) 
                            ef0 = ef;
                    }
                    if (ef0 == null) 
                        continue;
                    // A fragment that cannot merge into the previous one is kept only with a Coef
                    // of at least 10.
                    if (efLast0 == null) 
                    {
                        if (ef0.Coef < 10) 
                            continue;
                        res.Frags.Add(ef0);
                    }
                    else if (efLast0.Merge(ef0) == false) 
                    {
                        if (ef0.Coef < 10) 
                            continue;
                        res.Frags.Add(ef0);
                    }
                    else 
                        ef0 = efLast0;

                    // Tagging the items on both sides marks them as used. Later a1 starts on them
                    // are skipped, and later a2 starts go through the release-and-check path
                    // above.
                    ef0.SetItems(1, ef0);
                    ef0.SetItems(2, ef0);

                    // The loop increment then resumes the scan just past the fragment's end in a1.
                    i1 = ef0.EndIndex1;
                }
            }
            return res;
        }
        /// <summary>
        /// Holds the position of one indexed item inside a block of the second document.
        /// </summary>
        class BlockStart
        {
            public TextBlock Block;
            
            public int Index;
        }
        
        /// <summary>
        /// Sums EqCount over every piece that touches doc. For pieces flagged IsNotEqRealEq it also
        /// adds NotEqCount1 when doc owns Block1, and NotEqCount2 otherwise.
        /// </summary>
        public int GetEqItems(Document doc)
        {
            int res = 0;
            foreach (EqualFragment f in Frags) 
            {
                foreach (EqualPeace p in f.Peaces) 
                {
                    if (p.Block1.Owner == doc || p.Block2.Owner == doc) 
                    {
                        res += p.EqCount;
                        if (p.IsNotEqRealEq) 
                        {
                            if (p.Block1.Owner == doc) 
                                res += p.NotEqCount1;
                            else 
                                res += p.NotEqCount2;
                        }
                    }
                }
            }
            return res;
        }
    }
}
