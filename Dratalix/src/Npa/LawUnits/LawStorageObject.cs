/*
 * Describes an object kept in storage: the normalized spelling it is found by and two counters.
 * MergeWith adds another entry's counters into this one. Lists of entries go to and from UTF-8 XML
 * bytes as a "list" root of "obj" elements whose attributes are id, stat1 and stat2.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Dratalix.Util;

namespace Dratalix.Npa.LawUnits
{
    /// <summary>
    /// Описатель объекта, лежащего в Хранилище
    /// </summary>
    public class LawStorageObject
    {
        /// <summary>
        /// Это нормализованное представление объекта предиката (по кот. он ищется) : "правонарушение"
        /// </summary>
        public string SpellingId;

        public int Stat1;

        public int Stat2;
        
        /// <summary>
        /// For example, "правонарушение (3, 5)" for Stat1 3 and Stat2 5.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} ({1}, {2})", this.SpellingId, this.Stat1, this.Stat2);
        }

        /// <summary>
        /// Only the counters are summed, 3 and 5 plus 1 and 2 giving 4 and 7; the spelling of this
        /// entry is kept and that of the other is not checked.
        /// </summary>
        public void MergeWith(LawStorageObject o)
        {
            this.Stat1 += o.Stat1;
            this.Stat2 += o.Stat2;
        }

        /// <summary>
        /// Null data gives an empty list; every child of the root is read as an entry whatever its
        /// element name.
        /// </summary>
        public static List<LawStorageObject> DeserializeList(byte[] dat)
        {
            List<LawStorageObject> res = new List<LawStorageObject>();
            XmlDocument xml = new XmlDocument();
            if (dat != null)
            {
                xml.LoadXml(Encoding.UTF8.GetString(dat));
                foreach (XmlNode ch in xml.DocumentElement.ChildNodes)
                {
                    LawStorageObject ob = new LawStorageObject();
                    ob.Deserialize(ch);
                    res.Add(ob);
                }
            }
            return res;
        }
        /// <summary>
        /// int.Parse throws on non-numeric counter values; a missing attribute leaves the field
        /// unchanged.
        /// </summary>
        public void Deserialize(XmlNode xml)
        {
            foreach (XmlAttribute a in xml.Attributes)
            {
                if (a.LocalName == "id") this.SpellingId = a.Value;
                else if (a.LocalName == "stat1") this.Stat1 = int.Parse(a.Value);
                else if (a.LocalName == "stat2") this.Stat2 = int.Parse(a.Value);
            }
        }
        /// <summary>
        /// A null list gives a "list" root with no entries.
        /// </summary>
        public static byte[] SerializeList(List<LawStorageObject> list)
        {
            StringBuilder xml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(xml))
            {
                xw.WriteStartElement("list");
                if (list != null)
                {
                    foreach (var p in list)
                    {
                        p.Serialize(xw);
                    }
                }
                xw.WriteEndElement();
            }
            MiscHelper.CorrectXmlFile(xml);
            return Encoding.UTF8.GetBytes(xml.ToString());
        }
        public void Serialize(XmlWriter xml)
        {
            xml.WriteStartElement("obj");
            xml.WriteAttributeString("id", this.SpellingId);
            xml.WriteAttributeString("stat1", this.Stat1.ToString());
            xml.WriteAttributeString("stat2", this.Stat2.ToString());
            xml.WriteEndElement();
        }
    }
}
