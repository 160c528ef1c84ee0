/*
 * Keeps the dictionary of termins, each an unordered set of canonical words, and indexes them by
 * the Id of each contained word and by their own Id. Add(words) creates a termin only when Find
 * cannot match the same word set and the caller allows it, and hands out Ids from a running
 * maximum. Add(Termin) loads a termin that already has an Id and raises that maximum. WordsMerged
 * re-keys termins when one word is folded into another, chaining termins that become identical
 * through Real to the one with the lower Id.
 */
using System;
using System.Collections.Generic;

using Dratalix.Ner;
using Dratalix.Ner.Core;


namespace Dratalix.Compare
{
    /// <summary>
    /// Контейнер терминов словаря
    /// </summary>
    public class TerminsContainer
    {
        List<Termin> m_Termins = new List<Termin>();
        public List<Termin> Termins
        {
            get { return m_Termins; }
        }

        public List<Termin> ChangedTermins = new List<Termin>();
        /// <summary>
        /// Maps a word Id to the termins whose word lists contain that word, so Find only scans
        /// termins sharing at least one word with the query.
        /// </summary>
        Dictionary<int, List<Termin>> m_Hash = new Dictionary<int, List<Termin>>();
        Dictionary<int, Termin> m_HashId = new Dictionary<int, Termin>();
        /// <summary>
        /// Highest termin Id seen so far; new termins take the next value, so Ids loaded through
        /// Add(Termin) are not handed out again.
        /// </summary>
        int maxId = 0;

        /// <summary>
        /// Добавить словосочетание
        /// </summary>
        /// <param name="mt"></param>
        /// <returns></returns>
        public Termin Add(MetaToken mt, bool canAdd)
        {
            List<Word> words = new List<Word>();
            // Collects the Word attached as Tag to each token of the span and skips tokens without
            // one; the walk stops at the first token ending past the span.
            for (Token t = mt.BeginToken; t != null && t.EndChar <= mt.EndChar; t = t.Next)
            {
                if (t.Tag is Word) 
                    words.Add(t.Tag as Word);
            }
            Termin te = Add(words, canAdd);
            if (te == null) 
                return null;
            return te;
        }

        /// <summary>
        /// Найти словосочетание
        /// </summary>
        /// <param name="words"></param>
        /// <returns></returns>
        public Termin Find(List<Word> words)
        {
            // Each query word is resolved to its canonical word before the bucket lookup, and
            // candidates are compared in canonical form as unordered sets of equal size, so "A B"
            // and "B A" find the same termin; the canonical termin is returned, not the alias that
            // matched.
            foreach (Word w in words)
            {
                List<Termin> li;
                if (!m_Hash.TryGetValue(w.LastReal.Id, out li)) 
                    continue;
                foreach (Termin t in li)
                {
                    if (t.LastReal.CanBeEquals(words.ConvertAll(x => x.LastReal))) 
                        return t.LastReal;
                }
            }
            return null;
        }

        /// <summary>
        /// Найти словосочетание по Id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Termin Find(int id)
        {
            Termin res;
            if (!m_HashId.TryGetValue(id, out res)) 
                return null;
            return res.LastReal;
        }

        internal void WordsMerged(Word master, Word slave)
        {
            List<Termin> li;
            if (!m_Hash.TryGetValue(slave.Id, out li)) 
                return;
            List<Termin> li2 = null;
            if (!m_Hash.TryGetValue(master.Id, out li2)) 
                m_Hash.Add(master.Id, (li2 = new List<Termin>()));
            foreach (Termin te in li)
            {
                // Only termins that are not already aliases are rewritten, swapping the slave word
                // for the master in place.
                if (te.Words.Contains(slave) && te.Real == null) 
                {
                    int i = te.Words.IndexOf(slave);
                    if (i < 0) 
                        continue;
                    te.Words[i] = master;
                    if (!ChangedTermins.Contains(te)) 
                        ChangedTermins.Add(te);
                    foreach (Termin tt in li2)
                    {
                        if (tt == te) 
                            continue;
                        if (tt.Words.Count == te.Words.Count) 
                        {
                            // Equal length with every word of tt found in te means both now hold
                            // the same word set; the higher Id becomes an alias of the lower, e.g.
                            // colliding termins 7 and 3 leave 3 canonical and 7 pointing to it. An
                            // aliased tt is removed from the master bucket, and the break right
                            // after is required because li2 was just modified while being
                            // enumerated.
                            if (tt.EqualCoef(te) == te.Words.Count) 
                            {
                                if (tt.Id < te.Id) 
                                {
                                    te.Real = tt;
                                    ChangedTermins.Add(te);
                                }
                                else 
                                {
                                    tt.Real = te;
                                    ChangedTermins.Add(tt);
                                    li2.Remove(tt);
                                }
                                break;
                            }
                        }
                    }
                    if (te.Real == null) 
                    {
                        if (!li2.Contains(te)) 
                            li2.Add(te);
                    }
                }
            }
            // The slave's bucket is dropped once handled, since lookups go through the canonical
            // word from now on.
            m_Hash.Remove(slave.Id);
        }

        /// <summary>
        /// Добавить словосочетание
        /// </summary>
        /// <param name="words"></param>
        /// <returns></returns>
        public Termin Add(List<Word> words, bool canAdd)
        {
            // An existing match is returned even when canAdd is false; canAdd only decides whether
            // a missing termin is created.
            if (words.Count == 0) 
                return null;
            Termin res = Find(words);
            if (res != null) 
                return res;
            if (!canAdd) 
                return null;
            res = new Termin();
            foreach (Word w in words)
            {
                res.Words.Add(w.LastReal);
            }
            m_Termins.Add(res);
            res.Id = ++maxId;
            ChangedTermins.Add(res);
            foreach (Word w in res.Words)
            {
                List<Termin> li;
                if (!m_Hash.TryGetValue(w.Id, out li)) 
                    m_Hash.Add(w.Id, (li = new List<Termin>()));
                li.Add(res);
            }
            m_HashId.Add(res.Id, res);
            return res;
        }
        
        public bool Add(Termin term)
        {
            // A termin whose Id is already registered is rejected and nothing is indexed; no
            // word-set match is checked, and words are indexed by their Ids as stored.
            if (m_HashId.ContainsKey(term.Id)) 
            {
                return false;
            }
            m_Termins.Add(term);
            foreach (Word w in term.Words)
            {
                List<Termin> li;
                if (!m_Hash.TryGetValue(w.Id, out li)) 
                    m_Hash.Add(w.Id, (li = new List<Termin>()));
                li.Add(term);
            }
            m_HashId.Add(term.Id, term);
            if (term.Id > maxId) 
                maxId = term.Id;
            return true;
        }
    }
}
