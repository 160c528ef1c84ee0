/*
 * A published source in a collection of laws, identified by a type name, a year, an issue number,
 * a part and a clause. It formats a short citation, reads and writes itself as a LAWS XML element,
 * and orders itself against other collections. Types starting with "СОБРАНИЕ ЗАКОНОДАТЕЛЬСТВ",
 * detected by IsCZ, get special handling: any two of them count as the same type, they sort before
 * other types in the same year, and they print as "СЗ" unless FullCZ is set. CompareTo drives
 * CanBeFollowedBy and the list formatting in PublicSource.
 */
using System;
using System.Text;
using System.Xml;

namespace Dratalix.Npa.Doc
{
    /// <summary>
    /// Коллекция опубликованных актов
    /// </summary>
    public class LawsCollection : PublicSource
    {
        /// <summary>
        /// Имя справ-правовой системы
        /// </summary>
        public string Typ { get; set; }

        int m_Year;
        public override int Year
        {
            get { return m_Year; }
            set { m_Year = value; }
        }

        /// <summary>
        /// Номер выпуска
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// Номер части выпуска
        /// </summary>
        public int Part { get; set; }

        /// <summary>
        /// Номер статьи издания
        /// </summary>
        public int Clause { get; set; }

        /// <summary>
        /// Static, so the setting is shared by all instances: while it is false, IsCZ sources print
        /// as "СЗ" and not as their full type name.
        /// </summary>
        public static bool FullCZ = false; 

        public override bool IsUndefined
        {
            // Part and Clause do not count here; only a zero year or a zero number makes the
            // source undefined.
            get { return Year == 0 || Number == 0; }
        }

        /// <summary>
        /// Copies all five fields, including the private year. CreateDiap uses it to clone a source
        /// before changing its Clause or Part.
        /// </summary>
        internal void CopyTo(LawsCollection lc)
        {
            lc.Typ = this.Typ;
            lc.m_Year = this.m_Year;
            lc.Number = this.Number;
            lc.Part = this.Part;
            lc.Clause = this.Clause;
        }


        /// <summary>
        /// Part is ignored here; Typ is compared with ordinal string equality, so a difference in
        /// case alone makes two sources unequal.
        /// </summary>
        public override bool CanBeEquals(PublicSource r)
        {
            LawsCollection lc = r as LawsCollection;
            if (lc == null) return false;
            if (this.Number != lc.Number || this.Year != lc.Year) return false;
            if (this.Typ != lc.Typ) return false;
            if (this.Clause != lc.Clause) return false;
            return true;
        }
        public override bool CanBeFollowedBy(PublicSource r)
        {
            LawsCollection lc = r as LawsCollection;
            if (lc == null) return false;
            int res = this.CompareTo(lc);
            return res < 0;
        }

        public override string ToString(string numPref, bool shortVal = false)
        {
            StringBuilder tmp = new StringBuilder();
            // Example: Typ starting with "СОБРАНИЕ ЗАКОНОДАТЕЛЬСТВ", FullCZ false, Year 2010,
            // Number 5, Clause 1, numPref null gives "СЗ 2010 N 5 ст.1".
            string ty = (this.IsCZ && !FullCZ) ? "СЗ" : Dratalix.Ner.Core.MiscHelper.ConvertFirstCharUpperAndOtherLower(this.Typ ?? "?");
            tmp.AppendFormat("{0} {1} {2} {3}", ty, this.Year, PublicSource._getPref(numPref), this.Number);
            if (this.Clause > 0) tmp.AppendFormat(" ст.{0}", this.Clause);
            return tmp.ToString();
        }

        internal override void Serialize(XmlWriter xml)
        {
            xml.WriteStartElement("LAWS");
            xml.WriteAttributeString("TYP", Dratalix.Util.MiscHelper.CorrectXmlValue(this.Typ));
            xml.WriteAttributeString("YEAR", this.Year.ToString());
            xml.WriteAttributeString("NUM", this.Number.ToString());
            if (this.Clause > 0)
                xml.WriteAttributeString("CLA", this.Clause.ToString());
            xml.WriteEndElement();
        }
        protected override void _Deserialize(XmlNode xml)
        {
            foreach (XmlAttribute a in xml.Attributes)
            {
                // TYP is taken as raw text. Other attributes must parse as integers; values that
                // don't parse, and unknown names, are skipped.
                if (a.Name == "TYP") this.Typ = a.InnerText;
                else
                {
                    int num;
                    if (!int.TryParse(a.Value, out num))
                        continue;
                    if (a.Name == "YEAR") this.m_Year = num;
                    else if (a.Name == "NUM") this.Number = num;
                    else if (a.Name == "CLA") this.Clause = num;
                }
            }
        }

        /// <summary>
        /// Orders by year, then type (CZ first, then culture-sensitive string order), then number,
        /// then clause. Exception: a CZ issue numbered 1 or 2 of year Y+1 sorts before a non-CZ
        /// source of year Y. For example, a newspaper from 2009 compared with CZ 2010 issue 2
        /// returns 1.
        /// </summary>
        public override int CompareTo(PublicSource other)
        {
            LawsCollection lc = other as LawsCollection;
            if (lc == null) return base.CompareTo(other);
            if (this.Year < lc.Year)
            {
                if (!this.IsCZ && lc.IsCZ)
                {
                    if (this.Year + 1 == lc.Year && lc.Number < 3) return 1;
                }
                return -1;
            }
            if (this.Year > lc.Year)
            {
                if (this.IsCZ && !lc.IsCZ)
                {
                    if ((this.Year == lc.Year + 1 && this.Number < 3))
                        return -1;
                }
                return 1;
            }
            // Two CZ sources skip the type check and go straight to the number, even when their
            // Typ strings differ.
            if (this.IsCZ && lc.IsCZ) { }
            else if (this.Typ != lc.Typ)
            {
                if (this.IsCZ) return -1;
                else if (lc.IsCZ) return 1;
                return string.Compare(this.Typ, lc.Typ);
            }
            if (this.Number < lc.Number) return -1;
            if (this.Number > lc.Number) return 1;
            if (this.Clause < lc.Clause) return -1;
            if (this.Clause > lc.Clause) return 1;
            return 0;
        }


        /// <summary>
        /// True only when type (or both CZ), year, number and part match and the clause differs.
        /// ToStringList uses it to join neighbouring clauses of one issue.
        /// </summary>
        internal bool _isChangingOnlyClause(LawsCollection lc)
        {
            if (lc.IsCZ && this.IsCZ) { }
            else if (lc.Typ != this.Typ) return false;
            if (this.Year != lc.Year) return false;
            if (this.Number != lc.Number) return false;
            if (this.Part != lc.Part) return false;
            if (this.Clause == lc.Clause) return false;
            return true;
        }
    }
}
