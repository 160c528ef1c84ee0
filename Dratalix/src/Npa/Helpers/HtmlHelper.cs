/*
 * Renders parts of a Document as HTML fragments appended to the caller's StringBuilder: a
 * requisites table, a comments box, a table of documents for other parts, and a table of
 * publication sources and editions. Rows appear only for values that are set, and the last three
 * methods return without output when there is nothing to show. Short values go through _html, and
 * longer texts go through MiscHelper.CorrectHtmlValue. The two methods given an IDocumentory
 * collect DocumentInfo wrappers and pass them to the repository before any row is written.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Xml.Schema;

using Dratalix.Npa.Doc;
using Dratalix.Npa.Documentory;

using Dratalix.Morph;
using Dratalix.Ner;
using Dratalix.Util;

namespace Dratalix.Npa.Helpers
{
    public static class HtmlHelper
    {
        /// <summary>
        /// Null gives an empty string; any other value is converted with ToString and encoded with
        /// HttpUtility.HtmlEncode.
        /// </summary>
        private static string _html(object val)
        {
            return val == null ? "" : HttpUtility.HtmlEncode(val.ToString());
        }

        /// <summary>
        /// Writes a two-column table with one row per present requisite.
        /// outPublicSourcesAndEditions decides whether edition and publication rows are included.
        /// </summary>
        public static void GenerateRequisitesTable(Document doc, StringBuilder res, bool outPublicSourcesAndEditions)
        {
            res.AppendFormat("\r\n<table border=\"1\" cellspacing=\"0\">");
            res.AppendFormat("\r\n<thead><tr><th>Реквизит</th><th>Значение</th></tr></thead>");
            if (doc.Typ != null)
                res.AppendFormat("\r\n<tr><td>Тип</td><td>{0}</td></tr>", _html(doc.Typ));
            foreach (string a in doc.AddTypes)
            {
                res.AppendFormat("\r\n<tr><td>Доп.тип</td><td>{0}</td></tr>", _html(a));
            }
            if (doc.IsExpired)
            {
                res.AppendFormat("\r\n<tr><td>Статус</td><td style=\"color:red;font-weight:bold\">Утратил силу");
                if (doc.StatusDate != null)
                    res.AppendFormat(" ({0})", _html(doc.StatusDate.ToString()));
                res.Append("</td></tr>");
            }
            if (doc.StatusEx != null)
            {
                res.AppendFormat("\r\n<tr><td>Доп. статус</td><td style=\"font-weight:bold\">{0}", _html(doc.StatusEx));
                if (doc.StatusDate != null)
                    res.AppendFormat(" ({0})", _html(doc.StatusDate.ToString()));
                res.Append("</td></tr>");
            }
            if (doc.IsConfidentional)
                res.AppendFormat("\r\n<tr><td>Конфиденциальность</td><td style=\"color:red;font-weight:bold\">Да</td></tr>");
            // With several property sets each label gets the set's one-based index, so two sets
            // give "1) Тип" and "2) Тип", while a single set keeps the plain label. A set's type
            // row is written only when it differs from the document's type.
            for (int i = 0; i < doc.PropSets.Count;i++)
            {
                DocPropertySet ds = doc.PropSets[i];
                if (ds.Typ != doc.Typ)
                    res.AppendFormat("\r\n<tr><td>{0}</td><td>{1}</td></tr>", ((doc.PropSets.Count == 1 ? "Тип" : string.Format("{0}) Тип", i + 1))), _html(ds.Typ ?? ""));
                if (ds.RegNumber != null)
                    res.AppendFormat("\r\n<tr><td>{0}</td><td>{1}</td></tr>", ((doc.PropSets.Count == 1 ? "Рег.номер" : string.Format("{0}) Рег.номер", i + 1))), _html(ds.RegNumber));
                if (!ds.Date.IsEmpty)
                    res.AppendFormat("\r\n<tr><td>{0}</td><td>{1}</td></tr>", ((doc.PropSets.Count == 1 ? "Дата" : string.Format("{0}) Дата", i + 1))), _html(ds.Date.ToString()));
                if (ds.Publisher != null)
                    res.AppendFormat("\r\n<tr><td>{0}</td><td>{1}</td></tr>", ((doc.PropSets.Count == 1 ? "Издатель" : string.Format("{0}) Издатель", i + 1))), _html(ds.Publisher.ToString()));
            }
            if (doc.Part != null)
                res.AppendFormat("\r\n<tr><td>Часть</td><td>{0}</td></tr>", _html(doc.Part));
            foreach (string a in doc.Appendixes)
            {
                res.AppendFormat("\r\n<tr><td>Приложение</td><td>{0}</td></tr>", _html(a));
            }
            if (doc.CaseNumber != null)
                res.AppendFormat("\r\n<tr><td>Номер дела</td><td>{0}</td></tr>", _html(doc.CaseNumber));
            if (doc.Geo != null)
                res.AppendFormat("\r\n<tr><td>География</td><td>{0}</td></tr>", _html(doc.Geo));
            if (doc.Year > 0)
                res.AppendFormat("\r\n<tr><td>Год</td><td>{0}</td></tr>", doc.Year);
            foreach (string a in doc.SourceNames)
            {
                res.AppendFormat("\r\n<tr><td>Исх.наименование</td><td>{0}</td></tr>", _html(a));
            }
            foreach (string a in doc.Names) {
                res.AppendFormat("\r\n<tr><td>Наименование</td><td>{0}</td></tr>", _html(a));
            }
            if (doc.UpdateDate != null && !doc.UpdateDate.IsEmpty)
                res.AppendFormat("\r\n<tr><td>Дата обновления</td><td>{0}</td></tr>", _html(doc.UpdateDate));
            // StatusDate is shown as the start of validity only when neither the expired row nor
            // the extra-status row has already printed it.
            if (!doc.IsExpired && doc.StatusEx == null && doc.StatusDate != null)
                res.AppendFormat("\r\n<tr><td>Начало действия</td><td>{0}</td></tr>", _html(doc.StatusDate.ToString()));

            if (outPublicSourcesAndEditions)
            {
                foreach (DocPropertySet ds in doc.Editions)
                {
                    res.AppendFormat("\r\n<tr><td>Редакция</td><td>{0}</td></tr>", _html(ds.ToString()));
                }
                foreach (PublicSource ds in doc.PubSources)
                {
                    res.AppendFormat("\r\n<tr><td>Источник опубликования</td><td>{0}</td></tr>", _html(ds.ToString()));
                }
            }
            // Each state program row is followed directly by rows for its subprograms.
            foreach (StateProgram sp in doc.Programs)
            {
                res.AppendFormat("\r\n<tr><td>Госпрограмма</td><td>{0}</td></tr>", _html(sp.ToString()));
                foreach (StateSubprogram sp2 in sp.Subprograms)
                {
                    res.AppendFormat("\r\n<tr><td>Подпрограмма</td><td>{0}</td></tr>", _html(sp2.ToString()));
                }
            }
            foreach (Document rpl in doc.ReplacesDocs)
            {
                res.AppendFormat("\r\n<tr><td>Замещающий документ</td><td>{0}</td></tr>", _html(rpl.ToString()));
            }
            foreach (string cla in doc.Classifics)
            {
                res.AppendFormat("\r\n<tr><td>Классификатор</td><td>{0}</td></tr>", _html(cla));
            }
            res.Append("\r\n</table> ");
        }

        /// <summary>
        /// Вывести комментарии к документу
        /// </summary>
        public static void GenerateComments(Document doc, StringBuilder res)
        {
            // Writes nothing for a null document or empty comments. Otherwise the trimmed text
            // goes inside a blue bordered box.
            if (doc == null || string.IsNullOrEmpty(doc.Comments))
                return;
            res.Append("\r\n<br/><div style=\"border:1pt solid blue;color:blue;padding:10pt\">");
            MiscHelper.CorrectHtmlValue(res, doc.Comments.Trim(), false, false);
            res.Append("\r\n</div>");
        }

        /// <summary>
        /// Вывести документы по классификации ГОСТ, к которым относится рассматриваемый Part
        /// </summary>
        /// <param name="doc">текущий док</param>
        /// <param name="res">выходной поток</param>
        /// <param name="docRep">доступ к репозитарию с информацией о связанных документах</param>
        /// <param name="baseUriWithRest">базовый URI</param>
        public static void GenerateOtherPartDocs(Document doc, StringBuilder res, IDocumentory docRep, string baseUriWithRest)
        {
            if (doc.Part == null || doc.OtherPartDocs.Count == 0)
                return;
            List<DocumentInfo> docs = new List<DocumentInfo>();
            // dst orders rows by part string, and the current document's own part maps to null,
            // which renders as "Этот документ". Documents without a part are skipped. When several
            // share a part, or one shares the current part, only the first entry gets a row, but
            // every document with a part still goes into docs.
            SortedDictionary<string, DocumentInfo> dst = new SortedDictionary<string, DocumentInfo>();
            dst.Add(doc.Part, null);
            foreach (Document p in doc.OtherPartDocs)
            {
                if (p.Part == null)
                    continue;
                DocumentInfo di = new DocumentInfo(p);
                docs.Add(di);
                if (!dst.ContainsKey(p.Part))
                    dst.Add(p.Part, di);
            }
            // The DocumentInfo objects in docs are the same instances stored in dst, so anything
            // the repository call sets on them shows in the rows. Without a repository they are
            // rendered as constructed.
            if (docRep != null)
                docRep.GetDocumentsInfo(docs);
            res.Append("\r\n<table border=\"1\" cellspacing=\"0\"><tr><th>Часть</th><th>Документ для части</th></tr>");
            foreach (KeyValuePair<string, DocumentInfo> kp in dst)
            {
                res.AppendFormat("\r\n<tr><td>{0}</td><td>", _html(kp.Key));
                if (kp.Value == null)
                    res.Append("Этот документ");
                else
                {
                    // A link wraps the target's text only when a Uri is present.
                    if (kp.Value.Uri != null)
                        res.AppendFormat("<a href=\"{0}\" target=\"_blank\">", _html(kp.Value.Uri));
                    MiscHelper.CorrectHtmlValue(res, kp.Value.Target.ToString(true), false, false);
                    if (kp.Value.Uri != null)
                        res.Append("</a>");
                    res.Append("</td></tr>");
                }
            }
            res.Append("</table>");
        }

        /// <summary>
        /// Вывести информацию по опубликованиям для документа 
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="res"></param>
        /// <param name="docRep"></param>
        public static void GeneratePublicSourcesAndEditions(Document doc, StringBuilder res, IDocumentory docRep, string baseUriWithRest)
        {
            // Returns without output when there are neither publication sources nor editions.
            if (doc.PubSources.Count == 0 && doc.Editions.Count == 0)
                return;
            List<DocumentInfo> docs = new List<DocumentInfo>();
            foreach (DocPropertySet ds in doc.Editions)
            {
                // An edition without its own document gets one built from the edition's date,
                // publisher, number and type. It is stored back on the edition, so later calls
                // reuse it.
                if (ds.EditionDocument == null)
                {
                    ds.EditionDocument = new Document(null);
                    ds.EditionDocument.PropSets.Add(new DocPropertySet() { Date = ds.Date, Publisher = ds.Publisher, RegNumber = ds.RegNumber, Typ = ds.Typ });
                    ds.EditionDocument.Typ = ds.Typ;
                }
                docs.Add(new DocumentInfo(ds.EditionDocument));
            }
            if (docRep != null)
                docRep.GetDocumentsInfo(docs);
            List<PublicSource> allps = new List<PublicSource>();
            res.AppendFormat("\r\n<table width=\"100%\" border=\"1\" cellspacing=\"0\">");
            res.Append("\r\n<thead><tr><th>Источник опубликования</th><th>Редакция</th></tr></thead>");
            res.Append("\r\n<tr><td>");
            // The current document's sources are sorted in place before listing, and the first of
            // them then seeds allps.
            if (doc.PubSources.Count > 0)
            {
                doc.SortPublicSources();
                MiscHelper.CorrectHtmlValue(res, PublicSource.ToStringList(doc.PubSources, false, "№", true), false, false);
                allps.Add(doc.PubSources[0]);
            }
            else
                res.Append("Нет источника опубликования");
            // The first row describes the current document, and each following row is one edition.
            res.AppendFormat("</td><td>{0}</td></tr>", "Текущий документ");
            foreach (DocumentInfo d in docs)
            {
                // CorrectUri runs only when both the entry's Uri and baseUriWithRest are set.
                if (d.Uri != null && baseUriWithRest != null)
                    d.CorrectUri(baseUriWithRest);
                res.AppendFormat("\r\n<tr><td>");
                if (d.Target == null || d.Target.PubSources.Count == 0)
                    res.Append("Нет источника");
                else
                {
                    MiscHelper.CorrectHtmlValue(res, PublicSource.ToStringList(d.Target.PubSources, false, "№", true), false, false);
                    // Only the first source of each edition's target joins allps, in the order it
                    // already has.
                    allps.Add(d.Target.PubSources[0]);
                }
                res.Append("</td><td>");
                // The edition's Source is the link text when a Uri exists, and plain encoded text
                // otherwise.
                if (d.Uri != null)
                    res.AppendFormat("<a href=\"{0}\" target=\"_blank\">{1}</a>", _html(d.Uri), _html(d.Source));
                else
                    res.Append(_html(d.Source.ToString()));
                res.Append("</td></tr>");
            }
            res.Append("</table>");
            // вывести общий список источников
            if (allps.Count > 0 && doc.Editions.Count > 0)
            {
                // Reached only when some first sources were collected and the document has
                // editions, so a document with sources but no editions gets no combined list.
                res.Append("\r\n<br/><p><b>Генерация общего списка источников: </b>");
                MiscHelper.CorrectHtmlValue(res, PublicSource.ToStringList(allps, false, "№", true), false, false);
                res.Append("</p>");
            }
        }
    }
}
