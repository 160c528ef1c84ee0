/*
 * A reference to a state program: a name, an optional span of years and a list of named
 * subprograms. CanBeEquals decides whether two references are the same program, and Merge folds
 * one into the other. It reads and writes itself as a PROG element with SUB children.
 */
using System.Collections.Generic;
using System.Xml;

namespace Dratalix.Npa.Doc
{
    /// <summary>
    /// Ссылка на государственную программу (RU)
    /// </summary>
    public class StateProgram
    {
        public string Name;

        public List<StateSubprogram> Subprograms = new List<StateSubprogram>();

        public int YearFrom;

        public int YearTo;

        public override string ToString()
        {
            return string.Format("Госпрограмма \"{0}\"{1}", this.Name ?? "?", this.YearFrom > 0 ? string.Format(" ({0}-{1})", this.YearFrom, this.YearTo) : "");
        }

        /// <summary>
        /// Names must match exactly. YearFrom is compared only when both sides know it (above 0),
        /// and YearTo is never checked.
        /// </summary>
        public bool CanBeEquals(StateProgram prg)
        {
            if (this.Name != prg.Name) return false;
            if (this.YearFrom > 0 && prg.YearFrom > 0)
            {
                if (this.YearFrom != prg.YearFrom) return false;
            }
            return true;
        }
        /// <summary>
        /// Takes both years from prg only when YearFrom here is unset, so the pair stays
        /// consistent. Subprograms are matched by name: new ones are added as the same objects prg
        /// holds, and existing ones only get a Number if theirs is null.
        /// </summary>
        public void Merge(StateProgram prg)
        {
            if (this.YearFrom <= 0)
            {
                this.YearFrom = prg.YearFrom;
                this.YearTo = prg.YearTo;
            }
            foreach (StateSubprogram ssp in prg.Subprograms)
            {
                StateSubprogram ssp0 = null;
                foreach (StateSubprogram ssp1 in this.Subprograms)
                {
                    if (ssp1.Name == ssp.Name)
                    {
                        ssp0 = ssp1;
                        break;
                    }
                }
                if (ssp0 == null) this.Subprograms.Add(ssp);
                else if (ssp0.Number == null) ssp0.Number = ssp.Number;
            }
        }
        internal void Serialize(XmlWriter xml)
        {
            xml.WriteStartElement("PROG");
            xml.WriteAttributeString("NAME", this.Name);
            // Years of 0 or below are not written; on reading they stay 0.
            if (this.YearFrom > 0)
                xml.WriteAttributeString("FROM", this.YearFrom.ToString());
            if (this.YearTo > 0)
                xml.WriteAttributeString("TO", this.YearTo.ToString());
            foreach (StateSubprogram ssp in this.Subprograms)
            {
                xml.WriteStartElement("SUB");
                xml.WriteAttributeString("NAME", ssp.Name);
                if (ssp.Number != null)
                    xml.WriteAttributeString("NUM", ssp.Number);
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
        }

        /// <summary>
        /// Appends to Subprograms and does not replace the list, so a call on a program that
        /// already has subprograms keeps the old ones. Years that don't parse and child nodes other
        /// than SUB are ignored.
        /// </summary>
        internal void Deserialize(XmlNode xml)
        {
            int num;
            foreach (XmlAttribute a in xml.Attributes)
            {
                if (a.Name == "NAME") this.Name = a.Value;
                else if (a.Name == "FROM" && int.TryParse(a.Value ?? "", out num)) this.YearFrom = num;
                else if (a.Name == "TO" && int.TryParse(a.Value ?? "", out num)) this.YearTo = num;
            }
            foreach (XmlNode x in xml.ChildNodes)
            {
                if (x.Name == "SUB")
                {
                    StateSubprogram ssp = new StateSubprogram();
                    foreach (XmlAttribute a in x.Attributes)
                    {
                        if (a.Name == "NAME") ssp.Name = a.Value;
                        else if (a.Name == "NUM") ssp.Number = a.Value;
                    }
                    this.Subprograms.Add(ssp);
                }
            }
        }
    }

    /// <summary>
    /// Ссылка на подпрограмму в государственной программе (RU)
    /// </summary>
    public class StateSubprogram
    {
        public string Name;
        /// <summary>
        /// Null means the number is unknown; Merge and Serialize both rely on that.
        /// </summary>
        public string Number;

        public override string ToString()
        {
            return string.Format("подпрограмма \"{0}\"", this.Name ?? "?");
        }
    }
}
