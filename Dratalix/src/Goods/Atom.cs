using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Dratalix.Morph;

namespace Dratalix.Goods
{
	/// <summary>
	/// Атомарное понятие
	/// </summary>
	public class Atom
	{
		/// <summary>
		/// Список свойтв (см. AtomAttrs)
		/// </summary>
		public List<string> Attrs = new List<string>();

		/// <summary>
		/// Количество раз, когда встретилось в словаре каталога (чтобы понять, что оно однозначное или нет)
		/// </summary>
		public int PositionsCount;

		/// <summary>
		/// Признак, что понятие содержит цифры
		/// </summary>
		public bool IsNumeric { get { return Attrs.Contains(AtomAttrs.ATTR_NUMERIC); } }

		/// <summary>
		/// Признак, что есть только в значениях-символах
		/// </summary>
		public bool OnlyInCharRecords;

		/// <summary>
		/// Нормальные формы
		/// </summary>
		public List<string> Normals = new List<string>();

		/// <summary>
		/// Варианты нормальных форм
		/// </summary>
		public List<string> NormalVars = new List<string>();

		/// <summary>
		/// Дополнительная информация (если есть, то ='model', ='mark')
		/// </summary>
		public string Additional = null;

		public string Id;

		public override string ToString()
		{
			if (Normals.Count > 0) return Additional == null ? Normals[0] : string.Format("{0} ({1})", Normals[0], Additional);
			else if (SourceTexts.Count > 0) return SourceTexts[0];
			else return "?";
		}

		// Если есть общая для неё и переданной Additional, и они не равны, то результат -1, иначе
		// возвращается степень соответствия 0 или 1
		/// <summary>
		/// Сравнить текущее понятие с переданным параметром
		/// </summary>
		/// <param name="a">Понятие для сравнения</param>
		/// <returns>Если -1, то понятия нельзя объединить, иначе степень подобия: 0 или 1, т.е.
		/// чем больше, тем более однозначное объединение</returns>
		public int CanBeEquals(Atom a)
		{
			// Atoms with different Additional values never match, and their attribute sets must be
			// equal, order aside.
			if (Additional != null || a.Additional != null)
			{
				if (Additional != a.Additional) return -1;
			}
			foreach (string z in Attrs)
			{
				if (!a.Attrs.Contains(z)) return -1;
			}
			foreach (string z in a.Attrs)
			{
				if (!Attrs.Contains(z)) return -1;
			}
			// Returns 1 when one of this atom's normal forms is among a's normal forms or
			// variants, or one of its variants is among a's normal forms. Returns 0 when only
			// variants overlap.
			bool hasEqVars = false;
			foreach (string n in Normals)
			{
				if (a.Normals.Contains(n)) return 1;
				if (a.NormalVars.Contains(n)) hasEqVars = true;
			}
			if (hasEqVars) return 1;
			foreach (string n in NormalVars)
			{
				if (a.Normals.Contains(n)) return 1;
				if (a.NormalVars.Contains(n)) return 0;
			}
			// Two atoms without normal forms match only when they carry the same non-null
			// Additional.
			if (Normals.Count == 0 && a.Normals.Count == 0)
			{ // только атрибуты
				if (Additional != null) return 1;
			}
			return -1;
		}

		/// <summary>
		/// Returns true only if attributes, normal forms or variants were added; source texts and
		/// counts do not affect the result. A variant promoted to a normal form is removed from
		/// NormalVars, which keeps the two lists disjoint.
		/// </summary>
		public bool MergeWith(Atom a)
		{
			bool ok = false;
			foreach (string z in a.Attrs)
			{
				if (!Attrs.Contains(z)) { Attrs.Add(z); ok = true; }
			}
			foreach (string n in a.Normals)
			{
				if (Normals.Contains(n)) continue;
				Normals.Add(n); ok = true;
				if (NormalVars.Contains(n)) NormalVars.Remove(n);
			}
			foreach (string n in a.NormalVars)
			{
				if (Normals.Contains(n) || NormalVars.Contains(n)) continue;
				NormalVars.Add(n); ok = true;
			}
			foreach (string n in a.SourceTexts)
			{
				if (!SourceTexts.Contains(n)) SourceTexts.Add(n);
			}
			// Stays true only if both atoms occur only in char records.
			if (!a.OnlyInCharRecords) OnlyInCharRecords = false;
			PositionsCount += a.PositionsCount;
			return ok;
		}

		/// <summary>
		/// Исходные тексты
		/// </summary>
		public List<string> SourceTexts = new List<string>();

		public List<Atom> CachAtoms = null;

		public string Serialize(bool saveSourceTexts = false)
		{
			StringBuilder builder = new StringBuilder();
			using (XmlWriter xml = XmlWriter.Create(builder))
			{
				Serialize(xml, "ATOM", saveSourceTexts);
			}
			// Drops the XML declaration, that is, everything up to the first '>'.
			int i = builder.ToString().IndexOf('>');
			if (i > 0) builder.Remove(0, i + 1);
			// Non-ASCII characters other than Cyrillic, and control characters, become hex
			// references, e.g. 'é' (0xE9) becomes "&#x00E9;". The inserted text is ASCII, so it is
			// not escaped again.
			for (i = 0; i < builder.Length; i++)
			{
				char ch = builder[i];
				int code = (int)ch;
				if (code >= 128 || code < 32)
				{
					if (!LanguageHelper.IsCyrillicChar(ch))
					{
						builder.Remove(i, 1);
						builder.Insert(i, string.Format("&#x{0};", code.ToString("X4")));
					}
				}
			}
			return builder.ToString();
		}

		public void Serialize(XmlWriter xml, string tagName = null, bool saveSourceTexts = false)
		{
			xml.WriteStartElement(tagName ?? "ATOM");
			foreach (string n in Attrs)
			{
				xml.WriteElementString("ATTR", n);
			}
			foreach (string n in Normals)
			{
				xml.WriteElementString("NORM", n);
			}
			foreach (string n in NormalVars)
			{
				xml.WriteElementString("VAR", n);
			}
			if (Additional != null) xml.WriteElementString("ADDI", Additional);
			if (saveSourceTexts)
			{
				foreach (string st in SourceTexts)
				{
					xml.WriteElementString("TXT", _corrXmlString(st));
				}
			}
			xml.WriteEndElement();
		}

		/// <summary>
		/// XML 1.0 does not allow most control characters, so they become spaces. CR and LF are
		/// kept unless ignoreCrlf is set. Returns val itself when nothing needs replacing.
		/// </summary>
		static string _corrXmlString(string val, bool ignoreCrlf = false)
		{
			if (val != null)
			{ // заменяем все коды < 32 (кроме перевода строки)
				foreach (char ch in val)
				{
					if (ch < ' ' && (ch != '\r' && ch != '\n' || ignoreCrlf))
					{
						StringBuilder tmp = new StringBuilder();
						foreach (char ch1 in val)
						{
							if (ch1 < ' ' && (ch1 != '\r' && ch1 != '\n' || ignoreCrlf)) tmp.Append(' ');
							else tmp.Append(ch1);
						}
						return tmp.ToString();
					}
				}
			}
			return val;
		}

		public bool Deserialize(string str)
		{
			try
			{
				XmlDocument tmp = new XmlDocument();
				// No external resources are resolved during parsing. Any parse error yields false.
				tmp.XmlResolver = null;
				tmp.LoadXml(str);
				Deserialize(tmp.DocumentElement);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void Deserialize(XmlNode xml)
		{
			Attrs.Clear();
			Additional = null;
			Normals.Clear();
			NormalVars.Clear();
			foreach (XmlNode x in xml.ChildNodes)
			{
				if (x.LocalName == "ATTR") Attrs.Add(x.InnerText);
				else if (x.LocalName == "NORM") Normals.Add(x.InnerText);
				else if (x.LocalName == "VAR") NormalVars.Add(x.InnerText);
				else if (x.LocalName == "ADDI") Additional = x.InnerText;
				else if (x.LocalName == "TXT") SourceTexts.Add(x.InnerText);
			}
		}
	}
}
