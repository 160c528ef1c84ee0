/*
 * Recognises a header exported from a legal database at the start of a unitext container, cuts it
 * out of the container and turns it into document attributes. AnalyzeConsultantHeader takes one of
 * two paths. The first handles a labelled field list that opens with a "НАИМЕНОВАНИЕ/НАЗВАНИЕ
 * ДОКУМЕНТА" item and is read by a small state machine of flags. The second handles an unlabelled
 * title followed by a provider marker line or table. Both paths set res.ConsultantName to the
 * title and remove the consumed items from cnt; the title is then run through the shared NER
 * processor m_Proc to build the returned DocumentEx, while res.Doc.Comments is scanned for
 * publication sources and a secrecy marker.
 */
using System;
using System.Linq;
using System.Text;

namespace Dratalix.Npa.Doc
{
    /// <summary>
    /// Вспомогательный парсер (методы анализа юнифицированного текста)
    /// </summary>
    public static class DocParseHelperEx
    {
        /// <summary>
        /// Анализ заголовка документа из КонсультантПлюс
        /// </summary>
        /// <returns>реквизиты документа или null</returns>
        public static Document AnalyzeConsultantHeader(DocCreateResult res, IDocGeneratorContext context, Dratalix.Unitext.UnitextContainer cnt)
        {
            // A null container returns null before res is touched.
            if (cnt == null)
                return null;
            string name = null;
            // The labelled form needs at least two children with plaintext first; otherwise name
            // stays null, the comparisons below see "" and the unlabelled branch runs.
            if (cnt.Children.Count > 1 && cnt.Children[0] is Dratalix.Unitext.UnitextPlaintext)
                name = (cnt.Children[0] as Dratalix.Unitext.UnitextPlaintext).Text;
            DateTime? updateDat = null;
            if (string.Compare(name ?? "", "НАИМЕНОВАНИЕ ДОКУМЕНТА", true) == 0 || string.Compare(name ?? "", "НАЗВАНИЕ ДОКУМЕНТА", true) == 0)
            {
                // endName starts true, so lines before any other label are collected as the title
                // in repls. The has* flags choose which field the current line fills, and each
                // label switches some of them off. textNeeded turns on once "ТЕКСТ ДОКУМЕНТА" is
                // seen; only after that can a line that does not look like header text stop the
                // scan.
                bool textNeeded = false;
                bool textEnd = true;
                bool endName = true;
                bool hasСтатус = false;
                bool hasClassific = false;
                bool hasДатыНачДейств = false;
                bool hasРедакция = false;
                StringBuilder repls = new StringBuilder();
                // i is declared outside the loop because after the loop it is the count of leading
                // children that belong to the header.
                int i;
                for (i = 1; i < cnt.Children.Count; i++)
                {
                    Dratalix.Unitext.UnitextPlaintext pl = cnt.Children[i] as Dratalix.Unitext.UnitextPlaintext;
                    if (pl == null)
                        continue;
                    name = pl.Text ?? "";
                    if (string.Compare(name, "ТЕКСТ ДОКУМЕНТА", true) == 0)
                    {
                        textNeeded = true;
                        textEnd = true;
                        hasРедакция = hasДатыНачДейств = hasСтатус = endName = false;
                    }
                    else
                    {
                        if (name.StartsWith("Текст документа не приводится") || name.StartsWith("Текст документа отсутствует"))
                        {
                            // Setting i to Count makes the whole container the header, so every
                            // child goes into Comments and cnt ends up empty.
                            i = cnt.Children.Count;
                            break;
                        }
                        // The first date token with both year and month becomes StatusDate. The
                        // continue skips the stop test, so this line never ends the header.
                        if (name.StartsWith("НАЧАЛО ДЕЙСТВИЯ", StringComparison.OrdinalIgnoreCase))
                        {
                            hasРедакция = hasДатыНачДейств = hasСтатус = endName = false;
                            Dratalix.Ner.AnalysisResult ar0 = m_Proc.Process(new Dratalix.Ner.SourceOfAnalysis(name));
                            if (ar0 != null)
                            {
                                for (var tt = ar0.FirstToken; tt != null; tt = tt.Next)
                                {
                                    Dratalix.Ner.Date.DateReferent dr = tt.GetReferent() as Dratalix.Ner.Date.DateReferent;
                                    if (dr != null && dr.Year > 0 && dr.Month > 0)
                                    {
                                        res.Doc.StatusDate = new DocDate() { Year = dr.Year, Month = dr.Month, Day = dr.Day };
                                        break;
                                    }
                                }
                            }
                            continue;
                        }
                        else if (string.Compare(name, "ЗАМЕЩАЮЩИЙ ДОКУМЕНТ", true) == 0)
                        {
                            hasСтатус = hasДатыНачДейств = endName = false;
                            hasРедакция = true;
                            continue;
                        }
                        else if (string.Compare(name, "СТАТУС", true) == 0)
                        {
                            hasРедакция = hasДатыНачДейств = endName = false;
                            hasСтатус = true;
                            continue;
                        }
                        else if (string.Compare(name, "ИСТОЧНИК ОПУБЛИКОВАНИЯ", true) == 0 || string.Compare(name, "ИСТОЧНИК ПУБЛИКАЦИИ", true) == 0)
                        {
                            hasСтатус = hasДатыНачДейств = hasClassific = endName = false;
                        }
                        else if (string.Compare(name, "ТЕМАТИКА", true) == 0)
                        {
                            hasСтатус = hasДатыНачДейств = endName = false;
                            hasClassific = true;
                            continue;
                        }
                        else
                        {
                            // Any line starting with "ДАТА", including "ДАТА В МИНЮСТЕ", switches
                            // on date collection for the lines that follow.
                            if (string.Compare(name, "ДАТА В МИНЮСТЕ", true) == 0 || string.Compare(name, "НОМЕР В МИНЮСТЕ", true) == 0)
                                hasСтатус = hasClassific = endName = false;
                            if (name.StartsWith("ДАТА", StringComparison.OrdinalIgnoreCase))
                            {
                                hasДатыНачДейств = true;
                                hasСтатус = hasClassific = endName = false;
                            }
                        }
                        if (endName)
                            repls.AppendFormat("{0} ", name);
                        else if (hasРедакция)
                        {
                            // A line whose first token is a decree referent is added as a replaced
                            // document and skips the stop test; any other line falls through to
                            // it.
                            Dratalix.Ner.AnalysisResult ar1 = m_Proc.Process(new Dratalix.Ner.SourceOfAnalysis(name));
                            if (ar1 != null && ar1.FirstToken is Dratalix.Ner.ReferentToken && ar1.FirstToken.GetReferent() is Dratalix.Ner.Decree.DecreeReferent)
                            {
                                Document doc11 = Document.CreateDocument(ar1.FirstToken.GetReferent() as Dratalix.Ner.Decree.DecreeReferent, true);
                                if (doc11 != null)
                                    res.Doc.ReplacesDocs.Add(doc11);
                                continue;
                            }
                        }
                        else if (hasСтатус)
                            res.Doc.StatusEx = name;
                        else if (hasClassific)
                        {
                            // Non-breaking spaces are normalised before the duplicate check, so
                            // "Налоги" written with either kind of space is stored once.
                            name = name.Trim().Replace('\u00A0', ' ');
                            if (!res.Doc.Classifics.Contains(name))
                                res.Doc.Classifics.Add(name);
                        }
                        else if (hasДатыНачДейств)
                        {
                            // Of all dates parsed in date mode the latest wins: a DateTime of
                            // 2020-02-01 followed by 2019-03-15 leaves updateDat at 2020-02-01. It
                            // is applied to UpdateDate only after the header is accepted.
                            DateTime? dd = Dratalix.Util.MiscHelper.TryParseDateTime(name);
                            if (dd != null)
                            {
                                if (updateDat == null)
                                    updateDat = dd;
                                else if (updateDat.Value < dd.Value)
                                    updateDat = dd;
                            }
                        }
                        // ok marks a line as still part of the header. A line starting with a
                        // lowercase letter, when the previous line did not end in ".", is taken as
                        // a continuation of that line.
                        bool ok = false;
                        if (i > 0 && !textEnd)
                        {
                            if (name.Length > 0 && char.IsLetter(name[0]) && char.IsLower(name[0]))
                                ok = true;
                        }
                        string nam = name.Trim().ToLower();
                        // An expiry note sets IsExpired and overwrites StatusDate with its first
                        // date that has year and month, replacing any date taken from "НАЧАЛО
                        // ДЕЙСТВИЯ".
                        if (nam.Contains("утратил силу"))
                        {
                            res.Doc.IsExpired = true;
                            Dratalix.Ner.AnalysisResult ar0 = m_Proc.Process(new Dratalix.Ner.SourceOfAnalysis(name));
                            if (ar0 != null)
                            {
                                for (var tt = ar0.FirstToken; tt != null; tt = tt.Next)
                                {
                                    Dratalix.Ner.Date.DateReferent dr = tt.GetReferent() as Dratalix.Ner.Date.DateReferent;
                                    if (dr != null && dr.Year > 0 && dr.Month > 0)
                                    {
                                        res.Doc.StatusDate = new DocDate() { Year = dr.Year, Month = dr.Month, Day = dr.Day };
                                        break;
                                    }
                                }
                            }
                        }
                        else if (nam.Contains("не применяется на территории"))
                            res.Doc.IsExpired = true;
                        // Lines holding status or editorial phrases, or starting with a digit, "n
                        // ", "не " or "от ", are kept in the header even after "ТЕКСТ ДОКУМЕНТА".
                        if (nam.Contains("недействующая") || nam.Contains(" утрат") || nam.Contains("внимание") ||
                            nam.Contains(" текст ") || nam.Contains("приказ вст") || nam.Contains("не нуждает") ||
                            nam.Contains("приказ содер") || nam.Contains("зарегистр") || nam.Contains("недейст") ||
                            nam.StartsWith("не ") || nam.Contains("отказан") || (nam.Length > 0 && char.IsDigit(nam[0])) || nam.StartsWith("n ") ||
                            nam.Contains("приостанов") || nam.Contains("восстан") || nam.StartsWith("от ") ||
                            nam.Contains("утрати") || nam.Contains("утрачи") || nam.Contains("предыду") ||
                            nam.Contains("примен") || nam.Contains("служебн") || nam.Contains("снято") || 
                            nam.Contains("действую") || nam.Contains("письмо минюст") || nam.Contains("введен") || 
                            nam.Contains("см. текст в предыдущей редакции)"))
                        {
                            ok = true;
                        }
                        textEnd = nam.EndsWith(".");
                        // The break leaves i on this line, which becomes the first child of the
                        // document body.
                        if (textNeeded && !ok)
                        {
                            break;
                        }
                    }
                }
                // Children 0 to i-1, label lines included, are moved into cnt2; their plain text
                // becomes Comments.
                Dratalix.Unitext.UnitextContainer cnt2 = new Dratalix.Unitext.UnitextContainer();
                for (int j = 0; j < i; j++)
                {
                    cnt2.Children.Add(cnt.Children[j]);
                }
                // RemoveRange would throw if i exceeded Count, so the case where everything was
                // consumed clears the list instead.
                if (i < cnt.Children.Count)
                    cnt.Children.RemoveRange(0, i);
                else
                    cnt.Children.Clear();
                StringBuilder tmp = new StringBuilder();
                cnt2.GetPlaintext(tmp, null);
                tmp.Replace('<', '«');
                tmp.Replace('>', '»');
                res.Doc.Comments = tmp.ToString();
                res.ConsultantName = repls.ToString().Trim();
            }
            else
            {
                // Unlabelled form: only the first 30 items are searched for the provider marker.
                int i;
                bool isConsultant = false;
                StringBuilder namebuf = new StringBuilder();
                for (i = 0; i < cnt.Children.Count && i < 30; i++)
                {
                    Dratalix.Unitext.UnitextItem u = cnt.Children[i];
                    // A page break before the marker ends the search, and the method then returns
                    // null with cnt unchanged.
                    if (u is Dratalix.Unitext.UnitextPagebreak)
                    {
                        break;
                    }
                    else if (u is Dratalix.Unitext.UnitextImage)
                    {
                        // An image clears the collected text, so the title is made only from
                        // plaintext after the last image.
                        namebuf.Length = 0;
                        continue;
                    }
                    else if (i == 0 && u is Dratalix.Unitext.UnitextTable && (u as Dratalix.Unitext.UnitextTable).RowsCount == 4)
                    {
                        var cell = (u as Dratalix.Unitext.UnitextTable).GetCell(2, 0);
                        if (cell == null)
                            continue;
                        // When the marker is absent, execution falls through; the table is not
                        // plaintext, so the loop moves on.
                        string nam = cell.GetPlaintextString();
                        if (nam.StartsWith("Документ предоставлен КонсультантПлюс", StringComparison.OrdinalIgnoreCase))
                        {
                            cell = (u as Dratalix.Unitext.UnitextTable).GetCell(1, 0);
                            if (cell == null || cell.Content == null)
                                continue;
                            nam = cell.Content.GetPlaintextString();
                            namebuf.Append(nam);
                            cnt.Children.RemoveAt(i);
                            if (cnt.Children.Count > 4 && cnt.Children[0] is Dratalix.Unitext.UnitextMisc && 
                                cnt.Children[1] is Dratalix.Unitext.UnitextNewline && cnt.Children[2] is Dratalix.Unitext.UnitextTable)
                                cnt.Children.RemoveRange(0, 3);
                            isConsultant = true;
                            break;
                        }
                    }
                    Dratalix.Unitext.UnitextPlaintext pl = u as Dratalix.Unitext.UnitextPlaintext;
                    if (pl == null)
                        continue;
                    name = pl.Text;
                    // Everything up to and including the marker line is removed. For items
                    // [Plaintext "Указ", Plaintext "от 01.01.2020", marker] the title is "Указ от
                    // 01.01.2020" and all three items go.
                    if (name.StartsWith("Документ предоставлен КонсультантПлюс", StringComparison.OrdinalIgnoreCase))
                    {
                        cnt.Children.RemoveRange(0, i + 1);
                        isConsultant = true;
                        break;
                    }
                    else
                        namebuf.AppendFormat("{0} ", name);
                }
                // Nothing in cnt has been changed yet when this return is taken.
                if (!isConsultant)
                    return null;
                namebuf.Replace('<', '«');
                namebuf.Replace('>', '»');
                res.ConsultantName = namebuf.ToString().Trim();
                // Leading page breaks, newlines and misc items left after the header are stripped
                // so the body starts with content.
                while (cnt.Children.Count > 0)
                {
                    if (cnt.Children[0] is Dratalix.Unitext.UnitextPagebreak || cnt.Children[0] is Dratalix.Unitext.UnitextNewline || cnt.Children[0] is Dratalix.Unitext.UnitextMisc)
                        cnt.Children.RemoveAt(0);
                    else
                        break;
                }
            }
            if (res.ConsultantName == null)
                return null;

            // DocumentNumber is shown 1-based: 2 prints "№ 3", while 0 gives the unnumbered
            // message.
            if (context != null)
            {
                if (res.DocumentNumber > 0)
                    context.OutMessage(string.Format("Это документ из КонсультантПлюс (№ {0})", res.DocumentNumber + 1));
                else
                    context.OutMessage("Это документ КонсультантПлюс");
            }

            res.IsConsultantPlus = true;
            if (updateDat != null)
                res.Doc.UpdateDate = new DocDate() { Year = updateDat.Value.Year, Month = updateDat.Value.Month, Day = updateDat.Value.Day };
            Dratalix.Ner.AnalysisResult ar2 = null;
            try
            {
                ar2 = m_Proc.Process(new Dratalix.Ner.SourceOfAnalysis(res.ConsultantName.Replace('<', '«').Replace('>', '»')));
            }
            catch (Exception ex)
            {
                Dratalix.Util.ConsoleHelper.Write(string.Format("\r\nERROR: '{0}' on text '{1}' ", ex.Message, res.ConsultantName));
            }
            Document res1 = null;
            if (ar2 != null)
            {
                // The first decree referent that CreateDocument accepts becomes res1. A "(" that
                // starts an editions list is skipped whole; its decrees are added to res1.Editions
                // only if res1 already exists.
                for (Dratalix.Ner.Token t = ar2.FirstToken; t != null; t = t.Next)
                {
                    if (t.IsChar('('))
                    {
                        Dratalix.Ner.Instrument.Internal.FragToken eds = Dratalix.Ner.Instrument.Internal.FragToken._createEditions(t);
                        if (eds != null)
                        {
                            if (res1 != null)
                            {
                                foreach (Dratalix.Ner.Referent r in eds.Referents)
                                {
                                    if (r is Dratalix.Ner.Decree.DecreeReferent)
                                    {
                                        Document d1 = new Document();
                                        if (DocParseHelper.CreateDocument(d1, r as Dratalix.Ner.Decree.DecreeReferent, true, false))
                                        {
                                            // Only editions that produce exactly one property set
                                            // are added.
                                            if (d1.PropSets.Count == 1)
                                                res1.Editions.Add(d1.PropSets[0]);
                                        }
                                    }
                                }
                            }
                            t = eds.EndToken;
                            continue;
                        }
                    }
                    // Before res1 is found, a non-decree token ends the search unless it opens a
                    // bracket directly followed by a Kodex decree, which is then used. After res1
                    // is found, non-decree tokens are skipped.
                    Dratalix.Ner.Decree.DecreeReferent dr1 = t.GetReferent() as Dratalix.Ner.Decree.DecreeReferent;
                    if (dr1 == null)
                    {
                        if (res1 == null)
                        {
                            if (t.Next != null && Dratalix.Ner.Core.BracketHelper.CanBeStartOfSequence(t, true, false) && (dr1 = t.Next.GetReferent() as Dratalix.Ner.Decree.DecreeReferent) != null && dr1.Kind == Dratalix.Ner.Decree.DecreeKind.Kodex)
                                t = t.Next;
                            else
                                break;
                        }
                        if (dr1 == null)
                            continue;
                    }
                    // Publisher-kind referents never become the document.
                    if (dr1.Kind == Dratalix.Ner.Decree.DecreeKind.Publisher)
                        continue;
                    DocumentEx doc = new DocumentEx();
                    // A decree that cannot be turned into a document ends the search if none was
                    // found yet; otherwise it is skipped.
                    if (!DocParseHelper.CreateDocument(doc, dr1, true, true))
                    {
                        if (res1 == null)
                            break;
                        else
                            continue;
                    }
                    // Only one main document is taken: a second stand-alone decree after res1 ends
                    // the loop.
                    if (res1 != null)
                        break;
                    res1 = doc;
                    // Each step treats t.Next as a separator and t.Next.Next as the next
                    // candidate. A parenthesised single part number sets Part. Each "comma or and"
                    // followed by a decree of the same Typ is merged into res1, so [decree
                    // A][,][decree B] with equal Typ gives one merged document, while a different
                    // Typ ends the chain.
                    for (; t != null; t = t.Next.Next)
                    {
                        if (t.Next == null || t.Next.Next == null)
                            break;
                        if (t.Next.IsChar('('))
                        {
                            var nu = Dratalix.Ner.Decree.Internal.PartToken.TryAttach(t.Next.Next);
                            if (nu != null && nu.Typ == Dratalix.Ner.Decree.Internal.PartToken.ItemType.Part && nu.Values.Count == 1 && nu.EndToken.Next != null && nu.EndToken.Next.IsChar(')'))
                            {
                                res1.Part = nu.Values[0].IntValue.ToString();
                                t = nu.EndToken;
                                continue;
                            } else {
                                var nu1 = t.Next.Next.GetReferent() as Dratalix.Ner.Decree.DecreePartReferent;
                                if (nu1 != null && nu1.Part != null && t.Next.Next.Next != null && t.Next.Next.Next.IsChar(')'))
                                {
                                    res1.Part = nu1.Part;
                                    t = t.Next;
                                    continue;
                                }
                            }
                        }
                        if (!t.Next.IsCommaAnd)
                            break;
                        dr1 = t.Next.Next.GetReferent() as Dratalix.Ner.Decree.DecreeReferent;
                        if (dr1 == null)
                            break;
                        DocumentEx doc1 = new DocumentEx();
                        if (!DocParseHelper.CreateDocument(doc1, dr1, true, true))
                            break;
                        if (doc1.Typ != res1.Typ)
                            break;
                        res1.Merge(doc1);
                    }
                    if (t == null)
                        break;
                }
                // A bracketed sequence at the very start of the title supplies a name, stored
                // upper-cased and as written, except for constitutions.
                Dratalix.Ner.Core.BracketSequenceToken bb = Dratalix.Ner.Core.BracketHelper.TryParse(ar2.FirstToken);
                if (bb != null)
                {
                    string tit = Dratalix.Ner.Core.MiscHelper.GetTextValueOfMetaToken(bb, Dratalix.Ner.Core.GetTextAttr.KeepRegister | Dratalix.Ner.Core.GetTextAttr.RestoreRegister);
                    if (tit != null && res1 != null)
                    {
                        if (res1.Kind != DocKind.Constitution)
                            res1.AddName(tit.ToUpper(), tit);
                    }
                }
            }
            Dratalix.Ner.AnalysisResult ar = null;
            try
            {
                // The comments text is scanned separately for secrecy markers and publication
                // sources.
                ar = m_Proc.Process(new Dratalix.Ner.SourceOfAnalysis(res.Doc.Comments));
            }
            catch (Exception ex)
            {
                Dratalix.Util.ConsoleHelper.Write(string.Format("\r\nERROR: '{0}' on text '{1}' ", ex.Message, res.Doc.Comments));
            }
            if (ar != null && ar.FirstToken != null)
            {
                for (Dratalix.Ner.Token t = ar.FirstToken; t != null; t = t.Next)
                {
                    // Any "СЕКРЕТНО" token marks the document confidential. Each referent token
                    // that CreatePublicSource accepts is added as a publication source.
                    if (t.IsValue("СЕКРЕТНО", null))
                        res.Doc.IsConfidentional = true;
                    if (!(t is Dratalix.Ner.ReferentToken))
                        continue;
                    PublicSource ps = DocParseHelper.CreatePublicSource(t.GetReferent());
                    if (ps != null)
                        res.Doc.AddPublicSource(ps);
                }
            }
            // Changes already made to cnt and res stay in place even when no requisites came out,
            // and null is returned.
            if (res1 == null)
            {
                res.ErrTag = "НетРеквиз";
                res.AddErr(string.Format("Реквизиты не выделены из наименования."));
                if (context != null)
                    context.OutMessage("Реквизиты не выделены из наименования.");
            }
            else
            {
                if (context != null)
                    context.OutMessage("Из наименования выделены реквизиты: " + res1.ToString(false));
                foreach (var ps in res1.PropSets)
                {
                    // A registration number holding "дсп" in all lower or all upper case marks the
                    // document confidential; mixed case does not match.
                    if (ps.RegNumber != null)
                    {
                        if (ps.RegNumber.Contains("дсп") || ps.RegNumber.Contains("ДСП"))
                            res.Doc.IsConfidentional = true;
                    }
                }
            }
            return res1;
        }

        /// <summary>
        /// One processor is created with the class and reused by every call of
        /// AnalyzeConsultantHeader.
        /// </summary>
        private static Dratalix.Ner.Processor m_Proc = Dratalix.Ner.ProcessorService.CreateProcessor();
    }
}
