/*
 * A cited publication that could not be resolved, with its details kept in a DocPropertySet. It
 * reads and writes itself through that set under a NOTFOUND element and takes its year from the
 * set's date.
 */
using System;
using System.Xml;

namespace Dratalix.Npa.Doc
{
    /// <summary>
    /// Запись об опубликованном ненайденном НПА
    /// </summary>
    public class NotfoundPublicSources : PublicSource
    {
        public override string ToString(string prefNum, bool shortVar = false)
        {
            return string.Format("Не найден - {0}", this.Info.ToString());
        }

        public override int Year { get { return this.Info.Date.Year; } set { } }

        /// <summary>
        /// Информация
        /// </summary>
        public DocPropertySet Info = new DocPropertySet();

        public override bool CanBeEquals(PublicSource r)
        {
            NotfoundPublicSources n = r as NotfoundPublicSources;
            if (n == null) return false;
            // Two entries match only when CalcEqualCoef is strictly greater than 1.
            return this.Info.CalcEqualCoef(n.Info, false) > 1;
        }

        public override bool CanBeFollowedBy(PublicSource r)
        {
            // Uses the base CompareTo. For two entries of this type, that compares only Year and
            // returns 0 when the years are equal.
            int num = this.CompareTo(r);
            return num < 0;
        }

        internal override void Serialize(XmlWriter xml)
        {
            this.Info.Serialize(xml, "NOTFOUND");
		}

        protected override void _Deserialize(XmlNode xml)
        {
            this.Info.Deserialize(xml, false);
        }
    }
}
