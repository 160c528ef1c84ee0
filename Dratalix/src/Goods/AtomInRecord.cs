/*
 * Pairs an atom with an optional parameter string. The parameter can be read or set as a number,
 * and the pair can be written as XML or compared with another.
 */
using Dratalix.Util;

namespace Dratalix.Goods
{
	/// <summary>
	/// Атом в записи словаря каталога и её параметр
	/// </summary>
	public class AtomInRecord
	{
		/// <summary>
		/// Атомарное понятие
		/// </summary>
		public Atom Atom;

		/// <summary>
		/// Параметр (количество и пр.)
		/// </summary>
		public string Parameter;

		/// <summary>
		/// A null or unparsable parameter reads as 0, and setting 0 clears it to null, so zero and
		/// "no parameter" are the same.
		/// </summary>
		public double NumParameter
		{
			get
			{
				double v;
				if (MiscHelper.TryParseDouble(Parameter, out v)) return v; return 0;
			}
			set
			{
				if (value == 0) Parameter = null;
				else Parameter = MiscHelper.OutDouble(value);
			}
		}

		public int BeginChar;
		public int EndChar;

		// Только для отладки!
		public string TextFragment;

		public void WriteXml(System.Xml.XmlWriter xml)
		{
			xml.WriteStartElement("atom");
			if (Parameter != null) xml.WriteElementString("param", Parameter);
			foreach (string a in Atom.Attrs)
			{
				xml.WriteElementString("attr", a);
			}
			if (Atom.Additional != null) xml.WriteElementString("additional", Atom.Additional);
			foreach (string n in Atom.Normals)
			{
				xml.WriteElementString("normal", n);
			}
			foreach (string v in Atom.NormalVars)
			{
				xml.WriteElementString("var", v);
			}
			xml.WriteEndElement();
		}

		public override string ToString()
		{
			if (Parameter == null) return Atom.ToString();
			else return string.Format("{0}: {1}", Atom, Parameter);
		}

		/// <summary>
		/// Requires the same Atom instance. The parameters must both be null or be equal strings.
		/// </summary>
		public bool CanBeEquals(AtomInRecord ar)
		{
			if (Atom != ar.Atom) return false;
			if (Parameter == null && ar.Parameter == null) return true;
			else if (Parameter != null && ar.Parameter != null) return Parameter == ar.Parameter;
			else return false;
		}
	}
}
