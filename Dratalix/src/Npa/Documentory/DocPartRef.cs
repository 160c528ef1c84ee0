/*
 * Carries a reference to one element in the structure of a stored document, together with its path
 * text and content, and moves it through a single XML element. Scalar fields become attributes,
 * while the longer path text and content go into child elements.
 */
using System;
using System.Xml;
using Dratalix.Util;

namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Ссылка на элемент структуры документа хранилища
    /// </summary>
    public class DocPartRef
    {
        /// <summary>
        /// Идентификатор документа
        /// </summary>
        public int DocId;
        /// <summary>
        /// Идентификатор хранилища
        /// </summary>
        public string RepId;
        /// <summary>
        /// Идентификатор элемента
        /// </summary>
        public int PartId;
        /// <summary>
        /// Якорь элемента
        /// </summary>
        public string PartExtAnchor;
        /// <summary>
        /// Путь к элементу (текстом)
        /// </summary>
        public string Parts;
        /// <summary>
        /// Текст элемента
        /// </summary>
        public string Content;
        /// <summary>
        /// Элемент утратил силу
        /// </summary>
        public bool IsExpired;
        /// <summary>
        /// Ссылка на элемент
        /// </summary>
        public string Uri;

        public void Serialize(XmlWriter xml, string tag)
        {
            xml.WriteStartElement(tag ?? "PART");
            // Fields at their defaults (0, null, false) are left out. Deserialize leaves a field
            // untouched when its attribute is missing, so on a new instance the defaults survive
            // the round trip.
            if (DocId != 0) xml.WriteAttributeString("DOC", DocId.ToString());
            if (RepId != null) xml.WriteAttributeString("REP", RepId);
            if (PartId != 0) xml.WriteAttributeString("ID", PartId.ToString());
            if (PartExtAnchor != null) xml.WriteAttributeString("ANC", PartExtAnchor);
            if (IsExpired) xml.WriteAttributeString("EXP", "true");
            if (Uri != null) xml.WriteAttributeString("URL", Uri);
            // Parts and Content are written as child element text rather than as attributes, and
            // Deserialize reads them back through InnerText.
            if (Parts != null) xml.WriteElementString("PARTS", MiscHelper.CorrectXmlValue(Parts));
            if (Content != null) xml.WriteElementString("CONTENT", MiscHelper.CorrectXmlValue(Content));
            xml.WriteEndElement();
        }

        /// <summary>
        /// Unrecognised attributes and child elements are ignored. A DOC or ID value that is not
        /// numeric makes int.Parse throw, and EXP is set only by the exact string "true".
        /// </summary>
        public void Deserialize(XmlNode node)
        {
            foreach (XmlAttribute a in node.Attributes)
            {
                if (a.LocalName == "DOC") DocId = int.Parse(a.Value);
                else if (a.LocalName == "REP") RepId = a.Value;
                else if (a.LocalName == "ID") PartId = int.Parse(a.Value);
                else if (a.LocalName == "ANC") PartExtAnchor = a.Value;
                else if (a.LocalName == "EXP") IsExpired = a.Value == "true";
                else if (a.LocalName == "URL") Uri = a.Value;
            }
            foreach (XmlNode x in node.ChildNodes)
            {
                if (x.LocalName == "PARTS") Parts = x.InnerText;
                else if (x.LocalName == "CONTENT") Content = x.InnerText;
            }
        }
    }
}
