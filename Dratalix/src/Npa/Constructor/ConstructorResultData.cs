/*
 * Turns one or more ConstructorData change sets into the named text fields of a draft normative
 * act, then fills an HTML template from them. Both constructors lead into _create. It sorts each
 * set's statistic into documents that expired as a whole and documents that are amended, and picks
 * a wording scheme by how many of each there are. It then writes the title, the body and up to two
 * appendix name/text pairs into Fields. _outChanges renders the numbered change list of one
 * document for every scheme that lists changes, and Typ is read back from whichever keys _create
 * filled.
 */
using System;
using System.Text;
using System.Collections.Generic;

using Dratalix.Util;
using Dratalix.Morph;

using Dratalix.Npa.Doc;
using Dratalix.Npa.Ch;
using Dratalix.Npa.Constructor.Internal;

namespace Dratalix.Npa.Constructor
{
    public class ConstructorResultData
    {
        /// <summary>
        /// Keys in Fields for the act's title and body; the App1 and App2 pairs hold the name and
        /// text of the first and second appendix. They are static and not readonly, so reassigning
        /// one changes the key for every instance.
        /// </summary>
        public static string NpaName = "НАИМЕНОВАНИЕ";
        public static string NpaText = "ТЕКСТ";
        public static string App1Name = "НАИМЕНОВАНИЕ_ПРИЛОЖЕНИЯ_1";
        public static string App1Text = "ТЕКСТ_ПРИЛОЖЕНИЯ_1";
        public static string App2Name = "НАИМЕНОВАНИЕ_ПРИЛОЖЕНИЯ_2";
        public static string App2Text = "ТЕКСТ_ПРИЛОЖЕНИЯ_2";

        /// <summary>
        /// Filled only by _create through Add, which throws on a repeated key; every path through
        /// _create writes each key at most once. Besides the static keys it may hold the publisher
        /// key taken from the first property set that has a publisher.
        /// </summary>
        public Dictionary<string, string> Fields = new Dictionary<string, string>();

        /// <summary>
        /// Derived from which name keys exist, checking the second appendix first. A result with
        /// both appendices reports A2, one with only the first reports A1, and one with only a
        /// title reports A0. It reports Undefined when _create added no title, which happens when
        /// there was no data or no set had changes.
        /// </summary>
        public TemplateType Typ 
        { 
            get 
            {
                if (Fields.ContainsKey(App2Name))
                    return TemplateType.A2;
                if (Fields.ContainsKey(App1Name))
                    return TemplateType.A1;
                if (Fields.ContainsKey(NpaName))
                    return TemplateType.A0;
                return TemplateType.Undefined;
            } 
        }

        /// <summary>
        /// Decodes the template bytes to a string and fills it from Fields, passing the other
        /// arguments as given.
        /// </summary>
        public string GenerateHtml(byte[] htmlTemplate)
        {
            string templ = TextHelper.ReadStringFromBytes(htmlTemplate, false);
            return TemplatesHelper.GenerateHtml(templ, Fields, null, false);
        }

        /// <summary>
        /// Writes a heading with Typ, then each field key in bold followed by its value as written
        /// by MiscHelper.CorrectHtmlValue.
        /// </summary>
        public void OutDebugHtmlInfo(StringBuilder res)
        {
            res.AppendFormat("<h1>Шаблон {0}</h1>\r\n", Typ);
            foreach (KeyValuePair<string, string> kp in Fields)
            {
                res.AppendFormat("<hr/><b>{0}</b><br/> \r\n", kp.Key);
                MiscHelper.CorrectHtmlValue(res, kp.Value, false, false);
            }
        }

        /// <summary>
        /// A null data yields an empty list, so _create adds no fields and Typ is Undefined.
        /// </summary>
        public ConstructorResultData(ConstructorData data, GenParams pars)
        {
            List<ConstructorData> lst = new List<ConstructorData>();
            if (data != null)
                lst.Add(data);
            _create(lst, pars);
        }

        /// <summary>
        /// The sets are read in list order; their statistics are sorted later in _create.
        /// </summary>
        public ConstructorResultData(ConstructorMultiData mdata, GenParams pars)
        {
            _create(mdata.Datas, pars);
        }

        void _create(List<ConstructorData> datas, GenParams pars)
        {
            // A default GenParams replaces null. A supplied instance is used directly, so the
            // later OutPreamble, OutPublicSources and NumPrefix assignments stay on the caller's
            // object.
            if (pars == null)
                pars = new GenParams();
            List<ChangesDocStatistic> cols = new List<ChangesDocStatistic>();
            List<ChangesDocStatistic> lost = new List<ChangesDocStatistic>();
            string publisher = null;
            // Sets with no changes are skipped entirely, so they reach neither list and supply no
            // publisher. An expired document goes to lost and any other to cols.
            foreach (ConstructorData d in datas)
            {
                if (d.ChangesCount == 0)
                    continue;
                ChangesDocStatistic st = new ChangesDocStatistic(d, pars);
                if (st.DocExpired)
                    lost.Add(st);
                else
                    cols.Add(st);
                // Only the first publisher found across all sets is kept. Once publisher is set
                // this block no longer runs, which also keeps the key from being added twice.
                if (publisher == null && d.Doc != null)
                {
                    foreach (DocPropertySet p in d.Doc.PropSets)
                    {
                        if (p.Publisher != null)
                        {
                            Fields.Add("ВЛАДЕЛЕЦ_ИЗМ_НПА", publisher = p.Publisher.ToString());
                            break;
                        }
                    }
                }
            }
            // The order comes from ChangesDocStatistic's own comparison. It decides which document
            // is lost[0] and sets the numbering in the appendix lists.
            if (cols.Count > 1)
                cols.Sort();
            if (lost.Count > 1)
                lost.Sort();
            StringBuilder tmp = new StringBuilder();
            // One expired document and nothing amended: the title names it in the genitive, the
            // body in the accusative, and nothing else is produced. With two or more expired
            // documents and no amendments, control falls through to the general branch below.
            if (lost.Count > 0 && cols.Count == 0)
            {
                if (lost.Count == 1)
                {
                    tmp.Length = 0;
                    tmp.Append("О признании утратившим силу ");
                    GenHelper.OutDoc(tmp, lost[0].Data.Doc, MorphCase.Genitive, false, false);
                    Fields.Add(NpaName, tmp.ToString());
                    tmp.Length = 0;
                    tmp.Append("Признать утратившим силу ");
                    GenHelper.OutDoc(tmp, lost[0].Data.Doc, MorphCase.Accusative, false, false);
                    tmp.Append('.');
                    Fields.Add(NpaText, tmp.ToString());
                    return;
                }
            }
            // One amended document with at most one expired document. When st.Item is set, the
            // changes are worded against that single item; otherwise they are worded as separate
            // provisions of the document or of st.Appendix.
            if ((cols.Count == 1) && lost.Count <= 1)
            {
                ChangesDocStatistic st = cols[0];
                if (st.Item != null)
                {
                    tmp.Length = 0;
                    // AllChangesExpired selects loss-of-force wording instead of amendment
                    // wording, and the item takes the genitive or the accusative to fit the
                    // phrase.
                    if (st.AllChangesExpired)
                    {
                        tmp.Append("Об утрате силы ");
                        GenHelper.OutPart(tmp, st.Item, null, MorphCase.Genitive);
                    }
                    else
                    {
                        tmp.Append("О внесении изменений в ");
                        GenHelper.OutPart(tmp, st.Item, null, MorphCase.Accusative);
                    }
                    tmp.Append(" ");
                    GenHelper.OutDoc(tmp, st.Data.Doc, MorphCase.Genitive, false, false);
                    if (lost.Count > 0)
                    {
                        tmp.Append(" и признании утратившим силу ");
                        GenHelper.OutDoc(tmp, lost[0].Data.Doc, MorphCase.Accusative, false, false);
                    }
                    Fields.Add(NpaName, tmp.ToString());
                    tmp.Length = 0;
                    // Without an expired document the body is just the change list with document
                    // info. With one, the change list becomes point 1 and the expiry of lost[0]
                    // becomes point 2.
                    if (lost.Count == 0)
                        _outChanges(tmp, st, pars, true);
                    else
                    {
                        tmp.Append("1. ");
                        _outChanges(tmp, st, pars, true);
                        tmp.AppendFormat("{0}2. Признать утратившим силу ", pars.Newline);
                        GenHelper.OutDoc(tmp, lost[0].Data.Doc, MorphCase.Accusative, true, false);
                        tmp.Append('.');
                    }
                    Fields.Add(NpaText, tmp.ToString());
                }
                else
                {
                    tmp.Length = 0;
                    // sb builds the list heading in parallel with the title. It is stored as the
                    // first appendix name only when the change list is long enough to move into an
                    // appendix.
                    StringBuilder sb = new StringBuilder();
                    if (st.AllChangesExpired)
                    {
                        tmp.Append("О признании утратившими силу отдельных предписаний ");
                        sb.AppendFormat("Перечень{0} утративших силу отдельных предписаний ", pars.Newline);
                        if (st.Appendix != null)
                        {
                            GenHelper.OutPart(tmp, st.Appendix, null, MorphCase.Genitive);
                            GenHelper.OutPart(sb, st.Appendix, null, MorphCase.Genitive);
                            tmp.Append(' ');
                            sb.Append(' ');
                        }
                        GenHelper.OutDoc(tmp, st.Data.Doc, MorphCase.Genitive, false, false);
                        GenHelper.OutDoc(sb, st.Data.Doc, MorphCase.Genitive, false, false);
                    }
                    else
                    {
                        tmp.Append("О внесении изменений в ");
                        // With an appendix, the appendix takes the accusative and the document
                        // follows in the genitive; without one, the document itself takes the
                        // accusative.
                        sb.AppendFormat("Перечень{0} изменений, вносимых в ", pars.Newline);
                        if (st.Appendix != null)
                        {
                            GenHelper.OutPart(tmp, st.Appendix, null, MorphCase.Accusative);
                            GenHelper.OutPart(sb, st.Appendix, null, MorphCase.Accusative);
                            tmp.Append(' ');
                            sb.Append(' ');
                            GenHelper.OutDoc(tmp, st.Data.Doc, MorphCase.Genitive, false, false);
                            GenHelper.OutDoc(sb, st.Data.Doc, MorphCase.Genitive, false, false);
                        }
                        else
                        {
                            GenHelper.OutDoc(tmp, st.Data.Doc, MorphCase.Accusative, false, false);
                            GenHelper.OutDoc(sb, st.Data.Doc, MorphCase.Accusative, false, false);
                        }
                    }
                    if (lost.Count > 0)
                    {
                        tmp.Append(" и признании утратившим силу ");
                        GenHelper.OutDoc(tmp, lost[0].Data.Doc, MorphCase.Accusative, false, false);
                    }
                    Fields.Add(NpaName, tmp.ToString());
                    // Fewer than five changes are listed inline in the body. Five or more move to
                    // the first appendix, and the body refers to the attached list instead.
                    if (st.ChangesCount < 5)
                    {
                        tmp.Length = 0;
                        if (lost.Count > 0)
                            tmp.Append("1. ");
                        if (st.AllChangesExpired)
                        {
                            tmp.Append("Признать утратившими силу следующие отдельные предписания ");
                            GenHelper.OutDoc(tmp, st.Data.Doc, MorphCase.Genitive, true, false);
                            tmp.Append(":");
                            int i = 1;
                            foreach (ChangeBase ch in st.Data.Changes)
                            {
                                // Items are numbered 1., 2. and so on, or 1.1., 1.2. when an
                                // expired document follows as point 2. For example, two targets
                                // and one lost document give lines starting 1.1. and 1.2., then a
                                // final point 2.
                                tmp.AppendFormat("{0}{1}{2}. ", pars.Newline, (lost.Count > 0 ? "1." : ""), i); i++;
                                GenHelper.OutPart(tmp, ch.Target, null, MorphCase.Nominative);
                                tmp.Append(';');
                            }
                            // Without a point 2, the last item's trailing semicolon is replaced by
                            // a full stop. With one, the semicolon stays before point 2.
                            if (lost.Count == 0)
                            {
                                tmp.Length--;
                                tmp.Append('.');
                            }
                        }
                        else
                        {
                            tmp.Append("Внести в ");
                            GenHelper.OutDoc(tmp, st.Data.Doc, MorphCase.Accusative, true, false);
                            tmp.AppendFormat(" следующие изменения:");
                            _outChanges(tmp, st, pars, false);
                        }
                        if (lost.Count > 0)
                        {
                            tmp.AppendFormat("{0}2. Признать утратившим силу ", pars.Newline);
                            GenHelper.OutDoc(tmp, lost[0].Data.Doc, MorphCase.Accusative, true, false);
                            tmp.Append('.');
                        }
                        Fields.Add(NpaText, tmp.ToString());
                    }
                    else
                    {
                        tmp.Length = 0;
                        if (lost.Count == 0)
                        {
                            tmp.Append("Внести изменения в ");
                            GenHelper.OutDoc(tmp, st.Data.Doc, MorphCase.Accusative, true, false);
                            tmp.Append(" согласно прилагаемому Перечню.");
                        }
                        else
                        {
                            tmp.Append("1. Внести изменения в ");
                            GenHelper.OutDoc(tmp, st.Data.Doc, MorphCase.Accusative, true, false);
                            tmp.Append(" согласно прилагаемому Перечню;");
                            tmp.AppendFormat("{0}2. Признать утратившим силу ", pars.Newline);
                            GenHelper.OutDoc(tmp, lost[0].Data.Doc, MorphCase.Accusative, true, false);
                            tmp.Append('.');
                        }
                        Fields.Add(NpaText, tmp.ToString());
                        // The heading built in sb and the full change list, printed without
                        // document info, become the first appendix.
                        Fields.Add(App1Name, sb.ToString());
                        tmp.Length = 0;
                        _outChanges(tmp, st, pars, false);
                        Fields.Add(App1Text, tmp.ToString());
                    }
                }
            }
            else
            {
                // Reached when there are no amended documents or several, or when more than one
                // document expired. nexp counts amended documents in which every change expired.
                int nexp = 0;
                foreach (ChangesDocStatistic ch in cols)
                {
                    if (ch.AllChangesExpired)
                        nexp++;
                }
                // This branch runs when every amended document lost all its listed changes and no
                // document expired as a whole. The title is the generic phrase plus the publisher,
                // and the body lists the expired provisions of each document. With no amended
                // documents at all nothing is produced, which covers input with no changes.
                if ((nexp == cols.Count) && lost.Count == 0)
                {
                    if (cols.Count == 0)
                        return;
                    string prefix = "О признании утратившими силу отдельных предписаний нормативных правовых актов";
                    if (publisher != null)
                        prefix = string.Format("{0} {1}", prefix, publisher);
                    Fields.Add(NpaName, prefix);
                    tmp.Length = 0;
                    // These flags are set on pars before printing; OutPublicSources reaches
                    // PrintParams.OutPubSource in _outChanges.
                    pars.OutPreamble = true;
                    pars.OutPublicSources = true;
                    if (cols.Count == 1)
                        _outChanges(tmp, cols[0], pars, true);
                    else
                    {
                        // было изменений в >1 документах - каждому документу список изменений с номером
                        for (int j = 0; j < cols.Count; j++)
                        {
                            // Each document gets NumPrefix 1., 2. and so on. _outChanges puts this
                            // prefix in front of a document whose changes print as one sentence.
                            pars.NumPrefix = string.Format("{0}.", j + 1);
                            if (j > 0)
                                tmp.AppendFormat(pars.Newline);
                            _outChanges(tmp, cols[j], pars, true);
                        }
                    }
                    Fields.Add(NpaText, tmp.ToString());
                }
                else
                {
                    // Moves fully expired amended documents from cols to losters. The index steps
                    // back after RemoveAt so the element shifted into slot i is not skipped.
                    // Afterwards cols holds only documents with at least one change still in
                    // force.
                    List<ChangesDocStatistic> losters = new List<ChangesDocStatistic>();
                    for (int i = 0; i < cols.Count; i++)
                    {
                        if (cols[i].AllChangesExpired)
                        {
                            losters.Add(cols[i]);
                            cols.RemoveAt(i); i--;
                        }
                    }
                    tmp.Length = 0;
                    // The title is built from up to three clauses: amendments, whole expired
                    // documents, and expired provisions. The first clause opens with "О " and the
                    // others are joined by " и ". For example, two amended documents plus one
                    // fully expired amended document give the amendments clause followed by the
                    // expired-provisions clause.
                    if (cols.Count > 0)
                    {
                        tmp.Append("О внесении изменений в нормативные правовые акты");
                        if (publisher != null)
                            tmp.AppendFormat(" {0}", publisher);
                    }
                    if (lost.Count == 1)
                    {
                        if (tmp.Length > 0)
                            tmp.Append(" и ");
                        else
                            tmp.Append("О ");
                        tmp.Append("признании утратившим силу ");
                        GenHelper.OutDoc(tmp, lost[0].Data.Doc, MorphCase.Accusative, false, false);
                    }
                    else if (lost.Count > 1)
                    {
                        if (tmp.Length > 0)
                            tmp.Append(" и ");
                        else
                            tmp.Append("О ");
                        tmp.Append("признании утратившими силу нормативных правовых актов");
                        if (publisher != null)
                            tmp.AppendFormat(" {0}", publisher);
                    }
                    if (losters.Count > 0)
                    {
                        if (tmp.Length > 0)
                            tmp.Append(" и ");
                        else
                            tmp.Append("О ");
                        // When expired documents exist, their clause already carries the
                        // loss-of-force phrase, so the provisions clause adds only its object.
                        if (lost.Count == 0)
                            tmp.Append("признании утратившими силу ");
                        tmp.Append("отдельных предписаний нормативных правовых актов");
                        if (publisher != null)
                            tmp.AppendFormat(" {0}", publisher);
                    }
                    Fields.Add(NpaName, tmp.ToString());
                    tmp.Length = 0;
                    // Body points are numbered only when there is both an amendment part and an
                    // expiry part. The bracketed appendix numbers appear only in that case,
                    // because with no amendments the expiry list is the first and only appendix.
                    if ((lost.Count + losters.Count) > 0 && cols.Count > 0)
                        tmp.Append("1. ");
                    if (cols.Count > 0)
                    {
                        tmp.Append("Внести изменения в нормативные правовые акты");
                        if (publisher != null)
                            tmp.AppendFormat(" {0}", publisher);
                        tmp.Append(" согласно прилагаемому Перечню");
                    }
                    if ((lost.Count + losters.Count) == 0)
                        tmp.Append(".");
                    else
                    {
                        if (cols.Count > 0)
                            tmp.AppendFormat(" (Приложение №1);{0}2. ", pars.Newline);
                        tmp.Append("Считать утратившими силу ");
                        if (lost.Count > 0)
                        {
                            tmp.Append("нормативные правовые акты");
                            if (losters.Count > 0)
                            {
                                if (publisher != null)
                                    tmp.AppendFormat(" {0}", publisher);
                                tmp.Append(" и отдельные предписания нормативных правовых актов");
                            }
                        }
                        else
                            tmp.Append(" отдельные предписания нормативных правовых актов");
                        if (publisher != null)
                            tmp.AppendFormat(" {0}", publisher);
                        tmp.Append(" согласно прилагаемому Перечню");
                        if (cols.Count > 0)
                            tmp.Append(" (Приложение №2)");
                        tmp.Append(".");
                    }
                    Fields.Add(NpaText, tmp.ToString());
                    // First appendix: each remaining amended document becomes a numbered point
                    // introducing its change list, which is printed without document info.
                    if (cols.Count > 0)
                    {
                        tmp.Length = 0;
                        tmp.AppendFormat("Перечень{0} изменений, вносимых в нормативные правовые акты", pars.Newline);
                        if (publisher != null)
                            tmp.AppendFormat(" {0} ", publisher);
                        Fields.Add(App1Name, tmp.ToString());
                        tmp.Length = 0;
                        for (int i = 0; i < cols.Count; i++)
                        {
                            ChangesDocStatistic st = cols[i];
                            if (i > 0)
                                tmp.Append(pars.Newline);
                            tmp.AppendFormat("{0}. Внести в ", i + 1);
                            GenHelper.OutDoc(tmp, st.Data.Doc, MorphCase.Accusative, true, false);
                            tmp.AppendFormat(" следующие изменения:");
                            _outChanges(tmp, st, pars, false);
                        }
                        Fields.Add(App1Text, tmp.ToString());
                    }
                    // Nothing expired, so there is no expiry list; only the title, the body and
                    // the first appendix exist.
                    if ((lost.Count + losters.Count) == 0)
                        return;
                    tmp.Length = 0;
                    tmp.AppendFormat("Перечень{0} утративших силу", pars.Newline);
                    if (lost.Count > 0)
                    {
                        tmp.Append(" нормативных правовых актов");
                        if (losters.Count > 0)
                        {
                            if (publisher != null)
                                tmp.AppendFormat(" {0}", publisher);
                            tmp.Append(" и отдельных предписаний нормативных правовых актов");
                        }
                    }
                    else
                        tmp.Append(" отдельных предписаний нормативных правовых актов");
                    if (publisher != null)
                        tmp.AppendFormat(" {0}", publisher);
                    // The expiry list takes the first appendix slot when there are no amendments
                    // and the second otherwise. This keeps appendix numbers consecutive and in
                    // line with the body text.
                    Fields.Add(cols.Count == 0 ? App1Name : App2Name, tmp.ToString());
                    tmp.Length = 0;
                    // nn numbers the whole expired documents first, then continues the same
                    // sequence through the fully expired amended documents. For example, two lost
                    // documents and one loster give 1., 2., and NumPrefix 3. for the loster's
                    // list.
                    int nn = 1;
                    foreach (ChangesDocStatistic st in lost)
                    {
                        if (nn > 1)
                            tmp.Append(pars.Newline);
                        tmp.AppendFormat("{0}. Считать утратившим силу ", nn); nn++;
                        GenHelper.OutDoc(tmp, st.Data.Doc, MorphCase.Accusative, true, false);
                        tmp.Append(';');
                    }
                    foreach (ChangesDocStatistic st in losters)
                    {
                        if (nn > 1)
                            tmp.Append(pars.Newline);
                        pars.NumPrefix = string.Format("{0}.", nn); nn++;
                        _outChanges(tmp, st, pars, true);
                    }
                    Fields.Add(cols.Count == 0 ? App1Text : App2Text, tmp.ToString());
                }
            }
        }

        /// <summary>
        /// Appends the numbered change list of one document to tmp. When outDocInfo is true, the
        /// document is handed to PrintParams; otherwise PrintParams carries only the public-source
        /// flag. A root with no child nodes and exactly one change prints as a single sentence.
        /// Anything else becomes a level-one list: first the root's own changes, then one entry for
        /// each child node that has changes.
        /// </summary>
        void _outChanges(StringBuilder tmp, ChangesDocStatistic st, GenParams pars, bool outDocInfo)
        {
            int level = 1;
            PrintParams prms = new PrintParams();
            prms.OutPubSource = pars.OutPublicSources;
            if (outDocInfo)
                prms.Doc = st.Data.Doc;
            // Single-change shortcut. prms.Doc is set here whether or not outDocInfo asked for it,
            // and the first character is capitalized. NumPrefix plus a space goes before the
            // sentence, and no newline or level number is written.
            if (st.Root.Children.Count == 0)
            {
                Dictionary<ChangeBase, List<ChangeBase>> chl0 = new Dictionary<ChangeBase, List<ChangeBase>>();
                st.Root.GetAllChanges(chl0);
                if (chl0.Count == 1)
                {
                    foreach (KeyValuePair<ChangeBase, List<ChangeBase>> kp in chl0)
                    {
                        int start = tmp.Length;
                        prms.Doc = st.Data.Doc;
                        kp.Key.Print(tmp, null, kp.Value, prms);
                        tmp.Append('.');
                        tmp[start] = char.ToUpper(tmp[start]);
                        if (!string.IsNullOrEmpty(pars.NumPrefix))
                            tmp.Insert(start, pars.NumPrefix + " ");
                        return;
                    }
                }
            }
            // Changes attached directly to the root print without a part, a related list or
            // PrintParams, each as its own numbered sentence. level keeps counting through these
            // and then through the child entries.
            foreach (ChangeBase ch in st.Root.Changes)
            {
                tmp.AppendFormat("{0}{1} ", pars.Newline, pars.GetNumLevel1(level)); level++;
                int i0 = tmp.Length;
                ch.Print(tmp, null, null, null);
                // Capitalizes only when Print wrote something and its first character is
                // lowercase.
                if (tmp.Length > i0 && char.IsLower(tmp[i0]))
                    tmp[i0] = char.ToUpper(tmp[i0]);
                tmp.Append('.');
            }
            foreach (GenNode child in st.Root.Children)
            {
                Dictionary<ChangeBase, List<ChangeBase>> chl = new Dictionary<ChangeBase, List<ChangeBase>>();
                child.GetAllChanges(chl);
                // Children with no changes are skipped before a number is taken, so the numbering
                // has no gaps.
                if (chl.Count == 0)
                    continue;
                string l1 = pars.GetNumLevel1(level); level++;
                tmp.AppendFormat("{0}{1} ", pars.Newline, l1);
                // A child with exactly one change becomes a single sentence under its level-one
                // number, printed with prms.
                if (chl.Count == 1)
                {
                    foreach (KeyValuePair<ChangeBase, List<ChangeBase>> kp in chl)
                    {
                        int i0 = tmp.Length;
                        kp.Key.Print(tmp, null, kp.Value, prms);
                        if (tmp.Length > i0 && char.IsLower(tmp[i0]))
                            tmp[i0] = char.ToUpper(tmp[i0]);
                        tmp.Append('.');
                    }
                    continue;
                }
                // A child with several changes gets a heading naming its part relative to the
                // root's part, in the prepositional case. Each change then becomes a sub-item
                // numbered by GetNumLevel2 from the sub-index and the parent number. It is printed
                // relative to the child's part and ends with a semicolon, and the last semicolon
                // is replaced by a full stop.
                int j0 = tmp.Length;
                tmp.Append("В ");
                GenHelper.OutPart(tmp, child.Part, st.Root.Part, MorphCase.Prepositional);
                if (tmp.Length > j0 && char.IsLower(tmp[j0]))
                    tmp[j0] = char.ToUpper(tmp[j0]);
                tmp.Append(":");
                int ii = 1;
                foreach (KeyValuePair<ChangeBase, List<ChangeBase>> kp in chl)
                {
                    tmp.AppendFormat("{0}{1} ", pars.Newline, pars.GetNumLevel2(ii, l1));
                    ii++;
                    int i0 = tmp.Length;
                    kp.Key.Print(tmp, child.Part, kp.Value, null);
                    if (tmp.Length > i0 && char.IsLower(tmp[i0]))
                        tmp[i0] = char.ToUpper(tmp[i0]);
                    tmp.Append(';');
                }
                tmp.Length--;
                tmp.Append('.');
            }
        }
    }
}
