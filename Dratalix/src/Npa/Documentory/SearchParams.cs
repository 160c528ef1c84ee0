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
        /// <summary>
        /// Текст, входящий в текст документа (null - любой документ)
        /// </summary>
        public string Text;

        public string Serialize(bool indent)
        {
            // A PARAMS element, the text in its TEXT attribute
            StringBuilder res = new StringBuilder();
            using (XmlWriter xml = XmlWriter.Create(res, new XmlWriterSettings() { Indent = indent, OmitXmlDeclaration = true }))
            {
                xml.WriteStartElement("PARAMS");
                if (Text != null)
                    xml.WriteAttributeString("TEXT", Dratalix.Util.MiscHelper.CorrectXmlValue(Text));
                xml.WriteEndElement();
            }
            return res.ToString();
        }

        public void Deserialize(string str)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(str);
            if (xml.DocumentElement.Attributes["TEXT"] != null)
                Text = xml.DocumentElement.Attributes["TEXT"].Value;
        }
    }
}
