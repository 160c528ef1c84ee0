using System;
using System.Text;
using System.Xml;

namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Параметры поиска документов
    /// </summary>
    public class SearchParams
    {
        public string Serialize(bool indent)
        {
            // No parameters are set by the callers yet: an empty PARAMS element
            StringBuilder res = new StringBuilder();
            using (XmlWriter xml = XmlWriter.Create(res, new XmlWriterSettings() { Indent = indent, OmitXmlDeclaration = true }))
            {
                xml.WriteStartElement("PARAMS");
                xml.WriteEndElement();
            }
            return res.ToString();
        }
    }
}
