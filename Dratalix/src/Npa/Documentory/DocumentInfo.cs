/*
 * Holds one item of a batch lookup: the document looked for, the document found for it, its
 * repository id, link, part references and changes. It converts whole batches to and from UTF-8
 * XML. SerializeList writes a DOCS root with one element per item through Serialize, and
 * DeserializeList reads each root child back through Deserialize in order. CorrectUri rebuilds the
 * document link and part links against a server address once Target is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Dratalix.Npa.Doc;
using Dratalix.Npa.DocChange;
using Dratalix.Util;

namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Информация о документе при множественном опросе
    /// </summary>
    public class DocumentInfo
    {
        /// <summary>
        /// Source may be null here; DeserializeList creates entries this way and Deserialize then
        /// fills Source.
        /// </summary>
        public DocumentInfo(Document src)
        {
            this.Source = src;
        }

        /// <summary>
        /// Исходный документ, по которому проводился поиск
        /// </summary>
        public Document Source;

        /// <summary>
        /// Найденный документ
        /// </summary>
        public Document Target;

        public List<DocPartRef> Parts = new List<DocPartRef>();

        /// <summary>
        /// Изменения при расширенном опросе
        /// </summary>
        public DocChanges Changes;

        public string RepId;
        public string Uri;

        /// <summary>
        /// На пользовательские потребности
        /// </summary>
        public object Tag;

        public override string ToString()
        {
            // Gives the source text followed by " - Id=5" when Target.Id is 5, or by the not-found
            // marker when Target is null.
            return (Source?.ToString() + (Target == null ? " - не найден" : string.Format(" - Id={0}", Target.Id)));
        }

        /// <summary>
        /// Восстановение ссылок
        /// </summary>
        /// <param name="baseUri">Штатный URI сервера</param>
        public void CorrectUri(string baseUri)
        {
            // Without a base address, or without a found document with a nonzero Id, Uri and the
            // part links keep their previous values.
            if (baseUri == null || Target == null || Target.Id == 0) 
                return;
            if (baseUri.EndsWith("/Document/Get?"))
            {
                Uri = string.Format("{0}docId={1}{2}", baseUri, Target.Id, Internal.DocumentoryHelper.GetUrlParam("repId", Target.RepId));
                foreach (DocPartRef p in Parts)
                {
                    if (p.PartExtAnchor != null)
                        p.Uri = string.Format("{0}&#{1}", Uri, p.PartExtAnchor);
                }
            }
            else 
            {
                if (baseUri.ToUpper().Contains("REST"))
                {
                    if (!baseUri.EndsWith("?"))
                        baseUri += "?";
                    Uri = string.Format("{0}Oper=GetDocHtml&Id={1}{2}", baseUri, Target.Id, Internal.DocumentoryHelper.GetUrlParam("Rep", Target.RepId));
                }
                else 
                {
                    if (!baseUri.EndsWith("/"))
                        baseUri += "/";
                    Uri = string.Format("{0}Rest?Oper=GetDocHtml&Id={1}{2}", baseUri, Target.Id, Internal.DocumentoryHelper.GetUrlParam("Rep", Target.RepId));
                }
                foreach (DocPartRef p in Parts)
                {
                    // The null test comes first, so StartsWith never runs on a null link. Links
                    // that are absent, already on this link or starting with "/Rest" are replaced
                    // only when an anchor exists.
                    if ((p.Uri == null || p.Uri.StartsWith(Uri, StringComparison.OrdinalIgnoreCase)) || p.Uri.StartsWith("/Rest"))
                    {
                        if (p.PartExtAnchor != null)
                            p.Uri = string.Format("{0}&#{1}", Uri, p.PartExtAnchor);
                    }
                    else 
                    {
                        int i = p.Uri.IndexOf("Rest?");
                        if (i >= 0)
                            p.Uri = baseUri + p.Uri.Substring(i);
                    }
                }
            }
        }

        // Serialization

        public void Serialize(XmlWriter xml)
        {
            xml.WriteStartElement("DOC");
            Source.Serialize(xml, "SOURCE");
            if (RepId != null) xml.WriteElementString("REPID", RepId);
            if (Target != null) Target.Serialize(xml, "TARGET");
            if (Uri != null) xml.WriteElementString("URL", Uri);
            foreach (DocPartRef p in Parts)
            {
                p.Serialize(xml, "PART");
            }
            if (Changes != null) Changes.Serialize(xml, "CHANGES");
            xml.WriteEndElement();
        }

        public void Deserialize(XmlNode xml)
        {
            // Unknown names are skipped and a repeated SOURCE, TARGET, URL or REPID replaces the
            // earlier value. Every PART is appended without clearing Parts.
            foreach (XmlNode x in xml.ChildNodes)
            {
                if (x.LocalName == "SOURCE")
                {
                    this.Source = new Document(null);
                    Source.Deserialize(x, false);
                }
                else if (x.LocalName == "TARGET")
                {
                    this.Target = new Document(null);
                    Target.Deserialize(x, false);
                }
                else if (x.LocalName == "URL")
                    this.Uri = x.InnerText;
                else if (x.LocalName == "REPID")
                    this.RepId = x.InnerText;
                else if (x.LocalName == "PART")
                {
                    DocPartRef pp = new DocPartRef();
                    pp.Deserialize(x);
                    this.Parts.Add(pp);
                }
                else if (x.LocalName == "CHANGES")
                {
                    this.Changes = new DocChanges();
                    this.Changes.Deserialize(x);
                }
            }
        }

        public static byte[] SerializeList(List<DocumentInfo> list)
        {
            StringBuilder str = new StringBuilder();
            // The writer is closed at the end of the using block before the builder is read, so
            // all output is in str for CorrectXml and encoding.
            using (XmlWriter xml = XmlWriter.Create(str))
            {
                xml.WriteStartElement("DOCS");
                foreach (DocumentInfo d in list)
                {
                    d.Serialize(xml);
                }
                xml.WriteEndElement();
            }
            Document.CorrectXml(str);
            return Encoding.UTF8.GetBytes(str.ToString());
        }

        public static List<DocumentInfo> DeserializeList(byte[] arr)
        {
            if (arr == null) return null;
            string str = Encoding.UTF8.GetString(arr);
            if (string.IsNullOrEmpty(str)) return null;
            List<DocumentInfo> res = new List<DocumentInfo>();
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(str);
            // Each root child, whatever its name, becomes one entry in document order. Null or
            // empty input returns null before this point.
            foreach (XmlNode d in xml.DocumentElement.ChildNodes)
            {
                DocumentInfo d2 = new DocumentInfo(null);
                d2.Deserialize(d);
                res.Add(d2);
            }
            return res;
        }
    }
}
