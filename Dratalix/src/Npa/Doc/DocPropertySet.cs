/*
 * Holds the attributes that identify a document (type, registration number, date, publisher and an
 * edition document) and compares, scores, merges and XML-serializes such sets. ParseRegNumber
 * turns the registration number string into an integer, and RegNumberInt caches that integer. When
 * the date has no year yet, a trailing year found in the number fills Date.Year. CompareTo orders
 * sets by year, type, number and date, and CalcEqualCoef scores how likely two sets are the same
 * document. Serialize writes an element that Deserialize reads back; the publisher and edition
 * document handle their own child elements.
 */
using System;
using System.Linq;
using System.Text;


namespace Dratalix.Npa.Doc
{
    /// <summary>
    /// Набор атрибутов законодательного документа
    /// </summary>
    public class DocPropertySet : System.Object, System.IComparable
    {
        public String Typ
        {
            get;
            set;
        }

        String m_RegNumber;
        public String RegNumber
        {
            get { return m_RegNumber; }
            // Setting the number clears the cached integer so RegNumberInt parses it again. A year
            // parsed from the number fills Date.Year only while the date has no year, so an
            // explicit date is never overwritten here.
            set { m_RegNumber = value; m_RegNumberInt = 0; if (Date.Year == 0 && value != null) { int vvv; int num; if (ParseRegNumber(value, out num, out vvv)) { if (vvv > 0) Date.Year = vvv; } } }
        }

        /// <summary>
        /// Returns true only when a nonzero number is found; year stays 0 unless a trailing year is
        /// recognised and removed before the digits are collected.
        /// </summary>
        public static bool ParseRegNumber(String regNumber, out int num, out int year)
        {
            num = 0;
            year = 0;
            if (regNumber == null) 
                return false;
            int year0 = 0;
            int ii;
            int j;
            int mult;
            int len = regNumber.Length;
            if (len > 3) 
            {
                mult = 1;
                // Reads up to five trailing digits right to left, weighting each by mult (1, 10,
                // 100…), so year0 holds the value of the trailing digit run and ii holds its
                // length.
                for (ii = 0; ii < 5 && ii < len; ii++,mult *= 10) 
                {
                    if (!char.IsDigit(regNumber[len - 1 - ii])) 
                        break;
                    year0 += (int)((regNumber[len - 1 - ii] - '0') * mult);
                }
                // Exactly four trailing digits between 1990 and 2039, preceded by a non-digit, no
                // later than next year, count as a year; e.g. "123-2015" gives year 2015, len cut
                // to 3, num 123.
                if (ii == 4 && year0 >= 1990 && year0 < 2040 && len > 5) 
                {
                    if (year0 <= DateTime.Today.Year + 1 && !char.IsDigit(regNumber[len - 5])) 
                    {
                        year = year0;
                        len -= 5;
                    }
                }
                else if (ii == 2 && year0 > 50) 
                {
                    year = year0 + 1900;
                    len -= 3;
                }
            }
            // Non-digits are skipped, so all digits left are joined into one number. A letter O
            // (Latin or Cyrillic) right after a digit counts as 0, and a Cyrillic З right after a
            // digit counts as 3.
            for (ii = 0; ii < len; ii++) 
            {
                if (char.IsDigit(regNumber[ii])) 
                    num = (num * 10) + (regNumber[ii] - '0');
                else if ((regNumber[ii] == 'O' || regNumber[ii] == 'О') && ii > 0 && char.IsDigit(regNumber[ii - 1])) 
                    num = num * 10;
                else if (regNumber[ii] == 'З' && ii > 0 && char.IsDigit(regNumber[ii - 1])) 
                    num = (num * 10) + 3;
            }
            if (num != 0) 
                return true;
            return false;
        }

        int m_RegNumberInt = 0;
        public int RegNumberInt
        {
            get
            {
                // Zero means "not parsed yet", so a number that parses to 0 is re-parsed on every
                // read.
                if (m_RegNumberInt > 0) 
                    return m_RegNumberInt;
                if (m_RegNumber == null) 
                    return 0;
                m_RegNumberInt = 0;
                int nnn;
                int yyy;
                if (ParseRegNumber(m_RegNumber, out nnn, out yyy)) 
                {
                    m_RegNumberInt = nnn;
                    // Reading this property can set Date.Year as a side effect, like the RegNumber
                    // setter.
                    if (yyy > 0 && Date.Year == 0) 
                        Date.Year = yyy;
                }
                return m_RegNumberInt;
            }
        }


        DocDate m_Date = new DocDate();
        public DocDate Date
        {
            // Never returns null: a null date is replaced by an empty DocDate, which callers rely
            // on when reading Date.Year or Date.IsEmpty.
            get { if (m_Date == null) m_Date = new DocDate(); return m_Date; }
            set { m_Date = value; }
        }


        public DocPublisher Publisher
        {
            get;
            set;
        }


        Document m_EditionDocument;
        /// <summary>
        /// Редакция документа данного набора 
        /// </summary>
        public Document EditionDocument
        {
            get { return m_EditionDocument; }
            set { m_EditionDocument = value; }
        }

        /// <summary>
        /// Любые пользовательские данные
        /// </summary>
        public Object Tag;

        public override String ToString()
        {
            StringBuilder res = new StringBuilder();
            // Builds text such as "Type Publisher от date № number", with "?" for a missing type
            // and each later part added only when present.
            res.Append(Dratalix.Ner.Core.MiscHelper.ConvertFirstCharUpperAndOtherLower((Typ ?? "?")));
            if (Publisher != null) 
                res.AppendFormat(" {0}", Publisher.ToString());
            if (!Date.IsEmpty) 
                res.AppendFormat(" от {0}", Date.ToString(true));
            if (m_RegNumber != null) 
                res.AppendFormat(" № {0}", m_RegNumber);
            return res.ToString();
        }

        public int CompareTo(Object obj)
        {
            DocPropertySet ano = obj as DocPropertySet;
            // Any non-DocPropertySet, null included, sorts before this one.
            if (ano == null) 
                return -1;
            // Years decide first, but only when both are known and differ; an unknown year falls
            // through to the type and number checks.
            if (Date != null && ano.Date != null && Date.Year > 0 && ano.Date.Year > 0 && Date.Year != ano.Date.Year) 
                return (Date.Year < ano.Date.Year ? -1 : 1);
            // string.Compare uses the current culture; null types compare as empty strings.
            if (ano.Typ != Typ) 
                return string.Compare((Typ ?? ""), (ano.Typ ?? ""));
            // Numbers compare as parsed integers, so "9" sorts before "10".
            if (RegNumberInt < ano.RegNumberInt) 
                return -1;
            if (RegNumberInt > ano.RegNumberInt) 
                return 1;
            int i = Date.CompareTo(ano.Date);
            if (i != 0) 
                return i;
            return 0;
        }

        /// <summary>
        /// Returns -1 when the two sets cannot describe the same document, otherwise a score of 0
        /// to 3. The score gets one point each for compatible dates, equal parsed numbers and
        /// compatible publishers; e.g. compatible dates, equal numbers and one missing publisher
        /// give 2.
        /// </summary>
        public int CalcEqualCoef(DocPropertySet ps, bool ignorePublish)
        {

            if (ps == null || (ps.Typ != Typ)) 
                return -1;
            int res = 0;
            bool byDate = false;
            bool numOk = false;
            if (!Date.IsEmpty && !ps.Date.IsEmpty) 
            {
                // Incompatible dates are tolerated only when the year matches, the number strings
                // are identical and the publishers are either compatible or both absent; such a
                // date adds no point.
                if (!Date.CanBeEquals(ps.Date)) 
                {
                    if (Date.Year != ps.Date.Year) 
                        return -1;
                    if (RegNumber == null || RegNumber != ps.RegNumber) 
                        return -1;
                    if (Publisher != null && ps.Publisher != null && Publisher.CanBeEquals(ps.Publisher)) 
                    {
                    }
                    else if (Publisher == null && ps.Publisher == null) 
                    {
                    }
                    else 
                    {
                        return -1;
                    }
                }
                else 
                    res++;
                byDate = true;
            }
            if (RegNumberInt > 0 && ps.RegNumberInt > 0) 
            {
                if (RegNumberInt != ps.RegNumberInt) 
                    return -1;
                numOk = true;
                res++;
            }
            // A missing publisher on either side neither adds a point nor rejects the match.
            if (Publisher == null || ps.Publisher == null) 
                return res;
            else if (Publisher.CanBeEquals(ps.Publisher)) 
            {
                res++;
                return res;
            }
            else if (!numOk || !byDate) 
                return -1;
            else 
            {
                if (Publisher.Geo != null && ps.Publisher.Geo != null) 
                {
                    if (ps.Publisher.Geo != Publisher.Geo) 
                        return -1;
                }
                string pp1 = Publisher.ToString();
                string pp2 = ps.Publisher.ToString();
                int i;
                // Counts the shared leading characters of the two publisher texts; 15 or more is
                // accepted as the same publisher.
                for (i = 0; i < pp1.Length && i < pp2.Length; i++) 
                {
                    if (pp1[i] != pp2[i]) 
                        break;
                }
                if (i >= 15) 
                    return res;
                if (ignorePublish) 
                    return res;
                return -1;
            }
        }

        /// <summary>
        /// Fills only the fields this set lacks, except the date, which is always combined through
        /// DocDate.Merge. RegNumber is assigned through its setter, so a year from the number can
        /// reach Date before the dates are merged.
        /// </summary>
        public void Merge(DocPropertySet ps)
        {
            if (Typ == null) 
                Typ = ps.Typ;
            if (RegNumber == null) 
                RegNumber = ps.RegNumber;
            if (Publisher == null) 
                Publisher = ps.Publisher;
            else if (ps.Publisher != null) 
                Publisher.Merge(ps.Publisher);
            Date = DocDate.Merge(Date, ps.Date);
        }


        internal void Serialize(System.Xml.XmlWriter xml, String tag = null)
        {
            // Element names written here (PS by default, TYP, NUM, DAT, EDOC) must match those
            // Deserialize looks for.
            xml.WriteStartElement(tag ?? ("PS"));
            if (Typ != null) 
                xml.WriteElementString("TYP", Dratalix.Util.MiscHelper.CorrectXmlValue(Typ));
            if (m_RegNumber != null) 
                xml.WriteElementString("NUM", Dratalix.Util.MiscHelper.CorrectXmlValue(m_RegNumber));
            if (!Date.IsEmpty) 
                xml.WriteElementString("DAT", Date.ToString());
            if (Publisher != null) 
                Publisher.Serialize(xml);
            if (EditionDocument != null) 
                EditionDocument.Serialize(xml, "EDOC");
            xml.WriteEndElement();
        }

        /// <summary>
        /// Unknown child elements are ignored. With onlyForIndexing the publisher and edition
        /// document are skipped and keep their current values.
        /// </summary>
        internal void Deserialize(System.Xml.XmlNode xml, bool onlyForIndexing = false)
        {
            foreach (System.Xml.XmlNode x in xml.ChildNodes) 
            {
                if (x.LocalName == "TYP") 
                    Typ = x.InnerText;
                else if (x.LocalName == "NUM") 
                    RegNumber = x.InnerText;
                else if (x.LocalName == "DAT") 
                {
                    DocDate dt;
                    if (DocDate.TryParse(x.InnerText, out dt)) 
                        Date = dt;
                }
                else if (x.LocalName == "PUB") 
                {
                    if (!onlyForIndexing) 
                    {
                        Publisher = new DocPublisher();
                        Publisher.Deserialize(x);
                    }
                }
                else if (x.LocalName == "EDOC") 
                {
                    if (!onlyForIndexing) 
                    {
                        // The edition document is created with a null argument and filled from the
                        // EDOC element.
                        EditionDocument = new Document(null);
                        EditionDocument.Deserialize(x, false);
                    }
                }
            }
        }
    }
}
