/*
 * Turns named-entity analysis results for Russian legal documents into Document records and
 * related values. DocDate holds a date that may be partial (a year alone, or a year with month and
 * day) and formats it with a small template language of letter runs. DocParseHelper keeps one Ner
 * processor, built in its static constructor. CreateDocument reads a DecreeReferent or
 * InstrumentReferent through _analizeDoc, which walks the referent's slots in order and pairs
 * registration numbers with the publishers and dates around them. CreateDocPublisher turns
 * organization, person-property, geo or plain-text values into DocPublisher objects and nests a
 * department under its higher organization. The remaining helpers build lemma lists, parse loose
 * date strings, build publication sources and test two texts for duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Dratalix.Ner;

namespace Dratalix.Npa.Doc
{
    /// <summary>
    /// Дата документа
    /// </summary>
    public class DocDate : IComparable
    {
        /// <summary>
        /// Год
        /// </summary>
        public int Year { get; set; }

        /// <summary>
        /// Месяц
        /// </summary>
        public int Month { get; set; }

        /// <summary>
        /// День
        /// </summary>
        public int Day { get; set; }

        /// <summary>
        /// Неопределена
        /// </summary>
        public bool IsEmpty { get { return Year == 0; } }

        /// <summary>
        /// Same as ToString(false), with the year first: Year 2010, Month 3, Day 5 gives
        /// "2010.03.05".
        /// </summary>
        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// Full month names in the genitive form, indexed by Month - 1. _formatDate uses them when
        /// the template also contains a day pattern.
        /// </summary>
        static string[] m_Month = new string[] { "января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря" };

        /// <summary>
        /// Nominative full month names, which _formatDate uses when the template has no 'D'.
        /// </summary>
        static string[] m_Month0 = new string[] { "январь", "февраль", "март", "апрель", "май", "июнь", "июль", "август", "сентябрь", "октябрь", "ноябрь", "декабрь" };

        /// <summary>
        /// Abbreviated month names for the MON pattern, indexed by Month - 1.
        /// </summary>
        static string[] m_Mon = new string[] { "янв", "фев", "мар", "апр", "май", "июн", "июл", "авг", "сен", "окт", "ноя", "дек" };

        public string ToString(bool yearLast)
        {
            // An empty date formats as an empty string, and a date with Month 0 formats as the
            // year alone. Day is not checked, so a date with a month but Day 0 prints a 00 day.
            if (Year == 0)
                return "";
            if (Month == 0)
                return Year.ToString();
            // yearLast switches to day-first order: 5 March 2010 becomes "05.03.2010" instead of
            // "2010.03.05".
            if (yearLast)
                return string.Format("{2}.{1}.{0}", Year.ToString("D04"), Month.ToString("D02"), Day.ToString("D02"));
            else
                return string.Format("{0}.{1}.{2}", Year.ToString("D04"), Month.ToString("D02"), Day.ToString("D02"));
        }

        /// <summary>
        /// A null argument is compatible with anything. A year-only date on either side is
        /// compatible with any date of the same year. Otherwise month and day must match exactly,
        /// so 2010.03.00 and 2010.03.05 are not compatible.
        /// </summary>
        public bool CanBeEquals(DocDate d)
        {
            if (d == null)
                return true;
            if (d.Year != Year)
                return false;
            if (d.Month == Month && d.Day == Day)
                return true;
            if (Day == 0 && Month == 0)
                return true;
            if (d.Month == 0 && d.Day == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Orders by year, then month, then day, so a missing (zero) month or day sorts before any
        /// set one. An argument that is not a DocDate compares as equal.
        /// </summary>
        public int CompareTo(object obj)
        {
            DocDate d = obj as DocDate;
            if (d == null)
                return 0;
            if (Year < d.Year)
                return -1;
            if (Year > d.Year)
                return 1;
            if (Month < d.Month)
                return -1;
            if (Month > d.Month)
                return 1;
            if (Day < d.Day)
                return -1;
            if (Day > d.Day)
                return 1;
            return 0;
        }

        public static bool TryParse(string str, out DocDate res)
        {
            // res is never null on return, even when parsing fails, so callers can read it without
            // a check.
            res = new DocDate();
            if (string.IsNullOrEmpty(str))
                return false;
            // Text without a dot is read as a bare year: "2010" gives Year 2010 with Month and Day
            // 0.
            if (str.IndexOf('.') < 0)
            {
                int i;
                if (!int.TryParse(str, out i))
                    return false;
                res = new DocDate() { Year = i };
                return true;
            }
            else
            {
                // Dotted text goes through TryParseDateTime, which accepts day.month.year or
                // year.month.day, so "05.03.2010" gives 2010-03-05.
                var dt = DocParseHelper.TryParseDateTime(str);
                if (dt == null)
                    return false;
                res = new DocDate() { Year = dt.Value.Year, Month = dt.Value.Month, Day = dt.Value.Day };
                return true;
            }
        }

        /// <summary>
        /// Picks one date from two. If either side is empty, the other is returned. Different years
        /// keep d1. In the same year d2 replaces d1 whenever d1 lacks a month or a day. Both
        /// arguments are dereferenced, so neither may be null.
        /// </summary>
        public static DocDate Merge(DocDate d1, DocDate d2)
        {
            if (d2.Year == 0)
                return d1;
            if (d1.Year == 0)
                return d2;
            if (d1.Year != d2.Year)
                return d1;
            if (d1.Month == 0 || d1.Day == 0)
                return d2;
            return d1;
        }

        /// <summary>
        /// Оформить дату в соответствии с шаблоном (описание шаблонов: http://msdn.microsoft.com/ru-ru/library/8kb3ddd4(v=vs.110).aspx)
        /// </summary>
        /// <param name="template">шаблон</param>
        /// <param name="useNbsp">использовать непереносимый пробел вместо обычного</param>
        public string ToString(string template, bool useNbsp)
        {
            // A partial date cannot fill day or month patterns, so it falls back to the plain
            // form: the year alone, or an empty string.
            if (Day == 0 || Month == 0 || Year == 0)
                return ToString();
            return _formatDate(Year, Month, Day, template, useNbsp);
        }

        public static string FormatDate(DateTime date, string template, bool useNbsp)
        {
            // A null or empty template yields null rather than an empty string.
            if (string.IsNullOrEmpty(template))
                return null;
            return _formatDate(date.Year, date.Month, date.Day, template, useNbsp);
        }

        /// <summary>
        /// Scans the template from left to right. Runs of Y, D and M/m become date parts, and every
        /// other character is copied unchanged. A run of an unsupported length inserts a bracketed
        /// error marker instead of throwing. Example: "DD.MM.YYYY" for 2010-03-05 gives
        /// "05.03.2010", and "YY" gives "10".
        /// </summary>
        static string _formatDate(int year, int month, int day, string template, bool useNbsp)
        {
            StringBuilder res = new StringBuilder();
            for (int i = 0; i < template.Length; i++)
            {
                int j;
                char ch = template[i];
                if (ch == 'Y')
                {
                    // Measures the run of identical letters that starts at i. j ends on the first
                    // different character or at the end of the template.
                    for (j = i + 1; j < template.Length; j++)
                    {
                        if (template[j] != ch)
                            break;
                    }
                    int len = j - i;
                    if (len == 4)
                        res.Append(year.ToString("D04"));
                    else if (len == 2)
                        res.Append((year % 100).ToString("D02"));
                    else
                        res.Append("[ошибка-год]");
                    // Moves i to the last letter of the run so that the loop increment lands on
                    // the next pattern.
                    i = j - 1;
                }
                else if (ch == 'D')
                {
                    for (j = i + 1; j < template.Length; j++)
                    {
                        if (template[j] != ch)
                            break;
                    }
                    int len = j - i;
                    // A single D prints the day unpadded (5), and DD pads it to two digits (05).
                    if (len == 1)
                        res.Append(day);
                    else if (len == 2)
                        res.Append(day.ToString("D02"));
                    else
                        res.Append("[ошибка-день]");
                    i = j - 1;
                }
                else if (ch == 'm' || ch == 'M')
                {
                    // MONTH is tested before MON because MON is a prefix of MONTH. Both tests
                    // ignore case.
                    string cur = template.Substring(i);
                    if (cur.StartsWith("MONTH", StringComparison.OrdinalIgnoreCase))
                    {
                        // The genitive list is chosen whenever 'D' appears anywhere in the
                        // template, not only next to the month name. Otherwise the nominative list
                        // is used.
                        string tr = template.IndexOf('D') >= 0 ? m_Month[month - 1] : m_Month0[month - 1];
                        // Letter case follows the template: MONTH gives upper case, Month
                        // capitalises the first letter, and any other mix keeps the stored lower
                        // case.
                        if (cur.StartsWith("MONTH"))
                            tr = tr.ToUpper();
                        else if (cur.StartsWith("Month"))
                            tr = string.Format("{0}{1}", char.ToUpper(tr[0]), tr.Substring(1));
                        res.Append(tr);
                        // Adds 4 so that, together with the loop increment, all five letters of
                        // MONTH are consumed.
                        i += 4;
                    }
                    else if (cur.StartsWith("MON", StringComparison.OrdinalIgnoreCase))
                    {
                        string tr = m_Mon[month - 1];
                        if (cur.StartsWith("MON"))
                            tr = tr.ToUpper();
                        else if (cur.StartsWith("Mon"))
                            tr = string.Format("{0}{1}", char.ToUpper(tr[0]), tr.Substring(1));
                        res.Append(tr);
                        // Adds 2 so that the loop increment completes the skip over the three
                        // letters of MON.
                        i += 2;
                    }
                    else
                    {
                        // The run counts only letters of the same case. So "MM" and "mm" give a
                        // two-digit month, while "Mm" is a run of one and yields the error marker.
                        for (j = i + 1; j < template.Length; j++)
                        {
                            if (template[j] != ch)
                                break;
                        }
                        int len = j - i;
                        if (len == 2)
                            res.Append(month.ToString("D02"));
                        else
                            res.Append("[ошибка-месяц]");
                        i = j - 1;
                    }
                }
                else
                    res.Append(ch);
            }
            // Replaces every space in the result, including spaces copied from the template.
            if (useNbsp)
                res.Replace(' ', '\u00A0');
            return res.ToString();
        }
    }

    /// <summary>
    /// Вспомогательные функции для обработки документов
    /// </summary>
    public static class DocParseHelper
    {
        /// <summary>
        /// Shared Ner processor used by CreateDocPublisher for text values and by CanDocsBeEquals.
        /// It is set once, in the static constructor.
        /// </summary>
        static Dratalix.Ner.Processor m_Proc;

        static DocParseHelper()
        {
            // Any exception thrown while creating the processor is swallowed, and m_Proc stays
            // null.
            try
            {
                m_Proc = ProcessorService.CreateProcessor();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Преобразовать референт, представляющий публикатора, в элемент - имя файла с публикуемым документом
        /// </summary>
        /// <param name="dec">DecreeReferent или DecreePartReferent</param>
        public static PublicSource CreatePublicSource(Dratalix.Ner.Referent dec)
        {
            // Accepts either a whole decree or a decree part. For a part, the owning decree
            // supplies kind, type, number and date, while the part supplies the clause and part
            // numbers.
            Dratalix.Ner.Decree.DecreeReferent dr = dec as Dratalix.Ner.Decree.DecreeReferent;
            Dratalix.Ner.Decree.DecreePartReferent pa = dec as Dratalix.Ner.Decree.DecreePartReferent;
            if (dr == null)
            {
                if (pa == null)
                    return null;
                if ((dr = pa.Owner) == null)
                    return null;
            }
            // Only decrees of kind Publisher with a number are converted; anything else returns
            // null.
            if (dr.Kind != Dratalix.Ner.Decree.DecreeKind.Publisher)
                return null;
            if (dr.Number == null)
                return null;
            // The year comes from Date when it is present, otherwise from a DATE slot holding a
            // bare year string. With neither, or with an unparsable slot, the method returns null.
            int y = 0;
            if (dr.Date != null)
                y = dr.Date.Value.Year;
            else if (dr.FindSlot("DATE", null, true) != null)
            {
                if (!int.TryParse(dr.GetStringValue("DATE"), out y))
                    return null;
            }
            else
                return null;
            // The issue number must be numeric or start with digits before a hyphen; "12-3" gives
            // 12. A result of 0, including a non-numeric prefix, rejects the source.
            string n = dr.Number;
            int num = 0;
            if (!int.TryParse(n, out num))
            {
                int i = n.IndexOf('-');
                if (i > 0)
                    int.TryParse(n.Substring(0, i), out num);
            }
            if (num == 0)
                return null;
            // Registration entries need the full Date, not just a year slot. They become a
            // MinjustRegistration instead of a LawsCollection.
            if (dr.Typ == "РЕГИСТРАЦИЯ")
            {
                if (dr.Date == null)
                    return null;
                return new MinjustRegistration() { Date = new DocDate() { Year = dr.Date.Value.Year, Month = dr.Date.Value.Month, Day = dr.Date.Value.Day }, Number = num };
            }
            // The clause comes from the part. With no part, the empty string fails to parse, so a
            // whole-decree reference whose type starts with "СОБРАНИЕ ЗАКОНОДАТЕЛЬСТВ" is
            // rejected, while other types keep clause 0.
            int clause = 0;
            if (!int.TryParse((pa == null ? "" : pa.Clause) ?? "", out clause))
            {
                if (dr.Typ.StartsWith("СОБРАНИЕ ЗАКОНОДАТЕЛЬСТВ"))
                    return null;
            }
            // A missing or unparsable part number leaves Part at 0.
            int part = 0;
            if (pa != null && pa.Part != null)
                int.TryParse(pa.Part, out part);
            return new LawsCollection() { Typ = dr.Typ, Year = y, Number = num, Part = part, Clause = clause };
        }

        /// <summary>
        /// Builds a DocPublisher from an organization, a person property, a geo object or raw text.
        /// The alternative spellings found in NAME slots along the way are combined into every
        /// possible full name. When createDep is true, an organization with a higher body is
        /// wrapped as the Department of a publisher built for that body.
        /// </summary>
        public static DocPublisher CreateDocPublisher(object value, bool isFromCOnsultantComment = false, bool createDep = true)
        {
            string name = null;
            Dratalix.Ner.Org.OrganizationReferent org = null;
            Dratalix.Ner.Person.PersonPropertyReferent prop = null;
            Dratalix.Ner.Geo.GeoReferent geo = null;
            if (value is Dratalix.Ner.Org.OrganizationReferent)
                org = value as Dratalix.Ner.Org.OrganizationReferent;
            else if (value is Dratalix.Ner.Person.PersonPropertyReferent)
                prop = value as Dratalix.Ner.Person.PersonPropertyReferent;
            else if (value is Dratalix.Ner.Geo.GeoReferent)
            {
                // A geo value on its own becomes a publisher with only Geo set; names, number and
                // higher body are not looked at.
                DocPublisher dp1 = new DocPublisher();
                dp1.Geo = (value as Dratalix.Ner.Geo.GeoReferent).ToString();
                return dp1;
            }
            else if (value is string)
            {
                string txt = value as string;
                // Semicolons are replaced by spaces before analysis, so in the token scan below
                // only commas act as separators.
                Dratalix.Ner.AnalysisResult ar = m_Proc.Process(new Dratalix.Ner.SourceOfAnalysis(txt.Replace(';', ' ')), null, null);
                if (ar != null && ar.FirstToken != null)
                {
                    Dratalix.Ner.Token last = null;
                    // Stops at the first token that carries an organization, person-property or
                    // geo referent. The tokens before it form the free-text part of the name.
                    for (Dratalix.Ner.Token t = ar.FirstToken; t != null; t = t.Next)
                    {
                        Dratalix.Ner.Referent r = t.GetReferent();
                        if ((org = r as Dratalix.Ner.Org.OrganizationReferent) != null)
                            break;
                        if ((prop = r as Dratalix.Ner.Person.PersonPropertyReferent) != null)
                            break;
                        if ((geo = r as Dratalix.Ner.Geo.GeoReferent) != null)
                            break;
                        if (r == null)
                        {
                            // A token with no referent gets a second chance through the PERSON
                            // analyzer, which may find a person property that the main pass did
                            // not attach.
                            Dratalix.Ner.ReferentToken rt1 = t.Kit.ProcessReferent("PERSON", t, null);
                            if (rt1 != null && rt1.Referent is Dratalix.Ner.Person.PersonPropertyReferent)
                            {
                                prop = rt1.Referent as Dratalix.Ner.Person.PersonPropertyReferent;
                                break;
                            }
                        }
                        // last tracks the final non-separator token before the break, so a
                        // trailing comma is left out of the name. If the very first token holds
                        // the referent, last stays null and no name is made.
                        if (!t.IsCharOf(",;"))
                            last = t;
                    }
                    // The prefix text is converted with its first noun group put into the
                    // nominative case.
                    if (last != null)
                        name = Dratalix.Ner.Core.MiscHelper.GetTextValue(ar.FirstToken, last, Dratalix.Ner.Core.GetTextAttr.FirstNounGroupToNominative);
                }
            }
            else
                return null;

            // Each inner list holds alternative spellings of one name component. The components
            // are combined later, in the order they were added.
            List<List<string>> names = new List<List<string>>();
            if (prop != null)
            {
                // lr records the property referents already visited, so the climb through
                // ParentReferent stops on a cycle.
                List<Referent> lr = null;
                for (; ; )
                {
                    // Names are gathered from the innermost property outward, one list for each
                    // level that has NAME slots.
                    List<string> li = _getVals(prop, "NAME");
                    if (li != null)
                        names.Add(li);
                    // The climb ends at the first property that refers to an organization or a geo
                    // object, which then supplies the publisher's organization or place.
                    object rf = prop.GetSlotValue(Dratalix.Ner.Person.PersonPropertyReferent.ATTR_REF);
                    if (rf is Dratalix.Ner.Org.OrganizationReferent)
                    {
                        org = rf as Dratalix.Ner.Org.OrganizationReferent;
                        break;
                    }
                    else if (rf is Dratalix.Ner.Geo.GeoReferent)
                    {
                        geo = rf as Dratalix.Ner.Geo.GeoReferent;
                        break;
                    }
                    else if (prop.ParentReferent is Dratalix.Ner.Person.PersonPropertyReferent)
                    {
                        if (lr != null && lr.Contains(prop.ParentReferent))
                            break;
                        if (lr == null)
                            lr = new List<Referent>();
                        lr.Add(prop);
                        prop = prop.ParentReferent as Dratalix.Ner.Person.PersonPropertyReferent;
                        continue;
                    }
                    else
                        break;
                }
            }
            int num = 0;
            if (org != null)
            {
                // The loop body runs exactly once; the loop only provides a block that break can
                // leave.
                for (; ; )
                {
                    // Falls back to the TYPE slots when the organization has no NAME slots.
                    List<string> li = _getVals(org, "NAME");
                    if (li == null)
                        li = _getVals(org, "TYPE");
                    if (li != null)
                        names.Add(li);
                    // An unparsable organization number leaves num at 0, the value TryParse writes
                    // on failure.
                    if (org.Number != null)
                        int.TryParse(org.Number, out num);
                    // A geo object found through a person property takes precedence over the
                    // organization's own GEO slot.
                    if (geo == null)
                        geo = org.GetSlotValue(Dratalix.Ner.Org.OrganizationReferent.ATTR_GEO) as Dratalix.Ner.Geo.GeoReferent;
                    break;
                }
            }
            DocPublisher dp = new DocPublisher() { Number = num };
            if (geo != null)
                dp.Geo = geo.ToString();
            StringBuilder tmp = new StringBuilder();
            if (names.Count > 0)
            {
                // inds works as an odometer over the lists: it keeps one index per component and
                // advances from the last component with carry.
                int[] inds = new int[names.Count];
                int i = 0;
                for (; i < inds.Length; i++ )
                {
                    inds[i] = 0;
                }
                for (; ; )
                {
                    // Each pass builds one combination: the free-text name, if any, followed by
                    // one spelling from each list, separated by spaces. Example: with name null
                    // and lists [A, B] and [C], the passes give "A C" and then "B C".
                    tmp.Length = 0;
                    if (name != null)
                        tmp.Append(name);
                    for (i = 0; i < inds.Length; i++)
                    {
                        if (tmp.Length > 0)
                            tmp.Append(' ');
                        tmp.Append(names[i][inds[i]]);
                    }
                    string v = tmp.ToString();
                    // Duplicate combinations are skipped, so the same string is never added twice.
                    if (!dp.Names.Contains(v))
                        dp.Names.Add(v);
                    // Increments the last index and carries to the left when a list is exhausted.
                    // When the carry runs past the first list, i becomes -1 and every combination
                    // has been emitted.
                    for (i = inds.Length - 1; i >= 0; i--)
                    {
                        if (++inds[i] < names[i].Count)
                            break;
                        else
                            inds[i] = 0;
                    }
                    if (i < 0)
                        break;
                }
            }
            else if (name != null)
                dp.Names.Add(name);
            // A publisher with neither a name nor a place is dropped.
            if (dp.Names.Count == 0 && dp.Geo == null)
                return null;
            // Only one level of nesting is built, because the recursive call passes createDep
            // false. The Higher != org test keeps an organization from nesting under itself.
            if (org != null && org.Higher != null && org.Higher != org && createDep)
            {
                DocPublisher dep = CreateDocPublisher(org.Higher, isFromCOnsultantComment, false);
                if (dep != null)
                {
                    // The current publisher becomes the department of its higher body, and the
                    // caller receives the higher body.
                    dep.Department = dp;
                    dp = dep;
                }
            }
            return dp;
        }

        /// <summary>
        /// Collects the string values of slots of the given type, in upper case. It returns null
        /// rather than an empty list when there are none, and callers test for null to skip a
        /// component.
        /// </summary>
        private static List<string> _getVals(Dratalix.Ner.Referent r, string name)
        {
            List<string> li = null;
            foreach (Dratalix.Ner.Slot s in r.Slots)
            {
                if (s.TypeName == name && s.Value is string)
                {
                    if (li == null)
                        li = new List<string>();
                    li.Add((s.Value as string).ToUpper());
                }
            }
            return li;
        }

        /// <summary>
        /// Fills doc from a referent's slots. The slot names are passed in, so decrees and
        /// instruments share this code. Slots are read in order: source slots queue publishers, and
        /// each number slot turns the queued publishers and the current date into DocPropertySet
        /// entries and then clears the queue. Returns false only when several numbers cannot be
        /// matched to the queued publishers.
        /// </summary>
        static bool _analizeDoc(Referent r, Document doc, string nameName, string sourceName, string geoName, string numName, string datName, bool isFromCOnsultantComment = false)
        {
            List<DocPublisher> pubs = new List<DocPublisher>();
            // dat holds the most recently parsed date. It is never null and starts empty.
            DocDate dat = new DocDate();
            Dratalix.Ner.Decree.DecreeKind kind = Dratalix.Ner.Decree.DecreeKind.Undefined;
            if (r is Dratalix.Ner.Decree.DecreeReferent)
                kind = (r as Dratalix.Ner.Decree.DecreeReferent).Kind;
            // Geo-valued source slots are held back and handled after all slots have been read.
            var geos = new List<Dratalix.Ner.Slot>();

            for (int ii = 0; ii < r.Slots.Count; ii++)
            {
                Dratalix.Ner.Slot s = r.Slots[ii];
                if (s.TypeName == nameName)
                    doc.AddName(s.Value.ToString(), s.Tag as string);
                else if (s.TypeName == sourceName)
                {
                    if (s.Value is Dratalix.Ner.Geo.GeoReferent)
                        geos.Add(s);
                    else
                    {
                        // The slot tag is a text spelling of the source. It is parsed when the
                        // value itself yields no publisher, and it is kept as GenetiveSpelling
                        // only when the input comes from a consultant comment.
                        string geni = s.Tag as string;
                        DocPublisher pub = CreateDocPublisher(s.Value, isFromCOnsultantComment);
                        if (pub == null && geni != null)
                            pub = CreateDocPublisher(geni, isFromCOnsultantComment);
                        // A null publisher is queued as well; nulls are removed only in the
                        // single-number case below.
                        pubs.Add(pub);
                        if (geni != null && isFromCOnsultantComment && pub != null)
                            pub.GenetiveSpelling = geni;
                    }
                }
                else if (s.TypeName == "CASENUMBER")
                    doc.CaseNumber = s.Value.ToString();
                else if (s.TypeName == numName)
                {
                    string num = s.Value as string;
                    // When the document type is still unknown, a number ending in ФКЗ or ФЗ sets
                    // it to the matching federal law type.
                    if (doc.Typ == null)
                    {
                        if (num.EndsWith("ФКЗ", StringComparison.OrdinalIgnoreCase))
                            doc.Typ = "ФЕДЕРАЛЬНЫЙ КОНСТИТУЦИОННЫЙ ЗАКОН";
                        else if (num.EndsWith("ФЗ", StringComparison.OrdinalIgnoreCase))
                            doc.Typ = "ФЕДЕРАЛЬНЫЙ ЗАКОН";
                    }

                    // Splitting a number on '/' is turned off for federal documents and for
                    // letters and telegrams.
                    bool sep = true;
                    if (doc.IsFederal)
                        sep = false;
                    else if (doc.Typ == "ПИСЬМО" || doc.Typ == "ТЕЛЕГРАММА")
                        sep = false;

                    List<string> nums = new List<string>();

                    int iii = num.IndexOf('/');
                    // Example: the number "12/34" with two queued publishers gives two numbers,
                    // paired with the publishers in order. If the slash is at the start, or the
                    // piece count differs from the publisher count, the number stays whole.
                    if (sep && iii > 0 && pubs.Count > 1 && num.Split('/').Length == pubs.Count)
                    {
                        foreach (string u in num.Split('/'))
                        {
                            nums.Add(u);
                        }
                    }
                    else
                    {
                        nums.Add(num);
                        // Otherwise consecutive number slots are gathered into one group. ii
                        // advances past them, so the outer loop does not read them again.
                        for (; ii + 1 < r.Slots.Count; ii++)
                        {
                            if (r.Slots[ii + 1].TypeName == numName)
                                nums.Add(r.Slots[ii + 1].Value as string);
                            else
                                break;
                        }
                    }
                    // When the counts are equal, numbers and publishers are paired by position.
                    // With no publishers, each number gets its own set without a publisher.
                    if (pubs.Count == nums.Count || pubs.Count == 0)
                    {
                        for (iii = 0; iii < nums.Count; iii++)
                        {
                            DocPropertySet ps = new DocPropertySet() { Typ = doc.Typ };
                            // dat is never null here, so every set receives the current date,
                            // possibly empty. The date branch and the final pass fill empty dates
                            // later.
                            if (dat != null) ps.Date = dat;
                            ps.RegNumber = nums[iii];
                            if (iii < pubs.Count)
                                ps.Publisher = pubs[iii];
                            doc.PropSets.Add(ps);
                        }
                    }
                    else if (nums.Count == 1)
                    {
                        // One number shared by several publishers: nulls are removed first, then
                        // each publisher judged equivalent to the first one is merged into it.
                        // Each remaining publisher gets its own set with that number.
                        for (iii = pubs.Count - 1; iii >= 0; iii--)
                        {
                            if (pubs[iii] == null)
                                pubs.RemoveAt(iii);
                        }
                        for (iii = 1; iii < pubs.Count; iii++)
                        {
                            if (pubs[0].CanBeEquals(pubs[iii]))
                            {
                                pubs[0].Merge(pubs[iii]);
                                pubs.RemoveAt(iii);
                                // Steps back so that the element shifted into the freed position
                                // is checked too.
                                iii--;
                            }
                        }
                        if (pubs.Count == 0)
                        {
                            DocPropertySet ps = new DocPropertySet() { Typ = doc.Typ };
                            if (dat != null && !dat.IsEmpty) ps.Date = dat;
                            ps.RegNumber = nums[0];
                            doc.PropSets.Add(ps);
                        }
                        else
                        {
                            foreach (DocPublisher p in pubs)
                            {
                                DocPropertySet ps = new DocPropertySet() { Typ = doc.Typ };
                                if (dat != null && !dat.IsEmpty) ps.Date = dat;
                                ps.RegNumber = nums[0];
                                ps.Publisher = p;
                                doc.PropSets.Add(ps);
                            }
                        }
                    }
                    else
                        return false;
                    // The queue is emptied so that sources after this number form a new group.
                    pubs.Clear();
                }
                else if (s.TypeName == datName)
                {
                    DocDate dd;
                    // A parsed date applies backwards to the most recent sets that still have no
                    // date, stopping at the first dated one. It also applies forwards as dat for
                    // sets created later.
                    if (DocDate.TryParse(s.Value as string, out dd))
                    {
                        for (int i = doc.PropSets.Count - 1; i >= 0; i--)
                        {
                            if (doc.PropSets[i].Date.IsEmpty)
                                doc.PropSets[i].Date = dd;
                            else
                                break;
                        }
                        dat = dd;
                    }
                }
                else if (s.TypeName == geoName)
                {
                    // The first GEO slot wins; later ones are ignored.
                    if (doc.Geo == null)
                        doc.Geo = s.Value.ToString();
                }
            }
            // When no publishers are queued and there are several geo sources, those sources
            // become the queued publishers and are handled below. A single geo source, or geo
            // sources alongside pending publishers, only sets doc.Geo.
            if (pubs.Count == 0 && geos.Count > 1)
            {
                foreach (Dratalix.Ner.Slot s in geos)
                {
                    string geni = s.Tag as string;
                    DocPublisher pub = CreateDocPublisher(s.Value, isFromCOnsultantComment);
                    if (pub == null && geni != null)
                        pub = CreateDocPublisher(geni, isFromCOnsultantComment);
                    pubs.Add(pub);
                    if (geni != null && isFromCOnsultantComment && pub != null)
                        pub.GenetiveSpelling = geni;
                }
            }
            else if (geos.Count > 0)
            {
                if (doc.Geo == null) 
                    doc.Geo = geos[0].Value.ToString();
            }
            else if (doc.Geo == null && doc.PropSets.Count == 1 && doc.PropSets[0].Publisher != null)
            {
                // With no place found yet and exactly one set, the place comes from that set's
                // publisher. If the publisher has a department, the department's place is used; a
                // department without a place leaves Geo unset.
                DocPublisher pub = doc.PropSets[0].Publisher;
                if (pub.Department != null && pub.Department.Geo != null)
                    doc.Geo = pub.Department.Geo;
                else if (pub.Department == null && pub.Geo != null)
                    doc.Geo = pub.Geo;
            }
            // A country-wide value of "Россия" is cleared to null.
            if (doc.Geo == "Россия")
                doc.Geo = null;
            if (pubs.Count > 0 && pubs[0] != null)
            {
                // Publishers still queued after the last number become sets of their own only if
                // the document has no sets yet and one of these holds: the first publisher has
                // IsJustice set, the decree is a contract, or the date has a day. Otherwise the
                // first queued publisher fills a missing publisher on the last set.
                if ((pubs[0].IsJustice || kind == Dratalix.Ner.Decree.DecreeKind.Contract || dat.Day > 0) && doc.PropSets.Count == 0)
                {
                    foreach (DocPublisher p in pubs)
                    {
                        DocPropertySet ps = new DocPropertySet() { Publisher = p };
                        if (!dat.IsEmpty) ps.Date = dat;
                        doc.PropSets.Add(ps);
                    }
                }
                else if (doc.PropSets.Count > 0 && doc.PropSets[doc.PropSets.Count - 1].Publisher == null)
                    doc.PropSets[doc.PropSets.Count - 1].Publisher = pubs[0];
            }

            // Для документов типа "Постановление № 132" дату указывали сразу,
            // что не разрешало проставить все остальные атрибуты нормально.
            if (!dat.IsEmpty)
            {
                // Every set that is still undated takes the final dat, wherever the date slot
                // appeared.
                foreach (DocPropertySet ps in doc.PropSets)
                {
                    if (ps.Date.IsEmpty)
                        ps.Date = dat;
                }
            }
            foreach (DocPropertySet dps in doc.PropSets)
            {
                // Sets without a type inherit the document type. A КОДЕКС set whose number ends in
                // ФЗ or ФКЗ is retyped as the matching federal law.
                if (dps.Typ == null)
                    dps.Typ = doc.Typ;
                else if (dps.Typ == "КОДЕКС" && dps.RegNumber != null)
                {
                    if (dps.RegNumber.EndsWith("ФЗ", StringComparison.OrdinalIgnoreCase))
                        dps.Typ = "ФЕДЕРАЛЬНЫЙ ЗАКОН";
                    else if (dps.RegNumber.EndsWith("ФКЗ", StringComparison.OrdinalIgnoreCase))
                        dps.Typ = "ФЕДЕРАЛЬНЫЙ КОНСТИТУЦИОННЫЙ ЗАКОН";
                }
            }
            // For a constitution, the collected names are dropped, and the year, if still unknown,
            // comes from the date.
            if (doc.Kind == DocKind.Constitution)
            {
                doc.m_Names.Clear();
                if (doc.Year == 0 && !dat.IsEmpty)
                    doc.Year = dat.Year;
            }

            // When there are no sets at all, the date's year is stored on the document itself.
            if (doc.Year == 0 && !dat.IsEmpty && doc.PropSets.Count == 0)
                doc.Year = dat.Year;
            return true;
        }

        public static bool CreateDocument(Document doc, Dratalix.Ner.Decree.DecreeReferent decree, bool checkCorrection = true, bool isFromCOnsultantComment = false)
        {
            // Publisher-kind decrees are rejected here; CreatePublicSource is the method that
            // handles them.
            if (decree == null || decree.Kind == Dratalix.Ner.Decree.DecreeKind.Publisher)
                return false;
            // Typ must be set before _analizeDoc runs, because it reads doc.Typ to infer federal
            // types and to decide on number splitting.
            doc.Typ = decree.Typ;
            if (!_analizeDoc(decree, doc, Dratalix.Ner.Decree.DecreeReferent.ATTR_NAME, Dratalix.Ner.Decree.DecreeReferent.ATTR_SOURCE, Dratalix.Ner.Decree.DecreeReferent.ATTR_GEO, Dratalix.Ner.Decree.DecreeReferent.ATTR_NUMBER, Dratalix.Ner.Decree.DecreeReferent.ATTR_DATE, isFromCOnsultantComment))
                return false;
            // With checkCorrection false, the document is accepted even when IsCorrect fails,
            // which is how CanDocsBeEquals calls it.
            if (checkCorrection)
            {
                if (!doc.IsCorrect)
                    return false;
            }
            return true;
        }

        public static bool CreateDocument(Document doc, Dratalix.Ner.Instrument.InstrumentReferent instr, bool checkCorrection = true)
        {
            if (instr == null)
                return false;
            doc.Typ = instr.Typ;
            // Instruments use literal slot names. After the common slot pass, this method adds the
            // part, case number and appendix names, then reads the head blocks.
            if (!_analizeDoc(instr, doc, "NAME", "SOURCE", "GEO", "NUMBER", "DATE"))
                return false;
            string tmp = instr.GetStringValue("PART");
            if (tmp != null)
                doc.Part = tmp;
            if ((tmp = instr.GetStringValue("CASENUMBER")) != null)
                doc.CaseNumber = tmp;
            List<string> li = instr.GetStringValues("APPENDIX");
            if (li != null && li.Count > 0)
                doc.Appendixes.AddRange(li);

            // Top-level head blocks, and heads inside an appendix that is the first child, are
            // passed to _addHeadInfo.
            foreach (Dratalix.Ner.Instrument.InstrumentBlockReferent ch in instr.Children)
            {
                if (ch.Kind == Dratalix.Ner.Instrument.InstrumentKind.Head)
                    _addHeadInfo(doc, ch, checkCorrection);
                else if (ch.Kind == Dratalix.Ner.Instrument.InstrumentKind.Appendix && ch == instr.Children[0])
                {
                    foreach (Dratalix.Ner.Instrument.InstrumentBlockReferent chh in ch.Children)
                    {
                        if (chh.Kind == Dratalix.Ner.Instrument.InstrumentKind.Head)
                            _addHeadInfo(doc, chh, checkCorrection);
                    }
                }
                else if (doc.Appendixes.Count == 1 && doc.Appendixes[0] == "" && ch.Kind == Dratalix.Ner.Instrument.InstrumentKind.Undefined)
                {
                    // When the only appendix entry is an empty string, such as the placeholder
                    // _addHeadInfo adds, a later undefined block whose first child is a head
                    // supplies the title. The title is the type or keyword plus the name, or the
                    // name alone.
                    if (ch.Children.Count > 1 && ch.Children[0].Kind == Dratalix.Ner.Instrument.InstrumentKind.Head)
                    {
                        Dratalix.Ner.Instrument.InstrumentBlockReferent ch00 = ch.Children[0];
                        if (ch00.Children.Count >= 2 && (ch00.Children[0].Kind == Dratalix.Ner.Instrument.InstrumentKind.Typ || ch00.Children[0].Kind == Dratalix.Ner.Instrument.InstrumentKind.Keyword) && ch00.Children[1].Kind == Dratalix.Ner.Instrument.InstrumentKind.Name)
                            doc.Appendixes[0] = string.Format("{0} {1}", ch00.Children[0].Value, ch00.Children[1].Value);
                        else if (ch00.Children.Count > 0 && ch00.Children[0].Kind == Dratalix.Ner.Instrument.InstrumentKind.Name)
                            doc.Appendixes[0] = ch00.Children[0].Value;
                    }
                }
            }

            // The correctness check runs before the case number is copied below, so that copy has
            // no effect on IsCorrect.
            if (checkCorrection)
            {
                if (!doc.IsCorrect)
                    return false;
            }
            // The case number becomes the registration number of the first set when that set has
            // none.
            if (doc.CaseNumber != null && doc.PropSets.Count > 0 && doc.PropSets[0].RegNumber == null)
                doc.PropSets[0].RegNumber = doc.CaseNumber;

            return true;
        }

        /// <summary>
        /// Reads the children of one head block: edition references, the place, the approving
        /// document, an appendix keyword and, after that keyword, a referenced document to merge
        /// into doc.
        /// </summary>
        static void _addHeadInfo(Document doc, Dratalix.Ner.Instrument.InstrumentBlockReferent head, bool checkCorrection)
        {
            bool apps = false;
            foreach (Dratalix.Ner.Instrument.InstrumentBlockReferent ch in head.Children)
            {
                // Each decree referenced in an editions block is built as a separate Document. It
                // is added as an edition only when it yields exactly one set.
                if (ch.Kind == Dratalix.Ner.Instrument.InstrumentKind.Editions && head.Kind == Dratalix.Ner.Instrument.InstrumentKind.Head)
                {
                    foreach (Dratalix.Ner.Slot s in ch.Slots)
                    {
                        if (s.TypeName == "REF" && s.Value is Dratalix.Ner.Decree.DecreeReferent)
                        {
                            Document dchh = new Document();
                            if (CreateDocument(dchh, s.Value as Dratalix.Ner.Decree.DecreeReferent, checkCorrection))
                            {
                                if (dchh.PropSets.Count == 1)
                                    doc.Editions.Add(dchh.PropSets[0]);
                            }
                        }
                    }
                }
                else if (doc.Geo == null && ch.Kind == Dratalix.Ner.Instrument.InstrumentKind.Place && ch.Ref as Dratalix.Ner.Geo.GeoReferent != null)
                {
                    // The place is not taken as the document's Geo when it matches a publisher's
                    // place and there are several sets; the empty block leaves Geo null in that
                    // case.
                    bool ok = false;
                    foreach (DocPropertySet ps in doc.PropSets)
                    {
                        if (ps.Publisher != null && ps.Publisher.Geo == ch.Ref.ToString())
                            ok = true;
                    }
                    if (ok && doc.PropSets.Count > 1)
                    { }
                    else
                        doc.Geo = ch.Ref.ToString();
                }
                else if (ch.Kind == Dratalix.Ner.Instrument.InstrumentKind.Approved && ch.Ref != null)
                {
                    // An approving decree supplies the sets only when the document has none. Its
                    // type fills doc.Typ only if doc.Typ is unset, while its year always replaces
                    // doc.Year.
                    if (doc.PropSets.Count == 0)
                    {
                        foreach (Dratalix.Ner.Slot s in ch.Slots)
                        {
                            if (s.TypeName == "REF")
                            {
                                Document dchh = new Document();
                                // A REF value that is not a decree becomes null, and
                                // CreateDocument returns false for it. The correctness check is on
                                // by default here.
                                if (CreateDocument(dchh, s.Value as Dratalix.Ner.Decree.DecreeReferent))
                                {
                                    if (dchh.PropSets.Count > 0)
                                    {
                                        if (dchh.Typ != null)
                                        {
                                            if (doc.Typ == null)
                                                doc.Typ = dchh.Typ;
                                        }
                                        doc.PropSets.AddRange(dchh.PropSets);
                                        doc.Year = dchh.Year;
                                    }
                                }
                            }
                        }
                    }
                }
                else if (ch.Kind == Dratalix.Ner.Instrument.InstrumentKind.Keyword && string.Compare(ch.Value ?? "", "ПРИЛОЖЕНИЕ", true) == 0 && doc.Appendixes.Count == 0)
                {
                    // The empty string marks that an appendix exists before its title is known.
                    // apps lets later DocReference children of this head be merged.
                    doc.Appendixes.Add("");
                    apps = true;
                }
                else if (ch.Kind == Dratalix.Ner.Instrument.InstrumentKind.DocReference && ch.Ref as Dratalix.Ner.Decree.DecreeReferent != null && apps && doc.PropSets.Count == 0)
                {
                    // A referenced decree is merged into doc only after the ПРИЛОЖЕНИЕ keyword has
                    // been seen and while doc has no sets.
                    Document dr = Document.CreateDocument(ch.Ref as Dratalix.Ner.Decree.DecreeReferent);
                    if (dr != null)
                        doc.Merge(dr);
                }
            }
        }

        public static string GetLemmasList(string name)
        {
            // Builds a search key of lemmas, each followed by ';'. Letter words that can be a
            // preposition or conjunction in any of their forms are dropped. Tokens that start with
            // a digit are kept as written. Returns null when nothing remains.
            StringBuilder lemma = new StringBuilder();
            List<Dratalix.Morph.MorphToken> lem = Dratalix.Morph.MorphologyService.Process(name);
            if (lem == null)
                return null;
            foreach (Dratalix.Morph.MorphToken w in lem)
            {
                string s = null;
                if (w.CharInfo.IsLetter)
                {
                    bool ok = false;
                    if (w.WordForms != null)
                    {
                        foreach (Dratalix.Morph.MorphWordForm f in w.WordForms)
                        {
                            if (f.Class.IsPreposition || f.Class.IsConjunction)
                            {
                                ok = true;
                                break;
                            }
                        }
                    }
                    if (ok)
                        continue;
                    s = w.GetLemma();
                }
                else if (!string.IsNullOrEmpty(w.Term) && char.IsDigit(w.Term[0]))
                    s = w.Term;
                // This length test also drops single-digit numbers such as "5".
                if (s == null || s.Length < 2)
                    continue;
                lemma.AppendFormat("{0};", s);
            }
            if (lemma.Length == 0)
                return null;
            return lemma.ToString();
        }

        public static DateTime? TryParseDateTime(string val)
        {
            if (string.IsNullOrEmpty(val))
                return null;
            // Collects every run of digits as an integer and chooses a layout by count: three
            // numbers are a date, six are a date and time, and more than six are accepted only in
            // the form with 'T'. Examples: "05.03.2010" gives 5, 3, 2010 and "2010-03-05" gives
            // 2010, 3, 5; both mean 5 March 2010.
            List<int> ii = new List<int>();
            bool deT = false;
            for (int j = 0; j < val.Length; j++)
            {
                if (char.IsDigit(val[j]))
                {
                    int k = val[j] - '0';
                    // After a number, j is left on the character that follows it, and the outer
                    // loop increment then skips that character. So one separator is consumed per
                    // number.
                    j++;
                    for (; j < val.Length; j++)
                    {
                        if (!char.IsDigit(val[j]))
                            break;
                        k = (k * 10) + (val[j] - '0');
                    }
                    ii.Add(k);
                    // deT records a 'T' right after the third number, as in "2010-03-05T10:20:30".
                    // The outer increment skips that character, so it has to be checked here.
                    if (ii.Count == 3 && j < val.Length && val[j] == 'T')
                        deT = true;
                }
                else if (ii.Count == 3 && val[j] == 'T')
                    deT = true;
            }
            // An impossible value, such as day 31 in April, makes the DateTime constructor throw,
            // and the catch turns that into null.
            try
            {
                if (ii.Count == 3)
                {
                    // A third number above 1900 means day.month.year. Otherwise the order is
                    // year.month.day, after a range check.
                    if (ii[2] > 1900)
                        return new DateTime(ii[2], ii[1], ii[0]);
                    if (ii[1] > 12 || ii[2] > 31 || ii[0] > 3000 || ii[1] < 1 || ii[2] < 1)
                        return null;
                    return new DateTime(ii[0], ii[1], ii[2]);
                }
                else if (ii.Count == 6 || (ii.Count >= 6 && deT))
                    return new DateTime(ii[0], ii[1], ii[2], ii[3], ii[4], ii[5]);
            }
            catch(Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Попытка определить, что два документа могут быть дубликатами
        /// </summary>
        /// <param name="doc1">первый документ</param>
        /// <param name="doc2">второй документ</param>
        public static bool CanDocsBeEquals(string doc1, string doc2)
        {
            // Each string is analysed separately. It counts as a document only when its first
            // token carries a DecreeReferent, and CreateDocument runs without the correctness
            // check.
            Dratalix.Ner.AnalysisResult ar1 = m_Proc.Process(new Dratalix.Ner.SourceOfAnalysis(doc1), null, null);
            Document dec1 = null;
            if (ar1 != null && ar1.FirstToken != null && ar1.FirstToken.GetReferent() as Dratalix.Ner.Decree.DecreeReferent != null)
            {
                dec1 = new Document();
                if (!CreateDocument(dec1, ar1.FirstToken.GetReferent() as Dratalix.Ner.Decree.DecreeReferent, false))
                    dec1 = null;
            }
            Dratalix.Ner.AnalysisResult ar2 = m_Proc.Process(new Dratalix.Ner.SourceOfAnalysis(doc2), null, null);
            Document dec2 = null;
            if (ar2 != null && ar2.FirstToken != null && ar2.FirstToken.GetReferent() as Dratalix.Ner.Decree.DecreeReferent != null)
            {
                dec2 = new Document();
                if (!CreateDocument(dec2, ar2.FirstToken.GetReferent() as Dratalix.Ner.Decree.DecreeReferent, false))
                    dec2 = null;
            }
            // When both texts yield documents, a non-negative CalcEqualCoef means they may be
            // duplicates. Otherwise the raw strings are compared as text.
            if (dec1 != null && dec2 != null)
                return dec1.CalcEqualCoef(dec2, false, null) >= 0;
            return Dratalix.Ner.Core.MiscHelper.CanBeEqualsEx(doc1, doc2, Dratalix.Ner.Core.CanBeEqualsAttr.No);
        }
    }
}
