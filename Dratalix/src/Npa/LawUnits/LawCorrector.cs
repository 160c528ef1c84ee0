/*
 * Marks known multi-word terms in a text by wrapping each matched run of characters in square
 * brackets, and can also collect groups of synonymous objects. Initialize must run first: it
 * builds the term collection and, when asked, the synonym groups from the same data. Correct uses
 * that collection and returns the text unchanged while it is null or empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dratalix.Ner;
using Dratalix.Ner.Core;

namespace Dratalix.Npa.LawUnits
{
    public class LawCorrector
    {
        public string Correct(string text)
        {
            // With no terms, or on null or empty text, the input is returned as is.
            if (m_Termins == null || m_Termins.Termins.Count == 0 || string.IsNullOrEmpty(text)) return text;
            AnalysisResult ar = ProcessorService.EmptyProcessor.Process(new SourceOfAnalysis(text), null, null);
            byte[] used = null;
            for (Token t = ar.FirstToken; t != null; t = t.Next)
            {
                TerminToken tok = m_Termins.TryParse(t, TerminParseAttr.No);
                if (tok == null) continue;
                // The mark array is allocated only on the first match, so a text with no matches
                // returns the original string without copying it.
                used = used ?? new byte[text.Length];
                for (int i = tok.BeginChar; i <= tok.EndChar; i++)
                {
                    used[i] = 1;
                }
            }
            if (used == null) return text;
            StringBuilder res = new StringBuilder(text.Length);
            bool ch = false;
            // Brackets open where a marked run starts and close where it ends; adjacent or
            // overlapping matches merge into one run. For example, if "a bc d" has a term covering
            // "bc", the result is "a [bc] d".
            for (int i = 0; i < text.Length; i++)
            {
                if (used[i] == 1 && !ch)
                {
                    ch = true;
                    res.Append('[');
                }
                else if (used[i] == 0 && ch)
                {
                    ch = false;
                    res.Append(']');
                }
                res.Append(text[i]);
            }
            // Closes a run that reaches the end of the text.
            if (ch) res.Append(']');
            return res.ToString();          
        }
        /// <summary>
        /// Each line of data is one group and its entries are separated by ';', e.g.
        /// "правонарушение; нарушение закона".
        /// </summary>
        public void Initialize(string data, bool withSyns = false)
        {
            this.Synonyms = null;
            m_Termins = new TerminCollection();
            if (string.IsNullOrEmpty(data)) return;
            if (withSyns) this.Synonyms = new List<List<LawObject>>();
            foreach (string line in data.Split('\n'))
            {
                string[] v = line.Split(';');
                if (v.Length < 1) continue;
                List<LawObject> syn = null;
                if (withSyns) syn = new List<LawObject>();
                foreach (string vv in v)
                {
                    string vvv = vv.Trim();
                    if (string.IsNullOrEmpty(vvv)) continue;
                    // Only entries that contain a space after their first character become terms,
                    // so single words are never bracketed by Correct.
                    if (vvv.IndexOf(' ') > 0) m_Termins.Add(new Dratalix.Ner.Core.Termin(vvv));
                    if (!withSyns) continue;
                    LawObject ob = LawObject.CreateFromString(vvv);
                    if (ob != null) syn.Add(ob);
                }
                // A synonym group is kept only when at least two of its entries could be turned
                // into objects.
                if (syn != null && syn.Count > 1) this.Synonyms.Add(syn);
            }
        }
        TerminCollection m_Termins;
        /// <summary>
        /// Синонимы
        /// </summary>
        public List<List<LawObject>> Synonyms = null;
    }
}
