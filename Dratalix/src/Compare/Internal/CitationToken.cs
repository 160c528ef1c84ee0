using System;
using Dratalix.Ner;
using Dratalix.Ner.Core;

namespace Dratalix.Compare.Internal
{
    /// <summary>
    /// Цитата в тексте (фрагмент в кавычках или с оформлением цитаты)
    /// </summary>
    public class CitationToken : MetaToken
    {
        public CitationToken(Token begin, Token end) : base(begin, end, null)
        {
        }

        /// <summary>
        /// Цитата, начинающаяся с токена t (открывающей кавычки), или null. Короткий фрагмент в
        /// кавычках (меньше 4 слов: название, термин) цитатой не считается.
        /// </summary>
        public static CitationToken TryParse(Token t)
        {
            if (t == null || !BracketHelper.CanBeStartOfSequence(t, true, false))
                return null;
            BracketSequenceToken br = BracketHelper.TryParse(t, BracketParseAttr.CanContainsVerbs, 1000);
            if (br == null)
                return null;
            int words = 0;
            for (Token tt = t.Next; tt != null && tt != br.EndToken; tt = tt.Next)
            {
                if (tt.IsLetters)
                    words++;
            }
            if (words < 4)
                return null;
            return new CitationToken(t, br.EndToken);
        }
    }
}
