/*
 * Turns a short phrase into a list of formal items and prints an item back as text. Each item is a
 * normalized word or noun phrase with an optional lowercase preposition. Parse runs the text
 * through the library's empty processor and walks the resulting tokens.
 */
using System;
using System.Collections.Generic;

using Dratalix.Ner.Law;
using Dratalix.Ner.Core;
using Dratalix.Ner;
using Dratalix.Morph;
using Dratalix.Util;

namespace Dratalix.Npa.LawUnits
{
    /// <summary>
    /// Формальный элемент правила
    /// </summary>
    public class FormalItem
    {
        /// <summary>
        /// Содержимое
        /// </summary>
        public string Word;

        /// <summary>
        /// Предлог
        /// </summary>
        public string Prep;

        /// <summary>
        /// Gives "prep word" when a preposition is set, otherwise the word, or "?" when the word is
        /// null.
        /// </summary>
        public override string ToString()
        {
            if (Prep != null) return string.Format("{0} {1}", Prep, Word);
            return Word ?? "?";
        }

        public static List<FormalItem> Parse(string txt)
        {
            List<FormalItem> res = new List<FormalItem>();
            AnalysisResult ar = ProcessorService.EmptyProcessor.Process(new SourceOfAnalysis(txt), null, null);
            for (Token t = ar.FirstToken; t != null; t = t.Next)
            {
                // Noun phrases are tried first, so a multi-word group with its leading preposition
                // becomes one item; pronouns, verbs and numbers used as adjectives also count as
                // phrase parts.
                NounPhraseToken npt = NounPhraseHelper.TryParse(t, NounPhraseParseAttr.ParsePronouns | NounPhraseParseAttr.ParsePreposition | NounPhraseParseAttr.ParseVerbs | NounPhraseParseAttr.ParseNumericAsAdjective, 0, null);
                if (npt != null)
                {
                    FormalItem fi = new FormalItem();
                    // The phrase text is normalized to the singular with gender left undefined, so
                    // different inflected forms of the same phrase give the same Word.
                    fi.Word = npt.GetNormalCaseText(null, MorphNumber.Singular, MorphGender.Undefined, false);
                    if (npt.Preposition != null) fi.Prep = npt.Preposition.Normal.ToLower();
                    res.Add(fi);
                    // Moving t to the phrase end lets the loop's t.Next resume after the whole
                    // phrase, so its words are not added a second time.
                    t = npt.EndToken;
                }
                else if ((t is TextToken) && t.Chars.IsLetter)
                {
                    // A letter token that starts no phrase is kept as its lemma with no
                    // preposition; any other token that starts no phrase adds nothing.
                    FormalItem fi = new FormalItem();
                    fi.Word = (t as TextToken).Lemma;
                    res.Add(fi);
                }
            }
            return res;
        }
    }
}
