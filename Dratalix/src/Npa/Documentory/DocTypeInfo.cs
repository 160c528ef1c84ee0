/*
 * Holds a per-document-type count with a breakdown by publisher, merges such records and turns
 * lists of them into UTF-8 XML bytes and back. SerializeList wraps each record's Serialize output
 * in a TYPESINFO root and passes the text through Document.CorrectXml before encoding.
 * DeserializeList reads that root back and hands each DOCTYPE child to Deserialize.
 */
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using Dratalix.Ner.Core;

namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Статистика по типам документов с их распределением по издателям
    /// </summary>
    public class DocTypeInfo
    {
        /// <summary>
        /// Типа документа
        /// </summary>
        public string Typ;
        /// <summary>
        /// Общее количество документов такого типа
        /// </summary>
        public int Count;
        /// <summary>
        /// Распределение по издателям
        /// </summary>
        public Dictionary<string, int> StatByPublisher = new Dictionary<string, int>();
        /// <summary>
        /// Example: a null Typ with Count 3 gives ": 3".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: {1}", Typ ?? "", Count);
        }
        /// <summary>
        /// Объединение с другими
        /// </summary>
        /// <param name="dti"></param>
        public void MergeWith(DocTypeInfo dti)
        {
            // Adds the other record's total and sums publisher counts key by key; Typ is neither
            // compared nor changed.
            this.Count += dti.Count;
            foreach (KeyValuePair<string, int> kp in dti.StatByPublisher)
            {
                if (!this.StatByPublisher.ContainsKey(kp.Key))
                    this.StatByPublisher.Add(kp.Key, kp.Value);
                else
                    this.StatByPublisher[kp.Key] = this.StatByPublisher[kp.Key] + kp.Value;
            }
        }
        /// <summary>
        /// Сериализация списка
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static byte[] SerializeList(List<DocTypeInfo> list)
        {
            StringBuilder tmp = new StringBuilder();
            using (XmlWriter xml = XmlWriter.Create(tmp))
            {
                xml.WriteStartElement("TYPESINFO");
                foreach (DocTypeInfo i in list)
                {
                    i.Serialize(xml);
                }
                xml.WriteEndElement();
            }
            // The writer is disposed by this point, so the builder holds the complete text when it
            // is corrected and encoded.
            Dratalix.Npa.Doc.Document.CorrectXml(tmp);
            return Encoding.UTF8.GetBytes(tmp.ToString());
        }
        /// <summary>
        /// Десериализация списка
        /// </summary>
        /// <param name="arr"></param>
        /// <returns></returns>
        public static List<DocTypeInfo> DeserializeList(byte[] arr)
        {
            List<DocTypeInfo> li = new List<DocTypeInfo>();
            string str = Encoding.UTF8.GetString(arr);
            // Empty input gives an empty list; children other than DOCTYPE are skipped.
            if (string.IsNullOrEmpty(str))
                return li;
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.LoadXml(str);
            foreach (XmlNode node in xml.DocumentElement.ChildNodes)
            {
                if (node.LocalName == "DOCTYPE")
                {
                    DocTypeInfo ti = new DocTypeInfo();
                    ti.Deserialize(node);
                    li.Add(ti);
                }
            }
            return li;
        }
        /// <summary>
        /// Сериализация в XML
        /// </summary>
        /// <param name="xml"></param>
        public void Serialize(XmlWriter xml)
        {
            xml.WriteStartElement("DOCTYPE");
            // A null Typ is written as an empty string and reads back as an empty string, not
            // null.
            xml.WriteElementString("TYP", this.Typ ?? "");
            xml.WriteElementString("COUNT", this.Count.ToString());
            foreach (KeyValuePair<string, int> kp in this.StatByPublisher)
            {
                xml.WriteStartElement("PUB");
                xml.WriteAttributeString("NAME", Dratalix.Util.MiscHelper.CorrectXmlValue(kp.Key));
                xml.WriteAttributeString("COUNT", kp.Value.ToString());
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
        }
        /// <summary>
        /// Десериализация из XML
        /// </summary>
        /// <param name="xml"></param>
        public void Deserialize(XmlNode xml)
        {
            // Fills the fields in place without clearing StatByPublisher. COUNT is parsed strictly
            // and throws on bad text, while a publisher's COUNT uses TryParse and falls back to 0.
            // A publisher without NAME is skipped, and a repeated name keeps its first count.
            foreach (XmlNode a in xml.ChildNodes)
            {
                if (a.LocalName == "TYP")
                    this.Typ = a.InnerText;
                else if (a.LocalName == "COUNT")
                    this.Count = int.Parse(a.InnerText);
                else if (a.LocalName == "PUB" && a.Attributes != null)
                {
                    string nam = null;
                    int cou = 0;
                    foreach (XmlAttribute b in a.Attributes)
                    {
                        if (b.LocalName == "NAME")
                            nam = b.Value;
                        else if (b.LocalName == "COUNT")
                            int.TryParse(b.Value, out cou);
                    }
                    if (nam != null && !this.StatByPublisher.ContainsKey(nam))
                        this.StatByPublisher.Add(nam, cou);
                }
            }
        }
    }
}
