/*
 * Describes a publishing organisation by its name variants, an optional number, a geographic name,
 * a genitive spelling and an optional nested Department publisher. Matching is done by
 * _canBeEquals on numbers, geography, exact names and Normals. Normals are lemmatised names plus
 * derived variants, built lazily through MorphologyService and cached. CanBeEquals and Merge also
 * try pairing one publisher with the other's department. Serialize writes a PUB element, nested
 * for the department, which Deserialize reads back recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dratalix.Npa.Doc
{
	/// <summary>
	/// Представление об издающей организации
	/// </summary>
	public class DocPublisher : System.Object
	{
	
		List<String> m_Names = new List<String>();
		public List<String> Names { get { return m_Names; } }

		public int Number { get; set; }

		public String Geo { get; set; }

		/// <summary>
		/// Checks each name for СУД as a separate word at the start, the end or in the middle.
		/// </summary>
		public bool IsJustice { get { foreach (String n in Names) { if (n.Contains(" СУД ") || n.EndsWith(" СУД") || n.StartsWith("СУД ")) return true; } return false; } }

		public DocPublisher Department { get; set; }

		String m_GenetiveSpelling;
		/// <summary>
		/// A stored spelling starting with МВД becomes "МВД России" when Geo is "Россия"; otherwise
		/// the stored value is returned unchanged.
		/// </summary>
		public String GenetiveSpelling { get { if (m_GenetiveSpelling == null) return null; else if (m_GenetiveSpelling.StartsWith("МВД") && Geo == "Россия") return "МВД России"; else return m_GenetiveSpelling; } set { m_GenetiveSpelling = value; } }

		public override String ToString()
		{
			// Uses the shortest name, case-normalised only when longer than four characters,
			// prefixed by the department text. It then appends the number and geography; e.g. name
			// "МВД" with Geo "Россия" and no number gives "МВД России", and Number 5 with no Geo
			// gives "name №5".
			if (Names.Count == 0) return (Geo ?? "?");
            String name = null;
            foreach (String n in Names)
            {
                if (name == null || n.Length < name.Length) name = n;
            }
            if (name.Length > 4) name = Dratalix.Ner.Core.MiscHelper.ConvertFirstCharUpperAndOtherLower(name);
            if (Department != null) name = String.Format("{0} {1}", Department.ToString(), name);
			if (Number == 0)
            {
                if (Geo == null) return name;
                if (Geo == "Россия")
                {
                    if (name == "МВД") return "МВД России";
                    else return name + " РФ";
                }
                else return name + " (" + Geo + ")";
            }
			else if (Geo == null) return name + " №" + Number;
			else if (Geo == "Россия") return name + " РФ №" + Number;
			else return name + " №" + Number + " (" + Geo + ")";
		}

        public String GetDescription()
        {
            StringBuilder res = new StringBuilder();
            if (GenetiveSpelling != null) res.AppendFormat("[{0}]\r\n", GenetiveSpelling);
            foreach (String n in Names)
            {
                res.AppendFormat("Name: {0}\r\n", n);
            }
            if (Number > 0) res.AppendFormat("Number: {0}\r\n", Number);
            if (Geo != null) res.AppendFormat("Geo: {0}\r\n", Geo);
            if (Department != null) res.AppendFormat("Department: {0}\r\n", Department.ToString()); 
            return res.ToString();
        }

        /// <summary>
        /// A direct match returns true at once only when neither side has a department; conflicting
        /// departments, or a department on only one side, leave the result to the cross-checks that
        /// compare one publisher against the other's department.
        /// </summary>
        public bool CanBeEquals(DocPublisher pub)
        {
            if (_canBeEquals(pub))
            {
                if (Department != null && pub.Department != null)
                {
                    if (!Department._canBeEquals(pub.Department)) return false;
                }
                if (Department == null && pub.Department == null) return true;
            }
            if (Department != null)
            {
                if (Department._canBeEquals(pub)) return true;
            }
            if (pub.Department != null)
            {
                if (pub.Department._canBeEquals(this)) return true;
            }
            return false;
        }

        bool _canBeEquals(DocPublisher pub)
        {
            // A number or geography present on both sides must agree; with equal geography and no
            // names on either side the publishers are accepted as equal.
            if (Number > 0 && pub.Number > 0)
            {
                if (Number != pub.Number) return false;
            }
            if (Geo != null && pub.Geo != null)
            {
                if (Geo != pub.Geo) return false;
                if (Names.Count == 0 || pub.Names.Count == 0) return true;
            }
            foreach (String n in Names)
            {
                if (pub.Names.Contains(n)) return true;
            }
            // Normals of fewer than three characters never match. A Normal contained in a Normal
            // of the other side matches if it is longer than five characters or forms the first or
            // last whole word; the second loop repeats this with the sides swapped.
            foreach (String n in this.Normals)
            {
                if (pub.Normals.Contains(n) && n.Length > 2) return true;
                if (n.Length < 3) continue;
                foreach (String n2 in pub.Normals)
                {
                    if (n2.Contains(n))
                    {
                        if (n.Length > 5) return true;
                        if (n2.StartsWith(n + " ")) return true;
                        if (n2.EndsWith(" " + n)) return true;
                    }
                }
            }
            foreach (String n in pub.Normals)
            {
                if (Normals.Contains(n) && n.Length > 2) return true;
                if (n.Length < 3) continue;
                foreach (String n2 in Normals)
                {
                    if (n2.Contains(n))
                    {
                        if (n.Length > 5) return true;
                        if (n2.StartsWith(n + " ")) return true;
                        if (n2.EndsWith(" " + n)) return true;
                    }
                }
            }
            return false;
        }

        List<String> m_Normals = null;
		List<String> Normals
		{
			get
			{
				// Built once and cached; _merge and Deserialize clear m_Normals when the names
				// change, so the next read rebuilds it.
				if (m_Normals != null) return m_Normals;
				m_Normals = new List<String>();
				foreach (string n in Names)
				{
					List<Dratalix.Morph.MorphToken> mts = Dratalix.Morph.MorphologyService.Process(n, null, null);
					if (mts == null) continue;
					StringBuilder tmp = new StringBuilder();
					for (int ii = 0; ii < mts.Count; ii++)
					{
						string s = mts[ii].Term;
						// Each token is replaced by its lemma when the morphology service returns
						// word forms; otherwise the raw term is kept.
						if (mts[ii].WordForms != null && mts[ii].WordForms.Count > 0)
							s = mts[ii].GetLemma();
						if (tmp.Length > 0)
							tmp.Append(' ');
						tmp.Append(s);
					}
					string conc = tmp.ToString();
					if (!m_Normals.Contains(conc))
						m_Normals.Add(conc);
					// Adds a variant without a leading РОС unless the text starts with РОССИ, and
					// only for texts longer than six characters.
					if (conc.Length > 6 && conc.StartsWith("РОС") && !conc.StartsWith("РОССИ"))
					{
						conc = conc.Substring(3);
						if (!m_Normals.Contains(conc))
							m_Normals.Add(conc);
					}
					// Adds a variant that replaces the first 16 characters with ГОС when the first
					// token starts with ГОСУДАРСТВЕНН.
					if (mts.Count > 1 && mts[0].Term.StartsWith("ГОСУДАРСТВЕНН"))
					{
						conc = "ГОС" + conc.Substring(16);
						if (!m_Normals.Contains(conc))
							m_Normals.Add(conc);
					}
					// For names of two or more tokens, the first letters of the terms form an
					// extra abbreviation variant of at least two characters.
					if (mts.Count >= 2)
					{
						tmp.Length = 0;
						foreach (var mt in mts)
						{
							if (!string.IsNullOrEmpty(mt.Term))
								tmp.Append(mt.Term[0]);
						}
						if (tmp.Length >= 2)
						{
							conc = tmp.ToString();
							if (!m_Normals.Contains(conc))
								m_Normals.Add(conc);
						}
					}
				}
				return m_Normals;
			}
		}

        /// <summary>
        /// Tries three pairings in order: this with own, this department with own, and own's
        /// department with this. Only when none matches are the fields combined directly.
        /// </summary>
        public void Merge(DocPublisher own)
        {
            if (_canBeEquals(own))
            {
                _merge(own);
                // A department on each side that matches is merged; a missing department here is
                // taken from own.
                if (Department != null && own.Department != null && Department._canBeEquals(own.Department)) Department._merge(own.Department);
                else if (Department == null) Department = own.Department;
            }
            else if (Department != null && own._canBeEquals(Department))
            {
                Department._merge(own);
                // The genitive spelling goes to this publisher if missing, otherwise to the
                // department if it lacks one.
                if (GenetiveSpelling == null && own.GenetiveSpelling != null) GenetiveSpelling = own.GenetiveSpelling;
                else if (Department.GenetiveSpelling == null) Department.GenetiveSpelling = own.GenetiveSpelling;
            }
            else if (own.Department != null && own.Department._canBeEquals(this))
            {
                // This publisher becomes own's department: its data is merged into own.Department,
                // and then it copies own's fields. The Normals cache is shared by reference.
                own.Department._merge(this);
                m_Names = new List<String>(own.Names);
                m_Normals = own.m_Normals;
                Number = own.Number;
                Geo = own.Geo;
                Department = own.Department;
                if (own.GenetiveSpelling != null) GenetiveSpelling = own.GenetiveSpelling;
            }
            else _merge(own);
        }
        /// <summary>
        /// Adds only new names and clears the Normals cache when one is added. Geo and spelling are
        /// filled only when missing, while a positive Number from own always replaces this one.
        /// </summary>
        void _merge(DocPublisher own)
        {
            if (own == null) return;
            foreach (String n in own.Names)
            {
                if (!Names.Contains(n))
                {
                    Names.Add(n);
                    m_Normals = null;
                }
            }
            if (own.Geo != null && Geo == null) Geo = own.Geo;
            if (own.Number > 0) Number = own.Number;
            if (GenetiveSpelling == null) GenetiveSpelling = own.GenetiveSpelling;
        }


        internal void Serialize(System.Xml.XmlWriter xml)
        {
            xml.WriteStartElement("PUB");
            foreach (String s in Names)
            {
                xml.WriteElementString("NAM", Dratalix.Util.MiscHelper.CorrectXmlValue(s));
            }
            if (Number > 0) xml.WriteElementString("NUM", Number.ToString());
            if (Geo != null) xml.WriteElementString("GEO", Dratalix.Util.MiscHelper.CorrectXmlValue(Geo));
            if (GenetiveSpelling != null) xml.WriteElementString("SPEL", Dratalix.Util.MiscHelper.CorrectXmlValue(GenetiveSpelling));
            // The department is written as a nested PUB element, which Deserialize reads back as
            // Department.
            if (Department != null) Department.Serialize(xml);
            xml.WriteEndElement();
        }

        internal void Deserialize(System.Xml.XmlNode xml)
        {
            foreach (System.Xml.XmlNode x in xml.ChildNodes)
            {
                if (x.LocalName == "NAM") Names.Add(x.InnerText);
                else if (x.LocalName == "GEO") Geo = x.InnerText;
                else if (x.LocalName == "SPEL") GenetiveSpelling = x.InnerText;
                else if (x.LocalName == "NUM")
                {
                    // A NUM value that is not an integer is ignored and Number keeps its value.
                    int n; if (int.TryParse(x.InnerText, out n)) Number = n;
                }
                else if (x.LocalName == "PUB")
                {
                    Department = new DocPublisher(); Department.Deserialize(x);
                }
            }
            // Names may have changed, so the cached Normals are cleared for rebuilding on the next
            // match.
            m_Normals = null;
        }
	}
}
