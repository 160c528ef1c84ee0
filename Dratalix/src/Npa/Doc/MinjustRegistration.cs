/*
 * A published source given by a registration date and number, read and written as a REG element
 * with DAT and NUM attributes. Two registrations can match on the same number within one year, and
 * they follow each other in order of date, then number.
 */
using System;
using System.Xml;

namespace Dratalix.Npa.Doc
{
    public class MinjustRegistration : PublicSource
    {
        DocDate m_Date = new DocDate();
        /// <summary>
        /// Дата
        /// </summary>
        public DocDate Date
        {
            // The getter replaces a null date with a new DocDate, so Date never returns null.
            get { if (m_Date == null) m_Date = new DocDate(); return m_Date; }
            set { m_Date = value; }
        }

        /// <summary>
        /// Номер регистрации
        /// </summary>
        public int Number { get; set; }

        public override bool IsUndefined
        {
            // Only the number decides this; an empty date does not make the registration
            // undefined.
            get { return this.Number == 0; }
        }

        public override int Year
        {
            get { return m_Date.Year; }
            // The setter ignores its value; the year always comes from Date.
            set { }
        }

        public override string ToString(string prefNum, bool shortVar = false)
        {
            // Short form example: year 2015, number 123 gives "Минюст 2015г. №123". The long form
            // pads day and month to two digits.
            if (shortVar) return string.Format("Минюст {0}г. №{1}", Date.Year, this.Number);
            return string.Format("Зарегистрировано в Минюсте России {0}.{1}.{2} {3} {4}", Date.Day.ToString("D02"), Date.Month.ToString("D02"), Date.Year, _getPref(prefNum), this.Number);
        }

        public override bool CanBeEquals(PublicSource r)
        {
            MinjustRegistration mr = r as MinjustRegistration;
            if (mr == null) return false;
            if (this.Number != mr.Number) return false;
            // When the dates differ, the same year is still enough: the same number on a different
            // day of that year counts as equal.
            if (this.Date != mr.Date)
            {
                if (this.Date.Year != mr.Date.Year) return false;
            }
            return true;
        }
        public override bool CanBeFollowedBy(PublicSource r)
        {
            MinjustRegistration mr = r as MinjustRegistration;
            if (mr == null) return false;
            // An earlier date follows first; on the same date, the smaller number comes first.
            int num = this.Date.CompareTo(mr.Date);
            if (num < 0) return true;
            if (num > 0) return false;
            if (this.Number < mr.Number) return true;
            return false;
        }
        internal override void Serialize(XmlWriter xml)
        {
            xml.WriteStartElement("REG");
            xml.WriteAttributeString("DAT", this.Date.ToString());
            xml.WriteAttributeString("NUM", this.Number.ToString());
            xml.WriteEndElement();
        }
        protected override void _Deserialize(XmlNode xml)
        {
            foreach (XmlAttribute a in xml.Attributes)
            {
                if (a.Name == "DAT")
                {
                    DocDate dt;
                    if (DocDate.TryParse(a.Value, out dt))
                        this.Date = dt;
                }
                else if (a.Name == "NUM" || a.Name == "NUN")
                {
                    int num;
                    if (int.TryParse(a.Value, out num))
                        this.Number = num;
                }
            }
        }
    }
}
