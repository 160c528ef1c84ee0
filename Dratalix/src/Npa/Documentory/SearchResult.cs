using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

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
            // UTF-8 XML: a root element with a DOC element (Document.Serialize) per found document,
            // its link in the URL attribute
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(Encoding.UTF8.GetString(dat));
            foreach (XmlNode x in xml.DocumentElement.ChildNodes)
            {
                if (x.LocalName != "DOC")
                    continue;
                SearchDocument sd = new SearchDocument() { Doc = new Dratalix.Npa.Doc.Document(null) };
                sd.Doc.Deserialize(x, false);
                if (x.Attributes["URL"] != null)
                    sd.Uri = x.Attributes["URL"].Value;
                Docs.Add(sd);
            }
        }
    }
}
