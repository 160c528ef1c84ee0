using System;
using System.Collections.Generic;

namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Результат поиска документов
    /// </summary>
    public class SearchResult
    {
        /// <summary>
        /// Параметры запроса
        /// </summary>
        public SearchParams Params;
        /// <summary>
        /// Найденные документы
        /// </summary>
        public List<SearchDocument> Docs = new List<SearchDocument>();

        public void Deserialize(byte[] dat)
        {
            throw new NotImplementedException();
        }
    }
}
