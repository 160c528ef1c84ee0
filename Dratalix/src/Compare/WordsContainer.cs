/*
 * Keeps a registry of Word entries, each owning a set of normal-form strings, so that tokens with
 * different surface forms map to one shared word with a numeric id. Add(TextToken) filters a token
 * by its morphology and builds candidate forms, in some cases extending them with translations
 * into Russian and with derivatives. The private _add then reuses, merges or creates words. When
 * several existing words match, all but the one with the smallest id are folded into it through
 * Real, and the TerminsContainer is told. In global mode ids are positions in m_Words and every
 * change is logged in NewWords; otherwise ids go through m_WordsById. _add(Word) reloads words
 * that already have ids and keeps maxId ahead of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Dratalix.Ner;
using Dratalix.Ner.Core;
using Dratalix.Morph;
using Dratalix.Semantic.Utils;

namespace Dratalix.Compare
{
    /// <summary>
    /// Контейнер словоформ
    /// </summary>
    public class WordsContainer
    {
        /// <summary>
        /// isGlobal fixes for the container's lifetime how ids are stored and looked up, and
        /// whether changes are recorded in NewWords.
        /// </summary>
        public WordsContainer(TerminsContainer terms, bool isGlobal)
        {
            m_Termins = terms;
            m_Global = isGlobal;
        }
        bool m_Global;
        TerminsContainer m_Termins;
        
        /// <summary>
        /// Maps every registered normal form to its owning word; after a merge, entries are
        /// repointed to the surviving word.
        /// </summary>
        Dictionary<string, Word> m_HashWords = new Dictionary<string, Word>();
        /// <summary>
        /// Filled only in local mode; in global mode a word's id is its position in m_Words plus
        /// one.
        /// </summary>
        Dictionary<int, Word> m_WordsById = new Dictionary<int, Word>();
        List<Word> m_Words = new List<Word>();

        /// <summary>
        /// Highest id issued or loaded; new words get maxId + 1, so the first id is 1.
        /// </summary>
        int maxId = 0;

        public List<Word> Words { get { return m_Words; } }

        /// <summary>
        /// In global mode id 5 is looked for in m_Words[4], must carry Id 5, and resolves through
        /// LastReal so a merged-away word yields its survivor; local lookup does not follow Real.
        /// </summary>
        public Word Find(int id)
        {
            if (m_Global)
            {
                if (id < 1 || id > m_Words.Count)
                    return null;
                if (m_Words[id - 1] != null && m_Words[id - 1].Id == id)
                    return m_Words[id - 1].LastReal;
                return null;
            }
            Word w;
            if (!m_WordsById.TryGetValue(id, out w))
                return null;
            return w;
        }
        /// <summary>
        /// Returns the word owning the first listed string that is registered, or null if none is
        /// registered or the list is empty.
        /// </summary>
        public Word Find(List<string> normals)
        {
            foreach (string s in normals)
            {
                Word ww;
                if (m_HashWords.TryGetValue(s, out ww))
                    return ww;
            }
            return null;
        }

        /// <summary>
        /// Returns null when no form matches and canAdd is false, or when the matches mix
        /// dictionary and non-dictionary words.
        /// </summary>
        public Word Add(List<string> normals, bool canAdd)
        {
            Word res = _add(normals, canAdd, null);
            if (res == null)
                return null;
            return res;
        }

        /// <summary>
        /// Global mode only: collects words that were created, merged away or given new forms.
        /// </summary>
        public List<Word> NewWords = new List<Word>();

        public Word Add(TextToken t, bool canAdd)
        {
            MorphClass tmc = t.GetMorphClassInDictionary();
            bool isNotNormal = false;
            // Function words and misc classes never become words.
            if (tmc.IsConjunction || tmc.IsPreposition || tmc.IsPronoun || tmc.IsPersonalPronoun || tmc.IsMisc)
                isNotNormal = true;
            // Unknown tokens are dropped when shorter than 3 characters, or when all lowercase and
            // shorter than 5; a capitalised 4-letter token is kept.
            if (tmc.IsUndefined)
            {
                if (t.LengthChar < 3)
                    isNotNormal = true;
                else if (t.Chars.IsAllLower && t.LengthChar < 5)
                    isNotNormal = true;
            }
            if (isNotNormal)
                return null;
            List<string> vars = null;
            List<string> rr = null;
            List<Word> ews = null;
            bool inDict = false;
            foreach (MorphBaseInfo wff in t.Morph.Items)
            {
                MorphWordForm wf = wff as MorphWordForm;
                if (wf == null)
                    continue;
                // A proper-name reading that is in the dictionary or has UndefCoef over 100
                // rejects the whole token unless the token is written all in lowercase.
                if (wf.Class.IsProperSurname || wf.Class.IsProperName || wf.Class.IsProperSecname)
                {
                    if (wf.IsInDictionary || wf.UndefCoef > 100)
                    {
                        if (!t.Chars.IsAllLower)
                            return null;
                    }
                }
                if (wf.Class.IsUndefined)
                    continue;
                // Out-of-dictionary readings count only when the token as a whole has no known
                // class.
                if (!wf.IsInDictionary && !tmc.IsUndefined)
                    continue;
                if (!(wf.Class.IsNoun || wf.Class.IsAdjective || wf.Class.IsVerb || wf.Class.IsAdverb))
                {
                    if (!(wf.Class.IsProper && wf.IsInDictionary))
                        continue;
                }
                // Normals shorter than 3 characters are ignored below.
                string v = (wf.NormalFull ?? wf.NormalCase) ?? t.Term;
                if (v.Length < 3)
                    continue;
                // inDict, once set by any reading, stays true for the rest of the token.
                if (wf.IsInDictionary)
                    inDict = true;
                else if (v != t.Term)
                {
                    // For a guessed normal that differs from the token, the surface term is used
                    // instead when the normal is itself a known word, or when it has derivates and
                    // does not start with "НЕ".
                    MorphWordForm f2 = MorphologyService.GetWordBaseInfo(v, wf.Language, false, false);
                    if (f2 != null && !f2.Class.IsUndefined)
                    {
                        v = t.Term;
                    }
                    else
                    {
                        List<DerivateGroup> dgg = DerivateService.FindDerivates(v, false, wf.Language);
                        if (dgg != null)
                        {
                            if (!v.StartsWith("НЕ"))
                                v = t.Term;
                        }
                    }                    
                }
                // A non-null vars marks that some reading passed the filters, even if every form
                // later matched an existing word.
                if (vars == null)
                    vars = new List<string>();
                Word wrr;
                // A form already owned by a word with the same dictionary flag sends that word to
                // ews and adds no new form; a flag mismatch lets the form through as a new
                // candidate.
                if (m_HashWords.TryGetValue(v, out wrr))
                {
                    if (inDict != wrr.IsInDictionary)
                    {
                    }
                    else
                    {
                        if (ews == null)
                            ews = new List<Word>();
                        if (!ews.Contains(wrr))
                            ews.Add(wrr);
                        continue;
                    }
                }
                if (!vars.Contains(v))
                {
                    vars.Add(v);
                    // Translation is tried only for dictionary readings that are not proper names,
                    // unless geographic, and only for Ukrainian in Cyrillic or English in Latin
                    // script; Russian never.
                    bool hasProps = wf.IsInDictionary;
                    if (wf.Class.IsProper && !wf.Class.IsProperGeo)
                        hasProps = false;
                    if (hasProps)
                    {
                        if (wf.Language.IsRu)
                            hasProps = false;
                        else if (wf.Language.IsUa && LanguageHelper.IsCyrillic(v))
                            hasProps = true;
                        else if (wf.Language.IsEn && LanguageHelper.IsLatin(v))
                            hasProps = true;
                        else
                            hasProps = false;
                    }
                    if (hasProps)
                    {
                        object pook = null;
                        if (CompareService.Translator != null)
                            pook = CompareService.Translator.TranslateWord(v, LanguageHelper.IsCyrillicChar(v[0]) ? "uk" : "en", "ru", true);
                        if (pook != null)
                        {
                            if (rr == null)
                                rr = new List<string>();
                            // The translator may return one string or a list; any other result is
                            // ignored.
                            if (pook is string)
                            {
                                if (!rr.Contains(pook as string))
                                    rr.Add(pook as string);
                            }
                            else if (pook is List<string>)
                            {
                                foreach (string pp in (pook as List<string>))
                                {
                                    if (!rr.Contains(pp))
                                        rr.Add(pp);
                                }
                            }
                        }
                    }
                }
            }
            if (vars == null)
                return null;
            // One matched word and no new forms returns that word directly, leaving its
            // IsInDictionary untouched.
            if (ews != null && ews.Count == 1 && vars.Count == 0)
                return ews[0];
            int nnn = 0;
            // Translations are moved to the end of vars and nnn marks their start; vars [a, b]
            // with rr [b, c] becomes [a, b, c] with nnn = 1.
            if (rr != null)
            {
                foreach (string rrr in rr)
                {
                    if (vars.Contains(rrr))
                        vars.Remove(rrr);
                }
                nnn = vars.Count;
                vars.AddRange(rr);
            }
            if (inDict)
            {
                // добавим их деривативы
                int i = nnn;
                // Derivatives are looked up from nnn onward, so only translations when any exist;
                // the bound grows as spellings are appended, so new ones are searched too, taking
                // each group's first word.
                while (i < vars.Count)
                {
                    List<DerivateGroup> dgs = DerivateService.FindDerivates(vars[i], true, t.Morph.Language);
                    if (dgs == null || dgs.Count == 0)
                    {
                    }
                    else
                    {
                        foreach (DerivateGroup dg in dgs)
                        {
                            if (dg.Words.Count == 0)
                                continue;
                            string v = dg.Words[0].Spelling;
                            if (!vars.Contains(v))
                                vars.Add(v);
                        }
                    }
                    i++;
                }
            }
            // IsInDictionary is assigned after _add, so a reused or merged word takes this token's
            // flag.
            Word w = _add(vars, canAdd, ews);
            if (w == null)
                return null;
            w.IsInDictionary = inDict;
            return w;
        }

        /// <summary>
        /// Gathers every word already owning one of vars, resolved to its LastReal, into ews
        /// alongside the caller's matches.
        /// </summary>
        private Word _add(List<string> vars, bool canAdd, List<Word> ews)
        {
            foreach (string v in vars)
            {
                Word wrr;
                if (!m_HashWords.TryGetValue(v, out wrr))
                    continue;
                if (wrr.Real != null)
                    wrr = wrr.LastReal;
                if (ews == null)
                    ews = new List<Word>();
                if (!ews.Contains(wrr))
                    ews.Add(wrr);
            }
            Word w = null;
            if (ews == null)
            {
                if (!canAdd)
                    return null;
                w = new Word();
                m_Words.Add(w);
                if (NewWords != null && m_Global)
                    NewWords.Add(w);
                // In global mode this keeps position and id aligned only while m_Words.Count
                // equals maxId, which _add(Word) keeps by padding.
                w.Id = ++maxId;
                if (!m_Global)
                    m_WordsById.Add(w.Id, w);
                // Reached only when no form in vars is registered, so these keys are new to
                // m_HashWords.
                for (int i = 0; i < vars.Count; i++)
                {
                    w.Normals.Add(vars[i]);
                    m_HashWords.Add(vars[i], w);
                }
            }
            else
            {
                // Bit 1 marks a dictionary word, bit 2 a non-dictionary one; 3 means both kinds
                // matched.
                int inus = 0;
                foreach (Word eww in ews)
                {
                    if (eww.IsInDictionary)
                        inus |= 1;
                    else
                        inus |= 2;
                }
                if (inus == 3)
                {
                    // одного слова в словаре, другого - нет. Совместить нельзя.
                    return null;
                }
                else if (ews.Count > 1 && (inus == 1 || inus == 2))
                {
                    // The word with the smallest id survives; each other match is reported to the
                    // terminology container, points to it through Real, and hands over its forms.
                    w = ews[0];
                    for (int i = 1; i < ews.Count; i++)
                    {
                        if (ews[i].Id < w.Id)
                            w = ews[i];
                    }
                    ews.Remove(w);
                    for (int i = 0; i < ews.Count; i++)
                    {
                        if (m_Termins != null)
                            m_Termins.WordsMerged(w, ews[i]);
                        ews[i].Real = w;
                        if (m_Global)
                            NewWords.Add(ews[i]);
                        foreach (string v in ews[i].Normals)
                        {
                            if (!w.Normals.Contains(v))
                            {
                                w.Normals.Add(v);
                                if (!m_HashWords.ContainsKey(v))
                                    m_HashWords.Add(v, w);
                                else
                                    m_HashWords[v] = w;
                            }
                        }
                    }
                }
                else
                    w = ews[0];
                // Forms already owned by another word are skipped, so a form is never moved here.
                for (int i = 0; i < vars.Count; i++)
                {
                    if (!w.Normals.Contains(vars[i]))
                    {
                        if (!m_HashWords.ContainsKey(vars[i]))
                            m_HashWords.Add(vars[i], w);
                        else
                            continue;
                        w.Normals.Add(vars[i]);
                        if (m_Global)
                        {
                            if (!NewWords.Contains(w))
                                NewWords.Add(w);
                        }
                    }
                }
            }
            return w;
        }

        /// <summary>
        /// Loads a word with its existing id; in global mode loading id 7 into an empty list adds
        /// six null slots first. A word with Real set is kept for id lookup but hashes none of its
        /// forms, and the first word to claim a form keeps it.
        /// </summary>
        public void _add(Word w)
        {
            if (w.Id > maxId)
                maxId = w.Id;
            if (m_Global)
            {
                while (w.Id > m_Words.Count)
                {
                    m_Words.Add(null);
                }
                m_Words[w.Id - 1] = w;
            }
            else
            {
                m_Words.Add(w);
                m_WordsById.Add(w.Id, w);
            }
            if (w.Real != null)
                return;
            foreach (string v in w.Normals)
            {
                if (m_HashWords.ContainsKey(v))
                    continue;
                m_HashWords.Add(v, w);
            }
        }

        public void Serialize(List<byte> res)
        {
        }

        public void Deserialize(byte[] data)
        {
        }
    }
}
