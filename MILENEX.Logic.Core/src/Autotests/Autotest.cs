/*
 * Holds one rule autotest: the rules to run, a source of analysis (sofa) with its documents, and
 * the etalon annotations and entities that the rules' output is compared against. A test is stored
 * as XML with each rule's config, the sofa as base64, and the etalon records. LoadDataMin reads
 * everything except the sofa; LoadDataFull, LoadDataFullFromBytes and Deserialize also read the
 * sofa and then bind annotations to its documents. Process runs the rules and pairs etalon items
 * with real ones in successively looser passes, filling the result lists, Result and ErrorMessage.
 * CommitEtalons accepts the last real output as the new etalons, SaveToFile writes the test back,
 * and UnloadData drops an unmodified sofa.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Collections.Generic;

using Dratalix.Unitext;
using Dratalix.Util;

namespace MILENEX.Rule.Autotests
{
    public class Autotest
    {
        /// <summary>
        /// Rules run in list order in Process, and the first one names the test in ToString; the
        /// list is refilled only on the first deserialization.
        /// </summary>
        public List<RuleBase> Rules = new List<RuleBase>();
        /// <summary>
        /// Starts as an empty instance, so Sofa is non-null until UnloadData sets it to null or a
        /// load replaces it.
        /// </summary>
        SourceOfAnalysis _sofa = new SourceOfAnalysis();
        /// <summary>
        /// Default path used when a null file name is passed to loading or saving; those calls
        /// overwrite it with the path they actually use.
        /// </summary>
        public string FileName;

        // Это можно грузить и при десериализации
        public Dictionary<string, byte[]> DocumentoryDocs = new Dictionary<string, byte[]>();

        // Это минимум того, что можно грузить при начале теста
        public List<Annotation> EtalonAnnotations = new List<Annotation>();
        /// <summary>
        /// Expected entities; their Tag is reused by Process to hold the matched real entity, and
        /// null means unmatched.
        /// </summary>
        public List<Entity> EtalonEntities = new List<Entity>();

        /// <summary>
        /// Process sets this to Error as soon as it starts, raises it to OK only once the rules
        /// have run, and any unmatched item sets it back to Error.
        /// </summary>
        public AutotestResult Result = AutotestResult.NotExecuted;

        /// <summary>
        /// Pairs of etalon and real annotations from the last run; a null Etalon marks an extra
        /// real item and a null Real marks a missing one. _deserialize reuses the Real side of
        /// these links to implant containers into a freshly loaded sofa.
        /// </summary>
        public List<AutotestAnnotationLink> AnnoResultList = new List<AutotestAnnotationLink>();

        /// <summary>
        /// Same pairing for entities, with null on one side for missing or extra items.
        /// </summary>
        public List<AutotestEntityLink> EntiResultList = new List<AutotestEntityLink>();

        /// <summary>
        /// Set when a "sofa" element is deserialized and cleared by UnloadData; while it is true
        /// every LoadDataFull variant returns at once.
        /// </summary>
        bool m_SofaLoaded;

        /// <summary>
        /// Set after the first deserialization. From then on, rule, anno and entity elements are
        /// skipped, so a later full load adds only the sofa, and LoadDataMin does nothing.
        /// </summary>
        bool m_DataLoaded;

        /// <summary>
        /// Set by UpdateSofa and CommitEtalons and cleared by SaveToFile; while it is true,
        /// UnloadData keeps the sofa in memory.
        /// </summary>
        public bool Modified;

        /// <summary>
        /// Null after a clean run; otherwise holds the first failure reason, or the entity and
        /// annotation counts joined by a comma.
        /// </summary>
        public string ErrorMessage;

        public SourceOfAnalysis Sofa { get { return _sofa; } set { _sofa = value; } } 

        public override string ToString()
        {
            // Falls back to "?" when no rule was loaded, for example after the rule class could
            // not be created.
            if (Rules.Count > 0) return Rules[0].ToString();
            return "?";
        }

        /// <summary>
        /// Clears the last results, leaves Result at Error, reloads each document's file into the
        /// sofa, and marks the test modified so that the change is saved and not unloaded.
        /// </summary>
        public void UpdateSofa()
        {
            this.AnnoResultList.Clear();
            this.EntiResultList.Clear();
            this.Result = AutotestResult.Error;
            this.ErrorMessage = null;
            // Load failures are swallowed here, unlike in Process; Sofa then keeps its current
            // value, which is the initial empty instance or null after UnloadData.
            if (!this.m_SofaLoaded) {
                try {
                    this.LoadDataFull(null);
                }
                catch (Exception) {
                }
            }
            if (this.Sofa == null) 
                return;
            this.Sofa.BeginProcess();
            foreach (IDocument d in this.Sofa.Documents) 
                (d as Document).ReloadFile();
            this.Modified = true;
        }

        /// <summary>
        /// Runs every rule over the sofa and compares the output with the etalons. On any early
        /// return, Result stays Error and ErrorMessage gives the reason.
        /// </summary>
        public void Process()
        {
            this.AnnoResultList.Clear();
            this.EntiResultList.Clear();
            this.Result = AutotestResult.Error;
            this.ErrorMessage = null;
            // Exceptions from loading propagate to the caller here.
            if (!this.m_SofaLoaded) 
                this.LoadDataFull(null);
            if (this.Sofa == null) {
                this.ErrorMessage = "Sofa = null";
                return;
            }
            if (this.Sofa.Documents.Count == 0) {
                this.ErrorMessage = "Документы для проверки не заданы";
                return;
            }
            // Document Datas are cleared before the rule check, so they are emptied even when the
            // method then stops for lack of rules.
            foreach (IDocument d in this.Sofa.Documents) 
                d.Datas.Clear();
            if (this.Rules.Count == 0) {
                this.ErrorMessage = "Правило не задано";
                return;
            }
            // Each rule is initialised and then processed in turn. The first exception stops the
            // remaining rules, stores the full exception text, and skips EndProcess and the whole
            // comparison.
            this.Sofa.BeginProcess();
            try {
                foreach (RuleBase rule in this.Rules) {
                    rule.Init();
                    rule.Process(this.Sofa, null);
                }
            }
            catch (Exception ex) {
                this.ErrorMessage = ex.ToString();
                return;
            }
            this.Sofa.EndProcess();
            List<Annotation> annos = new List<Annotation>();
            // Url annotations take no part in the comparison.
            foreach (Annotation a in this.Sofa.Annotations) 
                if (a.Typ != AnnotationType.Url) 
                    annos.Add(a);
            // Tag is the pairing marker for all passes below, so etalon tags and the tags on the
            // filtered real annotations are reset before matching begins.
            foreach (Entity y in this.EtalonEntities) 
                y.Tag = null;
            foreach (Annotation y in this.EtalonAnnotations) 
                y.Tag = null;
            foreach (Annotation a in annos) {
                a.Tag = null;
                // An entity annotation without text takes the entity's string form, giving the
                // text-based pass below something to compare.
                if (a.Entity != null && a.Text == null) 
                    a.Text = a.Entity.ToString();
            }
            // Provisional result; any unmatched etalon or extra real item found below turns it
            // back into Error.
            this.Result = AutotestResult.OK;
            // Entity pass 1 uses strict equality through IsEquals. The first free real entity that
            // matches is paired, and both sides are tagged with each other so that neither can be
            // paired again.
            foreach (Entity y in this.EtalonEntities) {
                if (y.Tag != null) 
                    continue;
                foreach (Entity y1 in this.Sofa.Entities) {
                    if (y1.Tag != null) 
                        continue;
                    if (y1.IsEquals(y)) {
                        this.EntiResultList.Add(new AutotestEntityLink() { Etalon = y, Real = y1 });
                        y.Tag = y1;
                        y1.Tag = y;
                        break;
                    }
                }
            }
            // Entity pass 2, for etalons still unmatched, needs the same Typ plus an equal
            // non-null Spelling or an equal non-null Value. Example: an etalon of Typ "A" with
            // Spelling "x" and Value null pairs with a real entity of Typ "A" and Spelling "x",
            // whatever its Value.
            foreach (Entity y in this.EtalonEntities) {
                if (y.Tag != null) 
                    continue;
                foreach (Entity y1 in this.Sofa.Entities) {
                    if (y1.Tag != null) 
                        continue;
                    if (y1.Typ == y.Typ && ((y1.Spelling != null && y1.Spelling == y.Spelling) || ((y1.Value != null && y1.Value == y.Value)))) {
                        this.EntiResultList.Add(new AutotestEntityLink() { Etalon = y, Real = y1 });
                        y.Tag = y1;
                        y1.Tag = y;
                        break;
                    }
                }
            }
            // Etalon entities still untagged are recorded as not found, with Real null.
            int noFnd = 0;
            foreach (Entity y in this.EtalonEntities) {
                if (y.Tag == null) {
                    this.EntiResultList.Add(new AutotestEntityLink() { Etalon = y, Real = null });
                    this.Result = AutotestResult.Error;
                    noFnd++;
                }
            }
            // Real entities left untagged are recorded as extras, with Etalon null.
            int nexFnd = 0;
            foreach (Entity y in this.Sofa.Entities) {
                if (y.Tag == null) {
                    this.EntiResultList.Add(new AutotestEntityLink() { Etalon = null, Real = y });
                    this.Result = AutotestResult.Error;
                    nexFnd++;
                }
            }
            // The message names missing and extra counts together, or whichever one is non-zero.
            if (noFnd > 0 || nexFnd > 0) {
                if (noFnd > 0 && nexFnd > 0) 
                    this.ErrorMessage = string.Format("Не найдено {0} и лишних {1} сущностей", noFnd, nexFnd);
                else if (noFnd > 0) 
                    this.ErrorMessage = string.Format("Не найдено {0} сущностей", noFnd);
                else 
                    this.ErrorMessage = string.Format("Найдено лишних {0} сущностей", nexFnd);
            }
            // Annotation pass 1 pairs an etalon with a real annotation only when both refer to the
            // same document object (a reference comparison) and IsEquals holds. An etalon whose
            // Doc was never bound therefore matches only real annotations that have no Doc.
            foreach (Annotation t in this.EtalonAnnotations) {
                if (t.Tag == null) {
                    foreach (Annotation t1 in annos) {
                        if (t1.Tag != null || t1.Doc != t.Doc) 
                            continue;
                        if (t1.IsEquals(t)) {
                            this.AnnoResultList.Add(new AutotestAnnotationLink() { Etalon = t, Real = t1 });
                            t.Tag = t1;
                            t1.Tag = t;
                            break;
                        }
                    }
                }
            }
            // Annotation pass 2 needs the same document and equal Text, where two nulls also count
            // as equal, with both begin and end differing by less than 20 characters. Example: an
            // etalon at 100..110 pairs with a real one at 115..128 (differences 15 and 18) but not
            // with one at 120..130, since 20 is not below 20.
            foreach (Annotation t in this.EtalonAnnotations) {
                if (t.Tag != null) 
                    continue;
                foreach (Annotation t1 in annos) {
                    if (t1.Tag != null || t1.Doc != t.Doc) 
                        continue;
                    if (t1.Text == t.Text) {
                        if (Math.Abs(t1.BeginChar - t.BeginChar) < 20 && Math.Abs(t1.EndChar - t.EndChar) < 20) {
                            this.AnnoResultList.Add(new AutotestAnnotationLink() { Etalon = t, Real = t1 });
                            t.Tag = t1;
                            t1.Tag = t;
                            break;
                        }
                    }
                }
            }
            // Annotation pass 3 ignores the text and pairs annotations in the same document whose
            // span matches exactly.
            foreach (Annotation t in this.EtalonAnnotations) {
                if (t.Tag != null) 
                    continue;
                foreach (Annotation t1 in annos) {
                    if (t1.Tag != null || t1.Doc != t.Doc) 
                        continue;
                    if (t1.BeginChar == t.BeginChar && t1.EndChar == t.EndChar) {
                        this.AnnoResultList.Add(new AutotestAnnotationLink() { Etalon = t, Real = t1 });
                        t.Tag = t1;
                        t1.Tag = t;
                        break;
                    }
                }
            }
            noFnd = 0;
            foreach (Annotation t in this.EtalonAnnotations) {
                if (t.Tag == null) {
                    this.AnnoResultList.Add(new AutotestAnnotationLink() { Etalon = t, Real = null });
                    this.Result = AutotestResult.Error;
                    noFnd++;
                }
            }
            nexFnd = 0;
            foreach (Annotation t in annos) {
                if (t.Tag == null) {
                    this.AnnoResultList.Add(new AutotestAnnotationLink() { Etalon = null, Real = t });
                    this.Result = AutotestResult.Error;
                    nexFnd++;
                }
            }
            // The annotation message is appended to any entity message after a comma, with its
            // first letter lowercased so that the two read as one sentence.
            if (noFnd > 0 || nexFnd > 0) {
                string err = null;
                if (noFnd > 0 && nexFnd > 0) 
                    err = string.Format("Не найдено {0} и лишних {1} аннотаций", noFnd, nexFnd);
                else if (noFnd > 0) 
                    err = string.Format("Не найдено {0} аннотаций", noFnd);
                else 
                    err = string.Format("Найдено лишних {0} аннотаций", nexFnd);
                if (this.ErrorMessage == null) 
                    this.ErrorMessage = err;
                else 
                    this.ErrorMessage = string.Format("{0}, {1}{2}", this.ErrorMessage, Char.ToLower(err[0]), err.Substring(1));
            }
            this.AnnoResultList.Sort();
            this.EntiResultList.Sort();
        }

        /// <summary>
        /// Replaces the etalons with the real side of the last run's links, keeping matched and
        /// extra items and dropping etalons that were not found. It then makes every link pair an
        /// item with itself, sets Result to OK and marks the test modified. Does nothing when the
        /// run already passed or when no rule is loaded.
        /// </summary>
        public void CommitEtalons()
        {
            if (this.Result == AutotestResult.OK || this.Rules.Count == 0) 
                return;
            this.EtalonAnnotations.Clear();
            foreach (AutotestAnnotationLink x in this.AnnoResultList) 
                if (x.Real != null) 
                    this.EtalonAnnotations.Add(x.Real);
            this.EtalonEntities.Clear();
            foreach (AutotestEntityLink x in this.EntiResultList) 
                if (x.Real != null) 
                    this.EtalonEntities.Add(x.Real);
            this.AnnoResultList.Clear();
            this.EntiResultList.Clear();
            this.ErrorMessage = null;
            this.Result = AutotestResult.OK;
            foreach (Annotation a in this.EtalonAnnotations) 
                this.AnnoResultList.Add(new AutotestAnnotationLink() { Etalon = a, Real = a });
            foreach (Entity e in this.EtalonEntities) 
                this.EntiResultList.Add(new AutotestEntityLink() { Etalon = e, Real = e });
            this.Modified = true;
        }

        /// <summary>
        /// Writes the test as indented UTF-8 XML to the given file, or to FileName when the
        /// argument is null. Throws when no rule is loaded, and clears Modified on success.
        /// </summary>
        public void SaveToFile(string fileName)
        {
            if (this.Rules.Count == 0)
                throw new Exception("Rule not defined");
            if (fileName == null) 
                fileName = this.FileName;
            // Captured before FileName is overwritten, so the sofa is loaded from the file the
            // test came from rather than from the new target.
            string ownFile = this.FileName;
            // A test whose sofa is not in memory loads it from its own file first.
            // FileMode.Create below may truncate that file, so skipping this step would lose the
            // documents.
            if (!this.m_SofaLoaded) {
                if (ownFile != null && File.Exists(ownFile)) 
                    this.LoadDataFull(ownFile);
            }
            this.FileName = fileName;
            // FileMode.Create creates the file or truncates an existing one.
            using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write)) {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = Encoding.UTF8;
                settings.Indent = true;
                using (XmlWriter xml = XmlWriter.Create(fs, settings)) {
                    xml.WriteStartElement("autotest");
                    foreach (RuleBase r in this.Rules) {
                        xml.WriteStartElement("rule");
                        // The class attribute and the rule's config are what
                        // SdkGlobal.Engine.CreateRule receives when the element is read back in
                        // _deserialize.
                        xml.WriteAttributeString("class", r.Factory.RuleClassId);
                        r.Config.Serialize(xml);
                        xml.WriteEndElement();
                    }
                    if (this.Sofa != null) {
                        using (var mem = new MemoryStream()) {
                            // BeginProcess is called before the sofa is serialized, and the
                            // serialized bytes are stored as one base64 element.
                            this.Sofa.BeginProcess();
                            this.Sofa.Serialize(mem, true);
                            byte[] buf = mem.ToArray();
                            xml.WriteElementString("sofa", Convert.ToBase64String(buf));
                        }
                    }
                    foreach (Entity e in this.EtalonEntities) {
                        xml.WriteStartElement("entity");
                        xml.WriteElementString("id", e.Id);
                        xml.WriteElementString("type", e.Typ);
                        if (e.Spelling != null) 
                            xml.WriteElementString("spelling", MiscHelper.CorrectXmlValue(e.Spelling));
                        if (e.Value != null) 
                            xml.WriteElementString("value", MiscHelper.CorrectXmlValue(e.Value));
                        // The "ord" element is written only for positive order numbers, so a
                        // reloaded entity keeps the default value otherwise.
                        if (e.OrderNum > 0) 
                            xml.WriteElementString("ord", e.OrderNum.ToString());
                        foreach (KeyValuePair<string, string> kp in e.Properties) {
                            xml.WriteStartElement("prop");
                            xml.WriteAttributeString("key", MiscHelper.CorrectXmlValue(kp.Key));
                            xml.WriteString(MiscHelper.CorrectXmlValue(kp.Value ?? ""));
                            xml.WriteEndElement();
                        }
                        xml.WriteEndElement();
                    }
                    foreach (Annotation a in this.EtalonAnnotations) {
                        xml.WriteStartElement("anno");
                        xml.WriteElementString("id", a.Id);
                        xml.WriteElementString("type", a.Typ.ToString());
                        xml.WriteElementString("begin", a.BeginChar.ToString());
                        xml.WriteElementString("end", a.EndChar.ToString());
                        if (a.Doc != null) 
                            xml.WriteElementString("doc", a.Doc.Id);
                        // The check reduces to finding a character below the space, since neither
                        // space nor letters and digits fall in that range. Text containing a
                        // control character such as a tab or newline goes into "text64" as base64
                        // of its UTF-8 bytes; other text goes into "text".
                        if (!string.IsNullOrEmpty(a.Text)) {
                            bool bad = false;
                            string txt = a.Text;
                            for (int i = 0; i < txt.Length; i++) {
                                char ch = txt[i];
                                if (ch != ' ' && !Char.IsLetterOrDigit(ch) && ch < ' ') {
                                    bad = true;
                                }
                            }
                            if (!bad) 
                                xml.WriteElementString("text", MiscHelper.CorrectXmlValue(a.Text));
                            else 
                                xml.WriteElementString("text64", Convert.ToBase64String(Encoding.UTF8.GetBytes(a.Text)));
                        }
                        // Same choice for the correction text, between "correct" and "correct64";
                        // _deserialize reads both forms.
                        if (!string.IsNullOrEmpty(a.CorrectText)) {
                            bool bad = false;
                            string txt = a.CorrectText;
                            for (int i = 0; i < txt.Length; i++) {
                                char ch = txt[i];
                                if (ch != ' ' && !Char.IsLetterOrDigit(ch) && ch < ' ') {
                                    bad = true;
                                }
                            }
                            if (!bad) 
                                xml.WriteElementString("correct", MiscHelper.CorrectXmlValue(a.CorrectText));
                            else 
                                xml.WriteElementString("correct64", Convert.ToBase64String(Encoding.UTF8.GetBytes(a.CorrectText)));
                        }
                        foreach (KeyValuePair<string, string> kp in a.Properties) {
                            xml.WriteStartElement("prop");
                            xml.WriteAttributeString("key", MiscHelper.CorrectXmlValue(kp.Key));
                            xml.WriteString(MiscHelper.CorrectXmlValue(kp.Value ?? ""));
                            xml.WriteEndElement();
                        }
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
            }
            this.Modified = false;
        }

        /// <summary>
        /// Frees memory by dropping the sofa and detaching documents from annotations in the result
        /// links, then clears the flag so that a later full load reads the sofa again. Does nothing
        /// when no sofa is loaded or when there are unsaved changes.
        /// </summary>
        public void UnloadData()
        {
            if (!m_SofaLoaded) 
                return;
            if (this.Modified) 
                return;
            this.Sofa = null;
            foreach (AutotestAnnotationLink l in this.AnnoResultList) {
                if (l.Real != null) 
                    l.Real.Doc = null;
                if (l.Etalon != null) 
                    l.Etalon.Doc = null;
            }
            this.m_SofaLoaded = false;
        }

        /// <summary>
        /// Reads rules and etalons but not the sofa, and only on the first deserialization. It
        /// resets Result and clears etalon annotations, but does not clear etalon entities.
        /// </summary>
        public void LoadDataMin(string fileName)
        {
            if (m_DataLoaded) 
                return;
            if (fileName == null) 
                fileName = FileName;
            this.FileName = fileName;
            this.Result = AutotestResult.NotExecuted;
            this.EtalonAnnotations.Clear();
            XmlDocument xml = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched
            // while parsing.
            xml.XmlResolver = null;
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
                xml.Load(fs);
            }
            this._deserialize(xml.DocumentElement, false);
        }

        /// <summary>
        /// Reads the whole test including the sofa from the file, or from FileName when null;
        /// returns at once if a sofa is already loaded.
        /// </summary>
        public void LoadDataFull(string fileName)
        {
            if (m_SofaLoaded) 
                return;
            if (fileName == null) 
                fileName = FileName;
            this.FileName = fileName;
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
                xml.Load(fs);
            }
            this._deserialize(xml.DocumentElement, true);
        }

        /// <summary>
        /// Same as LoadDataFull but parses an in-memory copy of the XML file.
        /// </summary>
        public void LoadDataFullFromBytes(byte[] data)
        {
            if (m_SofaLoaded) 
                return;
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            using (var fs = new MemoryStream(data)) {
                xml.Load(fs);
            }
            this._deserialize(xml.DocumentElement, true);
        }

        /// <summary>
        /// Parses XML bytes as UTF-8 text with the sofa included. Unlike the LoadDataFull variants,
        /// it does not check whether a sofa is already loaded.
        /// </summary>
        public void Deserialize(byte[] data)
        {
            string txt = Encoding.UTF8.GetString(data);
            // A byte-order mark decoded into the string's first character is removed before
            // LoadXml parses the text.
            if (txt[0] == 0xfeff || txt[0] == 0xfffe) 
                txt = txt.Substring(1);
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.LoadXml(txt);
            this._deserialize(xml.DocumentElement, true);
        }

        /// <summary>
        /// Walks the root's child elements. The first call fills rules and etalons; any call with
        /// loadSofa replaces the sofa. When a sofa is present, it finally binds annotations to its
        /// documents.
        /// </summary>
        void _deserialize(XmlNode xml, bool loadSofa)
        {
            // Rules are cleared only on the first load; later loads skip rule elements and keep
            // the existing list.
            if (!m_DataLoaded) 
                Rules.Clear();
            foreach (XmlNode x in xml.ChildNodes) {
                if (x.LocalName == "rule" && !m_DataLoaded) {
                    // A rule class the engine cannot create is skipped. Its class name goes into
                    // ErrorMessage and Result becomes Error, while reading continues with the
                    // other elements.
                    RuleBase rul = SdkGlobal.Engine.CreateRule(x);
                    if (rul != null) 
                        Rules.Add(rul);
                    else {
                        string cla = "?";
                        if (x.Attributes != null && x.Attributes["class"] != null) 
                            cla = x.Attributes["class"].Value;
                        this.ErrorMessage = string.Format("Правило class='{0}' не подключено к стенду", cla);
                        this.Result = AutotestResult.Error;
                    }
                }
                else if (x.LocalName == "sofa" && loadSofa) {
                    // A new SourceOfAnalysis replaces the current one, and m_SofaLoaded is set
                    // only after its deserialization returns.
                    byte[] buf = Convert.FromBase64String(x.InnerText);
                    using (var mem = new MemoryStream(buf)) {
                        this.Sofa = new SourceOfAnalysis();
                        this.Sofa.Deserialize(mem);
                        this.m_SofaLoaded = true;
                    }
                }
                else if (x.LocalName == "anno" && !m_DataLoaded) {
                    // An unparsable type is ignored and leaves the default type, while a
                    // non-numeric begin or end makes int.Parse throw. Both "id" and "anchor" set
                    // Id, and the document id is kept in DocId until the binding step below.
                    Annotation a = new Annotation(null, null, null);
                    this.EtalonAnnotations.Add(a);
                    foreach (XmlNode xx in x.ChildNodes) {
                        if (xx.LocalName == "type") {
                            try {
                                a.Typ = (AnnotationType)Enum.Parse(typeof(AnnotationType), xx.InnerText, true);
                            }
                            catch {
                            }
                        }
                        else if (xx.LocalName == "begin") 
                            a.BeginChar = int.Parse(xx.InnerText);
                        else if (xx.LocalName == "end") 
                            a.EndChar = int.Parse(xx.InnerText);
                        else if (xx.LocalName == "text") 
                            a.Text = xx.InnerText;
                        else if (xx.LocalName == "text64") 
                            a.Text = Encoding.UTF8.GetString(Convert.FromBase64String(xx.InnerText));
                        else if (xx.LocalName == "correct") 
                            a.CorrectText = xx.InnerText;
                        else if (xx.LocalName == "correct64") 
                            a.CorrectText = Encoding.UTF8.GetString(Convert.FromBase64String(xx.InnerText));
                        else if (xx.LocalName == "id" || xx.LocalName == "anchor") 
                            a.Id = xx.InnerText;
                        else if (xx.LocalName == "doc") 
                            a.DocId = xx.InnerText;
                        else if (xx.LocalName == "prop" && xx.Attributes != null && xx.Attributes["key"] != null) 
                            a.Properties.Add(xx.Attributes["key"].Value, xx.InnerText);
                    }
                }
                else if (x.LocalName == "entity" && !m_DataLoaded) {
                    // Entity fields are read the same way; "ord" goes through int.Parse and
                    // properties are added by key.
                    Entity e = new Entity();
                    this.EtalonEntities.Add(e);
                    foreach (XmlNode xx in x.ChildNodes) {
                        if (xx.LocalName == "type") 
                            e.Typ = xx.InnerText;
                        else if (xx.LocalName == "spelling") 
                            e.Spelling = xx.InnerText;
                        else if (xx.LocalName == "value") 
                            e.Value = xx.InnerText;
                        else if (xx.LocalName == "id" || xx.LocalName == "anchor") 
                            e.Id = xx.InnerText;
                        else if (xx.LocalName == "ord") 
                            e.OrderNum = int.Parse(xx.InnerText);
                        else if (xx.LocalName == "prop" && xx.Attributes != null && xx.Attributes["key"] != null) 
                            e.Properties.Add(xx.Attributes["key"].Value, xx.InnerText);
                    }
                }
            }
            m_DataLoaded = true;
            // Binding to documents needs a sofa, so a minimal load stops here.
            if (!m_SofaLoaded) 
                return;
            if (this.Sofa != null && this.Sofa.Documents.Count > 0) {
                // An etalon with a DocId is bound to the document with that Id, falling back to
                // the first document when no Id matches. An etalon without a DocId stays unbound.
                foreach (Annotation a in this.EtalonAnnotations) {
                    string did = a.DocId;
                    if (did != null) {
                        foreach (IDocument d in this.Sofa.Documents) {
                            if (d.Id == did) {
                                a.Doc = d;
                                break;
                            }
                        }
                    }
                    if (a.Doc == null && did != null) 
                        a.Doc = this.Sofa.Documents[0];
                }
                // Earlier real annotations are re-bound, falling back to the first document
                // without an error, and implanted as containers. UserData carries the annotation
                // so MilenexGetHtmlParams.CallBefore can recognise it.
                foreach (AutotestAnnotationLink l in this.AnnoResultList) {
                    if (l.Real == null) 
                        continue;
                    Annotation a = l.Real;
                    string did = a.DocId;
                    if (did != null) {
                        foreach (IDocument d in this.Sofa.Documents) {
                            if (d.Id == did) {
                                a.Doc = d;
                                break;
                            }
                        }
                    }
                    if (a.Doc == null) {
                        foreach (IDocument d in this.Sofa.Documents) {
                            if (d.ErrorMessage != null) 
                                continue;
                            a.Doc = d;
                            break;
                        }
                    }
                    // The container covers BeginChar..EndChar and is implanted into the document's
                    // unitext against its plain text; annotations left without a document get no
                    // container.
                    if (a.Doc != null) {
                        UnitextContainer cont = new UnitextContainer() { Data = a.Id, 
                            UserData = a, Typ = UnitextContainerType.UserAnnotation, BeginChar = a.BeginChar, EndChar = a.EndChar };
                        cont.Id = a.Id;
                        (a.Doc as Document).UniText.Implantate(cont, a.Doc.PlainText, null);
                    }
                }
            }
        }
    }
}
