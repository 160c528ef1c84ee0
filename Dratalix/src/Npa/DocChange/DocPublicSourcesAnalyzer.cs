/*
 * Checks the publication sources cited for an amended legal act against the acts that actually
 * changed it. Process builds the extended change model from the supplied DocChanges. For every new
 * change it collects the earlier changes that touch the same element, its ancestors or its
 * descendants, and gathers the documents behind them, together with the target document, into a
 * sorted list. It also resolves each source cited in the text to a document. ResultList flattens
 * the preferred sources of that list, and GenerateHtml aligns the cited sources with it in a
 * comparison table followed by a per-change table; both read the state a successful Process call
 * leaves in m_Ex, m_List, m_Res and m_Real.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Dratalix.Npa.DocChange
{
    /// <summary>
    /// Анализ соответстствия изменяющих НПА заявленным источникам опубликований
    /// </summary>
    public class DocPublicSourcesAnalyzer
    {
        /// <summary>
        /// Полученные изменения
        /// </summary>
        public DocChanges Changes;

        /// <summary>
        /// Список изменений
        /// </summary>
        class DocPublicSourcesChangeItem
        {
            /// <summary>
            /// The new change whose earlier history is collected into PrevChanges.
            /// </summary>
            public DocChangeEx Source;

            public override string ToString()
            {
                return string.Format("Всего {0} НПА, вносящих изменение: {1}", PrevChanges.Count, Source.ToString(true));
            }

            /// <summary>
            /// Earlier changes, each mapped to the label shown in the "Изменяющие НПА" column and
            /// ordered by the default comparer of DocChangeEx. SortedDictionary.Add throws on a key
            /// already present, which is why some insertions check ContainsKey first.
            /// </summary>
            public SortedDictionary<DocChangeEx, string> PrevChanges = new SortedDictionary<DocChangeEx, string>();
        }

        /// <summary>
        /// Источник опубликования, указанный в тексте, и найденный по нему документ
        /// </summary>
        class PubSourceExText
        {
            /// <summary>
            /// Document that m_Ex.FindDocument returned for the cited source. It is null when none
            /// was found, which ToString shows as "?" and the table as "НПА не найден".
            /// </summary>
            public Dratalix.Npa.Doc.Document DocSrc;
            /// <summary>
            /// The publication source exactly as cited in the text.
            /// </summary>
            public Dratalix.Npa.Doc.PublicSource Real;

            public override string ToString()
            {
                StringBuilder res = new StringBuilder();
                res.AppendFormat("{0} ({1})", Real.ToString(), DocSrc == null ? "?" : DocSrc.ToString(true));
                return res.ToString();
            }
        }

        /// <summary>
        /// Список найденных источников опубликований, сформированных по изменениям
        /// </summary>
        class PubSourceEx : IComparable<PubSourceEx>
        {
            /// <summary>
            /// Document whose sources this entry stands for: the target document, a document behind
            /// an earlier change, or a parent edition.
            /// </summary>
            public Dratalix.Npa.Doc.Document DocSrc;
            public List<Dratalix.Npa.Doc.PublicSource> PubSrcs
            {
                // Picks the preferred sources. The first source in list order that is an official
                // collection entry (IsCZ) or a MinjustRegistration wins alone, otherwise every
                // source is returned; for example, [newspaper, CZ, site] gives [CZ]. When the
                // document has only that one source, or no preferred one, the document's own
                // PubSources list is returned rather than a new list.
                get
                {
                    foreach (Dratalix.Npa.Doc.PublicSource p in DocSrc.PubSources)
                    {
                        if (p.IsCZ || p is Dratalix.Npa.Doc.MinjustRegistration)
                        {
                            if (DocSrc.PubSources.Count == 1)
                                return DocSrc.PubSources;
                            else
                            {
                                List<Dratalix.Npa.Doc.PublicSource> ps = new List<Doc.PublicSource>();
                                ps.Add(p);
                                return ps;
                            }
                        }
                    }
                    return DocSrc.PubSources;
                }
            }
            /// <summary>
            /// Change items that list this document among their earlier changes; Process attaches
            /// each item at most once.
            /// </summary>
            public List<DocPublicSourcesChangeItem> Items = new List<DocPublicSourcesChangeItem>();

            public override string ToString()
            {
                StringBuilder res = new StringBuilder();
                // With no preferred sources the label is "?" for a document with Id 0 and "нет"
                // otherwise; otherwise only the first preferred source is shown.
                res.AppendFormat("{0} ({1})", PubSrcs.Count == 0 ? (DocSrc.Id == 0 ? "?" : "нет") 
                    : PubSrcs[0].ToString(), DocSrc.ToString(true));
                return res.ToString();
            }

            /// <summary>
            /// Orders entries by their documents' own comparison, which is the order m_Res.Sort
            /// gives the report.
            /// </summary>
            public int CompareTo(PubSourceEx other)
            {
                return DocSrc.CompareTo(other.DocSrc);
            }

            /// <summary>
            /// A cited source matches this entry only when it resolved to this very document and
            /// one of the document's sources (all of them, not just the preferred ones) CanBeEqual
            /// the cited one.
            /// </summary>
            public bool CanBeEquals(PubSourceExText other)
            {
                if (other.DocSrc != DocSrc)
                    return false;
                foreach (Dratalix.Npa.Doc.PublicSource p in DocSrc.PubSources)
                {
                    if (p.CanBeEquals(other.Real))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Builds the report: the flattened ResultList, a heading for the target document with its
        /// own sources, a three-column table pairing cited sources with the sorted m_Res entries,
        /// and, when there are changes, the per-change table.
        /// </summary>
        string _generateHtml()
        {
            string baseUri = _getUri(m_Ex.TargetDoc);
            StringBuilder res = new StringBuilder();

            // The "(полный)" suffix marks the case with no changes, where Process has added the
            // parent editions to the list.
            res.AppendFormat("\r\n<h3><span title=\"С точки зрения системы\">\"Правильный\"</span> список источников опубликований{0}:</h3>", 
                (Changes.Changes.Count == 0 ? " (полный)" : ""));
            res.Append("<div style=\"border:1pt; padding:5pt\">");
            if (ResultList.Count > 0)
                res.Append(Dratalix.Npa.Doc.PublicSource.ToStringList(ResultList, false, null, false));
            else
                res.Append("пустой");
            res.Append("\r\n</div>");

            // Редактируемый документ
            res.AppendFormat("<h2>");
            // The title becomes a link only when _getUri yields an address for the document.
            if (baseUri != null)
                res.AppendFormat("<a href=\"{0}\" target=\"_blank\">{1}</a>", baseUri, m_Ex.TargetDoc.ToString(true));
            else
                res.Append(m_Ex.TargetDoc.ToString(true));
            res.Append("</h2>\r\n");

            // его источники опубликований
            res.Append("<div>Его источник(и): ");
            foreach (Dratalix.Npa.Doc.PublicSource ps in m_Ex.TargetDoc.PubSources)
            {
                res.AppendFormat("{0}; ", ps.ToString());
            }
            res.Append("</div><br/><br/>");

            // lst0 and lst1 always grow together, so they stay index-aligned. Each row pairs a
            // cited source with the m_Res entry it matches, or leaves one side null, but never
            // both.
            List<PubSourceExText> lst0 = new List<PubSourceExText>();
            List<PubSourceEx> lst1 = new List<PubSourceEx>();

            // Merges the cited sources, in text order, with m_Res; ii is the first m_Res index not
            // yet emitted. Entries skipped before a match become rows without a cited source,
            // unmatched cited sources become rows without a database entry, and the remaining
            // entries are appended after the loop. For example, cited [X, Y] and m_Res [A, B, C],
            // with X matching B and Y matching nothing, give rows (-,A), (X,B), (Y,-), (-,C).
            int ii = 0;
            for (int i = 0; i < m_Real.Count; i++)
            {
                int j;
                // The search always starts at index 0 and takes the first entry that can match.
                for (j = 0; j < m_Res.Count; j++)
                {
                    if (m_Res[j].CanBeEquals(m_Real[i]))
                        break;
                }
                if (j >= m_Res.Count)
                {
                    lst0.Add(m_Real[i]);
                    lst1.Add(null);
                    continue;
                }
                if (j > ii)
                {
                    for (; ii < j; ii++)
                    {
                        lst0.Add(null);
                        lst1.Add(m_Res[ii]);
                    }
                }
                lst0.Add(m_Real[i]);
                lst1.Add(m_Res[j]);
                ii = j + 1;
            }
            for (; ii < m_Res.Count; ii++)
            {
                lst0.Add(null);
                lst1.Add(m_Res[ii]);
            }

            res.Append("\r\n<table width=\"100%\" border=\"2\" cellspacing=\"0\" cellpadding=\"0\">");
            res.Append("\r\n<tr><th>Источник из текста</th><th>Источник из базы</th><th>Комментарий</th></tr>");
            for (int i = 0; i < lst0.Count; i++)
            {
                // chs receives the changing document behind an unpaired row, so that its changes
                // can be listed in the comment column.
                DocSourceChangingEx chs = null;
                res.Append("\r\n<tr><td>");
                // A database entry with no cited source is flagged, and the changing document for
                // that entry's document is looked up.
                if (lst0[i] == null)
                {
                    res.Append("<div style=\"background-color:yellow\">отсутствует -&gt;</div>");
                    foreach (DocSourceChangingEx ch in m_Ex.AllChangeDocs)
                    {
                        if (ch.SourceDoc == lst1[i].DocSrc)
                        {
                            chs = ch;
                            break;
                        }
                    }
                }
                else
                {
                    res.AppendFormat("<span style=\"white-space: nowrap;font-weight:bold\">{0}</span></br>", lst0[i].Real.ToString());
                    Dratalix.Npa.Doc.Document d = lst0[i].DocSrc;
                    // d is null when the cited source resolved to no document.
                    if (d == null)
                        res.Append("<span style=\"color:red\">НПА не найден</span>");
                    else
                    {
                        string u = _getUri(d);
                        if (u != null)
                            res.AppendFormat("<a href=\"{0}\" target=\"_blank\">{1}</a>", u, d.ToString(true));
                        else
                            res.Append(d.ToString(true));
                    }
                }
                res.Append("</td><td>");
                // A cited source with no database entry is flagged as superfluous. Its changing
                // document is looked up only when the cited source resolved to a document.
                if (lst1[i] == null)
                {
                    res.Append("<div style=\"background-color:yellow\">&lt;- лишний</div>");
                    if (lst0[i].DocSrc != null)
                    {
                        foreach (DocSourceChangingEx ch in m_Ex.AllChangeDocs)
                        {
                            if (ch.SourceDoc == lst0[i].DocSrc)
                            {
                                chs = ch;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Shows the preferred sources from PubSrcs one per line, then the document
                    // itself.
                    List<Dratalix.Npa.Doc.PublicSource> ls = lst1[i].PubSrcs;
                    if (ls.Count == 0)
                        res.Append("источников нет");
                    else
                    {
                        foreach (Dratalix.Npa.Doc.PublicSource p in ls)
                        {
                            res.AppendFormat("<span style=\"white-space: nowrap;font-weight:bold\">{0}</span></br>", p.ToString());
                        }
                    }
                    Dratalix.Npa.Doc.Document d = lst1[i].DocSrc;
                    if (d == null)
                        res.Append("не найден");
                    else
                    {
                        string u = _getUri(d);
                        if (u != null)
                            res.AppendFormat("<a href=\"{0}\" target=\"_blank\">{1}</a>", u, d.ToString(true));
                        else
                            res.Append(d.ToString(true));
                    }
                }
                res.Append("</td><td>");
                // Paired rows read "ок". Unpaired rows list the changes of the changing document
                // found above, or stay blank when none was found or it has no changes.
                if (lst0[i] != null && lst1[i] != null)
                    res.Append("ок");
                else if (chs == null || chs.Changes.Count == 0)
                    res.Append("&nbsp;");
                else
                {
                    res.Append("<div style=\"font-size:9pt;\">");
                    res.Append("<ul>");
                    foreach (DocChangeEx ch in chs.Changes)
                    {
                        res.Append("\r\n<li title=\"");
                        // The change comment goes into the title attribute and the change text
                        // into the list item, both passed through CorrectHtmlValue first.
                        Dratalix.Util.MiscHelper.CorrectHtmlValue(res, ch.Comment, true, false);
                        res.Append("\">");
                        Dratalix.Util.MiscHelper.CorrectHtmlValue(res, ch.ToString(true), false, false);
                        res.Append("</li>");
                    }
                    res.Append("</ul></div>");
                }
                res.Append("</td></tr>");
            }
            res.Append("\r\n</table><br/><br/>");


            // The per-change table is written only when there are changes.
            if (Changes.Changes.Count > 0) 
                _outChangesTable(res, baseUri);


            return res.ToString();
        }

        static string _getUri(Dratalix.Npa.Doc.Document doc)
        {
            return null;
        }

        /// <summary>
        /// Writes one row group per item in m_List. The first cell spans one row per earlier
        /// change, and each earlier-change row shows its description, its label, the changing
        /// document and two publication-source cells. Nothing is written when m_Ex has not been
        /// built by Process.
        /// </summary>
        void _outChangesTable(StringBuilder res, string baseUri)
        {
            if (m_Ex == null)
                return;
            res.Append("\r\n<table width=\"100%\" border=\"2\" cellspacing=\"0\" cellpadding=\"0\">");
            res.Append("\r\n<tr><th>Суть нового изменения</th><th>Предыдущие изменения</th><th>Изменяющие НПА</th><th>СЗ\\Минюст</th><th title=\"Другие источники опубликования\">Другие источники</th></tr>");
            foreach (DocPublicSourcesChangeItem item in m_List)
            {
                res.AppendFormat("\r\n<tr><td style=\"vertical-align:top\"");
                // A rowspan is only needed for two or more earlier changes.
                if (item.PrevChanges.Count > 1)
                    res.AppendFormat(" rowspan=\"{0}\"", item.PrevChanges.Count);
                res.Append(">");
                // The description links to the target part's anchor only when that part has a
                // positive Id.
                if (item.Source.TargetItem != null && item.Source.TargetItem.Id > 0)
                    res.AppendFormat("<a href=\"{0}&#P{1}\" target=\"_blank\">{2}</a>", baseUri, item.Source.TargetItem.Id, item.Source.ToString(true));
                else
                    res.Append(item.Source.ToString(true));
                res.AppendFormat("<div style=\"font-size:9pt;\">{0}</div>", item.Source.Comment);
                res.Append("</td>");
                // With no earlier changes, a single row is filled with placeholders so that all
                // five columns are present.
                if (item.PrevChanges.Count == 0)
                {
                    res.Append("<td>не найдено</td><td>нет</td><td>нет</td><td>нет</td></tr>");
                }
                else
                {
                    // flag marks the first earlier change, which continues the row opened by the
                    // spanning cell. Each later change opens a new row, leaving the first column
                    // to the rowspan.
                    bool flag = true;
                    foreach (KeyValuePair<DocChangeEx, string> kp in item.PrevChanges)
                    {
                        if (!flag)
                            res.Append("\r\n<tr><td>");
                        else
                            res.Append("<td>");
                        flag = false;
                        res.AppendFormat("<div style=\"vertical-align:top;font-size:9pt;\">{0}:<br/><br/>{1}</div></td>", kp.Key.ToString(true), kp.Key.Comment);
                        res.AppendFormat("<td>{0}<br/>", kp.Value);
                        DocSourceChangingEx dcex = kp.Key.Source;
                        string uri = _getUri(dcex.SourceDoc);
                        if (uri != null)
                        {
                            // The link points at the exact part of the changing document when
                            // SourcePartId is positive.
                            if (kp.Key.SourcePartId > 0)
                                uri = string.Format("{0}&#P{1}", uri, kp.Key.SourcePartId);
                            res.AppendFormat("<a href=\"{0}\" target=\"_blank\">{1}</a>", uri, dcex.SourceDoc.ToString(true));
                        }
                        else
                            res.Append(dcex.SourceDoc.ToString(true));
                        res.Append("</td>");
                        // Adds the two trailing cells from the changing document's own sources.
                        _outPubSoursecInTable(res, dcex.SourceDoc.PubSources);
                        res.Append("</tr>");
                    }
                }
            }
            res.Append("\r\n</table>");
        }

        /// <summary>
        /// Always emits exactly two cells. The first holds an official collection entry or a
        /// Minjust registration, the second the other sources joined by "; ", and an empty cell
        /// reads "нет".
        /// </summary>
        static void _outPubSoursecInTable(StringBuilder res, List<Dratalix.Npa.Doc.PublicSource> pubs)
        {
            if (pubs == null || pubs.Count == 0)
            {
                res.Append("<td>нет</td><td>нет</td>");
            }
            else
            {
                // Sorts the list passed in, which here is the changing document's own PubSources,
                // so the new order stays on the document; only the first element after sorting is
                // tested.
                pubs.Sort();
                if (pubs[0].IsCZ || pubs[0] is Dratalix.Npa.Doc.MinjustRegistration)
                {
                    res.AppendFormat("<td style=\"white-space: nowrap\">{0}</td><td style=\"font-size:9pt;\">", pubs[0].ToString(null, true));
                    if (pubs.Count == 1)
                        res.Append("нет");
                    else
                    {
                        // Sources are joined from index 1 onward, so [CZ, paper, site] yields the
                        // cells "CZ" and "paper; site".
                        for (int ii = 1; ii < pubs.Count; ii++)
                        {
                            if (ii > 1)
                                res.Append("; ");
                            res.Append(pubs[ii].ToString());
                        }
                    }
                    res.Append("</td>");
                }
                else
                {
                    // Without a preferred first source, the first cell is "нет" and every source
                    // goes into the second.
                    res.Append("<td>нет</td><td style=\"font-size:9pt;\">");
                    for (int ii = 0; ii < pubs.Count; ii++)
                    {
                        if (ii > 0)
                            res.Append("; ");
                        res.Append(pubs[ii].ToString());
                    }
                    res.Append("</td>");
                }
            }
        }

        /// <summary>
        /// Создать анализатор
        /// </summary>
        /// <param name="changes">изменения, полученные анализатором DocChangeAnalyzer</param>
        public DocPublicSourcesAnalyzer(Dratalix.Npa.DocChange.DocChanges changes)
        {
            // The changes are only stored here; nothing is computed until Process runs.
            Changes = changes;
        }
        /// <summary>
        /// Выполнить работу
        /// </summary>
        /// <param name="rep">источник НПА</param>
        /// <returns>true при успехе, иначе сообщение об ошибке в ErrMessage</returns>
        public bool Process(Dratalix.Npa.Documentory.IDocumentory rep)
        {
            // DocChangesExHelper.Create builds the extended model from the changes and the
            // repository. Both a null result and an ErrMessage set on it end processing, with
            // ErrMessage filled and false returned.
            m_Ex = Dratalix.Npa.DocChange.Internal.DocChangesExHelper.Create(Changes, rep);
            if (m_Ex == null)
            {
                ErrMessage = "Внутренняя ошибка анализа изменений";
                return false;
            }
            if (m_Ex.ErrMessage != null)
            {
                ErrMessage = m_Ex.ErrMessage;
                return false;
            }
            // One item is built per change, in m_Ex.Changes order; null items are skipped.
            m_List = new List<DocPublicSourcesChangeItem>();
            foreach (DocChangeEx item in m_Ex.Changes)
            {
                DocPublicSourcesChangeItem psi = _createDocPublicSourcesChangeItem(item);
                if (psi != null)
                    m_List.Add(psi);
            }
            // The target document is always the first entry added, so its own sources are part of
            // the result even without earlier changes.
            m_Res = new List<PubSourceEx>();
            m_Res.Add(new PubSourceEx() { DocSrc = m_Ex.TargetDoc });
            foreach (DocPublicSourcesChangeItem psi in m_List)
            {
                // Each earlier change's source document gets a single entry, found by a linear
                // search on document reference; the change item is attached to that entry once.
                foreach (KeyValuePair<DocChangeEx, string> kp in psi.PrevChanges)
                {
                    DocSourceChangingEx dc = kp.Key.Source;
                    PubSourceEx ps = null;
                    foreach (PubSourceEx psx in m_Res)
                    {
                        if (psx.DocSrc == dc.SourceDoc)
                        {
                            ps = psx;
                            break;
                        }
                    }
                    if (ps == null)
                    {
                        ps = new PubSourceEx() { DocSrc = dc.SourceDoc };
                        m_Res.Add(ps);
                    }
                    if (!ps.Items.Contains(psi))
                        ps.Items.Add(psi);
                }
            }
            // Without any changes, the parent editions take the place of the changing documents.
            if (m_Ex.Changes.Count == 0)
            {
                // добавляем родителей, если нет изменений
                foreach (Dratalix.Npa.Doc.DocPropertySet ps in m_Ex.TargetDoc.Editions)
                {
                    if (ps.EditionDocument != null)
                    {
                        PubSourceEx psx = new PubSourceEx() { DocSrc = ps.EditionDocument };
                        m_Res.Add(psx);
                    }
                    else
                    {
                        // An edition without its own document is wrapped in a new Document holding
                        // only that property set, so that it can still be listed.
                        PubSourceEx psx = new PubSourceEx();
                        psx.DocSrc = new Dratalix.Npa.Doc.Document(null);
                        psx.DocSrc.PropSets.Add(ps);
                        m_Res.Add(psx);
                    }
                }
            }
            // Sorting fixes the order used by ResultList and by the table merge in _generateHtml.
            m_Res.Sort();
            m_Real = new List<PubSourceExText>();
            // Each source cited in the text is resolved by m_Ex.FindDocument; an unresolved one
            // keeps a null DocSrc.
            foreach (Dratalix.Npa.Doc.PublicSource ps in Changes.PubSources)
            {
                Dratalix.Npa.Doc.Document dc = m_Ex.FindDocument(ps);
                PubSourceExText psx = new PubSourceExText() { Real = ps, DocSrc = dc };
                m_Real.Add(psx);
            }
            return true;
        }

        /// <summary>
        /// Concatenates the preferred sources of every m_Res entry, in sorted order, into a new
        /// list on each call; the list is empty before Process has run.
        /// </summary>
        public List<Dratalix.Npa.Doc.PublicSource> ResultList
        {
            get
            {
                List<Dratalix.Npa.Doc.PublicSource> res = new List<Dratalix.Npa.Doc.PublicSource>();
                if (m_Res != null)
                {
                    foreach (PubSourceEx psr in m_Res)
                    {
                        res.AddRange(psr.PubSrcs);
                    }
                }
                return res;
            }
        }

        /// <summary>
        /// Сформировать Html-представление результата
        /// </summary>
        /// <returns></returns>
        public string GenerateHtml()
        {
            return _generateHtml();
        }

        /// <summary>
        /// Collects, for one new change, the earlier changes it builds upon, each labelled by its
        /// relation. Expiring parts look only for the document that created them. Clauses look for
        /// changes of the clause or its ancestors. Other parts walk their ancestor chain from the
        /// top down, letting a new edition at any level supersede older changes. Returns null only
        /// when m_Ex is null.
        /// </summary>
        DocPublicSourcesChangeItem _createDocPublicSourcesChangeItem(DocChangeEx src)
        {
            if (m_Ex == null)
                return null;
            DocPublicSourcesChangeItem res = new DocPublicSourcesChangeItem() { Source = src };
            // For an expiring part, the only earlier change sought is the first document, in
            // AllChangeDocs order, whose NewItems contain the part or one of its ancestors. That
            // document yields a synthetic ModifyInternal change labelled "Создание элемента".
            if (src.Typ == DocChangeTyp.Expire)
            {
                if (src.TargetItem == null)
                    return res;
                // поищем со словом "дополнить" - это добавление новой части документа
                foreach (DocSourceChangingEx docx in m_Ex.AllChangeDocs)
                {
                    if (docx.NewItems.Count == 0)
                        continue;
                    for (Dratalix.Npa.Doc.DocPart p = src.TargetItem; p != null; p = p.Parent)
                    {
                        if (docx.NewItems.Contains(p))
                        {
                            DocChangeEx dex = new DocChangeEx() { Source = docx, TargetItem = p, Typ = DocChangeTyp.ModifyInternal, Comment = "Дополнение новым элементом: " + p.ToRusString(true, 0) };
                            res.PrevChanges.Add(dex, "Создание элемента");
                            return res;
                        }
                    }
                }
                return res;
            }
            // First pass over whole-document changes, those without a TargetItem. The first new
            // edition of the whole act is recorded and kept in newEdit, which ends the pass;
            // whole-document Modify changes met before it are gathered in gens.
            DocSourceChangingEx newEdit = null;
            List<DocChangeEx> gens = new List<DocChangeEx>();
            foreach (DocSourceChangingEx dsx in m_Ex.AllChangeDocs)
            {
                foreach (DocChangeEx ch in dsx.Changes)
                {
                    if (ch.TargetItem == null)
                    {
                        if (ch.Typ == DocChangeTyp.Newedit)
                        {
                            res.PrevChanges.Add(ch, "Новая редакция всего НПА");
                            newEdit = ch.Source;
                            break;
                        }
                        else if (ch.Typ == DocChangeTyp.Modify)
                            gens.Add(ch);
                    }
                }
                if (newEdit != null)
                    break;
            }
            // For a clause target, each changing document not ordered before newEdit contributes
            // at most one change. That is the first change targeting the clause itself, or a
            // Modify or Newedit targeting one of its ancestors.
            if (src.TargetItem != null && src.TargetItem.Typ == Dratalix.Npa.Doc.DocPartTyp.Clause)
            {
                // поищем по таргету и родительским
                foreach (DocSourceChangingEx dsx in m_Ex.AllChangeDocs)
                {
                    if (newEdit != null && dsx.CompareTo(newEdit) < 0)
                        continue;
                    foreach (DocChangeEx ch in dsx.Changes)
                    {
                        if (ch.TargetItem == null)
                            continue;
                        if (ch.TargetItem == src.TargetItem)
                        {
                            res.PrevChanges.Add(ch, "Изменения");
                            break;
                        }
                        bool ok = false;
                        if (ch.Typ == DocChangeTyp.Modify || ch.Typ == DocChangeTyp.Newedit)
                        {
                            for (Dratalix.Npa.Doc.DocPart p = src.TargetItem.Parent; p != null; p = p.Parent)
                            {
                                if (p == ch.TargetItem)
                                {
                                    if (!res.PrevChanges.ContainsKey(ch))
                                        res.PrevChanges.Add(ch, ch.Typ == DocChangeTyp.Newedit ? "Новая редакция родителя" : "Изменения у родителя");
                                    ok = true;
                                    break;
                                }
                            }
                        }
                        if (ok)
                            break;
                    }
                }
                // Whole-document Modify changes are added last, unless already recorded.
                foreach (DocChangeEx gen in gens)
                {
                    if (!res.PrevChanges.ContainsKey(gen))
                        res.PrevChanges.Add(gen, "Изменения всего НПА");
                }
                return res;
            }

            // parents holds the chain from the topmost ancestor down to the target itself, because
            // each step inserts at the front.
            List<Dratalix.Npa.Doc.DocPart> parents = new List<Doc.DocPart>();
            for (Dratalix.Npa.Doc.DocPart p = src.TargetItem; p != null; p = p.Parent)
            {
                parents.Insert(0, p);
            }
            // Each level searches documents from newEdit onward for a new edition of that part.
            // Without one, the level's Modify changes join gens; with one, gens entries from
            // documents ordered before it are dropped, and the new edition is recorded and becomes
            // newEdit, so deeper levels ignore older documents. For example, if D1 modifies
            // article 5 and D2 re-issues it, D2 is recorded as "Новая редакция родителя" and D1 is
            // not. The target is the last level, so its own new edition gets that label too.
            foreach (Dratalix.Npa.Doc.DocPart p in parents)
            {
                DocChangeEx newedit = null;
                List<DocChangeEx> mods = new List<DocChangeEx>();
                foreach (DocSourceChangingEx dsx in m_Ex.AllChangeDocs)
                {
                    if (newEdit != null && dsx.CompareTo(newEdit) < 0)
                        continue;
                    foreach (DocChangeEx ch in dsx.Changes)
                    {
                        if (ch.Typ == DocChangeTyp.Newedit && ch.TargetItem == p)
                        {
                            newedit = ch;
                            break;
                        }
                        else if (ch.Typ == DocChangeTyp.Modify && ch.TargetItem == p)
                            mods.Add(ch);
                    }
                    if (newedit != null)
                        break;
                }
                if (newedit == null)
                {
                    gens.AddRange(mods);
                    continue;
                }
                if (gens.Count > 0)
                {
                    for (int i = gens.Count - 1; i >= 0; i--)
                    {
                        if (gens[i].Source.CompareTo(newedit.Source) < 0)
                            gens.RemoveAt(i);
                    }
                }
                res.PrevChanges.Add(newedit, "Новая редакция родителя");
                newEdit = newedit.Source;
            }
            // The remaining gens are labelled by whether they target the whole act or a part.
            foreach (DocChangeEx gen in gens)
            {
                res.PrevChanges.Add(gen, gen.TargetItem == null ? "Изменения всего НПА" : "Родительские изменения");
            }
            // + изменения самого этого Target
            if (src.TargetItem != null)
            {
                // Finally, each document not ordered before newEdit contributes its first change
                // to the target itself ("Изменения") or to one of its descendants ("Внутренние
                // изменения"), unless that change is already recorded.
                foreach (DocSourceChangingEx dsx in m_Ex.AllChangeDocs)
                {
                    if (newEdit != null && dsx.CompareTo(newEdit) < 0)
                        continue;
                    foreach (DocChangeEx ch in dsx.Changes)
                    {
                        if (ch.TargetItem == null)
                            continue;
                        if (ch.TargetItem == src.TargetItem)
                        {
                            if (!res.PrevChanges.ContainsKey(ch))
                                res.PrevChanges.Add(ch, "Изменения");
                            break;
                        }
                        bool ok = false;
                        for (Dratalix.Npa.Doc.DocPart p = ch.TargetItem.Parent; p != null; p = p.Parent)
                        {
                            if (p == src.TargetItem)
                            {
                                if (!res.PrevChanges.ContainsKey(ch))
                                    res.PrevChanges.Add(ch, "Внутренние изменения");
                                ok = true;
                                break;
                            }
                        }
                        if (ok)
                            break;
                    }
                }
            }
            return res;
        }

        // результаты по изменениям
        List<DocPublicSourcesChangeItem> m_List;
        // результаты по документам
        List<PubSourceEx> m_Res;
        /// <summary>
        /// Sources cited in the text, in Changes.PubSources order, each with the document it
        /// resolved to.
        /// </summary>
        List<PubSourceExText> m_Real;

        /// <summary>
        /// Соответствующий объект из DocChangeAnalyzer
        /// </summary>
        DocChangesEx m_Ex;

        /// <summary>
        /// Set when Process returns false; Process leaves it untouched on success.
        /// </summary>
        public string ErrMessage;
    }
}
