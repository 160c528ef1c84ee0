/*
 * Base type for references to where an act was published. LawsCollection, MinjustRegistration and
 * NotfoundPublicSources override its formatting, matching, ordering and XML methods, and the base
 * versions return "undefined" defaults. Deserialize picks the subclass from the XML element name.
 * CreateDiap expands a range between two collection entries into single entries, and ToStringList
 * joins a list into one compact citation string by merging a shared year and number and runs of
 * clauses.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using Dratalix.Ner;

namespace Dratalix.Npa.Doc
{
    /// <summary>
    /// Отношения к опубликованным источникам
    /// </summary>
    public class PublicSource : IComparable<PublicSource>
    {
        public static PublicSource CreatePublicSource(Referent decree)
        {
            return DocParseHelper.CreatePublicSource(decree);
        }

        /// <summary>
        /// Проверка, что между указанными возможен диапазон
        /// </summary>
        /// <param name="pub0"></param>
        /// <param name="pub1"></param>
        /// <returns></returns>
        public static List<PublicSource> CreateDiap(PublicSource pub0, PublicSource pub1)
        {
            // Works only for two LawsCollections with the same type (or both CZ), year and number.
            // A clause range takes priority: clauses 5 and 8 with equal parts give four clones of
            // pub0 with clauses 5, 6, 7 and 8. A part range is built only when neither side has a
            // clause. Equal or descending values return null.
            LawsCollection lc0 = pub0 as LawsCollection;
            LawsCollection lc1 = pub1 as LawsCollection;
            if (lc0 == null || lc1 == null) return null;
            if (lc0.IsCZ && lc1.IsCZ) { }
            else if (lc0.Typ != lc1.Typ) return null;
            if (lc0.Year != lc1.Year) return null;
            if (lc0.Number != lc1.Number) return null;
            if (lc0.Clause > 0 && lc0.Clause < lc1.Clause)
            {
                if (lc0.Part != lc1.Part) return null;
                List<PublicSource> res = new List<PublicSource>();
                for (int i = lc0.Clause; i <= lc1.Clause; i++)
                {
                    LawsCollection lc = new LawsCollection();
                    lc0.CopyTo(lc);
                    lc.Clause = i;
                    res.Add(lc);
                }
                return res;
            }
            else if (lc0.Part > 0 && lc0.Part < lc1.Part)
            {
                if (lc0.Clause > 0 || lc1.Clause > 0) return null;
                List<PublicSource> res = new List<PublicSource>();
                for (int i = lc0.Part; i <= lc1.Part; i++)
                {
                    LawsCollection lc = new LawsCollection();
                    lc0.CopyTo(lc);
                    lc.Part = i;
                    res.Add(lc);
                }
                return res;
            }
            return null;
        }

        public override string ToString()
        {
            return this.ToString(null, false);
        }
        public virtual string ToString(string prefNum, bool shortVar = false)
        {
            return "Источник неопределён";
        }
        /// <summary>
        /// Дополнительный данные, которые можно указать вручную и будут сохранены
        /// </summary>
        public object Tag;

        /// <summary>
        /// Это "Собрание законодательства"
        /// </summary>
        public bool IsCZ
        {
            // True only for a LawsCollection whose Typ begins with "СОБРАНИЕ ЗАКОНОДАТЕЛЬСТВ" in
            // upper case; every other subclass gives false.
            get
            {
                LawsCollection lc = this as LawsCollection;
                if (lc == null) return false;
                return lc.Typ != null && lc.Typ.StartsWith("СОБРАНИЕ ЗАКОНОДАТЕЛЬСТВ");
            }
        }

        /// <summary>
        /// Проверка на совпадение
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public virtual bool CanBeEquals(PublicSource r)
        {
            return false;
        }

        /// <summary>
        /// Это следующий источник за указанном?
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public virtual bool CanBeFollowedBy(PublicSource r)
        {
            return false;
        }

        public virtual bool IsUndefined
        {
            get { return true; }
        }

        public virtual int Year { get { return 0; } set { } }

        /// <summary>
        /// Null or empty gives "N". Otherwise the text is cut at the first ';', as long as that ';'
        /// is not the first character: "№;N" gives "№".
        /// </summary>
        protected static string _getPref(string numPref)
        {
            if (string.IsNullOrEmpty(numPref)) numPref = "N";
            else if (numPref.IndexOf(';') > 0) numPref = numPref.Substring(0, numPref.IndexOf(';'));
            return numPref;
        }

        internal virtual void Serialize(XmlWriter xml)
        {
        }
        /// <summary>
        /// Element names other than REG, LAWS and NOTFOUND return null.
        /// </summary>
        internal static PublicSource Deserialize(XmlNode xml)
        {
            if (xml.Name == "REG")
            {
                MinjustRegistration mr = new MinjustRegistration();
                mr._Deserialize(xml);
                return mr;
            }
            if (xml.Name == "LAWS")
            {
                LawsCollection lc = new LawsCollection();
                lc._Deserialize(xml);
                return lc;
            }
            if (xml.Name == "NOTFOUND")
            {
                NotfoundPublicSources n = new NotfoundPublicSources();
                n._Deserialize(xml);
                return n;
            }
            return null;
        }
        protected virtual void _Deserialize(XmlNode xml)
        {
        }

        public static string ToStringList(List<PublicSource> list, bool ignoreGazet, string numPref = null, bool useNbSp = false)
        {
            StringBuilder tmp = new StringBuilder();
            int prevInd = -1;
            char space = ' ';
            // Char 160 is the no-break space, used between the prefix and the number and between
            // "ст." and the clause.
            if (useNbSp) space = (char)160;
            if (numPref != null && numPref.Contains(";"))
                numPref = numPref.Substring(0, numPref.IndexOf(';'));
            for (int i = 0; i < list.Count; i++)
            {
                string s = list[i].ToString(numPref, false);
                // Entries whose text contains "Газета" are skipped, unless one is the last entry
                // and nothing has been written yet, so a list made only of such entries still
                // prints its last one.
                if (ignoreGazet && s.Contains("Газета"))
                {
                    if (i + 1 < list.Count) continue;
                    if (tmp.Length > 0) continue;
                }
                if (tmp.Length > 0) tmp.Append("; ");
                // Entries that are not collections are written in full and do not update prevInd,
                // so the next collection is compared with the last collection written.
                if ((list[i] as LawsCollection) == null)
                {
                    tmp.Append(s);
                    continue;
                }
                if (prevInd < 0 || (list[prevInd] as LawsCollection) == null)
                {
                    tmp.Append(s);
                    prevInd = i;
                    continue;
                }
                LawsCollection prevP = list[prevInd] as LawsCollection;
                LawsCollection p = list[i] as LawsCollection;
                if (prevP != null && p != null)
                {
                    if (prevP.IsCZ && p.IsCZ) { }
                    else if (prevP.Typ != p.Typ)
                    {
                        tmp.Append(p.ToString(numPref));
                        prevP = null;
                        continue;
                    }
                }
                // Year and number are left out when they match the previous entry; once one of
                // them differs, prevP is cleared so the later fields are printed too.
                if (prevP == null || prevP.Year != p.Year)
                {
                    tmp.AppendFormat("{0} ", p.Year);
                    prevP = null;
                }
                if (prevP == null || prevP.Number != p.Number)
                {
                    tmp.AppendFormat("{0}{1}{2} ", _getPref(numPref), space, p.Number);
                    prevP = null;
                }
                // Example: four CZ 2010 N 5 entries with clauses 1, 2, 3 and 4 give "СЗ 2010 N 5
                // ст.1; ст. 2 - 4". The first entry is written in full, and the next three form
                // one run.
                if (p.Clause > 0)
                {
                    tmp.AppendFormat("ст.{0}{1}", space, p.Clause);
                    List<int> diap = new List<int>();
                    diap.Add(p.Clause);
                    int oldLen = tmp.Length;
                    // This inner loop moves the outer index i forward, so entries absorbed into
                    // the run are not visited again.
                    for (; i + 1 < list.Count; i++)
                    {
                        LawsCollection p1 = list[i + 1] as LawsCollection;
                        if (p1 == null) break;
                        if (!p._isChangingOnlyClause(p1)) break;
                        tmp.AppendFormat(", {0}", p1.Clause);
                        p = p1;
                        diap.Add(p.Clause);
                    }
                    // Only runs of three or more consecutive clauses collapse to "a - b"; two
                    // clauses stay as "a, b".
                    if (diap.Count > 2)
                    {
                        bool isDiap = true;
                        for (int ii = 0; ii < diap.Count - 1; ii++)
                        {
                            if (diap[ii] + 1 != diap[ii + 1])
                            {
                                isDiap = false;
                                break;
                            }
                        }
                        if (isDiap)
                        {
                            tmp.Length = oldLen;
                            tmp.AppendFormat("{0}-{0}{1}", space, diap[diap.Count - 1]);
                        }
                    }
                }
                else if (tmp.Length > 0 && tmp[tmp.Length - 1] == ' ')
                    tmp.Length--;
                prevInd = i;
            }
            return tmp.ToString();
        }

        /// <summary>
        /// Two collections use the LawsCollection ordering. Otherwise the year decides first.
        /// Within the same year, registrations sort before other types, and two registrations
        /// compare by number, then date. Any other pair with equal years compares as 0.
        /// </summary>
        public virtual int CompareTo(PublicSource other)
        {
            LawsCollection l0 = this as LawsCollection;
            LawsCollection l1 = other as LawsCollection;
            if (l0 != null && l1 != null)
                return l0.CompareTo(l1);
            if (this.Year < other.Year) return -1;
            if (this.Year > other.Year) return 1;
            MinjustRegistration m0 = this as MinjustRegistration;
            MinjustRegistration m1 = other as MinjustRegistration;
            if (m0 != null && m1 != null)
            {
                if (m0.Number < m1.Number) return -1;
                if (m0.Number > m1.Number) return 1;
                return m0.Date.CompareTo(m1.Date);
            }
            if (m0 != null) return -1;
            if (m1 != null) return 1;
            if (l0 == null || l1 == null) return 0;
            return l0.CompareTo(l1);
        }
    }
}
