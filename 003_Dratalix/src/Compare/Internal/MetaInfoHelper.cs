using System;

namespace Dratalix.Compare.Internal
{
    /// <summary>
    /// Выделение метаинформации (автор, название, год, страницы ...) из начала текста
    /// </summary>
    public static class MetaInfoHelper
    {
        /// <summary>
        /// Заполнить info по тексту; возвращает позицию, с которой начинается собственно текст
        /// </summary>
        public static int Analyze(string text, DocumentInfo info)
        {
            throw new NotImplementedException();
        }
    }
}
