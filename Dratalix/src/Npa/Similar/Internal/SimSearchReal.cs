/*
 * A disk-backed index of texts for similar-text search. Add turns a text into a SimTerms vector
 * and stores, under an internal integer id, the compressed text, a short preview and the
 * serialized vector; it also records each term and each decree path in two tries. Search uses
 * those tries to gather candidate ids, then reranks each candidate with CalcCoef against its
 * stored vector. Changes stay in memory until Flush, which Dispose also calls, and Initialize must
 * run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Dratalix.Util;
using Dratalix.Util.Repository;

namespace Dratalix.Npa.Similar.Internal
{
    class SimSearchReal : IRepository, IDisposable
    {
        public string BaseDir { get; set; }
        /// <summary>
        /// Add and Remove set this and Flush clears it, so a Flush with no changes writes nothing.
        /// </summary>
        bool m_Changed;

        TextIdTable m_Ids;
        KeyBaseTable m_Vect;
        KeyBaseTable m_Texts;
        KeyBaseTable m_Texts0;
        SimDict m_NPAs;
        SimDict m_Termins;

        public void Initialize(string dirName)
        {
            BaseDir = Path.GetFullPath(dirName);
            if (!Directory.Exists(BaseDir))
                Directory.CreateDirectory(BaseDir);
            m_Ids = new TextIdTable(this);
            m_Texts = new KeyBaseTable(this, "texts", null);
            m_Texts.Open(false, 0);
            m_Texts0 = new KeyBaseTable(this, "texts0", null);
            m_Texts0.Open(false, 0);
            m_Vect = new KeyBaseTable(this, "vect", null);
            m_Vect.Open(false, 0);
            m_NPAs = new SimDict() { FileName = Path.Combine(BaseDir, "npas.dat") };
            m_NPAs.Load();
            m_Termins = new SimDict() { FileName = Path.Combine(BaseDir, "termins.dat") };
            m_Termins.Load();
        }

        public void Clear()
        {
        }

        public bool OutLog { get; set; }

        public void Dispose()
        {
            Flush();
            m_Ids._Close();
            m_Texts._Close();
            m_Texts0._Close();
            m_Vect._Close();
        }

        public int TextsCount
        {
            get
            {
                return m_Ids.Count;
            }
        }

        public void Flush()
        {
            if (!m_Changed)
                return;
            m_Ids.Flush();
            m_Vect.Flush();
            m_Texts.Flush();
            m_Texts0.Flush();
            m_Termins.Save();
            m_NPAs.Save();
            m_Changed = false;
        }

        public void Add(string id, string text)
        {
            // A positive id means the external id is already indexed. The old entry is removed
            // first so its trie entries do not linger, and then a new internal id is allocated.
            int pos = m_Ids.GetIntIdByExtId(id, false);
            if (pos > 0)
                Remove(id);
            pos = m_Ids.GetIntIdByExtId(id, true);
            m_Texts.WriteKeyData(pos, ArchiveHelper.CompressGZip(Encoding.UTF8.GetBytes(text)));
            string txt = text;
            // Texts of up to 200 characters are kept whole in the preview. Longer ones become the
            // first 100 characters plus "...", so a 250-character text gives 103 characters.
            if (txt.Length > 200) txt = text.Substring(0, 100) + "...";
            m_Texts0.WriteKeyData(pos, Encoding.UTF8.GetBytes(txt));
            SimTerms ts = new SimTerms(text, false);
            m_Vect.WriteKeyData(pos, ts.Serialize());
            foreach (SimTerm sm in ts.Terms)
            {
                // The term trie maps each term value to (id, normalized Tf), which Search uses as
                // the stored weight.
                m_Termins.AddItem(sm.Value, pos, sm.Tf);
            }
            foreach (SimNpa np in ts.Npas)
            {
                _addNpa(pos, "", np);
            }
            m_Changed = true;
        }
        /// <summary>
        /// Registers every path of the decree tree, each as the parent path, a space and the node
        /// value. Decree A with part P and subpart Q gives "A", "A P" and "A P Q", all with
        /// coefficient 0.
        /// </summary>
        void _addNpa(int id, string pref, SimNpa npa)
        {
            if (!string.IsNullOrEmpty(pref))
                pref = string.Format("{0} {1}", pref, npa.Value);
            else
                pref = npa.Value;
            m_NPAs.AddItem(pref, id, 0);
            foreach (SimNpa ch in npa.Subs)
            {
                _addNpa(id, pref, ch);
            }
        }

        public void Remove(string id)
        {
            int pos = m_Ids.GetIntIdByExtId(id, false);
            // A non-positive id means the external id is unknown.
            if (pos <= 0) return;
            m_Ids.DelExtId(id);
            m_Vect.RemoveKeyData(pos);
            m_Texts.RemoveKeyData(pos);
            m_Texts0.RemoveKeyData(pos);
            m_NPAs.Del(pos);
            m_Termins.Del(pos);
            m_Changed = true;
        }

        public string Get(string id)
        {
            int pos = m_Ids.GetIntIdByExtId(id, false);
            if (pos <= 0) return null;
            byte[] dat = m_Texts.ReadKeyData(pos, 0);
            if (dat == null) return null;
            return Encoding.UTF8.GetString(ArchiveHelper.DecompressGZip(dat));
        }

        public List<SimilarSearchResult> Search(string text, int maxCount)
        {
            SimTerms fnd = new SimTerms(text, false);
            Dictionary<int, double> m = new Dictionary<int, double>();
            // Candidate scoring: for each query term found in the trie, idf = ln(N) − ln(df), and
            // each text containing it gets storedTf × idf × queryTf / 100 added. With N = 1000 and
            // df = 10, idf ≈ 4.605, so storedTf 20 and queryTf 10 add about 9.21.
            int totCount = TextsCount;
            foreach (SimTerm ft in fnd.Terms)
            {
                SimDictNode di = m_Termins.Find(ft.Value);
                if (di == null || di.Texts == null || di.Texts.Count == 0)
                    continue;
                double delt = Math.Log(totCount) - Math.Log(di.Texts.Count);
                // Kept on the query term so that CalcCoef below weights it. Query terms missing
                // from the trie keep Idf 0.
                ft.Idf = (float)delt;
                for (int i = 0; i < di.Texts.Count; i++)
                {
                    int id = di.Texts[i];
                    double val = di.Coefs[i];
                    val *= delt;
                    val *= ft.Tf;
                    val /= 100;
                    if (!m.ContainsKey(id)) m.Add(id, val);
                    else m[id] += val;
                }
            }
            foreach (SimNpa np in fnd.Npas)
            {
                // The map only selects candidates; each Rank is replaced by CalcCoef below.
                _searchNpa("", np, m, 1);
            }
            List<SimilarSearchResult> res = new List<SimilarSearchResult>();
            foreach (KeyValuePair<int, double> kp in m)
            {
                SimilarSearchResult ss = new SimilarSearchResult() { Rank = kp.Value };
                // Ids that no longer map to an external id are skipped, and so are candidates
                // whose stored vector fails to deserialize.
                if ((ss.Id = m_Ids.GetExtIdByIntId(kp.Key)) == null)
                    continue;
                ss.StartOfText = Encoding.UTF8.GetString(m_Texts0.ReadKeyData(kp.Key, 0));
                try
                {
                    SimTerms ts = new SimTerms(null, false);
                    byte[] dat = m_Vect.ReadKeyData(kp.Key, 0);
                    ts.Deserialize(dat);
                    ss.Rank = fnd.CalcCoef(ts, null, null);
                }
                catch (Exception)
                {
                    continue;
                }
                res.Add(ss);
            }
            // Sorts by descending Rank, and a maxCount of 0 or less returns everything.
            res.Sort();
            if (maxCount > 0 && res.Count > maxCount)
                res.RemoveRange(maxCount, res.Count - maxCount);
            return res;
        }

        /// <summary>
        /// Adds lev × 2 / dlt for every text containing the decree path, where dlt = ln(N) −
        /// ln(df), so deeper paths add more. With N = 1000 and df = 10 that is 0.43 at level 1 and
        /// 0.87 at level 2. A path found in every text has dlt 0 and adds nothing.
        /// </summary>
        void _searchNpa(string pref, SimNpa npa, Dictionary<int, double> map, int lev)
        {
            if (!string.IsNullOrEmpty(pref))
                pref = string.Format("{0} {1}", pref, npa.Value);
            else
                pref = npa.Value;
            SimDictNode nf = m_NPAs.Find(pref);
            if (nf != null && nf.Texts != null && nf.Texts.Count > 0)
            {
                double dlt = Math.Log(TextsCount) - Math.Log(nf.Texts.Count);
                if (dlt > 0)
                {
                    double k = lev * 2 / dlt;
                    foreach (int id in nf.Texts)
                    {
                        if (!map.ContainsKey(id)) map.Add(id, k);
                        else map[id] += k;
                    }
                }
            }
            foreach (SimNpa ch in npa.Subs)
            {
                _searchNpa(pref, ch, map, lev + 1);
            }
        }
    }
}
