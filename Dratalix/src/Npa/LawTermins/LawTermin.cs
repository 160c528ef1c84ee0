/*
 * Holds one legal term with its usage counts and an Id, and writes or reads it as a single XML
 * element whose attributes carry the values.
 */
using System.Xml;

namespace Dratalix.Npa.LawTermins
{
    public class LawTermin
    {
        public string Spelling;
        public int TotalCount;
        public int DocCount;
        public int CurDocCount;
        public object Tag;
        public int Id;
        public override string ToString()
        {
            return Spelling;
        }
        /// <summary>
        /// Copies the spelling, Id and the three counts; Tag is left null in the clone.
        /// </summary>
        public LawTermin Clone()
        {
            LawTermin res = new LawTermin();
            res.Spelling = this.Spelling;
            res.Id = this.Id;
            res.DocCount = this.DocCount;
            res.TotalCount = this.TotalCount;
            res.CurDocCount = this.CurDocCount;
            return res;
        }
        public void Serialize(XmlWriter xml, string tag = null)
        {
            // The name is always written. Id and counts are written only when positive, so zero or
            // negative values read back as 0.
            xml.WriteStartElement(tag ?? "termin");
            xml.WriteAttributeString("name", this.Spelling);
            if (this.Id > 0)
                xml.WriteAttributeString("id", this.Id.ToString());
            if (this.TotalCount > 0)
                xml.WriteAttributeString("cou", this.TotalCount.ToString());
            if (this.DocCount > 0)
                xml.WriteAttributeString("docs", this.DocCount.ToString());
            if (this.CurDocCount > 0)
                xml.WriteAttributeString("cur", this.CurDocCount.ToString());
            xml.WriteEndElement();
        }
        public void Deserialize(XmlNode xml)
        {
            // Unknown attributes are ignored and missing ones keep their current values; int.Parse
            // throws on a malformed number.
            foreach (XmlAttribute x in xml.Attributes)
            {
                if (x.LocalName == "name")
                    this.Spelling = x.Value;
                else if (x.LocalName == "id")
                    this.Id = int.Parse(x.Value);
                else if (x.LocalName == "cou")
                    this.TotalCount = int.Parse(x.Value);
                else if (x.LocalName == "docs")
                    this.DocCount = int.Parse(x.Value);
                else if (x.LocalName == "cur")
                    this.CurDocCount = int.Parse(x.Value);
            }
        }
    }
}
