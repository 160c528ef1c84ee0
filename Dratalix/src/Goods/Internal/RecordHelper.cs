/*
 * Turns one line of a goods record (quantity, classifier code, packing, price, manufacturer, name
 * or characteristics) into atoms in the record's Molecule, choosing a parsing route by the
 * record's Typ. Process is the only public entry besides the text cleaner. It runs one of several
 * shared static processors over the source text, then hands the resulting tokens to the two
 * _analize overloads. The token overload walks nested referents and turns good attributes into
 * atoms, and the referent overload handles countries and organizations. Each atom is first passed
 * through the optional AtomsCash, and the atom it returns is the one stored with its text span and
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Dratalix.Ner;
using Dratalix.Ner.Core;
using Dratalix.Ner.Goods;

namespace Dratalix.Goods.Internal
{
    /// <summary>
    /// Holds processors that the static constructor builds once and that every call then shares; no
    /// per-instance state exists.
    /// </summary>
    static class RecordHelper
    {
        static Atom m_AtomCount;
        static Atom m_AtomPrice;
        /// <summary>
        /// Processor for goods-related entities; Process uses it for record types that have no
        /// dedicated branch, except Chars.
        /// </summary>
        static Processor m_ProcGood;
        /// <summary>
        /// Processor for good attributes; it serves Chars records and also the numbers-only second
        /// pass over Name records.
        /// </summary>
        static Processor m_ProcAttr;
        /// <summary>
        /// Empty processor used only to tokenize "value+unit" strings so two dimensions can be
        /// normalized and compared.
        /// </summary>
        static Processor m_Proc0;
        /// <summary>
        /// Full default processor; only the manufacturer branch uses it, so organizations and geo
        /// entities get recognized.
        /// </summary>
        static Processor m_Proc1;
        /// <summary>
        /// Has only the money analyzer added, so price text yields money referents or plain number
        /// tokens.
        /// </summary>
        static Processor m_ProcPrice;
        /// <summary>
        /// Left empty, so it only tokenizes; the count and classifier-code branches read the raw
        /// number tokens it produces.
        /// </summary>
        static Processor m_ProcCount;
        static Processor m_ProcPacking;
        /// <summary>
        /// Runs once before first use; all processors must exist before Process can be called.
        /// </summary>
        static RecordHelper()
        {
            m_AtomCount = new Atom();
            m_AtomCount.Normals.Add("КОЛИЧЕСТВО");
            m_AtomCount.Attrs.Add("count");
            m_AtomCount.Attrs.Add("numeric");
            m_AtomPrice = new Atom();
            m_AtomPrice.Normals.Add("ЦЕНА");
            m_AtomPrice.Attrs.Add("price");
            m_AtomPrice.Attrs.Add("numeric");
            m_ProcGood = ProcessorService.CreateSpecificProcessor("GOODS");
            m_ProcAttr = ProcessorService.CreateSpecificProcessor("GOODSATTR");
            m_Proc0 = ProcessorService.CreateEmptyProcessor();
            m_Proc1 = ProcessorService.CreateProcessor();
            m_ProcPrice = ProcessorService.CreateEmptyProcessor();
            m_ProcPrice.AddAnalyzer(new Dratalix.Ner.Money.MoneyAnalyzer());
            m_ProcCount = ProcessorService.CreateEmptyProcessor();
            m_ProcPacking = ProcessorService.CreateSpecificProcessor("MEASURE");
        }
        /// <summary>
        /// Collapses each run of whitespace into one space, drops other control characters below
        /// code 32, and trims the ends. For example "a\t\n b" becomes "a b". Null input gives null.
        /// </summary>
        public static string _correctText(string txt)
        {
            if (txt == null)
                return null;
            StringBuilder tmp = new StringBuilder();
            foreach (char ch in txt)
            {
                // The whitespace test comes before the control-character test, so tabs and line
                // breaks turn into spaces instead of being dropped.
                if (char.IsWhiteSpace(ch))
                {
                    // A space is appended only when the previous output character is not already a
                    // space; this is how runs collapse.
                    if (tmp.Length > 0 && tmp[tmp.Length - 1] == ' ')
                    {
                    }
                    else
                        tmp.Append(' ');
                }
                else if (ch < 32)
                {
                    continue;
                }
                else
                    tmp.Append(ch);
            }
            return tmp.ToString().Trim();
        }
        /// <summary>
        /// Fills r.Molecule from r.SourceText according to r.Typ. cash receives every new atom and
        /// may be null in the count, code, packing and price branches. globalCash supplies the
        /// ontology to the goods and attribute processors. baseNoun limits which keywords inside a
        /// goods referent are read for Chars records.
        /// </summary>
        public static void Process(GoodItem r, AtomsCash cash, AtomsCash globalCash, string baseNoun = null)
        {
            if (string.IsNullOrEmpty(r.SourceText))
                return;
            // A record that already has atoms is left untouched, so calling Process twice does not
            // add duplicates.
            if (r.Molecule.Count > 0)
                return;
            if (r.Typ == GoodItemType.Count)
            {
                // Quantity branch: parse a number with a unit postfix first, or fall back to a
                // bare real number followed by free text.
                AnalysisResult ar0 = m_ProcCount.Process(new SourceOfAnalysis(r.SourceText), null, null);
                if (ar0 == null)
                    return;
                Atom a = new Atom();
                a.Attrs.Add("numeric");
                a.Attrs.Add("count");
                a.Normals.Add("КОЛИЧЕСТВО");
                NumberExToken b = NumberHelper.TryParseNumberWithPostfix(ar0.FirstToken);
                string v = null;
                // Retry only when a slash or backslash appears after position 0, with those
                // characters changed to spaces, so text where a slash blocked the postfix parse
                // gets one more try.
                if (b == null && (r.SourceText.IndexOf('/') > 0 || r.SourceText.IndexOf('\\') > 0))
                {
                    ar0 = m_ProcCount.Process(new SourceOfAnalysis(r.SourceText.Replace('/', ' ').Replace('\\', ' ')), null, null);
                    b = NumberHelper.TryParseNumberWithPostfix(ar0.FirstToken);
                }
                if (b != null)
                {
                    // Zero or negative amounts give no value, so no atom is added.
                    if (b.RealValue > 0)
                    {
                        // The unit types of the parsed number become the atom's Additional text,
                        // and the value is stored as the Parameter string.
                        a.Additional = NumberExToken.ExTypToString(b.ExTyp, b.ExTyp2);
                        v = Dratalix.Util.MiscHelper.OutDouble(b.RealValue);
                    }
                }
                else
                {
                    NumberToken n = NumberHelper.TryParseRealNumber(ar0.FirstToken, false, false);
                    if (n != null && n.RealValue > 0)
                    {
                        // With a bare number, the text after it becomes the unit. For example "5
                        // упак." becomes "УПАК." after upper-casing and then "УПАК" after the
                        // trailing dot is cut. It is kept only if shorter than 20 characters.
                        if (n.EndToken.Next != null)
                        {
                            string str = r.SourceText.Substring(n.EndToken.Next.BeginChar).Trim().ToUpper();
                            if (str.EndsWith("."))
                                str = str.Substring(0, str.Length - 1);
                            if (str.Length < 20)
                                a.Additional = str;
                        }
                        v = Dratalix.Util.MiscHelper.OutDouble(n.RealValue);
                    }
                }
                if (v != null)
                {
                    // cash.Add may hand back a different atom or null; the returned one is stored,
                    // and null means nothing is recorded.
                    if (cash != null) a = cash.Add(a);
                    if (a != null) r.Molecule.Add(new AtomInRecord() { Atom = a, Parameter = v, TextFragment = r.SourceText, BeginChar = 0, EndChar = r.SourceText.Length - 1 });
                }
            }
            else if (r.Typ == GoodItemType.Okpd)
            {
                StringBuilder tmp = new StringBuilder();
                int cou = 0;
                // Classifier-code branch: joins the leading run of number tokens and dots and
                // stops at the first other token.
                AnalysisResult ar = m_ProcCount.Process(new SourceOfAnalysis(r.SourceText), null, null);
                for (Token t = ar.FirstToken; t != null; t = t.Next)
                {
                    if (t is NumberToken)
                        tmp.Append(t.GetSourceText());
                    else if (t.IsChar('.'))
                    {
                        tmp.Append('.');
                        cou++;
                    }
                    else
                        break;
                }
                if (cou == 3)
                {
                    Atom a = new Atom();
                    a.Attrs.Add("specification");
                    a.Normals.Add("ОКПД");
                    if (cash != null) a = cash.Add(a);
                    if (a != null) r.Molecule.Add(new AtomInRecord() { Atom = a, Parameter = tmp.ToString(), TextFragment = r.SourceText, BeginChar = 0, EndChar = r.SourceText.Length - 1 });
                }
            }
            else
            {
                // Gost records produce no atoms.
                if (r.Typ == GoodItemType.Gost)
                    return;
                // Chars records also pass through the packing scan below and then fall through to
                // the general branch; Packing records return after it.
                if (r.Typ == GoodItemType.Packing || r.Typ == GoodItemType.Chars)
                {
                    // First pass: the first measure that looks like packaging becomes a single
                    // packaging atom, and the loop breaks after it.
                    AnalysisResult ar = m_ProcPacking.Process(new SourceOfAnalysis(r.SourceText), null, null);
                    for (Token t = ar.FirstToken; t != null; t = t.Next)
                    {
                        Dratalix.Ner.Measure.MeasureReferent mr = t.GetReferent() as Dratalix.Ner.Measure.MeasureReferent;
                        if (mr == null)
                            continue;
                        bool ok = false;
                        // A measure qualifies when it has units and is a weight or volume, or when
                        // it is the first token of a Packing record, or when its NAME contains one
                        // of the listed container words.
                        if (mr.Units.Count > 0 && (mr.Kind == Dratalix.Ner.Measure.MeasureKind.Weight || mr.Kind == Dratalix.Ner.Measure.MeasureKind.Volume))
                            ok = true;
                        else if (t == ar.FirstToken && r.Typ == GoodItemType.Packing)
                            ok = true;
                        else
                        {
                            string na = mr.GetStringValue("NAME");
                            if (na != null)
                            {
                                if (na.Contains("УПАКОВКА") || na.Contains("ФАСОВКА") || na.Contains("ПАКЕТ") || na.Contains("ЯЩИК")
                                    || na.Contains("КОНТЕЙНЕР") || na.Contains("КОРОБКА"))
                                    ok = true;
                            }
                        }
                        if (!ok)
                            continue;
                        Atom a = new Atom();
                        a.Attrs.Add("packaging");
                        a.Normals.Add("ФАСОВКА");
                        if (cash != null) a = cash.Add(a);
                        if (a != null) r.Molecule.Add(new AtomInRecord() { Atom = a, Parameter = mr.ToStringEx(true, null, 0), TextFragment = r.SourceText, BeginChar = t.BeginChar, EndChar = t.EndChar });
                        break;
                    }
                    // Second pass, over a fresh plain tokenization: noun phrases whose head word
                    // is a container noun from the list become packaging atoms named by the phrase
                    // text.
                    ar = m_ProcCount.Process(new SourceOfAnalysis(r.SourceText), null, null);
                    for (Token t = ar.FirstToken; t != null; t = t.Next)
                    {
                        NounPhraseToken npt = NounPhraseHelper.TryParse(t, NounPhraseParseAttr.AdjectiveCanBeLast | NounPhraseParseAttr.ParsePreposition, 0, null);
                        if (npt == null)
                            continue;
                        Token back = npt.Noun.EndToken;
                        if (!back.IsValue("УПАКОВКА", null) && !back.IsValue("ТАРА", null) && !back.IsValue("ПАКЕТ", null) && !back.IsValue("СЕТКА", null) &&
                            !back.IsValue("КОНТЕЙНЕР", null) && !back.IsValue("ЯЩИК", null) && !back.IsValue("КОРОБКА", null) && !back.IsValue("МЕШОК", null) &&
                            !back.IsValue("ПЛЕНКА", null) && !back.IsValue("БУТЫЛКА", null) && !back.IsValue("БАНКА", null) && !back.IsValue("ПАЧКА", null) &&
                            !back.IsValue("ВЕДРО", null) && !back.IsValue("ВЕДЕРКО", null))
                        {
                            // A rejected phrase is skipped as a whole by moving t to its end; the
                            // loop's t.Next then moves past it.
                            t = npt.EndToken;
                            continue;
                        }
                        string nam = npt.GetNormalCaseText(null, Dratalix.Morph.MorphNumber.Singular, Dratalix.Morph.MorphGender.Undefined, false);
                        // This phrase is skipped on purpose, so the generic consumer-packaging
                        // wording gives no atom.
                        if (nam == "ПОТРЕБИТЕЛЬСКАЯ УПАКОВКА")
                        {
                            t = npt.EndToken;
                            continue;
                        }
                        // A following "ИЗ ..." phrase is joined to the name, and npt.EndToken is
                        // moved forward so the loop skips those tokens as well.
                        if (npt.EndToken.Next != null && npt.EndToken.Next.IsValue("ИЗ", null))
                        {
                            NounPhraseToken npt0 = NounPhraseHelper.TryParse(npt.EndToken.Next, NounPhraseParseAttr.ParseNumericAsAdjective | NounPhraseParseAttr.ParsePreposition, 0, null);
                            if (npt0 != null)
                            {
                                nam = string.Format("{0} {1}", nam, MiscHelper.GetTextValueOfMetaToken(npt0, GetTextAttr.No));
                                npt.EndToken = npt0.EndToken;
                            }
                        }
                        // A leading word starting with ПОТРЕБИТЕЛЬ or ПОСЛЕДУЮЩ is cut off. For
                        // example "ПОТРЕБИТЕЛЬСКАЯ ТАРА" becomes "ТАРА".
                        int i = nam.IndexOf(' ');
                        if (i > 0)
                        {
                            if (nam.StartsWith("ПОТРЕБИТЕЛЬ") || nam.StartsWith("ПОСЛЕДУЮЩ"))
                                nam = nam.Substring(i + 1).Trim();
                        }
                        // Only names still containing a space are recorded, so a lone container
                        // noun such as "ТАРА" gives no atom, while "КАРТОННАЯ КОРОБКА" does.
                        if (nam.IndexOf(' ') > 0)
                        {
                            Atom a = new Atom();
                            a.Attrs.Add("packaging");
                            a.Normals.Add(nam);
                            if (cash != null) a = cash.Add(a);
                            if (a != null) r.Molecule.Add(new AtomInRecord() { Atom = a, TextFragment = r.SourceText, BeginChar = t.BeginChar, EndChar = npt.EndChar });
                        }
                        t = npt.EndToken;
                    }
                    if (r.Typ == GoodItemType.Packing)
                        return;
                }
                // Price branch: reads a money value, and if the first parse fails it normalizes
                // the text and retries with a currency word appended.
                if (r.Typ == GoodItemType.Unitprice || r.Typ == GoodItemType.Totalprice)
                {
                    string txt = r.SourceText;
                    // Apostrophes, as used between digit groups, are turned into spaces before
                    // parsing.
                    char ch = '\u0027';
                    if (txt.IndexOf(ch) >= 0)
                        txt = txt.Replace(ch, ' ');
                    AnalysisResult ar = m_ProcPrice.Process(new SourceOfAnalysis(txt), null, null);
                    if (ar == null || ar.FirstToken == null)
                        return;
                    NumberExToken nnn = null;
                    Dratalix.Ner.Money.MoneyReferent mon = ar.FirstToken.GetReferent() as Dratalix.Ner.Money.MoneyReferent;
                    if (mon == null)
                    {
                        nnn = NumberHelper.TryParseNumberWithPostfix(ar.FirstToken);
                        // A number whose postfix is money is kept in nnn; the empty branch only
                        // avoids the rewrite path below.
                        if (nnn != null && nnn.ExTyp == NumberExType.Money)
                        {
                        }
                        else
                        {
                            // Rewrite example: "1 250-50р" loses the trailing "р" (Cyrillic or
                            // Latin), the dash after position 0 becomes a decimal point, spaces
                            // are removed, and "руб." is appended, giving "1250.50руб.". A leading
                            // "." gets a "0" in front.
                            string tmp = txt;
                            if (tmp.EndsWith("р") || tmp.EndsWith("p"))
                                tmp = tmp.Substring(0, tmp.Length - 1);
                            else if (tmp.EndsWith("р.") || tmp.EndsWith("p."))
                                tmp = tmp.Substring(0, tmp.Length - 2);
                            if (tmp.Length > 0 && tmp[0] == '.')
                                tmp = "0" + tmp;
                            if (tmp.IndexOf('-') > 0)
                                tmp = tmp.Replace('-', '.');
                            ar = m_ProcPrice.Process(new SourceOfAnalysis(tmp.Replace(" ", "") + "руб."), null, null);
                            mon = ar.FirstToken.GetReferent() as Dratalix.Ner.Money.MoneyReferent;
                            if (mon == null)
                                nnn = NumberHelper.TryParseNumberWithPostfix(ar.FirstToken);
                        }
                    }
                    Atom a = new Atom();
                    a.Attrs.Add("numeric");
                    a.Attrs.Add("price");
                    a.Normals.Add("ЦЕНА");
                    string val = r.SourceText;
                    // Money-number values are rounded to 2 decimals, and their postfix parameter
                    // goes into Additional. A money referent's value is used as it is. If neither
                    // is found, no price atom is made.
                    if (nnn != null && nnn.ExTyp == NumberExType.Money && nnn.RealValue > 0)
                    {
                        a.Additional = nnn.ExTypParam;
                        double dd = Math.Round(nnn.RealValue, 2);
                        val = Dratalix.Util.MiscHelper.OutDouble(dd);
                    }
                    else if (mon != null)
                        val = Dratalix.Util.MiscHelper.OutDouble(mon.RealValue);
                    else
                        return;
                    if (cash != null) a = cash.Add(a);
                    if (a != null) r.Molecule.Add(new AtomInRecord() { Atom = a, Parameter = val, TextFragment = r.SourceText, BeginChar = 0, EndChar = r.SourceText.Length - 1 });
                }
                else if (r.Typ == GoodItemType.Manufactor)
                {
                    // Manufacturer branch: tries hard to get an organization out of the text, then
                    // analyzes every token, then throws everything away if no letters ended up in
                    // any name.
                    AnalysisResult ar = m_Proc1.Process(new SourceOfAnalysis(r.SourceText), null, null);
                    if (ar == null || ar.FirstToken == null)
                        return;
                    // Extra organization handling runs only when the first token is not already a
                    // referent. It tries an organization at the start, or just after an opening
                    // bracket.
                    if (ar.FirstToken.GetReferent() == null)
                    {
                        ReferentToken rt = ar.FirstToken.Kit.ProcessReferent("ORGANIZATION", ar.FirstToken, null);
                        if (rt == null && BracketHelper.CanBeStartOfSequence(ar.FirstToken, false, false))
                            rt = ar.FirstToken.Kit.ProcessReferent("ORGANIZATION", ar.FirstToken.Next, null);
                        if (rt != null)
                            _analize(rt, r, cash, baseNoun, false);
                        else
                        {
                            // Fallback: build an ad hoc organization from the text in a throwaway
                            // ontology.
                            ExtOntology ont0 = new ExtOntology(null);
                            string txt0 = r.SourceText;
                            Token tt0 = null;
                            Token t0 = null;
                            for (Token tt = ar.FirstToken; tt != null; tt = tt.Next)
                            {
                                // Text is cut at the first geo token, and also at a comma right
                                // before it. For example "ООО Ромашка, Россия" keeps only "ООО
                                // Ромашка".
                                if (tt.GetReferent() is Dratalix.Ner.Geo.GeoReferent)
                                {
                                    if (tt.Previous != null && tt.Previous.IsChar(','))
                                        tt = tt.Previous;
                                    txt0 = txt0.Substring(0, tt.BeginChar);
                                    break;
                                }
                                // Role words and punctuation are skipped, so t0 and tt0 end up as
                                // the first and last remaining content tokens before any geo
                                // token.
                                if (tt.IsValue("ПРОИЗВОДИТЕЛЬ", null) || tt.IsValue("ПРОИЗВОДСТВО", null) || tt.IsValue("ПРОИСХОЖДЕНИЕ", null) || tt.IsValue("СТРАНА", null))
                                    continue;
                                if (tt.IsCharOf(",.:"))
                                    continue;
                                if (t0 == null)
                                    t0 = tt;
                                tt0 = tt;
                            }
                            // Dropping the text before t0 removes leading role words from the name
                            // given to the ontology.
                            if (t0 != null && t0.BeginChar > 0)
                                txt0 = txt0.Substring(t0.BeginChar);
                            ExtOntologyItem eit = ont0.Add(null, "ORGANIZATION", txt0);
                            // A referent token is made only when the ontology produced an
                            // organization and at least one content token was found.
                            if (eit != null && eit.Referent is Dratalix.Ner.Org.OrganizationReferent && tt0 != null && t0 != null)
                            {
                                rt = new ReferentToken(eit.Referent, t0, tt0);
                                _analize(rt, r, cash, baseNoun, false);
                            }
                        }
                    }
                    // All tokens are then analyzed as well, so country atoms and the organizations
                    // found by the processor are added too.
                    for (Token tt = ar.FirstToken; tt != null; tt = tt.Next)
                    {
                        _analize(tt, r, cash, baseNoun, false);
                    }
                    // чтобы однобуквенные построки с номером не влезали
                    bool isChar = false;
                    // isChar becomes true as soon as any non-numeric atom has a normal containing
                    // a letter. The break only leaves the normals loop, but the flag stays set.
                    foreach (AtomInRecord ai in r.Molecule)
                    {
                        if (!ai.Atom.IsNumeric)
                        {
                            foreach (string s in ai.Atom.Normals)
                            {
                                foreach (char ch in s)
                                {
                                    if (char.IsLetter(ch))
                                        isChar = true;
                                }
                                if (isChar)
                                    break;
                            }
                        }
                    }
                    // When no letter is found, the whole molecule is cleared. Atoms with at most
                    // one position are also removed from cash, so they do not stay there after the
                    // record drops them.
                    if (!isChar)
                    {
                        if (cash != null)
                        {
                            foreach (AtomInRecord ai in r.Molecule)
                            {
                                if (ai.Atom.PositionsCount <= 1)
                                    cash.Remove(ai.Atom);
                            }
                        }
                        r.Molecule.Clear();
                    }
                }
                else
                {
                    // General branch for names, characteristics and every other type not handled
                    // above.
                    string txt = r.SourceText ?? "";
                    // The first 5 characters are blanked, and so is the digit run right after
                    // them. For example "ПОЗ.12 Труба" becomes spaces followed by " Труба".
                    // Blanking instead of removing keeps the length, so token offsets still line
                    // up with r.SourceText.
                    if (txt.StartsWith("ПОЗ.", StringComparison.OrdinalIgnoreCase))
                    {
                        StringBuilder tmp = new StringBuilder(txt);
                        int i = 0;
                        for (; i < 5 && i < tmp.Length; i++)
                        {
                            tmp[i] = ' ';
                        }
                        for (; i < tmp.Length; i++)
                        {
                            if (!char.IsDigit(tmp[i]))
                                break;
                            tmp[i] = ' ';
                        }
                        txt = tmp.ToString();
                    }
                    // Text starting with "В СООТВЕТСТВИИ" (any case) gives no atoms.
                    if (txt.StartsWith("В СООТВЕТСТВИИ", StringComparison.OrdinalIgnoreCase))
                        return;
                    // Chars records use the attribute processor and all other types use the goods
                    // processor. Both receive the global ontology when globalCash is given.
                    AnalysisResult ar = (r.Typ == GoodItemType.Chars ? m_ProcAttr : m_ProcGood).Process(new SourceOfAnalysis(txt), globalCash == null ? null : globalCash.Onto, null);
                    if (ar == null || ar.FirstToken == null)
                        return;
                    for (Token tt = ar.FirstToken; tt != null; tt = tt.Next)
                    {
                        _analize(tt, r, cash, baseNoun, false);
                    }
                    // попробуем слово по слову и только числовые значения 
                    if (r.Typ == GoodItemType.Name)
                    {
                        ar = m_ProcAttr.Process(new SourceOfAnalysis(txt), globalCash == null ? null : globalCash.Onto, null);
                        if (ar != null)
                        {
                            for (Token tt = ar.FirstToken; tt != null; tt = tt.Next)
                            {
                                _analize(tt, r, cash, baseNoun, true);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Turns a referent into an atom: a state becomes a country atom, and an organization
        /// becomes an org atom with name variants. Non-state geo and URI referents add nothing.
        /// txt, beg and end give the fragment stored with the atom. rt, when given, supplies the
        /// tokens used for the extra name variants.
        /// </summary>
        static void _analize(Referent r, GoodItem rec, AtomsCash cash, string txt, int beg, int end, ReferentToken rt = null)
        {
            if (r is Dratalix.Ner.Geo.GeoReferent)
            {
                Dratalix.Ner.Geo.GeoReferent geo = r as Dratalix.Ner.Geo.GeoReferent;
                // Only states are recorded. The upper-cased referent text is the normal, and the
                // Alpha2 code, when present, goes into Additional.
                if (geo.IsState)
                {
                    Atom a = new Atom();
                    a.Attrs.Add("country");
                    a.SourceTexts.Add(txt);
                    a.Normals.Add(geo.ToStringEx(true, null, 0).ToUpper());
                    if (geo.Alpha2 != null)
                        a.Additional = geo.Alpha2;
                    a = cash.Add(a);
                    if (a != null) rec.Molecule.Add(new AtomInRecord() { Atom = a, TextFragment = txt, BeginChar = beg, EndChar = end });
                    return;
                }
            }
            if (r is Dratalix.Ner.Org.OrganizationReferent)
            {
                Dratalix.Ner.Org.OrganizationReferent org = r as Dratalix.Ner.Org.OrganizationReferent;
                Atom a = new Atom();
                a.Attrs.Add("org");
                a.SourceTexts.Add(txt);
                foreach (string n in org.Names)
                {
                    if (!string.IsNullOrEmpty(n))
                        a.Normals.Add(n);
                }
                if (rt != null)
                {
                    // For each token inside rt that can open a bracketed sequence, the last
                    // matching closing token within rt is searched for. The loop keeps overwriting
                    // tt1, so the widest span wins; if nothing matches, the span runs to rt's end.
                    // That quoted text is put first among the normals.
                    for (Token tt = rt.BeginToken; tt != null && tt.EndChar < rt.EndChar; tt = tt.Next)
                    {
                        if (BracketHelper.CanBeStartOfSequence(tt, true, false))
                        {
                            Token tt1 = null;
                            for (Token tt2 = tt.Next; tt2 != null && tt2.EndChar <= rt.EndChar; tt2 = tt2.Next)
                            {
                                if (BracketHelper.CanBeEndOfSequence(tt2, true, tt, false))
                                    tt1 = tt2;
                            }
                            if (tt1 == null)
                                tt1 = rt.EndToken;
                            string str = MiscHelper.GetTextValue(tt, tt1, GetTextAttr.No);
                            if (str != null && !a.Normals.Contains(str))
                                a.Normals.Insert(0, str);
                        }
                    }
                    // A trailing "." or "," is dropped from rt itself before its full text is
                    // added as a further normal; this changes the caller's token.
                    if (rt.EndToken.IsCharOf(".,") && rt.EndToken != rt.BeginToken)
                        rt.EndToken = rt.EndToken.Previous;
                    string str1 = MiscHelper.GetTextValueOfMetaToken(rt, GetTextAttr.No);
                    if (str1 != null && !a.Normals.Contains(str1))
                        a.Normals.Add(str1);
                }
                a = cash.Add(a);
                if (a != null) rec.Molecule.Add(new AtomInRecord() { Atom = a, TextFragment = txt, BeginChar = beg, EndChar = end });
                // When the organization has a GEO slot, geo tokens inside its span are analyzed
                // too, so a state in the organization's text also gives a country atom.
                if (r.FindSlot("GEO", null, true) != null && rt != null)
                {
                    for (Token tt = rt.BeginToken; tt != null && tt.EndChar <= rt.EndChar; tt = tt.Next)
                    {
                        if (tt.GetReferent() is Dratalix.Ner.Geo.GeoReferent)
                            _analize(tt, rec, cash, null, false);
                    }
                }
            }
            else if (r is Dratalix.Ner.Uri.UriReferent)
            {
            }
        }
        /// <summary>
        /// Dispatches one token by its referent type. Goods referents are walked token by token,
        /// geo, organization and URI referents go to the referent overload, and good attributes
        /// become atoms. With onlyNums set, only numeric attributes produce atoms.
        /// </summary>
        static void _analize(Token t, GoodItem rec, AtomsCash cash, string baseNoun, bool onlyNums = false)
        {
            if (t == null)
                return;
            Referent r = t.GetReferent();
            if (r is GoodReferent)
            {
                // Walks the tokens inside the goods referent and analyzes each one.
                for (Token tt = (t as ReferentToken).BeginToken; tt != null && tt.EndChar <= t.EndChar; tt = tt.Next)
                {
                    // For Chars records with a baseNoun, the walk stops at the first keyword
                    // attribute that has no slot holding baseNoun, so keywords of other goods are
                    // not read.
                    if (rec.Typ == GoodItemType.Chars && baseNoun != null)
                    {
                        GoodAttributeReferent ga = tt.GetReferent() as GoodAttributeReferent;
                        if (ga != null && ga.Typ == GoodAttrType.Keyword && ga.FindSlot(null, baseNoun, true) == null)
                            break;
                    }
                    _analize(tt, rec, cash, baseNoun, onlyNums);
                }
            }
            else if (r is Dratalix.Ner.Geo.GeoReferent || r is Dratalix.Ner.Org.OrganizationReferent || r is Dratalix.Ner.Uri.UriReferent)
            {
                if (!onlyNums)
                    _analize(r, rec, cash, t.GetSourceText(), t.BeginChar, t.EndChar, t as ReferentToken);
            }
            else if (r is GoodAttributeReferent)
            {
                GoodAttributeReferent ga = r as GoodAttributeReferent;
                GoodAttrType typ = ga.Typ;
                if (typ == GoodAttrType.Numeric)
                {
                    List<string> vals = ga.GetStringValues(GoodAttributeReferent.ATTR_VALUE);
                    for (int i = 0; i < vals.Count; i++)
                    {
                        // A parenthesised tail is cut from each value. For example "10 (десять)"
                        // becomes "10".
                        int ii = vals[i].IndexOf('(');
                        if (ii > 0)
                            vals[i] = vals[i].Substring(0, ii).Trim();
                    }
                    List<string> units = ga.GetStringValues(GoodAttributeReferent.ATTR_UNIT);
                    List<string> names = ga.GetStringValues(GoodAttributeReferent.ATTR_NAME);
                    // A lone РАЗМЕР name is dropped when there are several values, so the
                    // dimension names below can be used instead.
                    if (names.Count == 1 && names[0] == "РАЗМЕР" && vals.Count > 1)
                        names.Clear();
                    // Several values sharing one unit that is not a length are joined into one
                    // value. For example 10 and 20 with "КГ." become "10 x 20". With М., СМ. or
                    // ММ. they stay separate and become dimension atoms.
                    if (vals.Count > 1 && units.Count == 1)
                    {
                        if (units[0] == "М." || units[0] == "СМ." || units[0] == "ММ.")
                        {
                        }
                        else
                        {
                            StringBuilder tmp = new StringBuilder();
                            for (int i = 0; i < vals.Count; i++)
                            {
                                tmp.AppendFormat("{0}{1}", (i > 0 ? " x " : ""), vals[i]);
                            }
                            vals[0] = tmp.ToString();
                            vals.RemoveRange(1, vals.Count - 1);
                        }
                    }
                    bool rev = false;
                    // rev decides which of two unnamed dimensions is width. It is set when the
                    // first value is smaller. For example 30 and 60 with one unit "СМ." set rev,
                    // so 30 becomes ШИРИНА and 60 becomes ДЛИНА.
                    if (names.Count == 0 && vals.Count == 2 && units.Count > 0)
                    {
                        if (units.Count == 1)
                        {
                            double n0;
                            if (Dratalix.Util.MiscHelper.TryParseDouble(vals[0], out n0))
                            {
                                double n1;
                                if (Dratalix.Util.MiscHelper.TryParseDouble(vals[1], out n1))
                                {
                                    if (n0 < n1)
                                        rev = true;
                                }
                            }
                        }
                        else
                        {
                            // With two units, each value is parsed together with its unit and
                            // normalized starting from Santimeter. The values are compared only if
                            // both come out in the same unit type.
                            AnalysisResult ar0 = m_Proc0.Process(new SourceOfAnalysis(vals[0] + units[0]), null, null);
                            AnalysisResult ar1 = m_Proc0.Process(new SourceOfAnalysis(vals[1] + units[1]), null, null);
                            if (ar0 != null && ar1 != null)
                            {
                                NumberExToken num0 = NumberHelper.TryParseNumberWithPostfix(ar0.FirstToken);
                                NumberExToken num1 = NumberHelper.TryParseNumberWithPostfix(ar1.FirstToken);
                                if (num0 != null && num1 != null)
                                {
                                    NumberExType nnn = NumberExType.Santimeter;
                                    NumberExType nnn1 = NumberExType.Santimeter;
                                    double v1 = num0.NormalizeValue(ref nnn);
                                    double v2 = num1.NormalizeValue(ref nnn1);
                                    if (nnn == nnn1)
                                    {
                                        if (v1 < v2)
                                            rev = true;
                                    }
                                }
                            }
                        }
                    }
                    for (int i = 0; i < vals.Count; i++)
                    {
                        Atom a = new Atom();
                        a.SourceTexts.Add(t.GetSourceText());
                        a.Attrs.Add("numeric");
                        // Units and names are matched by index. When there are fewer of them than
                        // values, the last one is reused for the remaining values.
                        if (units.Count > 0 && i < units.Count)
                            a.Additional = units[i];
                        else if (units.Count > 0)
                            a.Additional = units[units.Count - 1];
                        // по наименованию
                        if (names.Count > 0)
                        {
                            if (i < names.Count)
                                a.Normals.Add(names[i]);
                            else
                                a.Normals.Add(names[names.Count - 1]);
                        }
                        else if (vals.Count > 1 && vals.Count < 4)
                        {
                            if (i == 0)
                                a.Normals.Add(rev ? "ШИРИНА" : "ДЛИНА");
                            else if (i == 1)
                                a.Normals.Add(rev ? "ДЛИНА" : "ШИРИНА");
                            else if (i == 2)
                                a.Normals.Add("ВЫСОТА");
                        }
                        // Fallback naming from the unit: a length unit gives ДЛИНА and a weight
                        // unit gives ВЕС.
                        if (a.Normals.Count == 0)
                        {
                            if (a.Additional == "М." || a.Additional == "СМ." || a.Additional == "ММ.")
                                a.Normals.Add("ДЛИНА");
                            else if (a.Additional == "ГР." || a.Additional == "КГ." || a.Additional == "МГ.")
                                a.Normals.Add("ВЕС");
                        }
                        // One value with one unit and no name counts as a quantity when the token
                        // is in parentheses, or when it follows a comma and is the last token.
                        if (vals.Count == 1 && units.Count == 1 && a.Normals.Count == 0)
                        { // случай с ГЛ66М 10 м
                            bool ok = false;
                            if (t.Previous != null && t.Previous.IsChar('(') && t.Next != null && t.Next.IsChar(')'))
                                ok = true;
                            else if (t.Previous != null && t.Previous.IsComma && t.Next == null)
                                ok = true;
                            if (ok)
                            {
                                a.Attrs.Add("count");
                                a.Normals.Add("КОЛИЧЕСТВО");
                            }
                        }
                        a = cash.Add(a);
                        // Every value becomes its own atom over the same token span, with the
                        // value text as Parameter.
                        if (a != null) rec.Molecule.Add(new AtomInRecord() { Atom = a, TextFragment = t.GetSourceText(), BeginChar = t.BeginChar, EndChar = t.EndChar, Parameter = vals[i] });
                    }
                }
                else
                {
                    if (onlyNums)
                        return;
                    // Undefined attributes are ignored. Referent-valued attributes go to the
                    // referent overload without a token span, so no extra name variants are
                    // collected for them.
                    if (typ == GoodAttrType.Undefined)
                        return;
                    else if (typ == GoodAttrType.Referent)
                        _analize(ga.Ref, rec, cash, t.GetSourceText(), t.BeginChar, t.EndChar);
                    else
                    {
                        Atom a = new Atom();
                        a.SourceTexts.Add(t.GetSourceText());
                        Atom onto = null;
                        // An ontology match wins: attrs, normals, variants and Additional are
                        // copied from the atom stored as ExtId on the first ontology item.
                        if (ga.OntologyItems != null && ga.OntologyItems.Count > 0)
                            onto = ga.OntologyItems[0].ExtId as Atom;
                        if (onto != null)
                        {
                            a.Attrs.AddRange(onto.Attrs);
                            a.Normals.AddRange(onto.Normals);
                            a.NormalVars.AddRange(onto.NormalVars);
                            a.Additional = onto.Additional;
                        }
                        else if (typ == GoodAttrType.Keyword)
                            a.Attrs.Add("noun");
                        else if (typ == GoodAttrType.Proper || typ == GoodAttrType.Model)
                        {
                            // Proper or model attributes whose values include СООТВЕТСТВИЕ give no
                            // atom. Those with a КАТАЛОЖНЫЙ НОМЕР name slot are marked as catalog
                            // numbers instead of names.
                            if (ga.Values.Contains("СООТВЕТСТВИЕ"))
                                return;
                            if (ga.FindSlot("NAME", "КАТАЛОЖНЫЙ НОМЕР", true) != null)
                                a.Attrs.Add("catalognum");
                            else
                                a.Attrs.Add("name");
                        }
                        else if (typ == GoodAttrType.Numeric)
                            a.Attrs.Add("numeric");
                        else if (typ == GoodAttrType.Character)
                        {
                            a.Attrs.Add("adjective");
                            // For characteristics records, a character attribute with both a name
                            // and a value is stored as one atom named by the attribute name, with
                            // the value as Parameter. The method returns early and skips the slot
                            // copying below.
                            if (rec.Typ == GoodItemType.Chars)
                            {
                                string n = ga.GetStringValue(GoodAttributeReferent.ATTR_NAME);
                                string vv = ga.GetStringValue(GoodAttributeReferent.ATTR_VALUE);
                                if (n != null && vv != null)
                                {
                                    if (!a.Normals.Contains(n))
                                        a.Normals.Add(n);
                                    a = cash.Add(a);
                                    if (a != null) rec.Molecule.Add(new AtomInRecord() { Atom = a, Parameter = vv, TextFragment = t.GetSourceText(), BeginChar = t.BeginChar, EndChar = t.EndChar });
                                    return;
                                }
                            }
                        }
                        // VALUE slots add normals and ALTVALUE slots add variants, each without
                        // repeats. The NAME slot СПЕЦИФИКАЦИЯ replaces "name" with
                        // "specification", and ТОВАРНЫЙ ЗНАК adds "trademark".
                        foreach (Slot s in ga.Slots)
                        {
                            if (s.TypeName == GoodAttributeReferent.ATTR_VALUE)
                            {
                                if (!a.Normals.Contains(s.Value as string))
                                    a.Normals.Add(s.Value as string);
                            }
                            else if (s.TypeName == GoodAttributeReferent.ATTR_ALTVALUE)
                            {
                                if (!a.NormalVars.Contains(s.Value as string))
                                    a.NormalVars.Add(s.Value as string);
                            }
                            else if (s.TypeName == GoodAttributeReferent.ATTR_NAME)
                            {
                                if ((string)s.Value == "СПЕЦИФИКАЦИЯ")
                                {
                                    if (a.Attrs.Contains("name"))
                                        a.Attrs.Remove("name");
                                    a.Attrs.Add("specification");
                                }
                                else if ((string)s.Value == "ТОВАРНЫЙ ЗНАК")
                                    a.Attrs.Add("trademark");
                            }
                        }
                        a = cash.Add(a);
                        if (a != null) rec.Molecule.Add(new AtomInRecord() { Atom = a, TextFragment = t.GetSourceText(), BeginChar = t.BeginChar, EndChar = t.EndChar });
                    }
                }
            }
        }
    }
}
