/*
 * Represents an argument of a law or rule predicate: its normalized spelling, an optional
 * alternative spelling, formal items, conditions and a doubt flag. It gives a deep copy, a
 * comparison by spelling and conditions, and a round trip through an "obj" XML element.
 * CreateFromString builds one from plain text by running it through LawSentence inside a fixed
 * definition template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Dratalix.Ner.Law;

namespace Dratalix.Npa.LawUnits
{
    /// <summary>
    /// Класс, представляющий объект законов и правил (предик аргумент)
    /// </summary>
    public class LawObject
    {
        /// <summary>
        /// Нормализованное изображение
        /// </summary>
        public string Spelling;

        /// <summary>
        /// Альтернативное изображение
        /// </summary>
        public string AltSpelling;

        /// <summary>
        /// Формализованные посчтоянные признаки
        /// </summary>
        public List<FormalItem> Formal = new List<FormalItem>();

        /// <summary>
        /// Условия - переменные признаки
        /// </summary>
        public List<string> Conds = new List<string>();

        /// <summary>
        /// Признак "возможно, следующее слово - это часть имени"
        /// </summary>
        public bool IsDoubt = false;
        /// <summary>
        /// Written as the "sid" attribute only when not null.
        /// </summary>
        public string StorageId;

        /// <summary>
        /// Written as the "id" attribute only when greater than zero, so zero is read back as zero.
        /// </summary>
        public int Id;

        /// <summary>
        /// For example, Spelling "суд", AltSpelling "судья" and IsDoubt set give "суд / судья?".
        /// </summary>
        public override string ToString()
        {
            string res = this.AltSpelling != null ? string.Format("{0} / {1}", this.Spelling, this.AltSpelling) : this.Spelling;
            if (this.IsDoubt) res += "?";
            return res;
        }

        /// <summary>
        /// Formal items are copied into new FormalItem instances and the conditions into a new
        /// list, so the copy shares no list with the original.
        /// </summary>
        public LawObject Clone()
        {
            LawObject res = new LawObject();
            res.Spelling = this.Spelling;
            res.AltSpelling = this.AltSpelling;
            res.IsDoubt = this.IsDoubt;
            res.Formal = new List<FormalItem>();
            foreach (FormalItem f in this.Formal)
            {
                res.Formal.Add(new FormalItem() { Word = f.Word, Prep = f.Prep});
            }
            res.Conds = new List<string>(this.Conds);
            res.Id = this.Id;
            res.StorageId = this.StorageId;
            return res;
        }
        /// <summary>
        /// Only the two spellings and the conditions take part; Formal, IsDoubt, Id and StorageId
        /// are ignored. Conditions are compared by count and membership, so their order does not
        /// matter: ["a","b"] equals ["b","a"].
        /// </summary>
        public bool IsEquals(LawObject n)
        {
            if (n.Spelling != this.Spelling) return false;
            if (n.AltSpelling != this.AltSpelling) return false;
            if (this.Conds.Count != n.Conds.Count) return false;
            for (int i = 0; i < this.Conds.Count; i++)
            {
                if (!n.Conds.Contains(this.Conds[i])) return false;
            }
            return true;
        }
        /// <summary>
        /// Each formal item becomes a "formal" element with its word as text and the preposition,
        /// when present, as the "prep" attribute; Deserialize reads the same layout.
        /// </summary>
        public void Serialize(XmlWriter xml)
        {
            xml.WriteStartElement("obj");
            xml.WriteAttributeString("name", this.Spelling);
            if (this.AltSpelling != null) xml.WriteAttributeString("name2", this.AltSpelling);
            if (this.Id > 0) xml.WriteAttributeString("id", this.Id.ToString());
            if (this.StorageId != null) xml.WriteAttributeString("sid", this.StorageId);
            if (this.IsDoubt) xml.WriteAttributeString("doubt", "true");
            foreach (FormalItem f in this.Formal)
            {
                xml.WriteStartElement("formal");
                if (f.Prep != null) xml.WriteAttributeString("prep", f.Prep);
                xml.WriteString(f.Word);
                xml.WriteEndElement();
            }
            foreach (string c in this.Conds)
            {
                xml.WriteElementString("cond", c);
            }
            xml.WriteEndElement();
        }
        public void Deserialize(XmlNode xml)
        {
            foreach (XmlAttribute a in xml.Attributes)
            {
                if (a.LocalName == "name") this.Spelling = a.Value;
                else if (a.LocalName == "name2") this.AltSpelling = a.Value;
                else if (a.LocalName == "id") this.Id = int.Parse(a.Value);
                else if (a.LocalName == "sid") this.StorageId = a.Value;
                else if (a.LocalName == "doubt") this.IsDoubt = a.Value == "true";
            }
            foreach (XmlNode ch in xml.ChildNodes)
            {
                // Conditions and formal items are appended to the existing lists.
                if (ch.LocalName == "cond") this.Conds.Add(ch.InnerText);
                else if (ch.LocalName == "formal")
                {
                    FormalItem fi = new FormalItem() { Word = ch.InnerText };
                    if (ch.Attributes != null)
                    {
                        foreach (XmlAttribute a in ch.Attributes)
                        {
                            if (a.LocalName == "prep") fi.Prep = a.Value;
                        }
                    }
                    this.Formal.Add(fi);
                }
            }
        }

        /// <summary>
        /// Создать из строчного представления
        /// </summary>
        public static LawObject CreateFromString(string txt)
        {
            // The text is wrapped in brackets and placed in a definition sentence, "[txt] - это
            // класс", so the processor sees it as the defined term.
            LawSentence ls = new LawSentence() { Text = string.Format("[{0}] - это класс", txt) };
            ls.Process();
            // The result is accepted only when exactly one definition predicate is found with two
            // actants and the first has one object; anything else gives null.
            if (ls.Predicates.Count == 1 && ls.Predicates[0].Modal == LawModal.Def)
            {
                LawPredicate p = ls.Predicates[0];
                if (p.Actants.Count == 2 && p.Actants[0].Objs.Count == 1)
                    return p.Actants[0].Objs[0];
            }
            return null;
        }
    }
}
