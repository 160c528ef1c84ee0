/*
 * Stores a list of LawTermin entries and converts it to and from an XML string, optionally as "!"
 * followed by Base64 of the UTF-8 text. The string Deserialize detects that marker, decodes the
 * text, loads it with the resolver disabled and passes the root to the node Deserialize, which
 * adds one term per "termin" child.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Dratalix.Npa.LawTermins
{
    public class LawTerminSearchData
    {
        public List<LawTermin> Termins = new List<LawTermin>();
        public string Serialize(bool encodeXml = false)
        {
            StringBuilder sb = new StringBuilder();
            string res;
            // The writer is disposed before the buffer is corrected and read, so all of its output
            // is flushed into sb.
            using (XmlWriter xml = XmlWriter.Create(sb))
            {
                this.Serialize(xml, "TERMINS");
            }
            Dratalix.Util.MiscHelper.CorrectXmlFile(sb);
            res = sb.ToString();
            if (!encodeXml)
                return res;
            return "!" + Convert.ToBase64String(Encoding.UTF8.GetBytes(res));
        }
        public void Serialize(System.Xml.XmlWriter xml, string tag)
        {
            xml.WriteStartElement(tag ?? "TERMINS");
            if (this.Termins != null)
            {
                foreach (LawTermin te in this.Termins)
                {
                    te.Serialize(xml);
                }
            }
            xml.WriteEndElement();
        }
        public bool Deserialize(string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;
            try
            {
                // A leading '!' marks Base64 UTF-8 text, as produced by Serialize(true); other
                // strings are parsed as raw XML.
                if (str[0] == '!')
                    str = Encoding.UTF8.GetString(Convert.FromBase64String(str.Substring(1)));
                XmlDocument xml = new XmlDocument();
                xml.XmlResolver = null;
                xml.LoadXml(str);
                this.Deserialize(xml.DocumentElement);
                return true;
            }
            catch (Exception)
            {
            }
            // Any failure, including bad Base64, XML or a number attribute, returns false. Terms
            // added before the failure stay in the list.
            return false;
        }
        public void Deserialize(XmlNode xml)
        {
            foreach (XmlNode x0 in xml.ChildNodes)
            {
                // Child names are matched ignoring case. Terms are appended, so calling this twice
                // doubles the list.
                if (string.Compare(x0.LocalName, "termin", true) == 0)
                {
                    LawTermin te = new LawTermin();
                    te.Deserialize(x0);
                    this.Termins.Add(te);
                }
            }
        }
    }
}
