/*
 * Stores a law search: the object text, sample predicates, object spelling ids, a result cap and
 * the result sentences. It converts all of this to and from XML under a SEARCH root, optionally as
 * "!" plus Base64 of the UTF-8 text. Each predicate and result sentence writes and reads its own
 * element, and elements are read back in any order by name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;

using Dratalix.Morph;
using Dratalix.Ner;
using Dratalix.Unitext;

namespace Dratalix.Npa.LawUnits
{
    public class LawStorageSearchData
    {
        public string ObjText;
        public List<LawPredicate> Samples = new List<LawPredicate>();
        public List<string> ObjSpellingIds = new List<string>();
        /// <summary>
        /// A value of 0 or less is not written, so it reads back as 0.
        /// </summary>
        public int MaxCount = 0;
        public List<LawSentence> Result = new List<LawSentence>();
        public string Serialize(bool encodeXml = false)
        {
            StringBuilder sb = new StringBuilder();
            string res;
            using (XmlWriter xml = XmlWriter.Create(sb))
            {
                this.Serialize(xml, "SEARCH");
            }
            // The writer is disposed before correction, so its output is complete in sb.
            Dratalix.Util.MiscHelper.CorrectXmlFile(sb);
            res = sb.ToString();
            if (!encodeXml)
                return res;
            return "!" + Convert.ToBase64String(Encoding.UTF8.GetBytes(res));
        }
        public void Serialize(XmlWriter xml, string tag)
        {
            xml.WriteStartElement(tag ?? "SEARCH");
            // An empty or null ObjText is omitted and reads back unchanged, so a round trip turns
            // "" into null.
            if (!string.IsNullOrEmpty(this.ObjText))
                xml.WriteElementString("TEXT", this.ObjText);
            if (this.MaxCount > 0)
                xml.WriteElementString("MAX", this.MaxCount.ToString());
            if (this.Samples != null)
            {
                foreach (LawPredicate p in this.Samples)
                {
                    p.Serialize(xml, "PREDICATE");
                }
            }
            if (this.ObjSpellingIds != null)
            {
                foreach (string id in this.ObjSpellingIds)
                {
                    xml.WriteElementString("OBJ", id);
                }
            }
            if (this.Result != null)
            {
                foreach (var s in this.Result)
                {
                    s.Serialize(xml, "RES");
                }
            }
            xml.WriteEndElement();
        }
        /// <summary>
        /// A leading '!' means Base64 UTF-8 text. Any exception yields false, and elements read
        /// before the failure remain applied.
        /// </summary>
        public bool Deserialize(string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;
            try
            {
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
            return false;
        }
        public void Deserialize(XmlNode xml)
        {
            // Unknown children are ignored. Lists are recreated if null and then appended to, so
            // existing entries are kept.
            foreach (XmlNode x0 in xml.ChildNodes)
            {
                if (string.Compare(x0.LocalName, "TEXT", true) == 0)
                    this.ObjText = x0.InnerText;
                else if (string.Compare(x0.LocalName, "PREDICATE", true) == 0)
                {
                    if (this.Samples == null)
                        this.Samples = new List<LawPredicate>();
                    LawPredicate x = new LawPredicate();
                    x.Deserialize(x0);
                    this.Samples.Add(x);
                }
                else if (string.Compare(x0.LocalName, "MAX", true) == 0)
                {
                    // A MAX value that does not parse as an integer is ignored, leaving MaxCount
                    // unchanged.
                    int mm;
                    if (int.TryParse(x0.InnerText, out mm))
                        this.MaxCount = mm;
                }
                else if (string.Compare(x0.LocalName, "OBJ", true) == 0)
                {
                    if (this.ObjSpellingIds == null)
                        this.ObjSpellingIds = new List<string>();
                    this.ObjSpellingIds.Add(x0.InnerText);
                }
                else if (string.Compare(x0.LocalName, "RES", true) == 0)
                {
                    if (this.Result == null)
                        this.Result = new List<LawSentence>();
                    LawSentence s = new LawSentence();
                    s.Deserialize(x0);
                    this.Result.Add(s);
                }
            }
        }
    }
}
