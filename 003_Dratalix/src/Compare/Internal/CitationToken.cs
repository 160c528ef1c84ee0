using System;
using Dratalix.Ner;

namespace Dratalix.Compare.Internal
{
    /// <summary>
    /// Цитата в тексте (фрагмент в кавычках или с оформлением цитаты)
    /// </summary>
    public class CitationToken : MetaToken
    {
        /// <summary>
        /// Цитата, начинающаяся с токена t, или null
        /// </summary>
        public static CitationToken TryParse(Token t)
        {
            throw new NotImplementedException();
        }
    }
}
