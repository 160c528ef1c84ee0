/*
 * Gathers input documents, the entities found in them and the annotations tied to both, then
 * finalizes, renders and stores that result. A run calls BeginProcess to clear entities,
 * annotations and USERDATA containers. Rules then fill the lists, and EndProcess (or
 * EndProcessNoMerge) normalizes texts, collapses duplicate entities, merges neighbouring
 * annotations, implants each annotation into its document's UniText as a USERDATA container and
 * chains annotations of one entity through Prev/Next. GenerateHtml reads the finalized lists to
 * emit a table of contents, an entity table and per-document markup. Serialize writes a document
 * count, the documents and a length-prefixed gzip XML block, and Deserialize reads that layout and
 * relinks objects by id.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using Dratalix.Unitext;
using Dratalix.Npa.Doc;
using Dratalix.Util;

namespace MILENEX.Rule
{
    /// <summary>
    /// Результат обработки входящих документов. 
    /// Содержит все найденные сущности, привязанные к ним аннотации и её текст (как HTML).
    /// </summary>
    public class SourceOfAnalysis : ISourceOfAnalysis
    {
        /// <summary>
        /// Если ошибка при обработке документов (например, битый файл), то здесь будет сообщение  
        /// </summary>
        public string ErrorMessage;
        /// <summary>
        /// Входящие документы
        /// </summary>
        public List<IDocument> Documents
        {
            get { return m_Documents; } 
        }
        /// <summary>
        /// The list object is created once and never replaced, so a caller holding the Documents
        /// reference sees documents that Deserialize appends later.
        /// </summary>
        List<IDocument> m_Documents = new List<IDocument>();

        /// <summary>
        /// Аннотации
        /// </summary>
        public List<Annotation> Annotations
        {
            get { return m_Annotations; }
        } 
        /// <summary>
        /// Order here matters: EndProcess sorts the list, merges only adjacent pairs, and builds
        /// Prev/Next chains in the sorted order.
        /// </summary>
        List<Annotation> m_Annotations = new List<Annotation>();

        /// <summary>
        /// Сущности
        /// </summary>
        public List<Entity> Entities
        {
            get { return m_Entities; }
        }
        /// <summary>
        /// Entities may reference each other through Parent; duplicate removal in EndProcess
        /// redirects those references to the surviving entity.
        /// </summary>
        List<Entity> m_Entities = new List<Entity>();

        /// <summary>
        /// HTML оформления документов после обработки
        /// </summary>
        public string PostProcessHtml { get; set; }

        /// <summary>
        /// Дополнительная информация, заполняемая параллельными правилами
        /// </summary>
        public Dictionary<string, string> Datas
        {
            get { return m_Datas; }
        }
        /// <summary>
        /// Keys are unique here; Deserialize keeps the first value seen for a repeated key.
        /// </summary>
        private Dictionary<string, string> m_Datas = new Dictionary<string, string>();

        /// <summary>
        /// Начало обработки (очистка внутренного состояния)
        /// </summary>
        public void BeginProcess()
        {
            // Only the two lists and the USERDATA containers are reset; Documents, ErrorMessage,
            // PostProcessHtml and Datas keep their contents between runs.
            Entities.Clear();
            Annotations.Clear();
            foreach (var d in Documents)
            {
                // Every item of Documents is expected to be a Document, since the as-cast result
                // is dereferenced directly. Removing USERDATA containers drops anchors implanted
                // by an earlier EndProcess or AddAnnotation, so the next EndProcess does not add
                // them a second time.
                if ((d as Document).UniText != null)
                    (d as Document).UniText.RemoveItems(typeof(UnitextContainer), UnitextContainerType.USERDATA);
            }
        }

        /// <summary>
        /// Конец обработки (финализация)
        /// </summary>
        public void EndProcess()
        {
            // 1 этап - предобработка Entity: схлапывание одинаковых и коррекция содержимого
            foreach (Entity e in Entities)
            {
                // Spelling is normalized before the duplicate search because that search compares
                // strings exactly; after this, "a\tb\r\n" and "a b\n" compare equal.
                if (e.Spelling != null)
                {
                    e.Spelling = MiscHelper.CorrectXmlValue(e.Spelling);
                    if (e.Spelling.IndexOf('\t') >= 0) e.Spelling = e.Spelling.Replace('\t', ' ');
                    e.Spelling = e.Spelling.Replace("\r\n", "\n");
                }
            }
            // Sorting first decides which copy survives: of two equal entities, the one earlier in
            // sorted order is kept as e1.
            Entities.Sort();
            // Every pair is compared, not just neighbours, so duplicates need not be adjacent
            // after sorting; each removal also scans all annotations and entities.
            for (int i = 0; i < Entities.Count - 1; i++)
            {
                Entity e1 = Entities[i];
                for (int j = i + 1; j < Entities.Count; j++)
                {
                    Entity e2 = Entities[j];
                    // Entities count as duplicates only when type, spelling, value and parent all
                    // match, and the parent is compared by reference, not by content.
                    if (e2.Typ != e1.Typ) continue;
                    if (e2.Spelling != e1.Spelling) continue;
                    if (e2.Value != e1.Value) continue;
                    if (e2.Parent != e1.Parent) continue;
                    // j is decremented after RemoveAt so the entity shifted into slot j is still
                    // compared with e1.
                    Entities.RemoveAt(j);
                    j--;
                    // References to the removed entity are moved to the survivor, both in
                    // annotations and in child entities, so nothing keeps pointing at an entity
                    // that is no longer listed.
                    foreach (Annotation a in Annotations)
                    {
                        if (a.Entity == e2) a.Entity = e1;
                    }
                    foreach (Entity ee in Entities)
                    {
                        if (ee.Parent == e2) ee.Parent = e1;
                    }
                }
            }

            // 2 этап - коррекция и объединение одинаковых аннтоаций
            Annotations.Sort();
            // Text is cleaned and trimmed first; a text that becomes empty gets neither a period
            // nor a capital.
            foreach (Annotation a in Annotations)
            {
                if (a.Text != null)
                {
                    a.Text = MiscHelper.CorrectXmlValue(a.Text).Trim();
                    if (a.Text.Length > 0)
                    {
                        char l = a.Text[a.Text.Length - 1];
                        // A trailing period is added only when the text ends in a letter or digit,
                        // and never for Url or TECHONLY notes. For example, "check date" becomes
                        // "Check date."
                        if (char.IsLetterOrDigit(l) && a.Typ != AnnotationType.Url && a.Typ != AnnotationType.TECHONLY) a.Text += ".";
                        // Only the first character is uppercased and the rest is left as it is;
                        // text that starts with a digit or a symbol is unchanged.
                        if (char.IsLetter(a.Text[0]) && char.IsLower(a.Text[0])) a.Text = string.Format("{0}{1}", char.ToUpper(a.Text[0]), a.Text.Substring(1));
                    }
                }
                // CorrectText is only cleaned, not trimmed or capitalised, because it holds a
                // replacement value rather than a message.
                if (a.CorrectText != null) a.CorrectText = MiscHelper.CorrectXmlValue(a.CorrectText);
            }

            // Merging compares only neighbours in sorted order, so only annotations that Sort
            // places side by side can merge.
            if (!_doNotMerge)
            {
                for (int i = 0; i < Annotations.Count - 1; i++)
                {
                    Annotation a1 = Annotations[i];
                    Annotation a2 = Annotations[i + 1];
                    // Two annotations of the same entity and document whose inclusive spans
                    // overlap or touch collapse when either one is TECHONLY, and the TECHONLY one
                    // is dropped. Example: a1 [10,20] CHECK and a2 [15,25] TECHONLY leave only a1.
                    if (a1.Entity != null && a2.Entity == a1.Entity && a2.Doc == a1.Doc)
                    {
                        // Disjoint spans go straight to the next pair.
                        if (a1.BeginChar > a2.EndChar || a1.EndChar < a2.BeginChar) continue;
                        if (a1.Typ == AnnotationType.TECHONLY || a2.Typ == AnnotationType.TECHONLY)
                        {
                            // When both are TECHONLY, the second one is the one removed.
                            if (a2.Typ == AnnotationType.TECHONLY) Annotations.RemoveAt(i + 1);
                            else Annotations.RemoveAt(i);
                            // i-- followed by the loop's i++ revisits the same index so the new
                            // neighbour pair is compared; at i = 0 this briefly makes i -1 and the
                            // loop restarts at 0.
                            i--;
                            continue;
                        }
                    }
                    // An exact span match with a positive end merges notes with the same rule,
                    // document, type and aspect. Url notes are never merged here.
                    if (a1.BeginChar == a2.BeginChar && a1.EndChar == a2.EndChar && a1.EndChar > 0)
                    {
                        if (a1.RuleTitle == a2.RuleTitle && a1.Doc == a2.Doc)
                        {
                            if (a1.Typ == a2.Typ && a1.Typ != AnnotationType.Url && a2.Typ != AnnotationType.Url && a1.Aspect == a2.Aspect)
                            {
                                if (a2.CorrectText != null)
                                {
                                    // Two different non-null corrections block the merge, and the
                                    // pair is left as it is.
                                    if (a1.CorrectText != null && a1.CorrectText != a2.CorrectText) continue;
                                    a1.CorrectText = a2.CorrectText;
                                }
                                if (a2.Typ == AnnotationType.DELETE) a1.Typ = AnnotationType.DELETE;
                                else if (a2.Typ == AnnotationType.NEW && a1.Typ == AnnotationType.CHECK) a1.Typ = AnnotationType.NEW;
                                // Different texts are joined with a space and equal ones are kept
                                // once; for example "Check date." and "Wrong format." become
                                // "Check date. Wrong format.".
                                if (a2.Text != null)
                                {
                                    if (a1.Text == null) a1.Text = a2.Text;
                                    else if (a1.Text !=  a2.Text) a1.Text = string.Format("{0} {1}", a1.Text, a2.Text);
                                }
                                // After the absorbed annotation is removed, i-- makes a1 meet its
                                // next neighbour, so three or more annotations with an identical
                                // span fold into one.
                                Annotations.RemoveAt(i + 1);
                                i--;
                                continue;
                            }
                        }
                    }
                }
            }

            // Every annotation without text takes its entity's spelling, and each one in a
            // Document with a UniText gets an implanted container and an icon side.
            for (int i = 0; i < Annotations.Count; i++)
            {
                Annotation a = Annotations[i];
                if (a.Text == null && a.Entity != null) a.Text = a.Entity.Spelling;
                Document doc = a.Doc as Document;
                if (doc != null && doc.UniText != null)
                {
                    // A document without an id gets "doc" plus a new GUID, so DocId, HTML anchors
                    // and serialization can refer to it.
                    if (doc.UniText.Id == null) doc.UniText.Id = "doc" + Guid.NewGuid().ToString();
                    a.DocId = doc.UniText.Id;
                    // The container carries the annotation id as Data and the annotation itself as
                    // UserData; Deserialize later uses Data to reconnect UserData.
                    UnitextContainer cont = new UnitextContainer() { Data = a.Id, UserData = a, Typ = UnitextContainerType.USERDATA, BeginChar = a.BeginChar, EndChar = a.EndChar };
                    cont.Id = a.Id;
                    // Embedded records whether Implantate accepted the container, while Tag is set
                    // in either case.
                    if (doc.UniText.Implantate(cont, a.Doc.PlainText))
                        a.Embedded = true;
                    a.Tag = cont;
                    try
                    {
                        _calcIconPlace(a);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }

                    // The backward search finds the nearest earlier annotation of the same entity
                    // that already has a container and links the two both ways. Three annotations
                    // of one entity at sorted positions 2, 5 and 9 become a chain 2↔5↔9.
                    if (a.Entity != null)
                    {
                        for (int j = i - 1; j >= 0; j--)
                        {
                            if (Annotations[j].Entity == a.Entity && Annotations[j].Tag is UnitextContainer)
                            {
                                a.Prev = Annotations[j];
                                Annotations[j].Next = a;
                                break;
                            }
                        }
                    }
                }
            }
            // RefreshParents runs once per document after all implants, not once per annotation.
            foreach (IDocument doc in Documents)
            {
                if ((doc as Document).UniText != null)
                    (doc as Document).UniText.RefreshParents();
            }
        }

        /// <summary>
        /// Конец обработки без объединения совпадающих аннотаций
        /// </summary>
        public void EndProcessNoMerge()
        {
            // The previous flag value is restored afterwards, so a later plain EndProcess call
            // merges again.
            bool v = _doNotMerge;
            _doNotMerge = true;
            EndProcess();
            _doNotMerge = v;
        }

        bool _doNotMerge = false;

        /// <summary>
        /// Picks the side of the span for the annotation's HTML icon by scoring the
        /// non-alphanumeric gap before BeginChar (nn) and after EndChar (ww). Whitespace adds 2, a
        /// line break adds 7 in total and stops the scan, any other symbol adds 1, and a letter or
        /// digit stops it. Example: in "word, next" with the span on "word" (0..3), nn is 0 and ww
        /// is 3 (',' then ' '), so the result is 1 (after).
        /// </summary>
        static void _calcIconPlace(Annotation a)
        {
            int nn = 0;
            int ww = 0;
            // A BeginChar at or past the end of PlainText skips the backward scan and leaves nn at
            // 0.
            if (a.BeginChar < a.Doc.PlainText.Length)
            {
                for (int i = a.BeginChar - 1; i >= 0; i--)
                {
                    char ch = a.Doc.PlainText[i];
                    if (char.IsLetterOrDigit(ch)) break;
                    else if (char.IsWhiteSpace(ch))
                    {
                        nn += 2;
                        if (ch == '\r' || ch == '\n')
                        {
                            nn += 5;
                            break;
                        }
                    }
                    else nn++;
                }
            }
            if (a.EndChar > -1)
            {
                for (int i = a.EndChar + 1; i < a.Doc.PlainText.Length; i++)
                {
                    char ch = a.Doc.PlainText[i];
                    if (char.IsLetterOrDigit(ch)) break;
                    else if (char.IsWhiteSpace(ch))
                    {
                        ww += 2;
                        if (ch == '\r' || ch == '\n')
                        {
                            ww += 5;
                            break;
                        }
                    }
                    else ww++;
                }
            }
            // A larger gap wins, with 1 for after and -1 for before; equal non-zero scores pick
            // after. When both are zero, a span at the text start goes before and one reaching the
            // text end goes after; otherwise HtmlIconPlace is left unchanged.
            if (ww > nn) a.HtmlIconPlace = 1;
            else if (ww < nn) a.HtmlIconPlace = -1;
            else if (ww > 0) a.HtmlIconPlace = 1;
            else if (a.BeginChar == 0) a.HtmlIconPlace = -1;
            else if (a.EndChar >= (a.Doc.PlainText.Length - 1)) a.HtmlIconPlace = 1;
        }

        /// <summary>
        /// Adds one annotation outside EndProcess and returns false for null or for an id already
        /// present. An annotation with neither Doc nor DocId is stored with no container and no
        /// icon side. Otherwise it needs a matching document, or it is not stored.
        /// </summary>
        public bool AddAnnotation(Annotation anno)
        {
            if (anno == null) return false;
            foreach (var a in Annotations)
            {
                if (a.Id == anno.Id) return false;
            }
            if (anno.Doc == null && anno.DocId == null)
            {
                Annotations.Add(anno);
                return true;
            }
            Document doc = null;
            foreach (var d in Documents)
            {
                // Each document is checked first by reference and then by id, in list order, and
                // the first document matching either way wins.
                if (anno.Doc == d)
                {
                    doc = d as Document;
                    break;
                }
                if (anno.DocId != null && d.Id == anno.DocId)
                {
                    doc = d as Document;
                    break;
                }
            }
            if (doc == null) return false;
            // Doc is set to the resolved Document, so an annotation given only a DocId also ends
            // up with the object reference.
            anno.Doc = doc;
            Annotations.Add(anno);
            UnitextContainer cont = new UnitextContainer() { Data = anno.Id, UserData = anno, Typ = UnitextContainerType.USERDATA, BeginChar = anno.BeginChar, EndChar = anno.EndChar };
            cont.Id = anno.Id;
            // Unlike EndProcess, parents are refreshed right after this single implant and only
            // when it succeeded; no text normalization, merging or Prev/Next linking happens here.
            if (doc.UniText != null && doc.UniText.Implantate(cont, doc.PlainText))
            {
                doc.UniText.RefreshParents();
                anno.Embedded = true;
            }
            // The icon side is computed even without a UniText, because it needs only PlainText.
            _calcIconPlace(anno);
            return true;
        }

        /// <summary>
        /// Удалить аннтооцию
        /// </summary>
        /// <param name="anno">нотация</param>
        /// <returns>True - если нотация действительно была и это получилось</returns>
        public bool RemoveAnnotation(Annotation anno)
        {
            if (!Annotations.Contains(anno)) return false;
            Annotations.Remove(anno);
            // The container is found by the annotation id, the same value given as cont.Id at
            // implant time.
            if (anno.Doc is Document && (anno.Doc as Document).UniText != null) (anno.Doc as Document).UniText.RemoveItemById(anno.Id);
            return true;
        }

        /// <summary>
        /// Порождение HTML для отображения
        /// </summary>
        /// <param name="res">сюда будет помещён результат</param>
        /// <param name="pars">параметры формирования HTML</param>
	public void GenerateHtml(StringBuilder res, SofaGetHtmlParams pars = null)
        {
            // Default parameters turn every section on.
            if (pars == null) pars = new SofaGetHtmlParams();
	        // The error message comes first, above the contents, the table and the documents.
	        if (!string.IsNullOrEmpty(ErrorMessage)) res.AppendFormat("<div style=\"color:red;font-weight:bold\">{0}</div>", MiscHelper.CorrectXmlValue(ErrorMessage));
	        if (pars.OutIndex)
	        {  // оглавление
		        // A docblock enters the contents if its Typname is "Document" (case-insensitive),
		        // if it has an HtmlTitle, or if it is an "Appendix" with a Number.
		        List<UnitextItem> its = new List<UnitextItem>();
		        List<UnitextDocblock> blocks = new List<UnitextDocblock>();
		        foreach (IDocument doc in Documents)
		        {
			        if ((doc as Document).UniText == null) continue;
			        its.Clear();
			        (doc as Document).UniText.GetAllItems(its, 0);
			        foreach (UnitextItem ut in its)
			        {
				        if (!(ut is UnitextDocblock)) continue;
				        UnitextDocblock db = ut as UnitextDocblock;
				        if (string.Compare(db.Typname ?? "", "Document", true) != 0 && db.HtmlTitle == null)
                        {
                            if (db.Number == null) continue;
                            else if (string.Compare(db.Typname ?? "", "Appendix", true) != 0) continue;
                        }
				        blocks.Add(db);
				        // The level is stored in db.Tag, replacing whatever Tag held, and
				        // descendants read it back. A block whose nearest int-tagged docblock
				        // ancestor has level 1 gets level 2, and a block with no such ancestor
				        // gets 0.
				        int lev = 0;
				        for (UnitextItem ii = db.Parent; ii != null; ii = ii.Parent)
				        {
					        if (ii is UnitextDocblock && ii.Tag is int)
					        {
						        lev = ((int)ii.Tag) + 1;
						        break;
					        }
				        }
				        db.Tag = lev;
			        }
		        }
		        // The contents are printed only when more than one block qualifies.
		        if (blocks.Count > 1)
		        {
			        int curlev = 0;
			        res.AppendFormat("<div style=\"border:1pt solid blue;padding-bottom:10pt\">");
			        res.Append("<UL>");
			        foreach (UnitextDocblock db in blocks)
			        {
				        int lev = (int)db.Tag;
				        // Lists are opened or closed to follow level changes; levels 0, 1, 2, 0
				        // open one extra UL, then another, then close two.
				        if (lev < curlev)
				        {
					        for (; lev < curlev; curlev--) res.Append("\r\n</UL>");
				        }
				        else if (lev > curlev)
				        {
					        for (; lev > curlev; curlev++) res.Append("\r\n<UL>");
				        }
				        // Font size falls with depth (13pt at level 0, 12pt at level 1), and the
				        // link targets the block Id or "?".
				        res.AppendFormat("\r\n<LI style=\"font-size:{0}pt\"><a href=\"#{1}\">", 13 - lev, db.Id ?? "?");
				        DocPartTyp typ = DocPartTyp.Undefined;
                        try
                        {
                            // Unknown type names leave the type as Undefined, and the block's
                            // ToString is shown instead.
                            if (db.Typname != null) typ = (DocPartTyp)Enum.Parse(typeof(DocPartTyp), db.Typname, true);
                        }
                        catch
                        {
                        }
				        if (typ != DocPartTyp.Undefined)
				        {
					        // Document and Section blocks get no type word before them; other
					        // recognized types are prefixed by their Russian name, or "?" when
					        // there is none.
					        if (typ != DocPartTyp.Document && typ != DocPartTyp.Section)
					        {
						        string str = DocPartBase.TypToRusString(typ, false);
						        res.AppendFormat("{0} ", str ?? "?");
					        }
					        if (db.Number != null) res.AppendFormat("{0}. ", db.Number);
                            if (db.HtmlTitle != null) MiscHelper.CorrectHtmlValue(res, db.HtmlTitle, false, false);
				        }
				        else MiscHelper.CorrectHtmlValue(res, db.ToString(), false, false);
				        res.Append("</a></LI>");
			        }
			        for (; curlev > 0; curlev--) res.Append("\r\n</UL>");
			        res.Append("\r\n<br/></div><br/><br/>");
		        }
	        }
	        if (Entities.Count > 0 && pars.OutEntitiesTable)
	        { // таблица сущностей
		        string curTyp = null;
		        bool subent = false;
		        // Tag is reset and then reused: a parent's Tag collects its children as a list,
		        // and a child's Tag points to itself to mark it for skipping in the main loop.
		        foreach (Entity e in Entities) e.Tag = null;
		        foreach (Entity e in Entities)
		        {
			        if (e.Parent != null)
			        {
				        Entity pare = e.Parent;
				        subent = true;
                        List<Entity> lli = pare.Tag as List<Entity>;
                        if (lli == null) pare.Tag = lli = new List<Entity>();
                        lli.Add(e);
				        e.Tag = e;
			        }
		        }
		        // When any child exists, an extra column appears: top-level rows span two cells,
		        // and child rows put their type in the first cell.
		        res.AppendFormat("\r\n<table width=\"100%\" border=\"1\"><colgroup>{0}<col/><col/><col style=\"text-align:right\" /></colgroup>", (subent ? "<col/>" : ""));
		        res.AppendFormat("\r\n<tr><th{0}>Наименование</th><th>Нормализация</th><th>Кол-во</th></tr>", (subent ? " colspan=\"2\"" : ""));
		        foreach (Entity e in Entities)
		        {
			        if (subent && e.Tag == e) continue;
			        // A header row is written whenever the type changes from the previous row, so
			        // a type that recurs after another type gets a second header; null types group
			        // as "?" without a header row.
			        if ((e.Typ ?? "?") != curTyp)
			        {
				        curTyp = e.Typ ?? "?";
				        if (e.Typ != null) res.AppendFormat("\r\n<tr><th colspan=\"{1}\" style=\"text-align:left\">{0}</th></tr>", curTyp, subent ? 4 : 3);
			        }
                    res.AppendFormat("\r\n<tr><td{0}>", subent ? " colspan=\"2\"" : "");
                    MiscHelper.CorrectHtmlValue(res, e.Spelling, false, false);
                    res.Append("</td>");
			        // An empty value still produces a cell containing a non-breaking space, so the
			        // row keeps its column count.
			        if (string.IsNullOrEmpty(e.Value)) res.Append("<td>&nbsp;</td>");
			        else
			        {
				        res.Append("<td title=\"\">");
				        MiscHelper.CorrectHtmlValue(res, e.Value, false, false);
				        res.Append("</td>");
			        }
			        int cou = 0;
			        string f_id = null;
			        // The count is the number of annotations referencing this entity, and the
			        // first such annotation's id becomes the link target; a count of zero is
			        // printed without a link.
			        foreach (Annotation a in Annotations) if (a.Entity == e) { cou++; if (f_id == null) f_id = a.Id; }
			        res.AppendFormat("<td>");
			        if (f_id == null) res.Append(cou); else res.AppendFormat("<a href=\"#{0}\">{1}</a>", f_id ?? "?", cou);
			        res.Append("</td></tr>");
			        if (e.Tag is List<Entity>)
			        {
				        foreach (Entity e1 in e.Tag as List<Entity>)
				        {
					        res.AppendFormat("\r\n<tr><td>{0}</td><td>", e1.Typ ?? "&nbsp;");
                            MiscHelper.CorrectHtmlValue(res, e1.Spelling, false, false);
                            res.Append("</td>");
					        if (string.IsNullOrEmpty(e1.Value)) res.Append("<td>&nbsp;</td>");
					        else
					        {
						        res.Append("<td title=\"\">");
						        MiscHelper.CorrectHtmlValue(res, e1.Value, false, false);
						        res.Append("</td>");
					        }
					        cou = 0;
					        f_id = null;
					        foreach (Annotation a in Annotations) if (a.Entity == e1) { cou++; if (f_id == null) f_id = a.Id; }
					        res.AppendFormat("<td>");
					        if (f_id == null) res.Append(cou); else res.AppendFormat("<a href=\"#{0}\">{1}</a>", f_id ?? "?", cou);
					        res.Append("</td></tr>");
				        }
			        }
		        }
		        res.Append("\r\n</table>");
		        res.Append("<br/> <hr/> <br/>");
	        }
        // With no documents the output ends here, after any contents and entity table already
        // written.
        if (Documents.Count == 0) return;
	        res.Append("<div>");
	        // A single document receives a copy of every annotation, whatever each annotation's
	        // Doc holds.
	        if (Documents.Count == 1)
	        {
		        (Documents[0] as Document).GenerateHtml(res, new List<Annotation>(Annotations), pars);
                res.Append("</div>");
	        }
	        else
	        {
		        // With several documents, each one gets only the annotations whose Doc is that
		        // document, so annotations without a Doc are not rendered in this mode.
		        List<Annotation> li = new List<Annotation>();
		        foreach (IDocument doc in Documents)
		        {
			        // A rule separates documents, with none before the first.
			        if (!object.ReferenceEquals(doc, Documents[0])) res.Append("\r\n\r\n<hr/>");
			        res.AppendFormat("<a name=\"{0}\"> </a>", doc.Id);
			        // The header shows the source format in lower case, or "?" without a UniText,
			        // then the file name and the page count when one is known.
			        res.AppendFormat("<h1>Файл {0}: ", (doc as Document).UniText == null ? "?" : (doc as Document).UniText.SourceFormat.ToString().ToLower());
			        MiscHelper.CorrectHtmlValue(res, Path.GetFileName(doc.FileName ?? "?"), false, false);
			        if ((doc as Document).UniText != null && (doc as Document).UniText.SourceFilePages != null)
				        res.AppendFormat(" (стр.{0})", (doc as Document).UniText.SourceFilePages);
			        res.Append("</h1>\r\n");
			        li.Clear();
			        foreach (Annotation a in Annotations) if (a.Doc == doc) li.Add(a);
			        (doc as Document).GenerateHtml(res, li, pars);
		        }
		        res.Append("\r\n</div>");
	        }
    }


        /// <summary>
        /// Сериализовать в бинарный буфер
        /// </summary>
        /// <param name="serializeDocContent">сериализовать ли оригинальный документ и его анализ (UniText) или только ссылку на него</param>
	    public byte[] SerializeBin(bool serializeDocContent = false)
        {
            // Returns the same bytes Serialize writes to a stream.
            using (MemoryStream ms = new MemoryStream()) 
	        {
		        Serialize(ms, serializeDocContent);
		        return ms.ToArray();
	        }
        }
        /// <summary>
        /// Сериализовать в поток
        /// </summary>
        /// <param name="stream">выходной поток</param>
        /// <param name="serializeDocContent">сериализовать ли оригинальный документ и его анализ (UniText) или только ссылку на него</param>
	    public void Serialize(Stream stream, bool serializeDocContent = false)
        {
	        // Layout: a 4-byte document count in BitConverter byte order, each document, then a
	        // 4-byte length and that many bytes of gzip-compressed UTF-8 XML; Deserialize reads
	        // fields in this order.
	        stream.Write(BitConverter.GetBytes(Documents.Count), 0, 4);
	        // serializeDocContent is passed on to each document unchanged.
	        foreach (IDocument doc in Documents) (doc as Document).Serialize(stream, serializeDocContent);
	        StringBuilder xml = new StringBuilder();
	        using (XmlWriter xmlWriter = XmlWriter.Create(xml))
	        {
		        xmlWriter.WriteStartElement("datas");
		        foreach (Entity e in Entities)
		        {
			        xmlWriter.WriteStartElement("entity");
			        // The id is always written, the other fields only when set, and ord only when
			        // it is positive.
			        xmlWriter.WriteElementString("id", e.Id);
			        if (e.Typ != null) xmlWriter.WriteElementString("type", e.Typ);
			        if (e.Spelling != null) xmlWriter.WriteElementString("spelling", MiscHelper.CorrectXmlValue(e.Spelling));
			        if (e.Value != null) xmlWriter.WriteElementString("value", MiscHelper.CorrectXmlValue(e.Value));
			        if (e.IsInRuleList) xmlWriter.WriteElementString("inlist", "true");
			        if (e.OrderNum > 0) xmlWriter.WriteElementString("ord", e.OrderNum.ToString());
			        // The parent is stored by id and resolved only after all entities have been
			        // read.
			        if (e.Parent != null) xmlWriter.WriteElementString("parent", e.Parent.Id);
			        foreach (KeyValuePair<string, string> kp in e.Properties)
			        {
				        xmlWriter.WriteStartElement("property");
				        xmlWriter.WriteAttributeString("name", MiscHelper.CorrectXmlValue(kp.Key));
				        // A property with a null value is written as an empty element, so it reads
				        // back as an empty string.
				        if (kp.Value != null) xmlWriter.WriteString(MiscHelper.CorrectXmlValue(kp.Value));
				        xmlWriter.WriteEndElement();
			        }
			        xmlWriter.WriteEndElement();
		        }
		        // Annotations follow all entities, which lets Deserialize resolve each
		        // annotation's entity as soon as it is read.
		        foreach (Annotation a in Annotations) a.Serialize(xmlWriter);
		        if (!string.IsNullOrEmpty(PostProcessHtml)) xmlWriter.WriteElementString("posthtml", MiscHelper.CorrectXmlValue(PostProcessHtml));
		        if (!string.IsNullOrEmpty(ErrorMessage)) xmlWriter.WriteElementString("error", MiscHelper.CorrectXmlValue(ErrorMessage));
		        foreach (KeyValuePair<string, string> kp in Datas)
		        {
			        // Extra data entries reuse the element name "datas" with a key attribute,
			        // nested under the root "datas"; Deserialize reads them as root children with
			        // that attribute.
			        xmlWriter.WriteStartElement("datas");
			        xmlWriter.WriteAttributeString("key", kp.Key);
			        xmlWriter.WriteString(kp.Value);
			        xmlWriter.WriteEndElement();
		        }
		        xmlWriter.WriteEndElement();
	        }
	        // The length prefix counts compressed bytes, not the XML length.
	        var buf = ArchiveHelper.CompressGZip(Encoding.UTF8.GetBytes(xml.ToString()));
	        stream.Write(BitConverter.GetBytes(buf.Length), 0, 4);
	        stream.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Десериализовать из буфера
        /// </summary>
        /// <param name="dat"></param>
	    public void DeserializeBin(byte[] dat)
        {
	        using (MemoryStream mem = new MemoryStream(dat))
	        {
		        Deserialize(mem);
	        }
        }
        /// <summary>
        /// Десериализовать из потока
        /// </summary>
        /// <param name="stream">входной поток, откуда читать</param>
	    public void Deserialize(Stream stream)
        {
	        // Data is appended to the existing lists and dictionary without clearing them first.
	        byte[] buf = new byte[4];
	        stream.Read(buf, 0, 4);
	        int len = BitConverter.ToInt32(buf, 0);
	        for (; len > 0; len--)
	        {
		        Document doc = new Document();
		        // A document that fails to deserialize ends document reading, and that document is
		        // not added.
		        try { doc.Deserialize(stream); Documents.Add(doc); }
		        catch (Exception) { break; }
	        }
	        // A missing or short XML block leaves the instance with only the documents read so
	        // far.
	        if (stream.Read(buf, 0, 4) != 4) return;
	        len = BitConverter.ToInt32(buf, 0);
	        buf = new byte[len];
	        if (stream.Read(buf, 0, len) != len) return;
            byte[] uncompressed = ArchiveHelper.DecompressGZip(buf);
	        string xml = Encoding.UTF8.GetString(uncompressed);
	        XmlDocument dxml = new XmlDocument();
	        // With XmlResolver set to null, LoadXml does not fetch external DTDs or entities.
	        dxml.XmlResolver = null;
	        dxml.LoadXml(xml);
	        // Entity and annotation lookups keep the first object for a repeated id, while every
	        // object is still added to its list.
	        Dictionary<string, Entity> l_dic = new Dictionary<string, Entity>();
	        Dictionary<string, Annotation> ld1 = new Dictionary<string, Annotation>();
	        foreach (XmlNode xn in dxml.DocumentElement.ChildNodes)
	        {
		        if (xn.LocalName == "entity")
		        {
			        Entity e = new Entity();
			        foreach (XmlNode x in xn.ChildNodes)
			        {
				        if (x.LocalName == "type") e.Typ = x.InnerText;
				        else if (x.LocalName == "spelling") e.Spelling = x.InnerText;
				        else if (x.LocalName == "value") e.Value = x.InnerText;
				        else if (x.LocalName == "id") e.Id = x.InnerText;
				        else if (x.LocalName == "parent") e.ParentId = x.InnerText;
				        else if (x.LocalName == "inlist") e.IsInRuleList = (x.InnerText == "true");
				        else if (x.LocalName == "ord") e.OrderNum = int.Parse(x.InnerText);
				        else if (x.LocalName == "property")
				        {
					        if (x.Attributes != null && x.Attributes["name"] != null)
					        {
						        string key = x.Attributes["name"].Value;
						        if (!e.Properties.ContainsKey(key)) e.Properties.Add(key, x.InnerText);
					        }
				        }
			        }
			        if (!l_dic.ContainsKey(e.Id)) l_dic.Add(e.Id, e);
			        Entities.Add(e);
		        }
		        else if (xn.LocalName == "annotation")
		        {
			        Annotation a = new Annotation(null, null, null);
			        a.Deserialize(xn);
			        Annotations.Add(a);
			        if (!ld1.ContainsKey(a.Id)) ld1.Add(a.Id, a);
			        if (a.DocId != null)
			        {
				        // The document is looked up among the documents already in the list,
				        // including those read just above.
				        foreach (IDocument d in Documents) if (d.Id == a.DocId) { a.Doc = d; break; }
			        }
			        if (a.EntityId != null) if (l_dic.ContainsKey(a.EntityId)) a.Entity = l_dic[a.EntityId];
		        }
		        else if (xn.LocalName == "error") ErrorMessage = xn.InnerText;
		        else if (xn.LocalName == "posthtml") PostProcessHtml = xn.InnerText;
		        else if (xn.LocalName == "datas")
		        {
			        if (xn.Attributes["key"] != null)
			        {
				        string key = xn.Attributes["key"].Value;
				        if (!Datas.ContainsKey(key)) Datas.Add(key, xn.InnerText);
			        }
		        }
	        }
	        // Prev and Next are resolved only after all annotations are read, because they may
	        // point to annotations later in the XML.
	        foreach (Annotation a in Annotations)
	        {
		        if (a.PrevId != null)
			        if (ld1.ContainsKey(a.PrevId)) a.Prev = ld1[a.PrevId];
		        if (a.NextId != null)
			        if (ld1.ContainsKey(a.NextId)) a.Next = ld1[a.NextId];
	        }
	        // Parents are resolved in a second pass for the same reason, since a parent may appear
	        // after its child.
	        foreach (Entity e in Entities)
	        {
		        if (e.ParentId != null)
			        if (l_dic.ContainsKey(e.ParentId)) e.Parent = l_dic[e.ParentId];
	        }
	        // Each USERDATA container whose Data matches an annotation id gets that annotation as
	        // UserData again, restoring the link that EndProcess and AddAnnotation create.
	        foreach (IDocument doc in Documents)
	        {
		        if ((doc as Document).UniText != null)
		        {
			        List<UnitextItem> its = new List<UnitextItem>();
			        (doc as Document).UniText.GetAllItems(its, 0);
			        foreach (UnitextItem ut in its)
			        {
				        if (ut is UnitextContainer)
				        {
					        UnitextContainer cont = ut as UnitextContainer;
					        if (cont.Typ != UnitextContainerType.USERDATA || cont.Data == null) continue;
					        if (ld1.ContainsKey(cont.Data)) cont.UserData = ld1[cont.Data];
				        }
			        }
		        }
	        }
        }
    }

    /// <summary>
    /// Параметры получения HTML со всеми функциями работы с аннотациями
    /// </summary>
    public class SofaGetHtmlParams
    {
        /// <summary>Вывод таблицы сущностей</summary>
	    public bool OutEntitiesTable = true;
	    /// <summary>Аннотации выводить с нормализованным содержимым</summary>
	    public bool OutEntities = true;
	    /// <summary>Несколько аннотаций одной сущности выводить со стрелочками</summary>
	    public bool OutEntitiesPrevNextArrows = true;
	    /// <summary>Выводить оглавление</summary>
	    public bool OutIndex = true;
	    /// <summary>Включать в результат стили оригинальных документов</summary>
	    public bool OutSourceStyles = true;
    }
}
