/*
 * Turns parsed legal-document structures into Russian reference text in a requested grammatical
 * case, writing into a caller's StringBuilder. OutDoc names a whole document, OutPart names a part
 * and the chain of its ancestors, and the two OutWords overloads describe a text range either by
 * sentence numbers or as quoted words or digits. All of them inflect through GetMorphVar, which
 * caches word forms in a static dictionary. OutNumberAsText spells ordinal numbers up to 99 from
 * three static word tables.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;

using Dratalix.Ner;
using Dratalix.Ner.Core;
using Dratalix.Morph;
using Dratalix.Npa.Doc;

namespace Dratalix.Npa.Constructor.Internal
{
    public static class GenHelper
    {
        /// <summary>
        /// Получить морфвариант слова
        /// </summary>
        /// <param name="word">Исходное главное слово</param>
        /// <param name="cas">Падеж</param>
        /// <param name="plural">Множественное ли число</param>
        public static string GetMorphVar(string word, MorphCase cas, bool plural)
        {
            // A null word yields null, which OutPart uses to detect part types that have no
            // Russian name.
            if (word == null)
                return null;
            // The cache key joins the uppercased word, the case's text form and a "_plur" suffix
            // for plural, so "часть" and "ЧАСТЬ" share an entry while singular and plural forms
            // are kept apart.
            string key = string.Format("{0}_{1}{2}", word.ToUpper(), cas.ToString(), (plural ? "_plur" : ""));
            string res;
            if (m_Morphs.TryGetValue(key, out res))
                return res;
            // The form is always requested for Russian, with number set from the plural flag.
            MorphBaseInfo mb = new MorphBaseInfo() { Case = cas, Language = MorphLang.RU };
            if (plural)
                mb.Number = MorphNumber.Plural;
            else
                mb.Number = MorphNumber.Singular;
            string var = MorphologyService.GetWordform(word.ToUpper(), mb);
            // When the morphology service finds no form, the input word is kept, so any non-null
            // word gives a non-null result.
            if (var == null)
                var = word;
            // Fresh and cached results are both lowercase; callers that need a capital letter, as
            // in the Constitution branch of OutDoc, raise it afterwards.
            res = var.ToLower();
            // Entries are only ever added, so the dictionary keeps every form requested while the
            // process runs.
            m_Morphs.Add(key, res);
            return res;
        }
        /// <summary>
        /// One shared processor, created once, splits text into tokens for both OutWords overloads;
        /// only token positions, kinds and lengths are read from its results.
        /// </summary>
        static Processor m_Proc0 = ProcessorService.CreateEmptyProcessor();

        /// <summary>
        /// Maps the key built in GetMorphVar to a lowercase word form.
        /// </summary>
        static Dictionary<string, string> m_Morphs = new Dictionary<string, string>();

        /// <summary>
        /// Writes a reference to the whole document in case cas, in one of four forms: a code, the
        /// Constitution, the document's own text form when it has neither type nor requisite sets,
        /// or type words followed by publisher, date, number, name and, when outPubSrcs is set,
        /// public sources. ignoreNames suppresses the quoted name in the last form only.
        /// </summary>
        public static void OutDoc(StringBuilder res, Document doc, MorphCase cas, bool outPubSrcs, bool ignoreNames = false)
        {
            // Codes are matched by the exact uppercase type string.
            if (doc.Typ == "КОДЕКС")
            {
                if (doc.Part != null)
                {
                    res.AppendFormat("{0} ", GetMorphVar("часть", cas, false));
                    OutNumberAsText(res, doc.Part, cas, false);
                    // The code's name depends on "часть N", so the rest of this branch switches to
                    // genitive: part 1 in nominative gives the inflected "часть" and the ordinal
                    // of 1, then the name in genitive.
                    cas = MorphCase.Genitive;
                }
                if (doc.Names.Count > 0)
                {
                    foreach (string n in doc.Names)
                    {
                        StringBuilder tmp = new StringBuilder();
                        bool rest = false;
                        // Words are inflected up to and including the word "КОДЕКС"; every word
                        // after it is copied in lowercase without inflection. For "ГРАЖДАНСКИЙ
                        // КОДЕКС" in genitive both words are inflected.
                        foreach (string w in n.Split(' '))
                        {
                            if (rest)
                                tmp.AppendFormat("{0} ", w.ToLower());
                            else
                            {
                                tmp.AppendFormat("{0} ", GetMorphVar(w, cas, false).ToLower());
                                if (w == "КОДЕКС")
                                    rest = true;
                            }
                        }
                        // Each word is followed by a space, so tmp always has a first character to
                        // capitalize.
                        tmp[0] = char.ToUpper(tmp[0]);
                        res.Append(tmp.ToString());
                        // Only the first name is used.
                        break;
                    }
                }
                // A missing Geo counts as Russia; the space left after the last name word
                // separates it from the country.
                if (doc.Geo == null || string.Compare(doc.Geo, "РОССИЯ", true) == 0)
                    res.AppendFormat("Российской Федерации");
            }
            else if (doc.Kind == DocKind.Constitution)
            {
                // GetMorphVar returns lowercase, so the first letter is raised back up here.
                res.AppendFormat("{0}", MiscHelper.ConvertFirstCharUpperAndOtherLower(GetMorphVar("КОНСТИТУЦИЯ", cas, false)));
                if (doc.Geo == null || string.Compare(doc.Geo, "РОССИЯ", true) == 0)
                    res.Append(" Российской Федерации");
            }
            else if (doc.Typ == null && doc.PropSets.Count == 0)
            {
                // With no type and no requisite sets there is nothing to inflect, so the
                // document's own text form is used.
                res.Append(doc.ToString(false));
            }
            else
            {
                // Pattern passed to every date output in this method.
                string dat = "D month YYYY года";
                StringBuilder typ = new StringBuilder();
                // Without a type the document is called a draft: "ПРОЕКТ" inflected in cas, then
                // "документа".
                if (doc.Typ == null)
                {
                    typ.Append(GetMorphVar("ПРОЕКТ", cas, false).ToLower());
                    typ.Append(" документа");
                }
                else
                {
                    // Every word of the type is inflected in cas and followed by a space.
                    foreach (string w in doc.Typ.Split(' '))
                    {
                        typ.AppendFormat("{0} ", GetMorphVar(w, cas, false).ToLower());
                    }
                }
                res.Append(typ.ToString());
                if (doc.PropSets.Count == 1)
                {
                    // Publishers are written in their genitive spelling when one is set, else by
                    // their own text form.
                    if (doc.PropSets[0].Publisher != null)
                        res.AppendFormat(" {0}", doc.PropSets[0].Publisher.GenetiveSpelling ?? doc.PropSets[0].Publisher.ToString());
                    if (!doc.PropSets[0].Date.IsEmpty)
                        res.AppendFormat(" от {0}", doc.PropSets[0].Date.ToString(dat, true));
                    // The number is joined to "№" by a non-breaking space.
                    if (doc.PropSets[0].RegNumber != null)
                        res.AppendFormat(" №{0}{1}", '\u00A0', doc.PropSets[0].RegNumber);
                }
                else if (doc.PropSets.Count > 1)
                {
                    // The three flags describe all requisite sets at once: dats means every date
                    // equals the first, non-empty one; nums means every registration number equals
                    // the first, including all being null; pubs means every set has a publisher.
                    // With two or more sets the loop runs at least once, so each flag is really
                    // checked.
                    bool dats = true;
                    bool nums = true;
                    bool pubs = true;
                    for (int i = 1; i < doc.PropSets.Count; i++)
                    {
                        if (doc.PropSets[i].Date != doc.PropSets[0].Date || doc.PropSets[0].Date.IsEmpty)
                            dats = false;
                        if (doc.PropSets[i].RegNumber != doc.PropSets[0].RegNumber)
                            nums = false;
                        if (doc.PropSets[i].Publisher == null || doc.PropSets[0].Publisher == null)
                            pubs = false;
                    }
                    // A contract whose parties all have publishers and share one number is written
                    // as a list of parties. For three sets this gives " между A, B и C", then the
                    // first set's date and number.
                    if ((doc.Kind == DocKind.Contract) && pubs && nums)
                    {
                        for (int i = 0; i < doc.PropSets.Count; i++)
                        {
                            if (i == 0)
                                res.Append(" между ");
                            else if ((i + 1) < doc.PropSets.Count)
                                res.Append(", ");
                            else
                                res.Append(" и ");
                            res.Append(doc.PropSets[i].Publisher.GenetiveSpelling ?? doc.PropSets[i].Publisher.ToString());
                        }
                        if (!doc.PropSets[0].Date.IsEmpty)
                            res.AppendFormat(" от {0}", doc.PropSets[0].Date.ToString(dat, true));
                        if (doc.PropSets[0].RegNumber != null)
                            res.AppendFormat(" №{0}{1}", '\u00A0', doc.PropSets[0].RegNumber);
                    }
                    else
                    {
                        // comm stays true while the current set has written nothing; a comma goes
                        // before a set only if the set before it wrote something, so sets without
                        // requisites add no commas.
                        bool comm = false;
                        for (int i = 0; i < doc.PropSets.Count; i++)
                        {
                            if (i > 0 && !comm)
                                res.Append(',');
                            comm = true;
                            DocPropertySet ps = doc.PropSets[i];
                            if (ps.Publisher != null)
                            {
                                res.AppendFormat(" {0}", ps.Publisher.GenetiveSpelling ?? ps.Publisher.ToString());
                                comm = false;
                            }
                            // Per-set dates are written only when they differ; a common date is
                            // written once after the loop.
                            if (!dats && !doc.PropSets[i].Date.IsEmpty)
                            {
                                res.AppendFormat(" от {0}", doc.PropSets[i].Date.ToString(dat, true));
                                comm = false;
                            }
                            if (doc.PropSets[i].RegNumber != null)
                            {
                                res.AppendFormat(" №{0}{1}", '\u00A0', doc.PropSets[i].RegNumber);
                                comm = false;
                                // A number shared by all sets is written once, at the first set
                                // that has it, and the loop stops there, so publishers of later
                                // sets are not written.
                                if (nums)
                                {
                                    break;
                                }
                            }
                        }
                        // With a common date this adds it once at the end: publishers A and B,
                        // date d and numbers 1 and 2 give " A №1, B №2 от d".
                        if (!doc.PropSets[0].Date.IsEmpty & dats)
                            res.AppendFormat(" от {0}", doc.PropSets[0].Date.ToString(dat, true));
                    }
                }
                if (!ignoreNames)
                {
                    // Only the first entry is quoted: a source name when there is one, else the
                    // first name.
                    if (doc.SourceNames.Count > 0)
                    {
                        foreach (string n in doc.SourceNames)
                        {
                            res.AppendFormat(" «{0}»", n);
                            break;
                        }
                    }
                    else
                    {
                        foreach (string n in doc.Names)
                        {
                            res.AppendFormat(" «{0}»", n);
                            break;
                        }
                    }
                }
                // Public sources, when there are any and their joined text is not null, are added
                // in parentheses.
                if (outPubSrcs)
                {
                    List<PublicSource> pubs = doc.GetPublicSourceList();
                    if (pubs != null && pubs.Count > 0)
                    {
                        string src = PublicSource.ToStringList(pubs, true, "№", true);
                        if (src != null)
                            res.AppendFormat(" ({0})", src);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a reference to part dp in case cas, followed by the genitive chain of its
        /// ancestors up to curParent, so the reference stays relative to curParent; nothing is
        /// written when dp is curParent. When addi holds further parts, their numbers follow dp's
        /// and the type word takes the plural form.
        /// </summary>
        public static void OutPart(StringBuilder res, DocPart dp, DocPart curParent, MorphCase cas, List<DocPart> addi = null)
        {
            if (dp == curParent)
                return;
            string typ = DocPart.TypToRusString(dp.Typ, false);
            // A type with no Russian name gives null here; documents and subdocuments then fall
            // back to their quoted name or "НПА", and other types write no type word.
            string w = GetMorphVar(typ, cas, addi != null && addi.Count > 0);
            if (w != null)
                res.Append(w);
            else if (dp.Typ == DocPartTyp.Document || dp.Typ == DocPartTyp.Subdocument)
            {
                if (dp.Name != null)
                    res.AppendFormat("«{0}»", dp.Name);
                else
                    res.Append("НПА");
            }
            if (dp.Number != null)
            {
                res.Append(" ");
                OutPartNumber(res, dp, cas, false);
                if (addi != null)
                {
                    // A single extra numbered part is joined with " и "; otherwise each extra
                    // number gets ", " and the last one " и ", so dp 1 with extras 2 and 3 gives
                    // "1, 2 и 3".
                    if (addi.Count == 1 && addi[0].Number != null)
                    {
                        res.Append(" и ");
                        OutPartNumber(res, addi[0], cas, false);
                    }
                    else
                    {
                        for (int i = 0; i < addi.Count; i++)
                        {
                            res.Append((i < (addi.Count - 1) ? ", " : " и "));
                            OutPartNumber(res, addi[i], cas, false);
                        }
                    }
                }
            }
            else if ((dp.Typ == DocPartTyp.Subdocument || dp.Typ == DocPartTyp.Appendix) && dp.Name != null)
                res.AppendFormat(" «{0}»", dp.Name);
            // Ancestors are written in genitive singular with their numbers. The walk ends at
            // curParent, at a document or subdocument (which is not written), or after the first
            // clause, chapter or section ancestor; such an ancestor inside an appendix other than
            // curParent does not end it, so the appendix is named too.
            DocPart p = dp.Parent;
            for (; p != null && p != curParent; p = p.Parent)
            {
                if (p.Typ == DocPartTyp.Subdocument || p.Typ == DocPartTyp.Document)
                    break;
                res.AppendFormat(" {0}", GetMorphVar(DocPart.TypToRusString(p.Typ, false), MorphCase.Genitive, false));
                if (p.Number != null)
                {
                    res.Append(' ');
                    OutPartNumber(res, p, MorphCase.Genitive, false);
                }
                if (p.Typ == DocPartTyp.Clause || p.Typ == DocPartTyp.Chapter || p.Typ == DocPartTyp.Section)
                {
                    if (p.Parent != null && p.Parent.Typ == DocPartTyp.Appendix && p.Parent != curParent)
                        continue;
                    break;
                }
            }
        }

        /// <summary>
        /// Indents and document parts with an integer number are spelled as ordinal words. Other
        /// parts use SourceNumber when set, else Number, and a single lowercase letter is quoted,
        /// as in «а». A part with neither number writes nothing.
        /// </summary>
        private static void OutPartNumber(StringBuilder res, DocPart part, MorphCase cas, bool plural)
        {
            int n;
            if ((part.Typ == DocPartTyp.Indention || part.Typ == DocPartTyp.Docpart) && int.TryParse(part.Number ?? "", out n))
            {
                OutNumberAsText(res, part.Number, cas, plural);
                return;
            }
            string num = part.SourceNumber ?? part.Number;
            if (num == null)
                return;
            if (num.Length == 1 && char.IsLetter(num[0]) && char.IsLower(num[0]))
                res.AppendFormat("«{0}»", num);
            else
                res.Append(num);
        }

        /// <summary>
        /// Spells an integer from 1 to 99 as an ordinal in case cas; text that is not an integer,
        /// and numbers of 100 and above, are written as given.
        /// </summary>
        static void OutNumberAsText(StringBuilder res, string num, MorphCase cas, bool plural)
        {
            int n;
            if (!int.TryParse(num, out n))
            {
                res.Append(num);
                return;
            }
            if (n >= 100)
            {
                res.Append(num);
                return;
            }
            // Up to 20 the ordinal comes straight from m_Nums, indexed by the number itself.
            if (n <= 20)
            {
                res.Append(GetMorphVar(m_Nums[n], cas, plural));
                return;
            }
            // Larger numbers split into tens and units: 45 gives des 4 and ed 5, written as
            // m_Des1[4] as stored followed by the inflected m_Nums[5]; 30 has no units and uses
            // the inflected m_Des[3] alone.
            int ed = n % 10;
            int des = n / 10;
            if (ed > 0)
                res.AppendFormat("{0} {1}", m_Des1[des], GetMorphVar(m_Nums[ed], cas, plural));
            else
                res.Append(GetMorphVar(m_Des[des], cas, plural));
        }

        /// <summary>
        /// Ordinal words indexed by their value from 1 to 20; entry 0 is empty.
        /// </summary>
        static string[] m_Nums = new string[]{ "", "ПЕРВЫЙ", "ВТОРОЙ", "ТРЕТИЙ", "ЧЕТВЕРТЫЙ", "ПЯТЫЙ",
            "ШЕСТОЙ", "СЕДЬМОЙ", "ВОСЬМОЙ", "ДЕВЯТЫЙ", "ДЕСЯТЫЙ", "ОДИННАДЦАТЫЙ", "ДВЕНАДЦАТЫЙ", "ТРИНАДЦАТЫЙ", "ЧЕТЫРНАДЦАТЫЙ", "ПЯТНАДЦАТЫЙ", 
            "ШЕСТНАДЦАТЫЙ", "СЕМНАДЦАТЫЙ", "ВОСЕМНАДЦАТЫЙ", "ДЕВЯТНАДЦАТЫЙ", "ДВАДЦАТЫЙ" };

        /// <summary>
        /// Ordinal words for whole tens, indexed by the tens digit.
        /// </summary>
        static string[] m_Des = new string[]{ "", "ДЕСЯТЫЙ", "ДВАДЦАТЫЙ", "ТРИДЦАТЫЙ", "СОРОКОВОЙ", 
            "ПЯТИДЕСЯТЫЙ", "ШЕСТИДЕСЯТЫЙ", "СЕМИДЕСЯТЫЙ", "ВОСЬМИДЕСЯТЫЙ", "ДЕВЯНОСТЫЙ" };

        /// <summary>
        /// Cardinal tens, written before the ordinal unit in compound numbers without inflection.
        /// </summary>
        static string[] m_Des1 = new string[]{ "", "ДЕСЯТЬ", "ДВАДЦАТЬ", "ТРИДЦАТЬ", "СОРОК", 
            "ПЯТЬДЕСЯТ", "ШЕСТЬДЕСЯТ", "СЕМЬДЕСЯТ", "ВОСЕМЬДЕСЯТ", "ДЕВЯНОСТО" };

        /// <summary>
        /// Describes the inclusive range begin..end of text inside part dp: by sentence numbers
        /// when the range starts and ends on sentence boundaries, else as quoted words through the
        /// other overload. The part's text is tokenized alone, so token offsets are relative to
        /// dp.BeginChar, and begin and end must hit a token start and a token end exactly;
        /// otherwise an error marker is written.
        /// </summary>
        public static void OutWords(StringBuilder res, DocPart dp, DocPart curParent, string text, int begin, int end, MorphCase cas)
        {
            // EndChar is inclusive, hence the +1.
            string str = text.Substring(dp.BeginChar, dp.EndChar + 1 - dp.BeginChar);
            AnalysisResult ar = m_Proc0.Process(new SourceOfAnalysis(str), null);
            Token tb = null;
            Token te;
            if (ar != null)
            {
                for (Token t = ar.FirstToken; t != null; t = t.Next)
                {
                    if (t.BeginChar == (begin - dp.BeginChar))
                    {
                        tb = t;
                        break;
                    }
                }
            }
            if (tb == null)
            {
                res.AppendFormat("??? [ошибка: не найдено начало участка] ");
                return;
            }
            te = null;
            for (Token t = tb; t != null; t = t.Next)
            {
                if (t.EndChar == (end - dp.BeginChar))
                {
                    te = t;
                    break;
                }
            }
            if (te == null)
            {
                res.AppendFormat("??? [ошибка: не найдено окончание участка] ");
                return;
            }
            // The range counts as whole sentences when its first token can start a sentence and
            // the token after its last one either does not exist or can start one too.
            if (MiscHelper.CanBeStartOfSentence(tb) && (te.Next == null || MiscHelper.CanBeStartOfSentence(te.Next)))
            {
                // Leading numbers and tokens of up to two characters before the range are skipped,
                // so counting begins at the first longer word or at the range itself.
                Token t = ar.FirstToken;
                for (; t != null; t = t.Next)
                {
                    if (t.EndChar >= tb.BeginChar)
                        break;
                    if (!(t is NumberToken) && t.LengthChar > 2)
                        break;
                }
                // n grows by one for each token that can start a sentence, from that point up to
                // and including the range's first token; it is the sentence number printed.
                int n = 1;
                for (; t != null; t = t.Next)
                {
                    if (t.BeginChar > tb.BeginChar)
                        break;
                    if (MiscHelper.CanBeStartOfSentence(t))
                        n++;
                }
                // n1 continues from the token after the range start and counts further sentence
                // starts before the range's last token, giving how many sentences the range spans.
                int n1 = 1;
                for (; t != null; t = t.Next)
                {
                    if (t.EndChar >= te.EndChar)
                        break;
                    if (MiscHelper.CanBeStartOfSentence(t))
                        n1++;
                }
                // One sentence gives the singular form and n; two give "n и n+1", so n=3 gives "3
                // и 4"; three or more give n and n+n1 joined by a hyphen.
                res.AppendFormat("{0} {1}", GetMorphVar("предложение", cas, n1 > 1), n);
                if (n1 == 2)
                    res.AppendFormat(" и {0}", n + 1);
                else if (n1 > 2)
                    res.AppendFormat("-{0}", n + n1);
            }
            else
                OutWords(res, text.Substring(begin, end + 1 - begin), cas);
        }

        /// <summary>
        /// Names a text as digits or words in case cas, followed by the trimmed text in guillemets.
        /// Digit tokens add their character count and every other token except a period counts as
        /// one word: "15" gives count 2 and num 0, so the plural of "цифра"; "п. 15" counts as
        /// words; no tokens at all give the singular "слово".
        /// </summary>
        public static void OutWords(StringBuilder res, string text, MorphCase cas)
        {
            int num = 0;
            int count = 0;
            AnalysisResult ar = m_Proc0.Process(new SourceOfAnalysis(text), null);
            for (Token t = ar == null ? null : ar.FirstToken; t != null; t = t.Next)
            {
                if (t is NumberToken && (t as NumberToken).Typ == NumberSpellingType.Digit)
                    count += t.LengthChar;
                else if (!t.IsChar('.'))
                    num++;
            }
            if (count > 0 && num == 0)
                res.Append(GetMorphVar("цифра", cas, count > 1));
            else
                res.Append(GetMorphVar("слово", cas, num + count > 1));
            res.AppendFormat(" «{0}»", text == null ? "?" : text.Trim());
        }
    }
}
