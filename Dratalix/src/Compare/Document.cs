/*
 * Holds a text document split into blocks of word items and renders it, alone or against a second
 * document compared by a DocComparer, as HTML reports and JSON fragments. CalcStats builds
 * semantic vectors for each block and for the whole document from item termins, and the reports
 * later read those vectors together with item page numbers. The comparison reports mark the items
 * covered by each EqualFragment through TextItem.Tag, then walk the items: plain items go through
 * _outItem, and whole fragments go through _outFrag or the fragment's own output methods. A
 * curPage counter passed by reference decides where page markers appear. DocumentInfo carries
 * title attributes and ranking coefficients and builds a short display label, on top of the
 * numeric identity and size fields in DocumentInfoMin.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Dratalix.Util;

namespace Dratalix.Compare
{
    /// <summary>
    /// Основной класс для сравнения одного документа с другими - содержит текст, дополнительную информацию, разделённый на части текст
    /// </summary>
    public class Document
    {
        public string Text;
        public WordsContainer Wc;
        public TerminsContainer Tc;
        /// <summary>
        /// Title attributes and counters; CalcStats rewrites ItemsCount, and PagesCount switches on
        /// page markers and the per-page table in the reports.
        /// </summary>
        public DocumentInfo Info = new DocumentInfo();
        /// <summary>
        /// Report output follows this order, and Blocks[0] is the block that always gets a forced
        /// page marker.
        /// </summary>
        public List<TextBlock> Blocks = new List<TextBlock>();
        /// <summary>
        /// Whole-document semantic vector, replaced on every CalcStats call; OutHtmlTermins lists
        /// its items.
        /// </summary>
        public SemVector Vector = new SemVector();
        public Dictionary<string, byte[]> Images = null;
        /// <summary>
        /// Link target for fragment headers in the comparison reports; _outFrag shows a synchronise
        /// link instead when this is null and IgnoreExtUri is false.
        /// </summary>
        public string ExtUri;
        public bool IgnoreExtUri;
        public object Tag;
        public List<Document> RealDocs; // для слитых, сюда будут списком записаны сливаюшиеся
        
        /// <summary>
        /// Shifts the page of every item in every block by add, ignored blocks included, e.g. add =
        /// 4 turns page 1 into page 5. Items on page 0 become page add, so they then pass the Page
        /// &gt; 0 checks used by the reports.
        /// </summary>
        public void AddPageInitialNumber(int add)
        {
            foreach (var b in this.Blocks)
            {
                foreach (var it in b.Items)
                {
                    it.Page += add;
                }
            }
        }
        /// <summary>
        /// Rebuilds the document vector and every non-ignored block vector, and recounts
        /// Info.ItemsCount. Ignored blocks are skipped entirely: their items are not counted and
        /// their old Vector is left as it was.
        /// </summary>
        public void CalcStats()
        {
            Vector = new SemVector();
            Info.ItemsCount = 0;
            foreach (var b in Blocks)
            {
                if (b.IsIgnored)
                    continue;
                b.Vector = new SemVector();
                for (int i = 0; i < b.Items.Count; i++)
                {
                    var it = b.Items[i];
                    Info.ItemsCount++;
                    // Items without a termin still count toward ItemsCount but add nothing to
                    // either vector.
                    if (it.Termin == null)
                        continue;
                    // A run of consecutive items with the same termin is added once, e.g. termins
                    // A, A, B add A and B. A termin that follows a termin-less item is always
                    // added.
                    if (i > 0 && b.Items[i - 1].Termin == it.Termin)
                        continue;
                    Vector.Add(it.Termin);
                    b.Vector.Add(it.Termin);
                }
                // Block statistics are recalculated after all of its termins are added; the
                // document vector is recalculated once at the end, after every block.
                b.Vector.RecalcStat();
            }
            Vector.RecalcStat();
        }

        /// <summary>
        /// Returns a red shade for a plagiarism percent: (100 - plag) * 255 / 100 goes as two hex
        /// digits into green and blue. For plag 40, 60 * 255 / 100 = 153 = 0x99, giving #FF9999; 0
        /// gives white #FFFFFF and 100 gives #FF0000.
        /// </summary>
        static string _plagColor(int plag)
        {
            return string.Format("#FF{0}{0}", ((100 - plag) * 255 / 100).ToString("X02"));
        }
        /// <summary>
        /// Same scaling as _plagColor, but it fills the red and blue parts, so 0 gives white and
        /// 100 gives pure green #00FF00.
        /// </summary>
        static string _cosColor(int cos)
        {
            return string.Format("#{0}FF{0}", ((100 - cos) * 255 / 100).ToString("X02"));
        }
        
        /// <summary>
        /// Writes the full report in this order: summary (only with comp), title attribute table,
        /// table of contents with per-block plagiarism, per-page plagiarism grid, block-by-block
        /// cosine matrix, and then the full text of every block with matched fragments boxed. comp
        /// may be null, which gives a plain report of the document.
        /// </summary>
        public void OutHtmlItems(StringBuilder res, DocComparer comp, bool outBlocksTab = true)
        {
            if (comp != null)
                _outSumPlagInfo(res, comp);
            res.Append("\r\n<table border=\"1\"><tr><th>Титульный атрибут</th><th>Значение</th></tr>");
            // Language appears only when it differs from "RU"; a null language prints a fallback
            // label.
            if (Info.Lang != "RU")
                res.AppendFormat("\r\n<tr><td>Язык</td><td>{0}</td></tr>", WebUtility.HtmlEncode(Info.Lang ?? "неизвестный"));
            if (Info.Title != null)
                res.AppendFormat("\r\n<tr><td>Наименование</td><td>{0}</td></tr>", WebUtility.HtmlEncode(Info.Title));
            if (Info.Typ != null)
                res.AppendFormat("\r\n<tr><td>Тип</td><td>{0}</td></tr>", WebUtility.HtmlEncode(Info.Typ));
            if (Info.Spec != null)
                res.AppendFormat("\r\n<tr><td>Специальность</td><td>{0}</td></tr>", WebUtility.HtmlEncode(Info.Spec));
            if (Info.Authors != null)
            {
                foreach (var a in Info.Authors)
                {
                    res.AppendFormat("\r\n<tr><td>Автор</td><td>{0}</td></tr>", WebUtility.HtmlEncode(a));
                }
            }
            if (Info.Bosses != null)
            {
                foreach (var a in Info.Bosses)
                {
                    res.AppendFormat("\r\n<tr><td>Руководитель</td><td>{0}</td></tr>", WebUtility.HtmlEncode(a));
                }
            }
            if (Info.Geo != null)
                res.AppendFormat("\r\n<tr><td>География</td><td>{0}</td></tr>", WebUtility.HtmlEncode(Info.Geo));
            if (Info.Year > 0)
                res.AppendFormat("\r\n<tr><td>Год</td><td>{0}</td></tr>", Info.Year);

            res.Append("\r\n</table>");

            // The extra right-aligned column exists only with a comparison, and it matches the
            // plagiarism header cell added in the next rows.
            res.AppendFormat("<br/><table border=\"1\" width=\"100%\"><colgroup>{0}<col /><col style=\"text-align:right\"/>", (comp == null ? "" : "<col style=\"text-align:right\"/>"));
            res.AppendFormat("<col style=\"text-align:right\"/><col style=\"text-align:right\"/></colgroup>");
            res.AppendFormat("<tr>{0}<th>Восстановленное оглавление</th><th>Стр.</th><th title=\"Слов в структурном элементе\">Слов</th><th title=\"Терминов в структурном элементе\">Терминов</th></tr>", (comp == null ? "" : "<th title=\"Процент плагиата в структурном элементе\">Плагиата</th>"));
            foreach (TextBlock b in this.Blocks)
            {
                res.Append("\r\n<tr>");
                if (comp != null)
                {
                    if (b.IsIgnored || b.Items.Count == 0)
                        res.Append("<td style=\"background:lightgray\">-</td>");
                    else
                    {
                        // Block percentage = sum of EqCount over all peaces of fragments that
                        // touch this block on either side, times 100, divided by the item count.
                        // For example, EqCount 30 + 20 in a 200-item block gives 25%. Unlike
                        // _outSumPlagInfo, NotEqCount is not added here.
                        int plag = 0;
                        foreach (EqualFragment ef in comp.Frags)
                        {
                            if (ef.Block1 == b || ef.Block2 == b)
                            {
                                foreach (var ep in ef.Peaces)
                                {
                                    plag += ep.EqCount;
                                }
                            }
                        }
                        if (b.Items.Count > 0)
                            plag = (plag * 100 / b.Items.Count);
                        res.AppendFormat("<td style=\"background:{0};text-align:right\">{1}%</td>", _plagColor(plag), plag);
                    }
                }
                string title = (b.Title ?? "");
                // Titles longer than 100 characters are cut at the first space at or after index
                // 100 and get "..." appended. For example, a 120-character title with a space at
                // 105 keeps 105 characters. A title with no space after index 100 stays whole.
                if (title.Length > 100)
                {
                    for (int i = 100; i < title.Length; i++)
                    {
                        if (title[i] == ' ')
                        {
                            title = title.Substring(0, i) + "...";
                            break;
                        }
                    }
                }
                // The link targets the block{Id} anchor that the text section writes for each
                // block further down.
                res.AppendFormat("<td style=\"background:{0}\"><a href=\"#block{1}\">{2}</a></td><td style=\"background:{0};text-align:right\">", (b.IsIgnored || b.Items.Count == 0 ? "lightgray" : "white"), b.Id, WebUtility.HtmlEncode(title));
                // A PageBegin of 0 or less prints "?" instead of a page.
                if (b.PageBegin > 0)
                    res.AppendFormat("{0}", b.PageBegin);
                else
                    res.Append("?");
                // Words column is the item count; terms column is the number of entries in the
                // block vector built by CalcStats.
                res.AppendFormat("</td><td style=\"text-align:right\">{0}</td><td style=\"text-align:right\">{1}</td></tr>", b.Items.Count, b.Vector.Items.Count);
            }
            res.Append("\r\n</table>");
            // The per-page grid needs both a comparison and a known page count, because the arrays
            // are sized by PagesCount. Every positive item page must be at most PagesCount,
            // otherwise indexing throws.
            if (comp != null && this.Info.PagesCount > 0)
            {
                res.Append("\r\n<br/><br/><div>Постраничная таблица плагиата</div>");
                // Grid cells per row.
                int cnt = 20;
                res.AppendFormat("<table border=\"1\">");
                int[] plags = new int[this.Info.PagesCount];
                int[] tots = new int[this.Info.PagesCount];
                foreach (EqualFragment ef in comp.Frags)
                {
                    foreach (EqualPeace ep in ef.Peaces)
                    {
                        // The side of each peace that belongs to this document is chosen by
                        // comp.Doc1 == this, so Block1 is taken as the Doc1 side. The counted
                        // range is EqCount items, plus NotEqCount when IsNotEqRealEq is set. For
                        // example, BeginIndex1 10, EqCount 5 and NotEqCount1 3 with the flag set
                        // count items 10 to 17.
                        if (comp.Doc1 == this)
                        {
                            for (int i = ep.BeginIndex1; i < ep.BeginIndex1 + ep.EqCount + (ep.IsNotEqRealEq ? ep.NotEqCount1 : 0); i++)
                            {
                                if (ef.Block1.Items[i].Page > 0)
                                    plags[ef.Block1.Items[i].Page - 1]++;
                            }
                        }
                        else
                        {
                            for (int i = ep.BeginIndex2; i < ep.BeginIndex2 + ep.EqCount + (ep.IsNotEqRealEq ? ep.NotEqCount2 : 0); i++)
                            {
                                if (ef.Block2.Items[i].Page > 0)
                                    plags[ef.Block2.Items[i].Page - 1]++;
                            }
                        }
                    }
                }
                // Page totals include items of ignored blocks, which the block table and summary
                // leave out.
                foreach (TextBlock b in this.Blocks)
                {
                    foreach (TextItem it in b.Items)
                    {
                        if (it.Page > 0)
                            tots[it.Page - 1]++;
                    }
                }
                // j advances with i and opens a new row every cnt cells, closing the previous row
                // except before the first. For example, 45 pages give rows of 20, 20 and 5, and
                // the last row is closed after the loop.
                int j = 0;
                for (int i = 0; i < plags.Length; i++, j++)
                {
                    if (j % cnt == 0)
                    {
                        if (i > 0)
                            res.Append("</tr>");
                        res.Append("\r\n<tr>");
                    }
                    string clr = "white";
                    int plag = plags[i];
                    // Converts the page's matched count to a percent of its items; a page with no
                    // items keeps its raw count.
                    if (tots[i] > 0)
                        plag = (plag * 100 / tots[i]);
                    if (plag < 0) clr = "lightgray";
                    else clr = _plagColor(plag);
                    // Each cell links to the page{N} anchor written by _outPage.
                    res.AppendFormat("<td style=\"background:{0};text-align:right\"><a href=\"#page{1}\">{1}</a></td>", clr, i + 1);
                }
                res.Append("</tr></table>");
            }
            // The other document of the comparison, whichever side this one is on.
            Document d2 = null;
            if (comp != null)
                d2 = (comp.Doc1 == this ? comp.Doc2 : comp.Doc1);
            if (comp != null & outBlocksTab && d2 != null)
            {
                res.Append("\r\n<br/><br/><div>Поблочная таблица косинусов семантических профилей</div>");
                res.AppendFormat("<table border=\"1\"><tr><th title=\"{0}\" style=\"background:{1}\">{2}%</th>", ("Общий косинус"), _cosColor(comp.CosinusCoef), comp.CosinusCoef);
                // Blocks of either document are left out of the matrix unless their vector has at
                // least minWordsCount entries and a TotalCount of at least minTermCount. The same
                // test is applied to the header row, the row headers and each cell, so columns
                // stay aligned.
                int minTermCount = 30;
                int minWordsCount = 10;
                foreach (TextBlock b in d2.Blocks)
                {
                    if (b.IsIgnored || b.Vector.Items.Count < minWordsCount || b.Vector.TotalCount < minTermCount)
                        continue;
                    // Column headers are cut to 5 characters and row headers to 15, falling back
                    // to the block Id when there is no title; the full title goes into the
                    // tooltip.
                    string txt = b.Title ?? b.Id.ToString();
                    if (txt.Length > 5)
                        txt = txt.Substring(0, 5);
                    res.AppendFormat("<th title=\"{0}\">{1}</th>", WebUtility.HtmlEncode(b.Title ?? ""), WebUtility.HtmlEncode(txt));
                }
                res.Append("</tr>");
                foreach (TextBlock b in this.Blocks)
                {
                    if (b.IsIgnored || b.Vector.Items.Count < minWordsCount || b.Vector.TotalCount < minTermCount)
                        continue;
                    string txt = b.Title ?? b.Id.ToString();
                    if (txt.Length > 15)
                        txt = txt.Substring(0, 15);
                    res.AppendFormat("\r\n<tr><th title=\"{0}\">{1}</th>", WebUtility.HtmlEncode(b.Title ?? ""), WebUtility.HtmlEncode(txt));
                    foreach (TextBlock b2 in d2.Blocks)
                    {
                        if (b2.IsIgnored || b2.Vector.Items.Count < minWordsCount || b2.Vector.TotalCount < minTermCount)
                            continue;
                        // Before each product, this block's vector is attached to the other
                        // document's termin and word containers; this happens again for every
                        // cell.
                        b.Vector.AttachFromOther(d2.Tc, d2.Wc);
                        // The product is truncated to int and used as a percent for the green
                        // shade. Cells at or above the overall CosinusCoef are bolded.
                        int mult = (int)b.Vector.CalcMult(b2.Vector);
                        res.AppendFormat("<td style=\"background:{0};text-align:right{4}\"><a href=\"block{1}&block{2}\">{3}</a></td>", _cosColor(mult), b.Id, b2.Id, mult, (mult >= comp.CosinusCoef ? ";font-weight:bold" : ""));
                    }
                    res.Append("</tr>");
                }
                res.Append("</table>");
            }

            // curPage starts at 1 when the page count is known, otherwise at 0. With 0, _outPage
            // writes nothing until a forced marker for the first block sets curPage to that
            // block's PageBegin.
            int curPage = (this.Info.PagesCount > 0 ? 1 : 0);
            foreach (TextBlock b in this.Blocks)
            {
                res.Append("\r\n<hr/>");
                res.AppendFormat("<a name=\"block{0}\"> </a>", b.Id);
                // The first block always gets its marker, so a page anchor exists even when its
                // page equals the starting curPage.
                if (b.PageBegin > 0)
                    _outPage(res, b.PageBegin, ref curPage, (b == this.Blocks[0]));
                res.AppendFormat("<h3>{0}</h3>", WebUtility.HtmlEncode(b.Title));
                if (b.AutoAnnotation != null)
                {
                    res.AppendFormat("\r\n<div style=\"border:1pt solid red;color:red\" title=\"Автоаннотация\">");
                    MiscHelper.CorrectHtmlValue(res, b.AutoAnnotation, false, false);
                    res.Append("</div>");
                }
                res.AppendFormat("\r\n<div style=\"background-color:{0}\">", (b.IsIgnored || b.Items.Count == 0 ? "lightgray" : "white"));
                if (comp == null)
                {
                    foreach (TextItem it in b.Items)
                    {
                        _outItem(res, it, ref curPage, false);
                    }
                }
                else
                {
                    // Tags persist on items between calls and across reports, so they are cleared
                    // first; otherwise a fragment from an earlier comparison would be drawn here.
                    foreach (TextItem it in b.Items)
                    {
                        it.Tag = null;
                    }
                    // Marks every item in the inclusive range BeginIndex..EndIndex on this block's
                    // side. Where fragments overlap, the later fragment in comp.Frags wins.
                    foreach (EqualFragment ef in comp.Frags)
                    {
                        if (ef.Block1 == b)
                        {
                            for (int i = ef.BeginIndex1; i <= ef.EndIndex1; i++)
                            {
                                b.Items[i].Tag = ef;
                            }
                        }
                        else if (ef.Block2 == b)
                        {
                            for (int i = ef.BeginIndex2; i <= ef.EndIndex2; i++)
                            {
                                b.Items[i].Tag = ef;
                            }
                        }
                    }
                    // When an item is tagged, its whole fragment is drawn once and i jumps to the
                    // fragment's end index on this document's side; the loop increment then moves
                    // past it. For example, a fragment over items 5 to 12 is drawn at i = 5, and
                    // the next item shown is 13.
                    for (int i = 0; i < b.Items.Count; i++)
                    {
                        var it = b.Items[i];
                        EqualFragment ef = it.Tag as EqualFragment;
                        if (ef == null)
                            _outItem(res, it, ref curPage, false);
                        else
                        {
                            _outFrag(res, ef, ref curPage);
                            i = (comp.Doc1 == this ? ef.EndIndex1 : ef.EndIndex2);
                        }
                    }
                }
                res.Append("</div>");
            }
        }

        /// <summary>
        /// Writes a three-column table: this document's text, the matching text of the other
        /// source, and an analysis note. Labels are Ukrainian when Lang is "UA" and Russian
        /// otherwise. Consecutive unmatched items of a block share one row, each matched fragment
        /// gets its own row, and every block starts a new row.
        /// </summary>
        public void OutHtmlPlagsInTable3(StringBuilder res, DocComparer comp)
        {
            res.AppendFormat("<table width=\"100%\" border=1><colgroup><col width=\"45%\"/><col width=\"45%\"/><col width=\"10%\"/></colgroup>");
            res.AppendFormat("\r\n<tr><th>{0}</th><th>{1}</th><th>{2}</th></tr>", WebUtility.HtmlEncode(Info.Spelling), (Info.Lang == "UA" ? "Інші джерела" : "Другие источники"), (Info.Lang == "UA" ? "Аналіз" : "Анализ"));
            int curPage = (Info.PagesCount > 0 ? 1 : 0);
            foreach (TextBlock b in Blocks)
            {
                res.Append("\r\n<tr><td>");
                if (b.PageBegin > 0)
                    _outPage(res, b.PageBegin, ref curPage, (b == Blocks[0]));
                res.AppendFormat("<h3>{0}</h3>", WebUtility.HtmlEncode(b.Title));
                // An ignored block, or any block when there is no comparison, is shown grey in
                // full with a "not checked" note in the third column.
                if (b.IsIgnored || comp == null)
                {
                    res.AppendFormat("\r\n<div style=\"background-color:{0}\">", "lightgray");
                    foreach (TextItem it in b.Items)
                    {
                        _outItem(res, it, ref curPage, false);
                    }
                    res.AppendFormat("</div></td><td>&nbsp;</td><td>{0}</td></tr>", (Info.Lang == "UA" ? "Фрагмент не перевірявся" : "Фрагмент не проверялся"));
                }
                else
                {
                    foreach (TextItem it in b.Items)
                    {
                        it.Tag = null;
                    }
                    foreach (EqualFragment ef in comp.Frags)
                    {
                        if (ef.Block1 == b)
                        {
                            for (int i = ef.BeginIndex1; i <= ef.EndIndex1; i++)
                            {
                                b.Items[i].Tag = ef;
                            }
                        }
                        else if (ef.Block2 == b)
                        {
                            for (int i = ef.BeginIndex2; i <= ef.EndIndex2; i++)
                            {
                                b.Items[i].Tag = ef;
                            }
                        }
                    }
                    // tdOut is true while a row with an open first cell is being filled with
                    // unmatched items. Before a fragment row, that open row is closed with a
                    // "nothing similar found" note. After a fragment, tdOut is false, so the next
                    // unmatched item opens a fresh row.
                    bool tdOut = true;
                    for (int i = 0; i < b.Items.Count; i++)
                    {
                        var it = b.Items[i];
                        EqualFragment ef = it.Tag as EqualFragment;
                        if (ef == null)
                        {
                            if (!tdOut)
                            {
                                res.AppendFormat("\r\n<tr><td>");
                                tdOut = true;
                            }
                            _outItem(res, it, ref curPage, false);
                        }
                        else
                        {
                            if (tdOut)
                                res.AppendFormat("</td><td>&nbsp;</td><td>{0}</td></tr>", (Info.Lang == "UA" ? "Не знайдено схожого" : "Не найдено похожего"));
                            tdOut = false;
                            res.Append("\r\n<tr><td>");
                            // This side's fragment text advances the shared curPage. The other
                            // side below uses its own counter p1, which starts at that document's
                            // first page, so this document's page tracking is not disturbed.
                            ef.OutHtml2(res, this, ref curPage);
                            i = (comp.Doc1 == this ? ef.EndIndex1 : ef.EndIndex2);
                            res.Append("</td><td>");
                            // The other document and its page range are found from block owners,
                            // not from comp.Doc1/Doc2.
                            Document doc2 = (ef.Block1.Owner == this ? ef.Block2.Owner : ef.Block1.Owner);
                            int pg0 = (ef.Block1.Owner == this ? ef.Block2.Items[ef.BeginIndex2].Page : ef.Block1.Items[ef.BeginIndex1].Page);
                            int pg1 = (ef.Block1.Owner == this ? ef.Block2.Items[ef.EndIndex2].Page : ef.Block1.Items[ef.EndIndex1].Page);
                            int p1 = pg0;
                            ef.OutHtml2(res, doc2, ref p1);
                            res.Append("</td><td>");
                            res.AppendFormat("{0}, стр.{1}", WebUtility.HtmlEncode(doc2.Info.Spelling), pg0);
                            // A page range "X-Y" is printed only when the fragment ends on a later
                            // page than it starts.
                            if (pg1 > pg0)
                                res.AppendFormat("-{0}", pg1);
                            res.Append("</td></tr>");
                        }
                    }
                    if (tdOut)
                        res.AppendFormat("</td><td>&nbsp;</td><td>{0}</td></tr>", (Info.Lang == "UA" ? "Не знайдено схожого" : "Не найдено похожего"));
                }
            }
            res.Append("\r\n</table>");
        }

        /// <summary>
        /// Writes one two-column row pair per fragment. Block1 is taken as this document's side and
        /// Block2's owner as the other document, with no check. The headers link to each document's
        /// ExtUri plus a page anchor, and p1/p2 start at each fragment's first page and are
        /// advanced by OutHtml.
        /// </summary>
        public void OutHtmlPlagsInTable2(StringBuilder tmp, DocComparer comp, bool hideChanges)
        {
            tmp.AppendFormat("<table width=\"100%\" border=1><colgroup><col width=\"50%\"/><col width=\"50%\"/></colgroup>");
            foreach (EqualFragment fr in comp.Frags)
            {
                int p1 = fr.Block1.Items[fr.BeginIndex1].Page;
                tmp.AppendFormat("\r\n<tr><th style=\"text-align:left\">{0}, <a href=\"{1}#page{2}\" target=\"blank\">стр. {2}", WebUtility.HtmlEncode(Info.Spelling), WebUtility.HtmlEncode(ExtUri), p1);
                if (p1 != fr.Block1.Items[fr.EndIndex1].Page)
                    tmp.AppendFormat("-{0}", fr.Block1.Items[fr.EndIndex1].Page);
                Document doc = fr.Block2.Owner;
                int p2 = fr.Block2.Items[fr.BeginIndex2].Page;
                tmp.AppendFormat("</a></th><th style=\"text-align:right\">{0}, <a href=\"{1}#page{2}\" target=\"blank\">стр. {2}", WebUtility.HtmlEncode(doc.Info.Spelling), WebUtility.HtmlEncode(doc.ExtUri), p2);
                if (p2 != fr.Block2.Items[fr.EndIndex2].Page)
                    tmp.AppendFormat("-{0}", fr.Block2.Items[fr.EndIndex2].Page);

                tmp.Append("</a></th>\r\n<tr><td style=\"vertical-align:top\">");
                fr.OutHtml(tmp, this, ref p1, hideChanges, true);
                tmp.Append("</td>\r\n<td style=\"vertical-align:top\">");
                fr.OutHtml(tmp, doc, ref p2, hideChanges, true);

                tmp.Append("</td></tr>");
            }
            tmp.Append("\r\n</table>");
        }
        /// <summary>
        /// Writes a JSON array with one object per fragment, holding page1, page2 (e.g. "3" or
        /// "3-5"), doc2 and text1/text2. As in OutHtmlPlagsInTable2, this document is the Block1
        /// side. An empty fragment list gives an empty array.
        /// </summary>
        public void OutJsonPlagsInTable2(StringBuilder tmp, DocComparer comp, bool hideChanges)
        {
            tmp.Append("\r\n[ ");
            foreach (EqualFragment fr in comp.Frags)
            {
                // A separator goes before every fragment except the one that is the same reference
                // as the first list element.
                if (fr!=comp.Frags[0])
                    tmp.Append(", \r\n");
                int p1 = fr.Block1.Items[fr.BeginIndex1].Page;
                // The opening brace is passed as an argument because a literal brace in the format
                // string would need escaping.
                tmp.AppendFormat("\r\n{0}\"page1\":\"{1}", '{', p1);
                if (p1 != fr.Block1.Items[fr.EndIndex1].Page)
                    tmp.AppendFormat("-{0}", fr.Block1.Items[fr.EndIndex1].Page);
                tmp.Append('\"');
                Document doc = fr.Block2.Owner;
                int p2 = fr.Block2.Items[fr.BeginIndex2].Page;
                tmp.AppendFormat(", \"page2\":\"{0}", p2);
                if (p2 != fr.Block2.Items[fr.EndIndex2].Page)
                    tmp.AppendFormat("-{0}", fr.Block2.Items[fr.EndIndex2].Page);
                tmp.Append('\"');

                tmp.AppendFormat(", \"doc2\":\"{0}\"", MiscHelper.CorrectJsonValue(doc.Info.Spelling));

                tmp.AppendFormat(",\r\n\"text1\":\"");
                fr.OutJson(tmp, this, ref p1, hideChanges, true);
                tmp.AppendFormat("\",\r\n\"text2\":\"");
                fr.OutJson(tmp, doc, ref p2, hideChanges, true);

                tmp.Append("\" }");
            }
            tmp.Append("\r\n] ");
        }
        /// <summary>
        /// Appends two JSON members, with no enclosing braces, for the caller to wrap. totalwords
        /// counts items in non-ignored blocks. plagpercent is the EqCount sum, plus this side's
        /// NotEqCount for peaces with IsNotEqRealEq, times 100 divided by the total, truncated. For
        /// example, 120 + 30 matched items of 1000 give 15. Both values are written as strings.
        /// </summary>
        public void OutJsonSumPlagInfo(StringBuilder res, DocComparer comp)
        {
            long totalSize = 0;
            long plagSize = 0;
            foreach (TextBlock b in Blocks)
            {
                if (b.IsIgnored)
                    continue;
                totalSize += b.Items.Count;
            }
            foreach (EqualFragment ef in comp.Frags)
            {
                foreach (var ep in ef.Peaces)
                {
                    plagSize += ep.EqCount;
                    if (ep.IsNotEqRealEq)
                    {
                        if (comp.Doc1 == this)
                            plagSize += ep.NotEqCount1;
                        else
                            plagSize += ep.NotEqCount2;
                    }
                }
            }
            if (totalSize > 0)
                plagSize = plagSize * 100 / totalSize;
            res.AppendFormat(" \"plagpercent\":\"{0}\"", plagSize);
            res.AppendFormat(", \"totalwords\":\"{0}\"", totalSize);
        }
        /// <summary>
        /// Same percentage calculation as OutJsonSumPlagInfo, written as a coloured HTML line. The
        /// dictionary closeness line appears only when CosinusCoef is positive.
        /// </summary>
        void _outSumPlagInfo(StringBuilder res, DocComparer comp)
        {
            long totalSize = 0;
            long plagSize = 0;
            foreach (TextBlock b in Blocks)
            {
                if (b.IsIgnored)
                    continue;
                totalSize += b.Items.Count;
            }
            foreach (EqualFragment ef in comp.Frags)
            {
                foreach (var ep in ef.Peaces)
                {
                    plagSize += ep.EqCount;
                    if (ep.IsNotEqRealEq)
                    {
                        if (comp.Doc1 == this)
                            plagSize += ep.NotEqCount1;
                        else
                            plagSize += ep.NotEqCount2;
                    }
                }
            }
            if (totalSize > 0)
                plagSize = plagSize * 100 / totalSize;
            res.AppendFormat("<div style=\"background:{0};font-weight:bold\">Суммарный плагиат: {1}% на {2} слов</div><br/>", _plagColor((int)plagSize), plagSize, totalSize);
            if (comp.CosinusCoef > 0)
                res.AppendFormat("<div style=\"background:{0};font-weight:bold\">Близость словарей: {1}%</div><br/>", _cosColor(comp.CosinusCoef), comp.CosinusCoef, totalSize);
        }

        /// <summary>
        /// Writes a page marker with a page{N} anchor when the page is positive and either differs
        /// from an active (non-zero) curPage or the marker is forced. It then stores the page in
        /// curPage and returns true. For example, with curPage 3 an item on page 4 prints "стр. 4"
        /// and sets curPage to 4, and the next item on page 4 prints nothing.
        /// </summary>
        static bool _outPage(StringBuilder res, int page, ref int curPage, bool outAlways = false)
        {
            if (page > 0)
            {
                if ((curPage > 0 && page != curPage) || outAlways)
                {
                    curPage = page;
                    res.AppendFormat("\r\n<div style=\"width:80pt;border:1pt solid black;font-variant:italic;background:lightblue\"><a name=\"page{0}\"></a>стр. {0}</div>", curPage);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Makes the same decision as _outPage and updates curPage the same way, but writes
        /// nothing; the JSON output uses it to keep page tracking and whitespace handling in step
        /// with the HTML output.
        /// </summary>
        static bool _outPageJson(StringBuilder res, int page, ref int curPage, bool outAlways = false)
        {
            if (page > 0)
            {
                if ((curPage > 0 && page != curPage) || outAlways)
                {
                    curPage = page;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// When a page marker was written, the item's leading newline or space is dropped because
        /// the marker block already breaks the line.
        /// </summary>
        internal static void _outItem(StringBuilder res, TextItem it, ref int curPage, bool hideImages)
        {
            if (_outPage(res, it.Page, ref curPage))
            { }
            else if (it.Before == WhitespacesBefore.Newline)
                res.Append("\r\n<br/>");
            else if (it.Before == WhitespacesBefore.Space)
                res.Append(' ');
            if (it.IsCitation)
                res.Append("<span style=\"font-style:italic\">");
            // Terms starting with "IMG_" stand for images: the rest of the term becomes the id in
            // an /Image/Get URL, or nothing is written when hideImages is set.
            if (it.Term.StartsWith("IMG_"))
            {
                if (!hideImages)
                    res.AppendFormat("<img src=\"/Image/Get?id={0}\" />", it.Term.Substring(4));
            }
            else
            {
                // Escapes <, & and > by hand and replaces control characters below 32 with '?',
                // one character at a time.
                string trr = it.Term;
                for (int i = 0; i < trr.Length; i++)
                {
                    char ch = trr[i];
                    if (ch == '<') 
                        res.Append("&lt;");
                    else if (ch == '&') 
                        res.Append("&amp;");
                    else if (ch == '>') 
                        res.Append("&gt;");
                    else if (ch < 32) 
                        res.Append("?");
                    else 
                        res.Append(ch);
                }
            }
            if (it.IsCitation)
                res.Append("</span>");
        }
        /// <summary>
        /// Leading newlines become the two-character JSON escape for a newline, image terms are
        /// left out entirely, and the term text is escaped by MiscHelper.CorrectJsonValue.
        /// </summary>
        internal static void _outItemJson(StringBuilder res, TextItem it, ref int curPage, bool hideImages)
        {
            if (_outPageJson(res, it.Page, ref curPage))
            { }
            else if (it.Before == WhitespacesBefore.Newline)
                res.Append(" \\n");
            else if (it.Before == WhitespacesBefore.Space)
                res.Append(' ');
            if (it.Term.StartsWith("IMG_"))
            {
            }
            else
                res.Append(MiscHelper.CorrectJsonValue(it.Term));
        }
        /// <summary>
        /// Draws a fragment as a boxed table whose id is the fragment Id. The header shows the
        /// coefficient truncated to int and the difference between the end and begin index on this
        /// document's side. The link text depends on the other document: a synchronise link to
        /// eq{Id} when it has no ExtUri and IgnoreExtUri is off; otherwise its label with a page or
        /// page range, plus an href only when ExtUri is set.
        /// </summary>
        void _outFrag(StringBuilder res, EqualFragment fr, ref int curPage)
        {
            res.AppendFormat("\r\n<br/><table id=\"{0}\" border=\"1\" width=\"100%\"><tr><th style=\"background:yellow\">", fr.Id);
            res.AppendFormat("Коэффициент {0}, слов {1}</th><th style=\"text-align:right\"><a href=", (int)fr.Coef, (fr.Block1.Owner == this ? fr.EndIndex1 - fr.BeginIndex1 : fr.EndIndex2 - fr.BeginIndex2));
            Document d2 = (fr.Block1.Owner == this ? fr.Block2.Owner : fr.Block1.Owner);
            if (d2.ExtUri == null && !d2.IgnoreExtUri)
                res.AppendFormat("\"eq{0}\">Синхронизировать", fr.Id);
            else
            {
                // Pages are taken from the other document's side of the fragment, chosen by which
                // block this document owns.
                int p1 = (fr.Block1.Owner == this ? fr.Block2.Items[fr.BeginIndex2].Page : fr.Block1.Items[fr.BeginIndex1].Page);
                int p2 = (fr.Block1.Owner == this ? fr.Block2.Items[fr.EndIndex2].Page : fr.Block1.Items[fr.EndIndex1].Page);
                if (d2.ExtUri != null)
                    res.AppendFormat("\"{0}#page{1}\" target=\"blank\"", WebUtility.HtmlEncode(d2.ExtUri), p1);
                res.AppendFormat(">{0}, стр.{1}", WebUtility.HtmlEncode(d2.Info.Spelling), p1);
                if (p2 > p1)
                    res.AppendFormat("-{0}", p2);
            }
            res.AppendFormat("</a></th><tr><td colspan=\"2\" style=\"background:lightgreen\">");
            fr.OutHtml(res, this, ref curPage, false, false);
            res.Append("\r\n</td></tr></table>");
        }

        /// <summary>
        /// Writes the summary and then every fragment box. curPage is reset for each fragment, so
        /// each box tracks pages on its own, and a fragment starting after page 1 opens with a
        /// marker.
        /// </summary>
        public void OutHtmlPlags(StringBuilder res, DocComparer comp)
        {
            if (comp == null)
                res.Append("<div>Отсутствует документ, с которым сравнение</div>");
            else
            {
                _outSumPlagInfo(res, comp);
                foreach (EqualFragment fr in comp.Frags)
                {
                    int curPage = (Info.PagesCount > 0 ? 1 : 0);
                    _outFrag(res, fr, ref curPage);
                }
            }
        }

        /// <summary>
        /// With a comparison, shows the dictionary closeness and, when this document's vector has
        /// any entry with IsAnalogSubst set and no Analog, lists such entries for both documents
        /// side by side. It then always writes the full term dictionary of this document.
        /// </summary>
        public void OutHtmlTermins(StringBuilder res, DocComparer comp)
        {
            Document d2 = null;
            if (comp != null)
                d2 = (comp.Doc1 == this ? comp.Doc2 : comp.Doc1);
            if (comp != null && d2 != null)
            {
                res.AppendFormat("<h2>Семантическая близость словарей: {0}%</h2>", comp.CosinusCoef);
                bool ok = false;
                foreach (var ise in Vector.Items)
                {
                    if (ise.IsAnalogSubst && ise.Analog == null)
                    {
                        ok = true;
                        break;
                    }
                }
                if (ok)
                {
                    res.Append("<table border=\"1\" width=\"100%\"><tr><th>Спец.термины текущего документа</th><th>Спец.термины другого документа</th></tr>");
                    res.Append("<tr><td style=\"vertical-align:top\"><ul>");
                    foreach (var ise in Vector.Items)
                    {
                        if (ise.IsAnalogSubst && ise.Analog == null)
                            res.AppendFormat("<li>{0}</li>", WebUtility.HtmlEncode(ise.Termin.ToString()));
                    }
                    res.Append("</ul></td><td style=\"vertical-align:top\"><ul>");
                    foreach (var ise in (comp.Doc1 == this ? comp.Doc2.Vector.Items : comp.Doc1.Vector.Items))
                    {
                        if (ise.IsAnalogSubst && ise.Analog == null)
                            res.AppendFormat("<li>{0}</li>", WebUtility.HtmlEncode(ise.Termin.ToString()));
                    }
                    res.Append("</ul></td></tr></table><br/>");
                }
            }
            res.Append("<h2>Словарь терминов</h2>");
            res.Append("<table border=\"1\" width=\"100%\"><tr><th>Кол-во</th><th>Термин</th><th>Аналог</th><th>Кол-во</th></tr>");
            foreach (var ise in Vector.Items)
            {
                res.AppendFormat("\r\n<tr><td>{0}</td>", ise.Count);
                // Colour: no analog gives light yellow, an analog with the same number of words
                // gives light green, and any other analog gives light gray; the analog cell uses
                // the same colour.
                string clr = (ise.Analog == null ? "lightyellow" : (ise.Analog.Termin.Words.Count == ise.Termin.Words.Count ? "lightgreen" : "lightgray"));
                res.AppendFormat("<td title=\"");
                foreach (var w in ise.Termin.Words)
                {
                    // Words are separated in the tooltip by a dashed line; any word that compares
                    // equal to the first word with == gets no separator before it.
                    if (w != ise.Termin.Words[0])
                        res.Append("\r\n-------\r\n");
                    res.Append(WebUtility.HtmlEncode(w.ToString()));
                }
                res.AppendFormat("\" style=\"background:{0}\">{1}</td>", clr, WebUtility.HtmlEncode(ise.Termin.ToString()));
                if (ise.Analog == null)
                    res.Append("<td>&nbsp;</td><td>&nbsp;</td>");
                else
                    res.AppendFormat("<td style=\"background:{0}\">{1}</td><td>{2}</td>", clr, WebUtility.HtmlEncode(ise.Analog.Termin.ToString()), ise.Analog.Count);
                res.Append("</tr>");
            }
            res.Append("\r\n</table>");
        }
    }
    /// <summary>
    /// Титульная информация документа
    /// </summary>
    public class DocumentInfo : DocumentInfoMin, IComparable<DocumentInfo>
    {
        public string FileName;
        public List<string> Authors;
        public List<string> Bosses;
        public string Title;
        public string Spec;
        public string Typ;
        public string Geo;
        public string Lang;
        /// <summary>
        /// Ranking scores; CompareTo sorts by Coef, falling back to Coef1, and ToString prints all
        /// three.
        /// </summary>
        public double Coef;
        public double Coef1;
        public double Coef2;
        public object Tag;
        public DocumentInfo()
        {
        }
        /// <summary>
        /// Copies every DocumentInfoMin field from src; the title attributes and coefficients stay
        /// null or zero.
        /// </summary>
        public DocumentInfo(DocumentInfoMin src)
            : base()
        {
            this.Id = src.Id;
            this.TextHash = src.TextHash;
            this.TextLength = src.TextLength;
            this.TextHash = src.TextHash;
            this.Removed = src.Removed;
            this.PagesCount = src.PagesCount;
            this.Year = src.Year;
            this.ItemsCount = src.ItemsCount;
        }
        /// <summary>
        /// Sorts in descending order of score, where a Coef of exactly 0 is replaced by Coef1. For
        /// example, Coef 0 with Coef1 0.7 ranks ahead of Coef 0.5. Equal scores compare as 0, and a
        /// null other throws.
        /// </summary>
        public int CompareTo(DocumentInfo other)
        {
            double c = (Coef == 0.0 ? Coef1 : Coef);
            double c1 = (other.Coef == 0.0 ? other.Coef1 : other.Coef);
            if (c > c1)
                return -1;
            if (c < c1)
                return 1;
            return 0;
        }
        public override string ToString()
        {
            // Coefficients are rounded to one decimal and followed by the file name, or by nothing
            // when it is null.
            return string.Format("{0} {1} {2} {3}", Math.Round(Coef, 1), Math.Round(Coef1, 1), Math.Round(Coef2, 1), FileName ?? "");
        }
        /// <summary>
        /// Builds a display label: authors joined by ", ", or else the title cut at the first space
        /// at or after index 30 with "...". Year and/or Geo follow in parentheses with no space
        /// before them. Without year or geo the text is kept only when it is longer than 5
        /// characters; e.g. a single 4-character author falls through to the file name without its
        /// directory, and "?" is returned when that is null too.
        /// </summary>
        public string Spelling
        {
            get
            {
                StringBuilder tmp = new StringBuilder();
                if (Authors != null && Authors.Count > 0)
                {
                    foreach (string s in Authors)
                    {
                        if (tmp.Length > 0)
                            tmp.Append(", ");
                        tmp.Append(s);
                    }
                }
                else if (Title != null)
                {
                    string s = Title;
                    if (s.Length > 30)
                    {
                        for (int i = 30; i < s.Length; i++)
                        {
                            if (s[i] == ' ')
                            {
                                s = s.Substring(0, i) + "...";
                                break;
                            }
                        }
                    }
                    tmp.AppendFormat("{0}", s);
                }
                if (tmp.Length > 0)
                {
                    if (Year > 0)
                    {
                        if (Geo == null)
                            tmp.AppendFormat("({0})", Year);
                        else
                            tmp.AppendFormat("({0}, {1})", Year, Geo);
                        return tmp.ToString();
                    }
                    else if (Geo != null)
                    {
                        tmp.AppendFormat("({0})", Geo);
                        return tmp.ToString();
                    }
                    else if (tmp.Length > 5)
                        return tmp.ToString();
                }
                if (FileName != null)
                    return Path.GetFileName(FileName);
                return "?";
            }
        }
    }

    /// <summary>
    /// Минимальная информация об удалённом документе
    /// </summary>
    public class DocumentInfoMin
    {
        public int Id;
        public int TextHash;
        public int TextLength;
        /// <summary>
        /// Document sizes its per-page plagiarism arrays from this and starts page markers only
        /// when it is positive.
        /// </summary>
        public int PagesCount;
        public int Year;
        /// <summary>
        /// Это для проверки правильности работы - должно совпадать с реальным 
        /// (да и вообще - для информации полезно)
        /// </summary>
        public int ItemsCount;
        /// <summary>
        /// А вдруг уже был удалён
        /// </summary>
        public bool Removed;
    }
}
