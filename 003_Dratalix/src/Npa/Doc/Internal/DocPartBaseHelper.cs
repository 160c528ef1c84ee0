using System;
using System.Collections.Generic;
using Dratalix.Ner.Decree;

namespace Dratalix.Npa.Doc.Internal
{
    /// <summary>
    /// Построение пути элементов структуры по ссылке на часть документа
    /// </summary>
    public static class DocPartBaseHelper
    {
        /// <summary>
        /// Элементы пути (глава, статья, часть, пункт ...), заданные ссылкой; null, если ссылка их не задаёт
        /// </summary>
        public static List<DocPartBase> CreateDocParts(DecreePartReferent dpr)
        {
            throw new NotImplementedException();
        }
    }
}
