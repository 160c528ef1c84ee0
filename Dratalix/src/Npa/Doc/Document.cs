/*
 * Describes one legal or normative document: its type, year, part, appendixes, case number,
 * geography, name variants, property sets (publisher, date, number), editions, publication
 * sources, programs and replaced documents. ToString and GetFilename build readable names from
 * these fields. CalcEqualCoef scores whether two descriptions can be the same document, and Merge
 * uses that score to fold another description into this one. Serialize and Deserialize round-trip
 * everything through XML, and the copy constructor is built on that round-trip. Typ, Year, Kind
 * and IsFederal are derived: when the document's own fields are empty, they fall back to its
 * property sets.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;

using Dratalix.Ner;
using Dratalix.Morph;
using Dratalix.Ner.Decree;
using Dratalix.Ner.Decree.Internal;
using Dratalix.Ner.Definition;
using Dratalix.Ner.Core;
using Dratalix.Ner.Instrument;
using Dratalix.Ner.Geo;
using Dratalix.Ner.Org;
using Dratalix.Ner.NamedEntity;
using Dratalix.Ner.Person;

namespace Dratalix.Npa.Doc
{
    /// <summary>
    /// Характеристики документа
    /// </summary>
    public class Document : IComparable<Document>
    {
        /// <summary>
        /// Delegates to the full variant, so status, publishers and long names are all included.
        /// </summary>
        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// Сгенерировать имя документа из характеристик в оптимальном виде
        /// </summary>
        /// <param name="shortVariant">короткий вариант</param>
        /// <returns>имя документа</returns>
        public string ToString(bool shortVariant)
        {
            // The parts are appended in a fixed order: appendix prefix, type, status, case number,
            // then either the property-set block or the year, then the name, geography and part.
            StringBuilder res = new StringBuilder();
            // Turns false when the single-appendix prefix has already printed a quoted name, so
            // the name block further down does not print it a second time.
            bool hasName = true;
            // For one appendix, its number is printed if it is set; otherwise the full variant
            // prints the first source name, or else the first normalized name, in quotes. For
            // example, Appendixes ["2"] yields "Приложение 2; ".
            if (this.Appendixes.Count == 1)
            {
                res.AppendFormat("Приложение");
                if (!string.IsNullOrEmpty(this.Appendixes[0]))
                    res.AppendFormat(" {0}", this.Appendixes[0]);
                else if (this.SourceNames.Count > 0 && !shortVariant)
                {
                    res.AppendFormat(" \"{0}\"", this.SourceNames[0]);
                    hasName = false;
                }
                else if (this.Names.Count > 0 && !shortVariant)
                {
                    res.AppendFormat(" \"{0}\"", this.Names[0]);
                    hasName = false;
                }
                // The "; " separator is always added after the appendix prefix, so the type that
                // follows reads as a separate clause.
                res.Append("; ");
            }
            else if (this.Appendixes.Count > 1)
            {
                // Several appendixes are joined with bare commas, and null entries show as "?".
                // For example, ["1", null, "3"] gives "Приложения 1,?,3; ".
                res.Append("Приложения ");
                for (int i = 0; i < this.Appendixes.Count; i++)
                    res.AppendFormat("{0}{1}", (i > 0 ? "," : ""), this.Appendixes[i] ?? "?");
                res.Append("; ");
            }
            // The two federal law types are shortened to ФЗ and ФКЗ. Any other type longer than
            // four characters is passed to MiscHelper.ConvertFirstCharUpperAndOtherLower, and
            // shorter ones are kept as they are. A null type prints as "Документ". The shortened
            // value in typ is also used later to trim number suffixes.
            string typ = this.Typ;
            if (typ == "ФЕДЕРАЛЬНЫЙ ЗАКОН") typ = "ФЗ";
            else if (typ == "ФЕДЕРАЛЬНЫЙ КОНСТИТУЦИОННЫЙ ЗАКОН") typ = "ФКЗ";
            else if (typ != null && typ.Length > 4) typ = MiscHelper.ConvertFirstCharUpperAndOtherLower(typ);
            res.Append(typ ?? "Документ");
            // Status is printed only in the full variant, and an explicit StatusEx takes priority
            // over the IsExpired flag.
            if (!shortVariant)
            {
                if (this.StatusEx != null)
                    res.AppendFormat(" ({0})", this.StatusEx);
                else if (this.IsExpired)
                    res.Append(" (утратил силу)");
            }
            // The case number is printed right after the type. The property-set block below skips
            // a registration number that equals it, so the same number does not appear twice.
            if (this.CaseNumber != null) 
                res.AppendFormat(" по делу № {0}", this.CaseNumber);
            // Here hasGeo means the publisher/date/number block gets printed; documents of type
            // КОДЕКС skip it. At the end, hasGeo == false lets Geo be appended in parentheses.
            bool hasGeo = this.PropSets.Count > 0 && this.Typ != "КОДЕКС";
            if (hasGeo)
            {
                // With a single property set, the block is publisher, date, then number.
                if (this.PropSets.Count == 1)
                {
                    // The full variant prints the publisher in its genitive spelling when there is
                    // one. With no publisher but a known Geo, hasGeo is cleared so Geo is shown at
                    // the end. The exception is ФЗ or ФКЗ with Geo "Россия", where hasGeo stays
                    // set and the country is not appended.
                    if (!shortVariant && this.PropSets[0].Publisher != null)
                        res.AppendFormat(" {0}", this.PropSets[0].Publisher.GenetiveSpelling ?? this.PropSets[0].Publisher.ToString());
                    else if (!shortVariant && this.Geo != null)
                    {
                        if ((typ == "ФЗ" || typ == "ФКЗ") && this.Geo == "Россия") { }
                        else
                            hasGeo = false;
                    }
                    // The date is printed only when it is not empty, using its ToString(true)
                    // form.
                    if (!this.PropSets[0].Date.IsEmpty)
                        res.AppendFormat(" от {0}", this.PropSets[0].Date.ToString(true));
                    // The number is skipped when it is empty or equal to the case number. A
                    // trailing copy of the shortened type is cut off: with typ "ФЗ", the number
                    // "123-ФЗ" becomes "123-" and then "123".
                    if (!string.IsNullOrEmpty(this.PropSets[0].RegNumber) && this.PropSets[0].RegNumber != this.CaseNumber)
                    {
                        string num = this.PropSets[0].RegNumber;
                        if (typ != null && num.EndsWith(typ))
                        {
                            num = num.Substring(0, num.Length - typ.Length);
                            if (num.EndsWith("-")) 
                                num = num.Substring(0, num.Length - 1);
                        }
                        res.AppendFormat(" № {0}", num);
                    }
                }
                else
                {
                    // наборы едины? (как у контрактов)
                    bool eq = true;
                    // Across all sets, eq stays true when every date is the same DocDate object
                    // and the first date is not empty. numeq stays true when every registration
                    // number is equal, and publ when the first and every later set have a
                    // publisher.
                    bool numeq = true;
                    bool publ = true;
                    for (int ii = 1; ii < this.PropSets.Count; ii++)
                    {
                        if ((!object.ReferenceEquals(this.PropSets[ii].Date, this.PropSets[0].Date)) || this.PropSets[0].Date.IsEmpty) eq = false;
                        if (this.PropSets[ii].RegNumber != this.PropSets[0].RegNumber) numeq = false;
                        if (this.PropSets[ii].Publisher == null || this.PropSets[0].Publisher == null) publ = false;
                    }
                    // Contracts where every side has a publisher and the number is shared are
                    // printed as parties. With three sets this gives " между A", ", B", " и C",
                    // followed by the common date and number.
                    if ((this.Kind == DocKind.Contract) & publ & numeq)
                    {
                        for (int ii = 0; ii < this.PropSets.Count; ii++)
                        {
                            if (ii == 0) res.Append(" между ");
                            else if ((ii + 1) < this.PropSets.Count) res.Append(", ");
                            else res.Append(" и ");
                            res.Append(this.PropSets[ii].Publisher.GenetiveSpelling ?? this.PropSets[ii].Publisher.ToString());
                        }
                        if (!this.PropSets[0].Date.IsEmpty)
                            res.AppendFormat(" от {0}", this.PropSets[0].Date.ToString(true));
                        if (this.PropSets[0].RegNumber != null)
                            res.AppendFormat(" № {0}", this.PropSets[0].RegNumber);
                    }
                    else
                    {
                        // is_pred is true while the previous set printed nothing. A comma is
                        // therefore added only after a set that actually produced text.
                        bool is_pred = false;
                        for (int i = 0; i < this.PropSets.Count; i++)
                        {
                            if (i > 0 && !is_pred) res.Append(',');
                            is_pred = true;
                            DocPropertySet a = this.PropSets[i];
                            if (!shortVariant && a.Publisher != null)
                            {
                                res.AppendFormat(" {0}", a.Publisher.GenetiveSpelling ?? a.Publisher.ToString());
                                is_pred = false;
                            }
                            // A per-set date is printed only when the dates differ. When they are
                            // all the same object, the single date is appended once after the
                            // loop.
                            if (!eq && !this.PropSets[i].Date.IsEmpty)
                            {
                                res.AppendFormat(" от {0}", this.PropSets[i].Date.ToString(true));
                                is_pred = false;
                            }
                            // When all numbers are equal, the loop stops at the first set that has
                            // a number. The number is printed once, and the publishers of the
                            // later sets are not listed.
                            if (this.PropSets[i].RegNumber != null)
                            {
                                res.AppendFormat(" № {0}", this.PropSets[i].RegNumber);
                                is_pred = false;
                                if (numeq)
                                    break;
                            }
                        }
                        // The shared date comes after the list of publishers and the number, which
                        // gives the form "A, B № 5 от <date>".
                        if (!this.PropSets[0].Date.IsEmpty & eq)
                            res.AppendFormat(" от {0}", this.PropSets[0].Date.ToString(true));
                    }
                }
            }
            else if (this.Year > 0)
                res.AppendFormat(" от {0}г.", this.Year);
            // The short variant of a ФЗ, ФКЗ or project type ("Проект…" after case conversion)
            // that has property sets leaves the name out, since type and number identify it.
            // Otherwise the name is printed, unless the appendix prefix has already shown it.
            if (shortVariant 
                && this.PropSets.Count > 0 
                && (typ == "ФЗ" || typ == "ФКЗ" || (typ ?? "").StartsWith("Проект"))) { }
            else if (hasName)
            {
                // Source names in their original spelling are preferred over the normalized keys
                // of Names. Only the first non-empty name is ever used, because every path through
                // the loop ends in a break.
                if (this.SourceNames.Count > 0)
                {
                    foreach (string nam in this.SourceNames)
                    {
                        if (string.IsNullOrEmpty(nam)) continue;
                        // When the text so far is exactly "Кодекс" (a code with no year, status or
                        // sets printed), a name that contains "КОДЕКС" replaces the whole result.
                        // That yields "Гражданский кодекс" rather than "Кодекс \"Гражданский
                        // кодекс\"".
                        if (res.ToString() == "Кодекс")
                        {
                            if (nam.ToUpper().Contains("КОДЕКС"))
                            {
                                res.Length = 0;
                                res.Append(MiscHelper.ConvertFirstCharUpperAndOtherLower(nam));
                                break;
                            }
                        }
                        // In the short variant, names of 100 or more characters are cut to their
                        // first 100 characters plus "...". A name of exactly 100 characters
                        // therefore gets "..." appended even though nothing was removed.
                        if (nam.Length < 100 || !shortVariant)
                            res.AppendFormat(" \"{0}\"", nam);
                        else
                            res.AppendFormat(" \"{0}...\"", nam.Substring(0, 100));
                        break;
                    }
                }
                else if (this.Names.Count > 0)
                {
                    foreach (string nam in this.Names) 
                    {
                        if (string.IsNullOrEmpty(nam)) continue;
                        if (res.ToString() == "Кодекс")
                        {
                            if (nam.Contains("КОДЕКС"))
                            {
                                res.Length = 0;
                                res.Append(MiscHelper.ConvertFirstCharUpperAndOtherLower(nam));
                                break;
                            }
                        }
                        if (nam.Length < 100 || !shortVariant)
                            res.AppendFormat(" \"{0}\"", nam);
                        else
                            res.AppendFormat(" \"{0}...\"", nam.Substring(0, 100));
                        break;
                    }
                }
            }
            // Geo is appended only when the property-set block did not already imply it. The short
            // variant also drops the country "Россия".
            if (!hasGeo && this.Geo != null && (!shortVariant || this.Geo != "Россия"))
                res.AppendFormat(" ({0})", this.Geo);
            // The part always comes last, e.g. " (часть 2)".
            if (this.Part != null)
                res.AppendFormat(" (часть {0})", this.Part);
            return res.ToString();
        }

        /// <summary>
        /// Builds a compact file name from the type, year, positive integer registration numbers,
        /// the sanitized first source name, a part marker and an appendix marker. The name is only
        /// cut at a space once maxLength has been reached, so a word is never split.
        /// </summary>
        public string GetFilename(int maxLength = 40)
        {
            StringBuilder res = new StringBuilder();
            string t = this.Typ ?? "ДОК";
            if (t == "ФЕДЕРАЛЬНЫЙ ЗАКОН") t = "ФЗ";
            else if (t == "ФЕДЕРАЛЬНЫЙ КОНСТИТУЦИОННЫЙ ЗАКОН") t = "ФКЗ";
            // Case conversion is skipped only when the document's own Typ is literally ФЗ or ФКЗ.
            if (this.Typ != "ФЗ" && this.Typ != "ФКЗ")
                t = MiscHelper.ConvertFirstCharUpperAndOtherLower(t);
            res.Append(t);
            if (this.Year > 0) res.AppendFormat(" от {0}", this.Year);
            bool isNum = false;
            if (this.PropSets.Count > 0)
            {
                foreach (DocPropertySet ps in this.PropSets)
                {
                    // Only sets with a positive RegNumberInt contribute. The first adds " N" and
                    // later ones add commas, so numbers 12 and 34 give " N12,34".
                    if (ps.RegNumberInt > 0)
                    {
                        if (!isNum)
                        {
                            res.Append(" N");
                            isNum = true;
                        } else
                            res.Append(",");
                        res.Append(ps.RegNumberInt);
                    }
                }
            }
            // Only the first source name is used. Whitespace and control characters become spaces,
            // and punctuation other than '-' and ',' becomes a space too, so for example quotes
            // never reach the file name.
            foreach (string nam in this.SourceNames)
            {
                for (int i = 0; i < nam.Length; i++)
                {
                    char ch = nam[i];
                    if (char.IsWhiteSpace(ch) || ch < ' ') ch = ' ';
                    else if (!char.IsLetterOrDigit(ch))
                    {
                        if (ch != '-' && ch != ',') ch = ' ';
                    }
                    // Once the result reaches maxLength, the next space ends the copy. With
                    // maxLength 40, a name is cut at the first space at or after the 40th
                    // character.
                    if (ch == ' ' && res.Length >= maxLength) break;
                    res.Append(ch);
                }
                break;
            }
            if (this.Part != null)
                res.AppendFormat(" часть {0}", this.Part);
            // Any appendix at all adds the single marker " (прил)". The individual appendix
            // numbers are not listed.
            if (this.Appendixes.Count > 0)
                res.AppendFormat(" (прил)");
            // Results shorter than 10 characters get the Id appended; for example "Указ" becomes
            // "Указ id=15".
            if (res.Length < 10)
                res.AppendFormat(" id={0}", this.Id);
            return res.ToString();
        }

        /// <summary>
        /// The explicit year. A value of 0 means unset, and the Year getter then derives the year
        /// from the property sets.
        /// </summary>
        private int m_Year;
        /// <summary>
        /// Returns -1 when the two descriptions cannot be the same document, and otherwise a
        /// non-negative score that adds up the matched features. When err is given, it receives the
        /// reason for a rejection. In forSearch mode the sets are matched loosely: counts do not
        /// have to agree and a missing partner does not reject.
        /// </summary>
        public int CalcEqualCoef(Document doc, bool forSearch, StringBuilder err=null)
        {
            if (doc == null) 
                return -1;
            int co = 0;
            bool ok = false;
            // Different types are still accepted when either side has a property set carrying the
            // other's type, when doc is a ПРОГРАММА and this document has programs, or in the
            // code-versus-federal-law naming cases below.
            if (this.Typ != doc.Typ)
            {
                ok = false;
                foreach (DocPropertySet ps in this.PropSets)
                {
                    if (ps != null && ps.Typ == doc.Typ)
                    {
                        ok = true;
                        break;
                    }
                }
                foreach (DocPropertySet ps in doc.PropSets)
                {
                    if (ps != null && ps.Typ == this.Typ)
                    {
                        ok = true;
                        break;
                    }
                }
                if (!ok)
                {
                    if (doc.Typ == "ПРОГРАММА" && this.Programs.Count > 0) ok = true;
                    else if (this.Typ == "КОДЕКС" && this.PropSets.Count == 0 && doc.Typ == "ФЕДЕРАЛЬНЫЙ ЗАКОН" && doc.PropSets.Count == 1 && this.Names.Count > 0)
                    {
                        // A code with no sets matches a federal law with one set when one of the
                        // law's names equals the code's first name or starts with it plus a space.
                        // For example, "ТРУДОВОЙ КОДЕКС" matches "ТРУДОВОЙ КОДЕКС РОССИЙСКОЙ
                        // ФЕДЕРАЦИИ". This returns 1 at once unless Geo or Part conflict.
                        foreach (string n in doc.Names)
                        {
                            if (n == this.Names[0]) ok = true;
                            else if (n.StartsWith(this.Names[0] + " ")) ok = true;
                        }
                        if (ok)
                        {
                            if (this.Geo != null && doc.Geo != null && this.Geo != doc.Geo) ok = false;
                            else if (this.Part != null && doc.Part != null && this.Part != doc.Part) ok = false;
                            else
                                return 1;
                        }
                    }
                    else if (doc.Typ == "КОДЕКС" && doc.PropSets.Count == 0 && (this.Typ == "ФЕДЕРАЛЬНЫЙ ЗАКОН") && this.PropSets.Count == 1 && doc.Names.Count > 0)
                    {
                        // The same code-versus-federal-law rule with the roles swapped: here this
                        // document is the law and doc is the code.
                        foreach (string n in this.Names)
                        {
                            if (n == doc.Names[0]) ok = true;
                            else if (n.StartsWith(doc.Names[0] + " ")) ok = true;
                        }
                        if (ok)
                        {
                            if (this.Geo != null && doc.Geo != null && this.Geo != doc.Geo) ok = false;
                            else if (this.Part != null && doc.Part != null && this.Part != doc.Part) ok = false;
                            else
                                return 1;
                        }
                    }
                }
                if (!ok)
                {
                    // The type-mismatch text is written only when both types are known.
                    if (err != null && this.Typ != null && doc.Typ != null) err.AppendFormat("'{0}' != '{1}'", this.Typ, doc.Typ);
                    return -1;
                }
            }
            // If both case numbers are set and differ, the pair is rejected. If they are equal (at
            // least one being non-null), the score gets 1. If only one side has a case number, it
            // has no effect.
            if (this.CaseNumber != null || doc.CaseNumber != null)
            {
                if (this.CaseNumber == doc.CaseNumber) co++;
                else if (this.CaseNumber != null && doc.CaseNumber != null)
                {
                    if (err != null)
                        err.AppendFormat("номер '{0}' != '{1}'", this.CaseNumber, doc.CaseNumber);
                    return -1;
                }
            }
            // Geography follows the same pattern: a conflict rejects, a match adds 1, and a
            // missing value on either side is neutral.
            if (this.Geo != null && doc.Geo != null)
            {
                if (doc.Geo != this.Geo)
                {
                    if (err != null)
                        err.AppendFormat("география '{0}' != '{1}'", this.Geo, doc.Geo);
                    return -1;
                }
                co++;
            }
            // Years use the derived Year property. A conflict rejects, but agreement adds nothing
            // to the score.
            if (this.Year != 0 && doc.Year != 0)
            {
                if(this.Year != doc.Year)
                {
                    if (err != null)
                        err.AppendFormat("год {0} != {1}", this.Year, doc.Year);
                    return -1;
                }
            }
            // Parts: a conflict rejects, equality adds 1, and a part missing on either side is
            // neutral.
            if (this.Part != null && doc.Part != null)
            {
                if (this.Part != doc.Part)
                {
                    if (err != null)
                        err.AppendFormat("часть {0} != {1}", this.Part, doc.Part);
                    return -1;
                }
                co++;
            }
            // If either side has appendixes, both lists must have the same length and the same
            // values in the same order. Each matching appendix adds 1, so ["1","2"] against
            // ["1","2"] adds 2.
            if (this.Appendixes.Count > 0 || doc.Appendixes.Count > 0)
            {
                if (this.Appendixes.Count != doc.Appendixes.Count)
                {
                    if (err != null)
                        err.Append("приложения не совпадают");
                    return -1;
                }
                for (int i = 0; i < this.Appendixes.Count; i++)
                {
                    if (this.Appendixes[i] != doc.Appendixes[i])
                    {
                        if (err != null)
                            err.AppendFormat("приложение '{0}' != '{1}'", this.Appendixes[i], doc.Appendixes[i]);
                        return -1;
                    }
                    co++;
                }
            }
            // For a ПРОГРАММА target, a program whose name is among this document's Names adds 2,
            // plus 1 if doc's year equals the program's YearFrom, and returns at once. A lone
            // program is accepted without a name check. In any other case the general checks
            // continue.
            if (doc.Typ == "ПРОГРАММА")
            {
                foreach (StateProgram sp in this.Programs)
                {
                    if (this.Names.Contains(sp.Name))
                    {
                        co += 2;
                        if (doc.Year > 0 && doc.Year == sp.YearFrom) co++;
                        return co;
                    }
                }
                if (this.Programs.Count == 1)
                {
                    if (doc.Year > 0 && doc.Year == this.Programs[0].YearFrom) co++;
                    return co;
                }
            }
            // From here on, ok means that property sets or names have positively matched.
            ok = false;
            if (this.PropSets.Count > 0 || doc.PropSets.Count > 0)
            {
                // codecCorrect covers a code with no sets paired with a document whose single set
                // has a type ending in ЗАКОН, in either direction. In that case the strict set
                // comparison is skipped.
                bool codecCorrect = false;
                if (this.PropSets.Count == 0 && this.Typ == "КОДЕКС" && doc.PropSets.Count == 1 && doc.PropSets[0].Typ != null && doc.PropSets[0].Typ.EndsWith("ЗАКОН")) codecCorrect = true;
                if (doc.PropSets.Count == 0 && doc.Typ == "КОДЕКС" && this.PropSets.Count == 1 && this.PropSets[0].Typ != null && this.PropSets[0].Typ.EndsWith("ЗАКОН")) codecCorrect = true;
                // In search mode, each set of this document adds the score of the first set in doc
                // it is compatible with. A set with no partner is simply ignored.
                if (forSearch)
                {
                    foreach (DocPropertySet p in this.PropSets)
                    {
                        if (p != null)
                        {
                            foreach (DocPropertySet pp in doc.PropSets)
                            {
                                int k = p.CalcEqualCoef(pp, false);
                                if (k < 0) continue;
                                co += k;
                                ok = true;
                                break;
                            }
                        }
                    }
                }
                else if (!codecCorrect)
                {
                    // In strict mode the set counts must be equal, and every set here needs some
                    // compatible set in doc. One set in doc may serve as the partner for several
                    // sets here.
                    if (this.PropSets.Count != doc.PropSets.Count)
                    {
                        if (err != null) err.AppendFormat("количество наборов реквизитов {0} != {1} разное", this.PropSets.Count, doc.PropSets.Count);
                        return -1;
                    }
                    foreach (DocPropertySet p in this.PropSets)
                    {
                        if (p == null) return -1;
                        bool ok3 = false;
                        foreach (DocPropertySet pp in doc.PropSets)
                        {
                            int kk = p.CalcEqualCoef(pp, false);
                            if (kk < 0) continue;
                            co += kk;
                            ok = true;
                            ok3 = true;
                            break;
                        }
                        if (!ok3)
                        {
                            if (err != null)
                            {
                                if (this.PropSets.Count == 1 && doc.PropSets.Count == 1)
                                    err.AppendFormat("реквизиты '{0}' != '{1}'", this.PropSets[0], doc.PropSets[0]);
                                else
                                    err.AppendFormat("для реквизитов '{0}' не найден аналог", p.ToString());
                            }
                            return -1;
                        }
                    }
                }
                // When no set matched: laws that have sets on both sides are rejected. The
                // constitution and the procurement standard type are accepted with +1 if the types
                // are equal. Any other kind is rejected. A law whose sets are only on one side
                // goes on to the name checks.
                if (ok || codecCorrect) { }
                else if (this.Kind == DocKind.Law)
                {
                    if (this.PropSets.Count > 0 && doc.PropSets.Count > 0)
                    {
                        if (err != null) err.AppendFormat("набор реквизитов разный: '{0}' != '{1}'", this.PropSets[0], doc.PropSets[0]);
                        return -1;
                    }
                }
                else if (this.Kind == DocKind.Constitution || this.Typ == "ЕДИНЫЙ ОТРАСЛЕВОЙ СТАНДАРТ ЗАКУПОК")
                {
                    if (doc.Typ == this.Typ)
                    {
                        ok = true;
                        co++;
                    }
                }
                else
                    return -1;
            }
            // Every pair of names is compared. Exact equality adds 2, and one name being a prefix
            // of the other adds 1; for example "О ПОЛИЦИИ" against "О ПОЛИЦИИ И ..." adds 1.
            bool nam = false;
            foreach (string n in this.Names)
            {
                foreach (string n1 in doc.Names)
                {
                    if (n == n1)
                    {
                        nam = ok = true;
                        co += 2;
                    }
                    else if (n != null && n1 != null && (n1.StartsWith(n) || n.StartsWith(n1)))
                    {
                        nam = ok = true;
                        co += 1;
                    }
                }
            }
            // As a fallback, the lemma strings are compared. The first lemma value of doc that
            // also occurs among this document's lemma values adds 1; a null lemma is looked up as
            // "".
            if (!nam && m_Names.Count > 0 && doc.m_Names.Count > 0)
            {
                foreach (string ln in doc.m_Names.Values)
                {
                    if (m_Names.ContainsValue(ln ?? ""))
                    {
                        nam = ok = true;
                        co++;
                        break;
                    }
                }
            }
            // Without any positive match, only the constitution is still accepted, with score co +
            // 1. Everything else returns -1, and the first names of both sides go into err when
            // both have names.
            if (ok)
                return co;
            if (this.Kind == DocKind.Constitution)
                return co + 1;
            if (this.Names.Count > 0 && doc.Names.Count > 0)
            {
                if (err != null) err.AppendFormat("наименование '{0}' != '{1}'", this.Names[0], doc.Names[0]);
            }
            return -1;
        }

        /// <summary>
        /// Предварительный анализ на возможность создания документа
        /// </summary>
        public bool IsCorrect
        {
            get
            {
                // A document is worth creating when it has any property set, any name or a case
                // number. With none of those, only a constitution or the procurement standard type
                // qualifies.
                if (this.PropSets.Count > 0) return true;
                if (this.Names.Count > 0) return true;
                if (this.CaseNumber != null) return true;
                if (this.Typ == null) return false;
                if (this.Kind == DocKind.Constitution || this.Typ == "ЕДИНЫЙ ОТРАСЛЕВОЙ СТАНДАРТ ЗАКУПОК") return true;
                return false;
            }
        }

        /// <summary>
        /// Dispatches on the referent's type. A decree part uses its Owner decree. DocParseHelper
        /// fills the new document and returns false to reject it, in which case null is returned.
        /// Any other referent type also gives null.
        /// </summary>
        public static Document CreateDocument(Referent decree, bool checkCorrection=true)
        {
            Document doc = new Document();
            if (decree is DecreeReferent)
            {
                if (!DocParseHelper.CreateDocument(doc, decree as DecreeReferent, checkCorrection, false))
                    return null;
                return doc;
            }
            if(decree is DecreePartReferent)
            {
                if (!DocParseHelper.CreateDocument(doc, (decree as DecreePartReferent).Owner, checkCorrection, false))
                    return null;
                return doc;
            }
            if (decree is InstrumentReferent)
            {
                if (!DocParseHelper.CreateDocument(doc, (decree as InstrumentReferent), checkCorrection))
                    return null;
                return doc;
            }
            // A change referent is resolved through its OWNER slot. The recursive call uses the
            // default checkCorrection of true, whatever value was passed in here.
            if(decree is DecreeChangeReferent)
                return Document.CreateDocument(decree.GetSlotValue("OWNER") as Referent);
            return null;
            
        }
        /// <summary>
        /// Folds doc into this document. Scalar fields are only filled where they are empty here,
        /// while flags and status take doc's values when doc has them. Collections are united, with
        /// CalcEqualCoef or CanBeEquals deciding which entries are duplicates.
        /// </summary>
        internal void Merge(Document doc)
        {
            // The raw fields m_Year and m_Typ are copied, not the derived Year and Typ, so values
            // that were derived from sets do not become explicit.
            if (this.m_Year == 0) this.m_Year = doc.m_Year;
            if (this.m_Typ == null) this.m_Typ = doc.m_Typ;
            if (this.CaseNumber == null) this.CaseNumber = doc.CaseNumber;
            if (this.Part == null) this.Part = doc.Part;
            foreach (string a in doc.Appendixes)
            {
                if (a != null && !this.Appendixes.Contains(a))
                    this.Appendixes.Add(a);
            }
            // Names are added again through AddName. That recomputes their lemmas, may split off a
            // trailing part and may add a source name.
            foreach (string n in doc.Names)
            {
                if (!this.Names.Contains(n))
                    this.AddName(n, null);
            }
            foreach (string n in doc.SourceNames)
            {
                if (!this.m_SourceNames.Contains(n))
                    this.m_SourceNames.Add(n);
            }
            // Each incoming set is merged into the existing set with the highest strictly positive
            // search-mode score; on a tie the first one wins. If no existing set scores above 0,
            // the incoming set is appended.
            foreach (DocPropertySet ps in doc.PropSets)
            {
                int max = 0;
                DocPropertySet dps = null;
                foreach (DocPropertySet ps1 in this.PropSets)
                {
                    int k = ps1.CalcEqualCoef(ps, true);
                    if (k > max)
                    {
                        max = k;
                        dps = ps1;
                    }
                }
                if (dps != null) dps.Merge(ps);
                else
                    this.PropSets.Add(ps);
            }
            // Geo is only taken when it is unknown here, but the flags below are one-way: once doc
            // is expired or confidential, so is this document.
            if (this.Geo == null && doc.Geo != null) this.Geo = doc.Geo;
            if (doc.IsConfidentional) this.IsConfidentional = true;
            if (doc.IsExpired) this.IsExpired = true;
            // A non-empty status and a non-null status date from doc overwrite this document's
            // values, so the merged-in description wins on status.
            if (!string.IsNullOrEmpty(doc.StatusEx)) this.StatusEx = doc.StatusEx;
            if (doc.StatusDate != null) this.StatusDate = doc.StatusDate;
            foreach(KeyValuePair<string, string> kp in doc.Attrs)
            {
                if (!this.Attrs.ContainsKey(kp.Key)) this.Attrs.Add(kp.Key, kp.Value);
            }
            // Each incoming edition is merged into the first edition it is compatible with (score
            // ≥ 0). Otherwise it is added and the editions are re-sorted, which keeps the list
            // ordered.
            foreach (DocPropertySet e in doc.Editions)
            {
                bool ok = false;
                foreach (DocPropertySet ie in this.Editions)
                {
                    if (ie.CalcEqualCoef(e, false) >= 0)
                    {
                        ok = true;
                        ie.Merge(e);
                        break;
                    }
                }
                if (!ok)
                {
                    this.Editions.Add(e);
                    this.SortEditions();
                }
            }
            // Publication sources are never merged. One that CanBeEquals an existing source is
            // dropped; any other is added and the list re-sorted.
            foreach (PublicSource p in doc.PubSources)
            {
                bool ok = false;
                foreach (PublicSource pp in this.PubSources)
                {
                    if (pp.CanBeEquals(p))
                    {
                        ok = true;
                        break;
                    }
                }
                if (!ok)
                {
                    this.PubSources.Add(p);
                    this.SortPublicSources();
                }
            }
            // Programs are merged into the first program that CanBeEquals them, or appended.
            foreach (StateProgram p in doc.Programs)
            {
                StateProgram pp = null;
                foreach (StateProgram p1 in this.Programs)
                {
                    if (p1.CanBeEquals(p))
                    {
                        pp = p1;
                        break;
                    }
                }
                if (pp == null) this.Programs.Add(p);
                else pp.Merge(p);
            }
            // A replaced document is merged recursively into the first existing one with a
            // strictly positive score, or appended.
            foreach (Document d in doc.ReplacesDocs)
            {
                Document dd = null;
                foreach (Document dd1 in this.ReplacesDocs)
                {
                    if (dd1.CalcEqualCoef(d, false) > 0)
                    {
                        dd = dd1;
                        break;
                    }
                }
                if (dd == null) this.ReplacesDocs.Add(d);
                else dd.Merge(d);
            }
            // Additional types and classifiers are united as plain strings by exact value.
            foreach (string s in doc.AddTypes)
            {
                if (!this.m_AddTypes.Contains(s))
                    this.m_AddTypes.Add(s);
            }
            foreach (string s in doc.Classifics)
            {
                if (!this.m_Classifics.Contains(s))
                    this.m_Classifics.Add(s);
            }
            foreach (Document d in doc.ReplacesDocs)
            {
                bool ok = false;
                foreach (Document dd in this.ReplacesDocs)
                {
                    if (dd.CalcEqualCoef(d, false) > 0)
                    {
                        ok = true;
                        break;
                    }
                }
                if (!ok) this.ReplacesDocs.Add(d);
            }
        }

        /// <summary>
        /// Сериализовать всю информацию об объекте в XML-строку
        /// </summary>
        public string Serialize()
        {
            // Writes the XML into a StringBuilder, then passes it through CorrectXml, which
            // removes the declaration and escapes characters.
            StringBuilder tmp = new StringBuilder();
            using (System.Xml.XmlWriter xml = System.Xml.XmlWriter.Create(tmp))
            {
                this.Serialize(xml);
            }
            CorrectXml(tmp);
            return tmp.ToString();
        }
        public static void CorrectXml(StringBuilder res)
        {
            // This strips a leading XML declaration: when the second character is '?' and the
            // first '>' comes after position 10, everything up to and including that '>' is
            // removed.
            int i0 = res.ToString().IndexOf('>');
            if (i0 > 10 && res[1] == '?')
                res.Remove(0, i0 + 1);

            for (int i = 0; i < res.Length; i++)
            {
                char ch = res[i];
                int k = (int)ch;
                // Every char that is non-ASCII or a control character and is not Cyrillic becomes
                // a numeric reference with four hex digits. For example, 'é' (0xE9) becomes
                // "&#x00E9;", and a line feed becomes "&#x000A;". Cyrillic letters are left as raw
                // text.
                if (k >= 128 || k < 0x20)
                {
                    if (!LanguageHelper.IsCyrillicChar(ch))
                    {
                        // The reference replaces the character at i, and the loop then goes on
                        // inside the inserted reference. Its characters are all ASCII, so they are
                        // not processed a second time.
                        res.Remove(i, 1);
                        res.Insert(i, string.Format("&#x{0};", k.ToString("X04")));
                    }
                }
            }
        }
        /// <summary>
        /// Сериализовать в XML
        /// </summary>
        /// <param name="xml">Куда</param>
        public void Serialize(System.Xml.XmlWriter xml, string tagName = null)
        {
            // Zero, null, false and empty values are not written at all, so Deserialize leaves the
            // defaults in place. Nested replaced and other-part documents are written with the
            // default DOC tag.
            xml.WriteStartElement(tagName ?? "DOC");
            if (this.Id != 0)
                xml.WriteElementString("ID", this.Id.ToString());
            if (!string.IsNullOrEmpty(this.RepId))
                xml.WriteElementString("REP", this.RepId);
            if (this.TextHash != 0)
                xml.WriteElementString("TH", this.TextHash.ToString());
            if (this.BodyHash != 0)
                xml.WriteElementString("BH", this.BodyHash.ToString());
            if (this.m_Typ != null)
                xml.WriteElementString("TYP", Dratalix.Util.MiscHelper.CorrectXmlValue(this.m_Typ));
            if (this.m_Year != 0)
                xml.WriteElementString("YEAR", this.m_Year.ToString());
            if (this.Part != null)
                xml.WriteElementString("PART", this.Part);
            if (this.Appendixes.Count > 0)
                foreach (string app in this.Appendixes)
                {
                    if (app != null)
                        xml.WriteElementString("APPENDIX", app);
                }
            if (this.CaseNumber != null)
                xml.WriteElementString("CASE", this.CaseNumber);
            if (this.Geo != null)
                xml.WriteElementString("GEO", Dratalix.Util.MiscHelper.CorrectXmlValue(this.Geo));
            if (this.IsExpired)
                xml.WriteElementString("EXP", "true");
            if (!string.IsNullOrEmpty(this.StatusEx))
                xml.WriteElementString("STATUS", Dratalix.Util.MiscHelper.CorrectXmlValue(this.StatusEx));
            if (this.StatusDate != null)
                xml.WriteElementString("STATUSDATE", this.StatusDate.ToString());
            if (this.IsConfidentional)
                xml.WriteElementString("CONF", "true");
            if (this.BodyFileExtention != null)
                xml.WriteElementString("BODYEXT", this.BodyFileExtention);
            if (this.ExtAnchor != null)
                xml.WriteElementString("EA", this.ExtAnchor);
            if (this.UpdateDate != null)
                xml.WriteElementString("UD", UpdateDate.ToString());
            if (this.PropSets.Count > 0)
            {
                xml.WriteStartElement("PROPS");
                foreach (DocPropertySet pss in this.PropSets)
                    pss.Serialize(xml);
                xml.WriteEndElement();
            }
            // Each name is written as a NAM element holding the uppercase key, with its lemma list
            // in the LEM attribute. A null lemma has no attribute and reads back as null.
            foreach (KeyValuePair<string, string> kp in this.m_Names)
            {
                xml.WriteStartElement("NAM");
                if (kp.Value != null)
                    xml.WriteAttributeString("LEM", Dratalix.Util.MiscHelper.CorrectXmlValue(kp.Value));
                xml.WriteString(Dratalix.Util.MiscHelper.CorrectXmlValue(kp.Key));
                xml.WriteEndElement();
            }
            foreach (string s in this.m_SourceNames)
            {
                xml.WriteElementString("SNAM", Dratalix.Util.MiscHelper.CorrectXmlValue(s));
            }
            foreach (string s in this.m_AddTypes)
            {
                xml.WriteElementString("APPTYP", s);
            }
            foreach (string s in this.m_Classifics)
            {
                xml.WriteElementString("CLASS", s);
            }
            foreach (KeyValuePair<string, string> kp in this.Attrs)
            {
                xml.WriteStartElement("ATTR");
                xml.WriteAttributeString("NAM", kp.Key);
                xml.WriteAttributeString("VAL", kp.Value ?? "");
                xml.WriteEndElement();
            }
            if (this.Editions.Count > 0)
            {
                xml.WriteStartElement("EDITS");
                foreach (DocPropertySet e in this.Editions)
                {
                    e.Serialize(xml);
                }
                xml.WriteEndElement();
            }
            if (this.PubSources.Count > 0)
            {
                xml.WriteStartElement("PUBS");
                foreach (PublicSource ps in this.PubSources)
                {
                    ps.Serialize(xml);
                }
                xml.WriteEndElement();
            }
            if (this.Programs.Count > 0)
            {
                xml.WriteStartElement("PROGS");
                foreach (StateProgram p in this.Programs)
                {
                    p.Serialize(xml);
                }
                xml.WriteEndElement();
            }
            if (this.ReplacesDocs.Count > 0)
            {
                xml.WriteStartElement("REPLS");
                foreach (Document doc in this.ReplacesDocs)
                {
                    doc.Serialize(xml);
                }
                xml.WriteEndElement();
            }
            // Other-part documents are written only one level deep: before each one is written,
            // its own OtherPartDocs list is cleared, which changes that object.
            if (this.OtherPartDocs.Count > 0)
            {
                xml.WriteStartElement("OTHERPARTS");
                foreach (Document doc in this.OtherPartDocs)
                {
                    if (doc.OtherPartDocs.Count > 0)
                        doc.OtherPartDocs.Clear();
                    doc.Serialize(xml);
                }
                xml.WriteEndElement();
            }
            if (!string.IsNullOrEmpty(this.Comments))
                xml.WriteElementString("COMMENTS", Dratalix.Util.MiscHelper.CorrectXmlValue(this.Comments));
            if (this.BodyTruncated)
                xml.WriteElementString("BODYTRUNC", "true");
            if (this.TextTruncated)
                xml.WriteElementString("TEXTTRUNC", "true");
            xml.WriteEndElement();
        }
        /// <summary>
        /// Десериализовать из XML
        /// </summary>
        public void Deserialize(System.Xml.XmlNode xml, bool onlyForIndexing=false)
        {
            // Reads the child elements by local name and ignores unknown tags. Collections are
            // appended to, not cleared, so Deserialize should be called on a fresh object.
            // onlyForIndexing skips editions, publications, programs and replaced documents, and
            // is passed on to the property sets.
            foreach (System.Xml.XmlNode x in xml.ChildNodes)
            {
                if (x.LocalName == "TYP")
                    this.m_Typ = x.InnerText;
                else if (x.LocalName == "REP")
                    this.RepId = x.InnerText;
                else if (x.LocalName == "YEAR")
                {
                    int k;
                    if (int.TryParse(x.InnerText, out k))
                        this.m_Year = k;
                }
                else if (x.LocalName == "PART")
                    this.Part = x.InnerText;
                else if (x.LocalName == "APPENDIX")
                    this.Appendixes.Add(x.InnerText ?? "");
                else if (x.LocalName == "CASE")
                    this.CaseNumber = x.InnerText;
                else if (x.LocalName == "ID")
                {
                    int k;
                    if (int.TryParse(x.InnerText, out k))
                        this.Id = k;
                }
                else if (x.LocalName == "TH")
                {
                    int hash;
                    if (int.TryParse(x.InnerText, out hash))
                        this.TextHash = hash;
                }
                else if (x.LocalName == "BH")
                {
                    int hash;
                    if (int.TryParse(x.InnerText, out hash))
                        this.BodyHash = hash;
                }
                else if (x.LocalName == "NAM")
                {
                    string lem = null;
                    if (x.Attributes != null && x.Attributes["LEM"] != null)
                        lem = x.Attributes["LEM"].InnerText;
                    // Dictionary.Add throws on a duplicate key, so XML with two NAM elements
                    // carrying the same text fails here.
                    this.m_Names.Add(x.InnerText, lem);
                }
                else if (x.LocalName == "SNAM")
                    this.m_SourceNames.Add(x.InnerText);
                else if (x.LocalName == "APPTYP")
                    this.m_AddTypes.Add(x.InnerText);
                else if (x.LocalName == "CLASS")
                    this.m_Classifics.Add(x.InnerText);
                else if (x.LocalName == "GEO")
                    this.Geo = x.InnerText;
                else if (x.LocalName == "EXP")
                    this.IsExpired = x.InnerText == "true";
                else if (x.LocalName == "STATUS")
                    this.StatusEx = x.InnerText;
                else if (x.LocalName == "STATUSDATE")
                {
                    DocDate dd;
                    if (DocDate.TryParse(x.InnerText, out dd))
                        this.StatusDate = dd;
                }
                else if (x.LocalName == "CONF")
                    this.IsConfidentional = x.InnerText == "true";
                else if (x.LocalName == "BODYEXT")
                    this.BodyFileExtention = x.InnerText;
                else if (x.LocalName == "EA")
                    this.ExtAnchor = x.InnerText;
                else if (x.LocalName == "UD")
                {
                    DocDate dd;
                    if (DocDate.TryParse(x.InnerText, out dd))
                        this.UpdateDate = dd;
                }
                else if (x.LocalName == "BODYTRUNC")
                    this.BodyTruncated = true;
                else if (x.LocalName == "TEXTTRUNC")
                    this.TextTruncated = true;
                else if (x.LocalName == "PROPS")
                {
                    foreach (System.Xml.XmlNode xx in x.ChildNodes)
                    {
                        DocPropertySet ps = new DocPropertySet();
                        ps.Deserialize(xx, onlyForIndexing);
                        this.PropSets.Add(ps);
                    }
                }
                else if (x.LocalName == "OTHERPARTS")
                {
                    foreach (System.Xml.XmlNode xx in x.ChildNodes)
                    {
                        Document doc = new Document();
                        doc.Deserialize(xx);
                        this.OtherPartDocs.Add(doc);
                    }
                }
                else if (x.LocalName == "EDITS" && !onlyForIndexing)
                {
                    foreach (System.Xml.XmlNode xx in x.ChildNodes)
                    {
                        DocPropertySet ps = new DocPropertySet();
                        ps.Deserialize(xx);
                        this.Editions.Add(ps);
                    }

                }
                else if (x.LocalName == "PUBS" && !onlyForIndexing)
                {
                    foreach (System.Xml.XmlNode xx in x.ChildNodes)
                    {
                        PublicSource ps = PublicSource.Deserialize(xx);
                        if (ps != null) 
                            this.PubSources.Add(ps);
                    }

                }
                else if (x.LocalName == "PROGS" && !onlyForIndexing)
                {
                    foreach (System.Xml.XmlNode xx in x.ChildNodes)
                    {
                        StateProgram doc = new StateProgram();
                        doc.Deserialize(xx);
                        this.Programs.Add(doc);
                    }
                }
                else if (x.LocalName == "REPLS" && !onlyForIndexing)
                {
                    foreach (System.Xml.XmlNode xx in x.ChildNodes)
                    {
                        Document doc = new Document();
                        doc.Deserialize(xx);
                        this.ReplacesDocs.Add(doc);
                    }
                }
                else if (x.LocalName == "COMMENTS")
                    this.Comments = x.InnerText;
                else if (x.LocalName == "ATTR")
                {
                    // An ATTR element without NAM or VAL, or one with a name already present, is
                    // skipped without affecting the rest of the read.
                    try
                    {
                        this.Attrs.Add(x.Attributes["NAM"].Value, x.Attributes["VAL"].Value);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }
        /// <summary>
        /// SerializeEx and DeserializeEx work as a pair: the first wraps the document in an extra
        /// DOC element, and the second reads every DOC child of the given node.
        /// </summary>
        internal void SerializeEx(System.Xml.XmlWriter xml)
        {
            xml.WriteStartElement("DOC");
            this.Serialize(xml);
            xml.WriteEndElement();
        }
        internal void DeserializeEx(System.Xml.XmlNode xml)
        {
            foreach (System.Xml.XmlNode x in xml.ChildNodes)
            {
                if (x.Name == "DOC")
                    this.Deserialize(x);
            }
        }
        /// <summary>
        /// Parses the string with XmlDocument.LoadXml, which throws on malformed input, and reads
        /// from the root element.
        /// </summary>
        public void Deserialize(string str, bool onlyForIndexing=false)
        {
            System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
            xml.LoadXml(str);
            this.Deserialize(xml.DocumentElement, onlyForIndexing);
        }
        /// <summary>
        /// Null entries are written as empty DOC elements so that positions are preserved.
        /// DeserializeList turns every childless element back into null, which also happens to a
        /// document that had no fields to write.
        /// </summary>
        public static string SerializeList(List<Document> list)
        {
            StringBuilder tmp = new StringBuilder();
            using (System.Xml.XmlWriter xml = System.Xml.XmlWriter.Create(tmp))
            {
                xml.WriteStartElement("DOCS");
                if (list != null)
                {
                    foreach (Document d in list)
                    {
                        if (d != null)
                            d.Serialize(xml);
                        else
                            xml.WriteElementString("DOC", "");
                    }
                }
                xml.WriteEndElement();
            }
            Document.CorrectXml(tmp);
            return tmp.ToString();
        }
        public static List<Document> DeserializeList(string data)
        {
            // A null or empty string gives null rather than an empty list.
            if (string.IsNullOrEmpty(data))
                return null;
            List<Document> res = new List<Document>();
            System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
            xml.LoadXml(data);
            foreach (System.Xml.XmlNode x in xml.DocumentElement.ChildNodes)
            {
                if (x.ChildNodes.Count == 0)
                    res.Add(null);
                else
                {
                    Document doc = new Document();
                    doc.Deserialize(x);
                    res.Add(doc);
                }
            }
            return res;
        }
        /// <summary>
        /// Compares only the letters and digits, in order and case-sensitively, skipping every
        /// other character. So "а-б" equals "а б", two strings made only of punctuation are equal,
        /// and a null input is never equal to anything.
        /// </summary>
        public static bool IsTextsEqual(string text1, string text2)
        {
            if (text1 == null || text2 == null) return false;
            int i = 0; int j = 0;
            while (i < text1.Length || j < text2.Length)
            {
                for (; i < text1.Length; i++)
                {
                    if (char.IsLetterOrDigit(text1[i])) break;
                }
                for (; j < text2.Length; j++)
                {
                    if (char.IsLetterOrDigit(text2[j])) break;
                }
                if (i >= text1.Length || j >= text2.Length) break;
                if (text1[i] != text2[j]) return false;
                i++; j++;
            }
            return !(i < text1.Length || j < text2.Length);
        }
        /// <summary>
        /// Adds up the codes of letters and digits only, so the result ignores their order: "ab"
        /// and "ba" both give 97+98=195. A negative sum is negated, and null or empty text gives 0.
        /// </summary>
        public static int CalcTextHash(string txt)
        {
            if (string.IsNullOrEmpty(txt)) return 0;
            int hash = 0;
            foreach (char ch in txt)
            {
                if (char.IsLetterOrDigit(ch)) hash += (int)ch;
            }
            if (hash < 0) hash = -hash;
            return hash;
        }
        /// <summary>
        /// A plain sum of the byte values, so {1,2,3} gives 6 regardless of order. Null or empty
        /// input gives 0.
        /// </summary>
        public static int CalcBodyHash(byte[] body)
        {
            if (body == null || body.Length == 0) return 0;
            int hash = 0;
            foreach (byte b in body)
            {
                hash += ((int)b);
            }
            if (hash < 0) hash = -hash;
            return hash;
        }
        /// <summary>
        /// Orders first by year when both documents have one. Then, for each pair of property sets,
        /// by date when both dates are non-empty, and by registration number when both are
        /// positive; the first difference decides.
        /// </summary>
        public int CompareTo(Document other)
        {
            if (this.Year > 0 && other.Year > 0)
            {
                if (this.Year < other.Year) return -1;
                if (this.Year > other.Year) return 1;
            }
            if (this.PropSets.Count > 0 && other.PropSets.Count > 0)
            {
                foreach (DocPropertySet ps0 in this.PropSets)
                {
                    foreach (DocPropertySet ps1 in other.PropSets)
                    {
                        if (ps0.Date != null && !ps0.Date.IsEmpty && ps1.Date != null && !ps1.Date.IsEmpty)
                        {
                            int k = ps0.Date.CompareTo(ps1.Date);
                            if (k != 0) return k;
                        }
                        if (ps0.RegNumberInt > 0 && ps1.RegNumberInt > 0)
                        {
                            if (ps0.RegNumberInt < ps1.RegNumberInt) return -1;
                            if (ps0.RegNumberInt > ps1.RegNumberInt) return 1;
                        }
                    }
                }
            }
            // The final tie-break is string.Compare on the full display names, which compares by
            // the current culture.
            int r1 = string.Compare(this.ToString(false), other.ToString(false));
            if (r1 != 0) return r1;
            return 0;
        }

        /// <summary>
        /// Полный список реквизитов публикации документа в официальных источниках
        /// </summary>
        public List<PublicSource> GetPublicSourceList()
        {
            // Sorts the sources first. When the first source is IsCZ and there are editions, only
            // that one is kept; otherwise all of them are taken.
            List<PublicSource> res = new List<PublicSource>();
            this.SortPublicSources();
            if (this.PubSources.Count > 0 && this.PubSources[0].IsCZ && this.Editions.Count > 0)
                res.Add(this.PubSources[0]);
            else
                res.AddRange(this.PubSources);
            // If any MinjustRegistration is present, only the MinjustRegistration entries are
            // returned, and the sources of the editions are not added.
            bool ist = false;
            foreach (PublicSource pss in res)
            {
                if (pss is MinjustRegistration) ist = true;
            }
            if (ist)
            {
                for (int k = res.Count - 1; k >= 0; k--)
                {
                    if (!(res[k] is MinjustRegistration)) res.RemoveAt(k);
                }
                return res;
            }
            // Each edition's document adds its first sorted source when that is IsCZ or a
            // MinjustRegistration, and otherwise all of its sources.
            foreach (DocPropertySet e in this.Editions)
            {
                if (e.EditionDocument != null)
                {
                    e.EditionDocument.SortPublicSources();
                    if (e.EditionDocument.PubSources.Count > 0 && (e.EditionDocument.PubSources[0].IsCZ || e.EditionDocument.PubSources[0] is MinjustRegistration))
                        res.Add(e.EditionDocument.PubSources[0]);
                    else
                        res.AddRange(e.EditionDocument.PubSources);
                }
            }
            return res;
        }
        #region old
        /// <summary>
        /// Тип (ФЗ, УКАЗ)
        /// </summary>
        private string m_Typ;

        /// <summary>
        /// Documents for the other parts of the same act. They are serialized one level deep only.
        /// </summary>
        public List<Document> OtherPartDocs = new List<Document>();

        /// <summary>
        /// Приложения
        /// </summary>
        public List<string> Appendixes = new List<string>();

        /// <summary>
        /// Характеристики документа (УКАЗ)
        /// </summary>
        private List<DocPropertySet> m_PropSets = new List<DocPropertySet>();

        /// <summary>
        /// A processor with only the geo analyzer, built once in the static constructor and shared
        /// by all instances.
        /// </summary>
        private static Dratalix.Ner.Processor m_Proc;
        static Document()
        {
            m_Proc = ProcessorService.CreateEmptyProcessor();
            m_Proc.AddAnalyzer(new GeoAnalyzer());
        }

        /// <summary>
        /// Flags that mark the text or the body as truncated; they are written to XML only when
        /// true.
        /// </summary>
        public bool TextTruncated = false;
        public bool BodyTruncated = false;
        /// <summary>
        /// Фрагмент документа (если из него выделен только указанный кусок, то иначе null)
        /// </summary>
        public string Part { get; set; }

        /// <summary>
        /// Номер дела (если null, то номер неизвестен)
        /// </summary>
        public string CaseNumber { get; set; }

        // Географическая принадлежность
        public string Geo { get; set; }

        /// <summary>
        /// Утратил ли силу документ
        /// </summary>
        public bool IsExpired { get; set; }

        /// <summary>
        /// Конфиденциальный ли документ (false, если не указан)
        /// </summary>
        public bool IsConfidentional { get; set; }

        /// <summary>
        /// Состояние документа (не null слово, если null, то это действующая)
        /// </summary>
        public string StatusEx { get; set; }

        /// <summary>
        /// Дата состояния (null - неизвестно)
        /// </summary>
        public DocDate StatusDate;

        /// <summary>
        /// Когда последний раз обновлялся контент документа (null - неизвестно)
        /// </summary>
        public DocDate UpdateDate { get; set; }

        /// <summary>
        /// Источники опубликования текста документа
        /// </summary>
        private List<PublicSource> m_PubSources = new List<PublicSource>();
        private List<DocPropertySet> m_Editions = new List<DocPropertySet>();
        private List<StateProgram> m_Programs = new List<StateProgram>();
        private List<Document> m_ReplacedDocs = new List<Document>();
        /// <summary>
        /// Возможные другие имена документов (кроме основного), 
        /// ключ - для поиска (в верхнем регистре), значение - список лемм
        /// </summary>
        public Dictionary<string, string> m_Names = new Dictionary<string, string>();
        private List<string> m_SourceNames = new List<string>();
        /// <summary>
        /// Аттрибуты (могут быть для офиц-текстов)
        /// </summary>
        private Dictionary<string, string> m_Attrs = new Dictionary<string, string>();
        // Дополнительные типы (кроме основного, которое в m_Typ)
        internal List<string> m_AddTypes = new List<string>();
        // Отраслевые классификаторы
        internal List<string> m_Classifics = new List<string>();

        /// <summary>
        /// An external anchor, stored as given and round-tripped through the EA element.
        /// </summary>
        public string ExtAnchor;

        public int Id;
        public string RepId;
        public int TextHash;

        public string BodyFileExtention;
        public int BodyHash;


        public object Tag;

        /// <summary>
        /// Makes a deep copy through an XML round-trip. Tag is not serialized, so it is not copied,
        /// and if the round-trip throws the new document stays empty.
        /// </summary>
        public Document(Document src=null)
        {
            if (src != null)
            {
                try
                {
                    string txt = src.Serialize();
                    this.Deserialize(txt);
                }
                catch (Exception ex)
                {

                }
            }
        }
        // Тип (ФЗ, УКАЗ, ...)
        public string Typ 
        {
            // The explicit type wins; otherwise the type of the first property set is used, and
            // null when there are no sets.
            get
            { 
                if (this.m_Typ != null) return this.m_Typ;
                if (this.PropSets.Count > 0) return this.PropSets[0].Typ;
                return null;
            }
            set { this.m_Typ = value; }
        }
        public DocKind Kind
        {
            get
            {
                // The order of checks matters. Laws and codes are tested before contracts. A
                // ПОСТАНОВЛЕНИЕ, РЕШЕНИЕ or ОПРЕДЕЛЕНИЕ counts as Justice when it has a case
                // number, a justice publisher, or no publisher at all; otherwise it falls through
                // to the ДОГОВОР and ПРОЕКТ substring checks.
                string typ = this.Typ;
                if (typ == null) return DocKind.Undefined;
                if (typ == "КОНСТИТУЦИЯ") return DocKind.Constitution;
                if (typ.EndsWith("ЗАКОН") || typ == "КОДЕКС") return DocKind.Law;
                if (typ == "ПОСТАНОВЛЕНИЕ" || typ == "РЕШЕНИЕ" || typ == "ОПРЕДЕЛЕНИЕ")
                {
                    if (this.CaseNumber != null) return DocKind.Justice;
                    int k = 0;
                    foreach (DocPropertySet p in this.PropSets)
                    {
                        if (p.Publisher != null)
                        {
                            if (p.Publisher.IsJustice) return DocKind.Justice;
                            k++;
                        }
                    }
                    if (k == 0) return DocKind.Justice;
                }
                if (typ.Contains("ДОГОВОР")) return DocKind.Contract;
                if (typ.Contains("ПРОЕКТ")) return DocKind.Project;
                return DocKind.Undefined;
            }
        }
        /// <summary>
        /// Федерального ли это уровня?
        /// </summary>
        public bool IsFederal
        {
            get
            {
                // A document is federal when its own type, or any set's type, ends in ЗАКОН,
                // equals КОДЕКС or starts with ФЕДЕРАЛЬН, or when a set's publisher names contain
                // ПРЕЗИДЕНТ, or contain ПРАВИТЕЛЬСТВО with geo РОССИЯ (compared
                // case-insensitively).
                string typ = this.Typ;
                if (typ == "КОНСТИТУЦИЯ") return true;
                if (typ != null)
                {
                    if (typ.EndsWith("ЗАКОН") || typ == "КОДЕКС")
                        return true;
                    if (typ.StartsWith("ФЕДЕРАЛЬН")) return true;
                }
                foreach (DocPropertySet ps in this.PropSets)
                {
                    if ((typ = ps.Typ) != null)
                    {
                        if (typ.EndsWith("ЗАКОН") || typ == "КОДЕКС")
                            return true;
                        if (typ.StartsWith("ФЕДЕРАЛЬН")) return true;
                    }
                    if (ps.Publisher != null)
                    {
                        if (ps.Publisher.Names.Contains("ПРЕЗИДЕНТ")) return true;
                        if (ps.Publisher.Names.Contains("ПРАВИТЕЛЬСТВО") && string.Compare("РОССИЯ", ps.Publisher.Geo ?? "", true) == 0) return true;
                    }
                }
                return false;
            }
        }
       
        /// <summary>
        /// Общий год (для одного документа)
        /// </summary>
        public int Year
        {
            get
            {
                // The explicit year wins. Otherwise the common year of all dated sets is used:
                // 2010 and 2010 give 2010, 2010 and 2011 give 0, and no dated sets give 0.
                if (this.m_Year > 0) return this.m_Year;
                int k = 0;
                foreach (DocPropertySet ps in this.PropSets)
                {
                    if (ps.Date.Year > 0)
                    {
                        if (k == 0 || k == ps.Date.Year) k = ps.Date.Year;
                        else return 0;
                    }
                }
                return k;
            }
            set
            {
                this.m_Year = value;
            }
        }
        /// <summary>
        /// Характеристики документа (УКАЗ)
        /// </summary>
        public List<DocPropertySet> PropSets { get { return this.m_PropSets; } }
        /// <summary>
        /// Возможные другие имена документов (кроме основного)
        /// </summary>
        public List<string> Names { get { return new List<string>(this.m_Names.Keys); } }
        /// <summary>
        /// Возможные другие имена документов (кроме основного), которые в оригинале
        /// </summary>
        public List<string> SourceNames { get { return this.m_SourceNames; } }
        /// <summary>
        /// Аттрибуты (могут быть для офиц-текстов)
        /// </summary>
        public Dictionary<string, string> Attrs { get { return this.m_Attrs; } }

        /// <summary>
        /// Добавить имя документа (часть, указанная в конце имени, выделяется отдельно)
        /// </summary>
        public void AddName(string name, string srcName)
        {
            // Runs the name through the empty processor. A trailing "ЧАСТЬ <number>" sets Part and
            // is cut from the name, and a geo token that ends the name or precedes ЧАСТЬ is passed
            // over. For example, "НАЛОГОВЫЙ КОДЕКС ЧАСТЬ 2" yields Part "2" and the name
            // "НАЛОГОВЫЙ КОДЕКС".
            if (name == null) return;
            AnalysisResult ar = ProcessorService.EmptyProcessor.Process(new SourceOfAnalysis(name), null, null);
            if (ar != null)
            {
                for (Token t = ar.FirstToken; t != null; t = t.Next)
                {
                    if (t.GetReferent() is GeoReferent && (t.Next == null || t.Next.IsValue("ЧАСТЬ", null))) { }
                    else if (t.IsValue("ЧАСТЬ", null) && t.Next is NumberToken && t.Next.Next == null)
                    {
                        this.Part = (t.Next as NumberToken).Value.ToString();
                        if (t.BeginChar < name.Length)
                            name = name.Substring(0, t.BeginChar).Trim();
                    }
                }
            }
            if (string.IsNullOrEmpty(name)) return;
            // Without srcName, the original text becomes the source name and the key is
            // uppercased. With srcName given, the name is used as the key unchanged.
            if (srcName == null)
            {
                srcName = name;
                name = name.ToUpper();
            }
            // A new key gets its lemma list. The source name is recorded only when it is neither a
            // key nor a recorded source already, so an all-uppercase name adds no separate source
            // entry.
            if (!this.m_Names.ContainsKey(name))
                this.m_Names.Add(name, DocParseHelper.GetLemmasList(name));
            if (!string.IsNullOrEmpty(srcName) && !this.m_Names.ContainsKey(srcName) && !this.m_SourceNames.Contains(srcName))
                this.m_SourceNames.Add(srcName);
        }

        /// <summary>
        /// If any lemma is null, rebuilds the whole dictionary with recomputed lemmas, storing ""
        /// where none are found. Returns whether anything was rebuilt.
        /// </summary>
        internal bool _updateNameLemmas()
        {
            bool hasEmpty = false;
            foreach (KeyValuePair<string, string> kp in this.m_Names)
            {
                if (kp.Value == null) hasEmpty = true;
            }
            if (!hasEmpty) return false;
            Dictionary<string, string> names = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kp in this.m_Names)
                names.Add(kp.Key, DocParseHelper.GetLemmasList(kp.Key) ?? "");
            this.m_Names = names;
            return true;
        }

        /// <summary>
        /// Дополнительные типы (кроме основного, которое в m_Typ)
        /// </summary>
        public List<string> AddTypes { get { return this.m_AddTypes; } }
        /// <summary>
        /// Отраслевые классификаторы
        /// </summary>
        public List<string> Classifics { get { return this.m_Classifics; } }

        /// <summary>
        /// Комментарии, если они есть
        /// </summary>
        public string Comments { get; set; }

        /// <summary>
        /// Источники опубликования текста документа
        /// </summary>
        public List<PublicSource> PubSources { get { return this.m_PubSources; } }

        /// <summary>
        /// Добавить ссылку на источник публикации
        /// </summary>
        /// <param name="pub"></param>
        public void AddPublicSource(PublicSource pub)
        {
            // A null source, or one that CanBeEquals an existing source, is ignored. Otherwise the
            // source is added and the list re-sorted, so PubSources stays ordered.
            if (pub == null) return;
            foreach (PublicSource p in this.PubSources)
            {
                if (p.CanBeEquals(pub)) return;
            }
            this.PubSources.Add(pub);
            this.SortPublicSources();
        }

        /// <summary>
        /// A bubble sort by CompareTo that stops after the first pass without swaps. Equal elements
        /// keep their order, and it changes the list in place.
        /// </summary>
        internal void SortPublicSources()
        {
            for (int k = 0; k < this.m_PubSources.Count; k++)
            {
                bool ch = false;
                for (int j = 0; j < this.m_PubSources.Count - 1; j++)
                {
                    if (this.m_PubSources[j].CompareTo(this.m_PubSources[j + 1]) > 0)
                    {
                        PublicSource p = this.m_PubSources[j];
                        this.m_PubSources[j] = this.m_PubSources[j + 1];
                        this.m_PubSources[j + 1] = p;
                        ch = true;
                    }
                }
                if (!ch) break;
            }
        }
        /// <summary>
        /// Редакции 
        /// </summary>
        public List<DocPropertySet> Editions { get { return this.m_Editions; } }
        /// <summary>
        /// The same early-exit bubble sort, here applied to the editions.
        /// </summary>
        internal void SortEditions()
        {
            for (int k = 0; k < this.m_Editions.Count; k++)
            {
                bool ch = false;
                for (int j = 0; j < this.m_Editions.Count - 1; j++)
                {
                    if (this.m_Editions[j].CompareTo(this.m_Editions[j + 1]) > 0)
                    {
                        DocPropertySet p = this.m_Editions[j];
                        this.m_Editions[j] = this.m_Editions[j + 1];
                        this.m_Editions[j + 1] = p;
                        ch = true;
                    }
                }
                if (!ch) break;
            }
        }
        /// <summary>
        /// Если документ в тексте является государственной программой по утверждению чего-либо,
        /// то этот атрибут содержит характеристики этой программы
        /// </summary>
        public List<StateProgram> Programs { get { return m_Programs; } }

        /// <summary>
        /// Документы, которые были заменены данным документом. У таких документов нет заголовка, 
        /// который можно было би вычленить, но могут быть эквиваленты
        /// </summary>
        public List<Document> ReplacesDocs { get { return this.m_ReplacedDocs; } }

        #endregion
    }
}
