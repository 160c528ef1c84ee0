/*
 * Turns one legal document into a filled-in DocumentEx. The input can be a file, raw text or a
 * ready Unitext document, and the output holds plain text, hierarchical structure, requisites
 * merged from header metadata and from the body, changes, state programs, hyperlinks and optional
 * typographic corrections. Generate picks the context and loads the file if needed, calls
 * _Generate, and turns fatal results and exceptions into error tags on the DocCreateResult.
 * _Generate runs in a fixed order: build the Unitext, strip service blocks, derive the plain text,
 * blank bulky unstructured appendices and tables, run the NER processor (optionally on a watched
 * worker thread), then build the structure and merge the requisites. Every stage adds its elapsed
 * time to static counters shared by all calls, which StatToLog prints, and a processor created
 * once in the static constructor serves the short parses.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.ComponentModel;

using Dratalix.Ner;
using Dratalix.Ner.Core;
using Dratalix.Ner.Instrument;
using Dratalix.Ner.Decree;
using Dratalix.Ner.Decree.Internal;
using Dratalix.Unitext;
using Dratalix.Util;

namespace Dratalix.Npa.Doc.Internal
{
    /// <summary>
    /// All members are static, so the counters and the shared processor accumulate across every
    /// document handled in the process.
    /// </summary>
    static class DocGenerator
    {
        
        /// <summary>
        /// Creates the shared processor once per type initialization; if creation throws, the
        /// exception is swallowed and m_ProcessorSimple stays null.
        /// </summary>
        static DocGenerator()
        {
            try
            {
                m_ProcessorSimple = ProcessorService.CreateProcessor();
            }
            catch(Exception )
            {
            }
        }
        /// <summary>
        /// Incremented once per _Generate call, before extraction can fail, so it also counts
        /// documents that returned false.
        /// </summary>
        static int m_DocCount = 0;
        /// <summary>
        /// Sum of the lengths of the analyzed text after blanking and truncation, not of the
        /// original Doc.Text.
        /// </summary>
        static int m_TextLen = 0;
        /// <summary>
        /// Stage timers in seconds, summed over all documents; StatToLog divides each by m_DocCount
        /// to get per-document averages.
        /// </summary>
        static float m_ExtractTextSec = 0;
        static float m_ConsultSec = 0;
        static float m_ProcSec = 0;
        static float m_PostSec = 0;
        /// <summary>
        /// Used whenever Generate receives a null context; its methods do nothing and never ask to
        /// stop.
        /// </summary>
        static DocGeneratorContext m_DefContext = new DocGeneratorContext();
        /// <summary>
        /// General processor without the INSTRUMENT specialization, used for short inputs: appendix
        /// names and the requisite strings in CanBeEqualRequisites.
        /// </summary>
        internal static Dratalix.Ner.Processor m_ProcessorSimple;
        
        /// <summary>
        /// Writes cumulative statistics through ConsoleHelper. Only the document count and length
        /// line is printed when no documents were processed.
        /// </summary>
        public static void StatToLog()
        {
            // The divisor is forced to 1 when no documents were counted, so this line can print
            // before the early return without dividing by zero.
            Dratalix.Util.ConsoleHelper.Write(string.Format("\r\nDocuments: {0}, TotalLen: {1} ({2}/doc)", m_DocCount, m_TextLen, m_TextLen / (m_DocCount == 0 ? 1 : m_DocCount)));
            if (m_DocCount == 0) 
                return;
            Dratalix.Util.ConsoleHelper.Write(string.Format("\r\nText extraction time: {0} sec ({1}/doc)", m_ExtractTextSec, m_ExtractTextSec / m_DocCount));
            Dratalix.Util.ConsoleHelper.Write(string.Format("\r\nConsultant time: {0} sec ({1}/doc)", m_ConsultSec, m_ConsultSec / m_DocCount));
            // The rate uses whole seconds with a floor of 1. For example, 54000 chars in 2.7 s
            // gives (int)2.7 = 2, so 27000 chars/sec; any time under 1 s divides by 1.
            Dratalix.Util.ConsoleHelper.Write(string.Format("\r\nAnalyze time: {0} sec ({1}/doc, {2} chars/sec)", m_ProcSec, m_ProcSec / m_DocCount, m_TextLen / (m_ProcSec < 1 ? 1 : (int)m_ProcSec)));
            Dratalix.Util.ConsoleHelper.Write(string.Format("\r\nPost analyze time: {0} sec ({1}/doc)", m_PostSec, m_PostSec / m_DocCount));
        }
        
        /// <summary>
        /// Public entry point. Sources are checked in the order udoc, fileText, fileContent, and
        /// only when all three are null is the file read from fileName. It returns _Generate's
        /// result, or false after any exception; in that case the message goes into res and the
        /// exception goes to context.ProcessError, whose return value is ignored.
        /// </summary>
        public static bool Generate(DocCreateResult res, IDocGeneratorContext context, string fileName, byte[] fileContent, string fileText, bool ignoreStruct, bool ignoreWord6, UnitextDocument udoc = null)
        {
            if (context == null) 
                context = m_DefContext;
            try
            {
                // A file name already set on res is kept, and the argument fills it only when it
                // is empty.
                if (res.FileName == null) 
                    res.FileName = fileName;
                // With no in-memory source the file name is mandatory; without it the throw is
                // caught below and reported as an error.
                if (fileContent == null && fileText == null && udoc == null) 
                {
                    if (fileName == null) 
                        throw new Exception("No file context");
                    fileContent = Dratalix.Util.FileHelper.LoadDataFromFile(fileName, 0);
                }
                // The switch for blanking unstructured appendices comes from res itself rather
                // than from a parameter.
                bool b = _Generate(res, context, fileContent, fileText, ignoreStruct, ignoreWord6, res.ClearNonstructuredAppendixes, udoc);
                // IsFatalError may have been set before the call or by _Generate when text
                // extraction failed. The tag is set, the description is filled only if it is
                // missing, and b is still returned unchanged.
                if (res.IsFatalError) 
                {
                    res.ErrTag = "ОШИБКА";
                    if (res.ErrDescription == null) 
                        res.ErrDescription = "Обработка документа привела к фатальной ошибке";
                }
                return b;
            }
            catch(Exception ex)
            {
                // Unlike the fatal path, an exception always overwrites any earlier ErrDescription
                // with its own message.
                res.ErrTag = "ОШИБКА";
                res.ErrDescription = ex.Message;
                context.ProcessError(ex);
                return false;
            }
        }
        
        /// <summary>
        /// Does the whole pipeline and returns false only when no Unitext could be built from the
        /// bytes. Skipped analysis, a timeout or missing requisites still return true and are
        /// reported through ErrTag, AddErr and context messages. sw0 times the whole call, time
        /// sums the measured stages, and the difference is logged at the end.
        /// </summary>
        static bool _Generate(DocCreateResult res, IDocGeneratorContext context, byte[] fileContent, string fileText, bool ignoreStruct, bool ignoreWord6, bool clearNonstructuredAppendixes, UnitextDocument udoc)
        {
            // Called for every document, before any analysis.
            Dratalix.Npa.Constructor.ConstructorService.Initialize();
            Stopwatch sw0 = new Stopwatch();
            sw0.Start();
            long time = 0;
            m_DocCount++;
            if (fileText != null) 
                context.OutMessage(string.Format("Входной текст {0} символов ", fileText.Length));
            else if (udoc != null) 
                context.OutMessage(string.Format("Входной юнитекст "));
            else 
                context.OutMessage(string.Format("Входной файл '{0}' - {1} Kb", res.FileName ?? "?", fileContent.Length / 1024));
            
            // A fresh DocumentEx replaces any earlier res.Doc, and the raw bytes are stored as its
            // Body.
            res.Doc = new DocumentEx();
            res.Doc.Body = fileContent;
            res.Doc.EngineVersion = ProcessorService.Version;
            // For IsConsultantPlus input at or over ConsultantFile.MaxRtfLength, only the
            // BodyTruncated flag, a message and an error entry are set here. This method does not
            // shorten the byte array.
            if (res.IsConsultantPlus && res.Doc.Body != null && res.Doc.Body.Length >= ConsultantFile.MaxRtfLength) 
            {
                res.Doc.BodyTruncated = true;
                context.OutMessage("Входной файл слишком длинный, он был обрезан");
                res.AddErr(string.Format("входной файл слишком длинный, с {0} байт обрезан до {1} байт", res.Doc.Body.Length, ConsultantFile.MaxRtfLength));
            }
            Stopwatch sw = new Stopwatch();
            Stopwatch sw2 = new Stopwatch();
            // regnum and date are filled only from an XML wrapper. They are applied at the end,
            // after the requisites are merged, as fallbacks.
            string regnum = null;
            DateTime? date = null;
            // The Unitext comes from one of three sources: a supplied udoc as is, bytes through
            // format detection and conversion, or plain text directly.
            if (udoc != null) 
                res.Doc.UDoc = udoc;
            else if (fileText == null) 
            {
                context.OutMessage("Структурно-текстовая обработка файла ...");
                sw.Start();
                Dratalix.Unitext.FileFormat fmt = Dratalix.Util.FileFormatsHelper.AnalizeFileFormat(res.FileName, res.Doc.Body);
                // For XML input, XmlHelper may unwrap an embedded document. On success its body
                // and file name replace the current ones, so the Unitext conversion below sees the
                // inner file.
                if (fmt == Dratalix.Unitext.FileFormat.Xml) 
                {
                    XmlHelper xh = new XmlHelper();
                    if (xh.Create(res.FileName, res.Doc.Body)) 
                    {
                        res.Doc.Body = xh.Body;
                        regnum = xh.RegNum;
                        date = xh.Date;
                        if (xh.FileName != null) 
                            res.FileName = xh.FileName;
                    }
                }
                // Item ids are not generated here; GenerateIds runs after hyperlinks are implanted
                // further down. Non-breaking spaces are kept as they are.
                Dratalix.Unitext.CreateDocumentParam cp = new Dratalix.Unitext.CreateDocumentParam() { DontGenerateItemsId = true, CorrectParams = new Dratalix.Unitext.CorrectDocumentParam() { ChooseAll = true, ReplaceNbspBySpace = false }, IgnoreWord6 = ignoreWord6 };
                res.Doc.UDoc = Dratalix.Unitext.UnitextService.CreateDocument(res.FileName, res.Doc.Body, cp);
                sw.Stop();
                // Conversion failure is the only fatal case detected here. The description prefers
                // the Unitext's own error message, and Generate later adds the error tag.
                if (res.Doc.UDoc == null || res.Doc.UDoc.Content == null) 
                {
                    res.ErrDescription = (res.Doc.UDoc != null && res.Doc.UDoc.ErrorMessage != null ? res.Doc.UDoc.ErrorMessage : "Не удалось выделить текст из файла");
                    res.IsFatalError = true;
                    return false;
                }
                // The reported block count is the number of top-level children when the content is
                // a container, otherwise 1.
                context.OutMessage(string.Format("Обработка завершена за {0} сек., найдено примерно {1} текстовых блоков", sw.Elapsed.TotalSeconds, (res.Doc.UDoc.Content is UnitextContainer ? (res.Doc.UDoc.Content as UnitextContainer).Children.Count : 1)));
                m_ExtractTextSec += (float)sw.Elapsed.TotalSeconds;
                time += sw.ElapsedMilliseconds;
                // Timing entries store milliseconds, cast to int.
                res.Timing.Add(new KeyValuePair<string, int>(string.Format("формирование Unitext из файла {0}Кб", res.Doc.Body.Length / 1024),(System.Int32)sw.ElapsedMilliseconds));
            }
            else 
                res.Doc.UDoc = Dratalix.Unitext.UnitextService.CreateDocumentFromText(fileText);
            // The extension is set from the file name only if nothing set it earlier.
            if (res.Doc.BodyFileExtention == null && res.FileName != null) 
                res.Doc.BodyFileExtention = Path.GetExtension(res.FileName);
            // sw is resumed, not reset, so when bytes were converted the final "analysis finished"
            // time also includes the extraction time.
            sw.Start();
            Document prop1 = null;
            // Header analysis runs only when the Unitext content is a container. Its result prop1
            // holds the metadata requisites, which are later compared with those found in the
            // body.
            if (res.Doc.UDoc != null && (res.Doc.UDoc.Content is UnitextContainer)) 
            {
                sw2.Reset();
                sw2.Start();
                prop1 = DocParseHelperEx.AnalyzeConsultantHeader(res, context, res.Doc.UDoc.Content as UnitextContainer);
                // Service blocks are removed from the container after the header has been read, so
                // that they do not reach the plain text built below.
                ClearConsultantComments(res.Doc.UDoc.Content as UnitextContainer);
                sw2.Stop();
                m_ConsultSec += (float)sw2.Elapsed.TotalSeconds;
                time += sw2.ElapsedMilliseconds;
                res.Timing.Add(new KeyValuePair<string, int>("анализ заголовка К+",(System.Int32)sw2.ElapsedMilliseconds));
            }
            if (res.Doc.UDoc != null) 
                res.Doc.UDoc.RemoveAllHyperlinks("consultant");
            // Newlines and page breaks both become "\n". Later steps index this string with
            // BeginChar values of Unitext items and NER occurrences.
            res.Doc.Text = (res.Doc.UDoc.GetPlaintextString(new Dratalix.Unitext.GetPlaintextParam(){ NewLine = "\n", PageBreak = "\n" }) ?? "");
            // Recomputed at the end if bracket or number-sign corrections change the text.
            res.Doc.TextHash = Document.CalcTextHash(res.Doc.Text);
            context.OutMessage(string.Format("Текст документа {0} символов", res.Doc.Text.Length));
            // text is what goes to NER. Blanking replaces characters with spaces one for one, and
            // truncation keeps a prefix, so offsets in text still match Doc.Text.
            string text = res.Doc.Text;
            // Parsed blocks are kept, because appendices blanked here are reattached to the
            // structure after analysis.
            List<StructExpressBlock> blockss = null;
            // Blanking applies only to texts over 5000 chars when res asked for it. Doc.Text
            // itself is never changed here; only the copy in sb is.
            if (res.Doc.Text != null && res.Doc.Text.Length > 5000 && clearNonstructuredAppendixes) 
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(res.Doc.Text);
                List<UnitextItem> all = new List<UnitextItem>();
                res.Doc.UDoc.GetAllItems(all, 0);
                int corCount = 0;
                blockss = StructExpressBlock.Parse(res.Doc.Text);
                if (blockss != null) 
                    foreach (StructExpressBlock bl in blockss) 
                    {
                        // An appendix block qualifies for blanking only when it spans at least
                        // 1000 chars, has no structure of its own and has at least 20 lines.
                        if (!bl.IsApp) 
                            continue;
                        if (bl.EndChar - bl.BeginChar < 1000) 
                            continue;
                        if (bl.HasStructure) 
                            continue;
                        if (bl.Lines.Count < 20) 
                            continue;
                        int lto = bl.EndChar;
                        for (int li = bl.Lines[10].BeginChar; li <= lto; li++) 
                        {
                            // Stops at the end of the text if a block end lies past it.
                            if (li >= sb.Length) 
                                break;
                            if (sb[li] != ' ') 
                            {
                                sb[li] = ' ';
                                corCount++;
                            }
                        }
                    }
                // Tables starting after char 500 have everything strictly between BeginChar and
                // EndChar blanked. Tables within the first 500 chars are analyzed as they are.
                foreach (UnitextItem a in all) 
                {
                    if ((a is UnitextTable) && a.BeginChar > 500) 
                    {
                        for (int i = a.BeginChar + 1; i < a.EndChar; i++) 
                        {
                            if (i >= sb.Length) 
                                break;
                            if (sb[i] != ' ') 
                            {
                                sb[i] = ' ';
                                corCount++;
                            }
                        }
                    }
                }
                // The blanked copy is used only when at least one character actually changed.
                if (corCount > 0) 
                    text = sb.ToString();
            }
            // Cap of 3,000,000 chars for the analyzed text.
            int len = 3000000;
            int totalLen = 0;
            // totalLen counts only non-whitespace characters. It drives the truncation decision,
            // the timeouts and the error message.
            if (text != null) 
                for (int jj = 0; jj < text.Length; jj++) 
                {
                    if (!char.IsWhiteSpace(text[jj])) 
                        totalLen++;
                }
            // Truncation happens only when the text is over the cap and more than 2,000,000
            // characters are non-whitespace. For example, 3.5M chars with 1.5M non-whitespace
            // (mostly blanked appendices) are kept whole. After a cut, totalLen is recounted for
            // the shorter text.
            if (text != null && text.Length > len) 
            {
                if (totalLen > len * 2 / 3) 
                {
                    text = text.Substring(0, len);
                    totalLen = 0;
                    for (int jj = 0; jj < text.Length; jj++) 
                    {
                        if (!char.IsWhiteSpace(text[jj])) 
                            totalLen++;
                    }
                }
            }
            if (text != null) 
                m_TextLen += text.Length;
            Dratalix.Ner.AnalysisResult ar = null;
            // A fatal flag already set on res skips analysis entirely, and ar stays null for all
            // later steps.
            if (res.IsFatalError) 
                context.OutMessage("В прошлый раз при анализе этого текста произошла фатальная ошибка. Анализ в этот раз не производится.");
            else if (!string.IsNullOrEmpty(text)) 
            {
                // Texts under 80 chars always skip structure. Texts of 80–199 chars skip it unless
                // at least two line breaks directly follow a non-whitespace character:
                // "Title\nBody\n" counts 2, but blank lines add nothing.
                if (text.Length < 80) 
                    ignoreStruct = true;
                else if (text.Length < 200) 
                {
                    int crCount = 0;
                    for (int jj = 0; jj < text.Length; jj++) 
                    {
                        if (text[jj] == '\n' || text[jj] == '\r') 
                        {
                            if (jj > 0 && !char.IsWhiteSpace(text[jj - 1])) 
                                crCount++;
                        }
                    }
                    if (crCount < 2) 
                        ignoreStruct = true;
                }
                // Skipping structure selects a plain processor; otherwise the INSTRUMENT-specific
                // one is used, and only that path can yield an InstrumentReferent below.
                Dratalix.Ner.Processor proc = (ignoreStruct ? Dratalix.Ner.ProcessorService.CreateProcessor() : Dratalix.Ner.ProcessorService.CreateSpecificProcessor("INSTRUMENT"));
                // Tag carries the context so proc_Progress can report to it and cancel through it.
                proc.Tag = context;
                // Progress reporting is attached only for texts over 50000 chars. It is detached
                // after processing with a new delegate instance, which works because delegates
                // compare equal by method and target.
                if (text.Length > 50000) 
                    proc.Progress += new ProgressChangedEventHandler(proc_Progress);
                // Budget from non-whitespace length: totalLen / 10000, at least 1, doubled, then
                // clamped to 10..1000. For example, 250,000 gives 25, then 50, so the processor
                // timeout is 500 s and the watchdog below fires at 150 s. For 30,000 the value is
                // 3, then 6, raised to 10, giving 100 s and 30 s.
                int secs = totalLen / 10000;
                if (secs == 0) 
                    secs = 1;
                secs *= 2;
                if (secs > 1000) 
                    secs = 1000;
                if (secs < 10) 
                    secs = 10;
                proc.TimeoutSeconds = secs * 10;
                ProcWork tt = new ProcWork() { Proc = proc, Text = text };
                sw2.Reset();
                sw2.Start();
                // In threaded mode a worker runs the processor while this thread polls every 100
                // ms. Each tick calls OutMessage(null) so the context gets regular callbacks.
                if (DocCreateResult.UseThreading) 
                {
                    Thread work = new Thread(new ParameterizedThreadStart(_runProc));
                    work.Start(tt);
                    while (true) 
                    {
                        if (!work.IsAlive) 
                        {
                            // An exception captured on the worker is rethrown here and reaches
                            // Generate's catch block.
                            if (tt.Err != null) 
                                throw tt.Err;
                            ar = tt.Res;
                            break;
                        }
                        // When the wall-clock limit of three times secs passes, the worker is
                        // aborted and an error recorded; ar stays null, so no structure or
                        // requisites come from the body.
                        if (sw2.Elapsed.TotalSeconds > (double)(secs * 3)) 
                        {
                            work.Abort();
                            res.ErrTag = "ОШИБКА";
                            res.AddErr(string.Format("слишком долгое выполнение ({0} знаков), процесс прерван", totalLen));
                            context.OutMessage(res.ErrDescription);
                            break;
                        }
                        context.OutMessage(null);
                        Thread.Sleep(100);
                    }
                }
                else 
                    ar = tt.Res = tt.Proc.Process(new SourceOfAnalysis(tt.Text) { ClearDust = false }, null, null);
                sw2.Stop();
                m_ProcSec += (float)sw2.Elapsed.TotalSeconds;
                if (text.Length > 50000) 
                    proc.Progress -= new ProgressChangedEventHandler(proc_Progress);
            }
            res.Timing.Add(new KeyValuePair<string, int>(string.Format("NER-обработка {0} символов", totalLen),(System.Int32)sw2.ElapsedMilliseconds));
            time += sw2.ElapsedMilliseconds;
            // sw2 is restarted to time the whole post-analysis phase, which ends at the
            // "восстановление" timing entry.
            sw2.Reset();
            sw2.Start();
            res.SemanticResult = ar;
            Document prop2 = null;
            InstrumentReferent irt = null;
            // Structure is built only from a non-empty analysis with structure enabled, and only
            // from the first InstrumentReferent found (see the break below).
            if (ar != null && ar.FirstToken != null && !ignoreStruct) 
            {
                foreach (Referent r in ar.Entities) 
                {
                    if (r is InstrumentReferent) 
                    {
                        irt = r as InstrumentReferent;
                        DocumentEx prop = new DocumentEx();
                        // A structure starting after char 1000 is discarded along with irt. Then
                        // neither body requisites nor any later structure step (changes ids,
                        // appendix types, implanting) takes place.
                        res.Doc.Structure = DocPartHelper.CreateStructure(irt);
                        if (res.Doc.Structure != null && res.Doc.Structure.BeginChar > 1000) 
                        {
                            res.Doc.Structure = null;
                            irt = null;
                            break;
                        }
                        // prop2 is set only when requisites were actually extracted from the
                        // instrument.
                        if (DocParseHelper.CreateDocument(prop, irt, true)) 
                        {
                            prop2 = prop;
                            context.OutMessage("Из тела документа выделены реквизиты: " + prop2.ToString(false));
                        }
                        // Reattaches appendices whose bodies were blanked. Starting at the part
                        // containing each such block's start, every Appendix ancestor is stretched
                        // to the block end. Its non-Name children are replaced by one raw text
                        // piece, up to the first nested Appendix.
                        if (blockss != null && res.Doc.Structure != null) 
                            foreach (StructExpressBlock bl in blockss) 
                            {
                                if (!bl.IsApp || bl.HasStructure) 
                                    continue;
                                for (DocPart dp = res.Doc.Structure.FindByPos(bl.BeginChar); dp != null; dp = dp.Parent) 
                                {
                                    if (dp.Typ == DocPartTyp.Appendix) 
                                    {
                                        if (dp.EndChar < bl.EndChar) 
                                            dp.EndChar = bl.EndChar;
                                        // Removing child i and stepping i back keeps the index on
                                        // the next child. The first removed child defines the
                                        // start of the added text piece, which runs to the block
                                        // end.
                                        for (int i = 0; i < dp.Children.Count; i++) 
                                        {
                                            DocPart ch = dp.Children[i];
                                            if (ch.Typ == DocPartTyp.Name) 
                                                continue;
                                            // On reaching a nested appendix, a single text piece
                                            // that was stretched to the block end is cut to stop
                                            // just before that child, and the scan stops there.
                                            if (ch.Typ == DocPartTyp.Appendix) 
                                            {
                                                if (dp.TextPeaces.Count == 1 && dp.TextPeaces[0].EndChar == bl.EndChar) 
                                                    dp.TextPeaces[0].EndChar = ch.BeginChar - 1;
                                                break;
                                            }
                                            dp.Children.RemoveAt(i);
                                            i--;
                                            if (dp.TextPeaces.Count == 0) 
                                                dp.TextPeaces.Add(new TextPeace() { BeginChar = ch.BeginChar, EndChar = bl.EndChar });
                                        }
                                    }
                                }
                            }
                        break;
                    }
                }
                // The referent at the first token, if any, may yield a public source; it is added
                // only when CreatePublicSource returns one.
                Referent bestorg = ar.FirstToken.GetReferent();
                if (bestorg != null) 
                {
                    PublicSource ps = DocParseHelper.CreatePublicSource(bestorg);
                    if (ps != null) 
                        res.Doc.PubSources.Add(ps);
                }
            }
            // The missing-body-requisites warning is skipped for confidential documents. It is
            // also skipped when Comments exist and mention the start of the document, the text
            // begins with "Внимание!", or the text is shorter than 300 chars; all of these
            // exemptions apply only when Comments is non-null.
            if (prop2 == null && ar != null && !res.Doc.IsConfidentional) 
            {
                if (res.Doc.Comments != null && (res.Doc.Comments.Contains("ачалу документа") || res.Doc.Comments.Contains("ачало документа") || res.Doc.Text.StartsWith("Внимание!") || res.Doc.Text.Length < 300)) 
                {
                }
                else 
                {
                    context.OutMessage("Из тела документа реквизиты не выделены");
                    // Only the first error tag is kept, and later checks that test for null do not
                    // overwrite it.
                    if (res.ErrTag == null) 
                    {
                        res.ErrTag = "НетДокум";
                        res.AddErr("из текста реквизиты не выделены");
                    }
                }
            }
            // Changes are collected from all entities even when no structure was built, but part
            // ids are assigned below only when irt survived.
            if (ar != null) 
                Dratalix.Npa.DocChange.DocChangesHelper.CreateChanges(ar.Entities, res.Doc.Changes);
            if (irt != null) 
            {
                if (res.Doc.Changes.Count > 0) 
                    Dratalix.Npa.DocChange.DocChangesHelper.SetPartIds(res.Doc.Structure, res.Doc.Changes);
                // Top-level Appendix and Subdocument names are parsed to find their document type
                // word, which is added to m_AddTypes if it differs from the main type and is not
                // already there.
                if (res.Doc.Structure != null) 
                    foreach (DocPart ch in res.Doc.Structure.Children) 
                    {
                        if (ch.Typ == DocPartTyp.Appendix || ch.Typ == DocPartTyp.Subdocument) 
                        {
                            if (ch.Name != null) 
                            {
                                AnalysisResult nar = m_ProcessorSimple.Process(new SourceOfAnalysis(ch.Name), null, null);
                                if (nar == null || nar.FirstToken == null) 
                                    continue;
                                // The type word is found in one of three ways: an explicit type
                                // token; a nominative noun phrase ending in a decree keyword,
                                // normalized to singular; or the Typ0 of a decree referent at the
                                // start of the name.
                                DecreeToken typ0 = DecreeToken.TryAttach(nar.FirstToken, null, false);
                                string sd = null;
                                if (typ0 != null && typ0.Typ == DecreeToken.ItemType.Typ) 
                                    sd = typ0.Value;
                                else if (nar.FirstToken.Morph.Case.IsNominative) 
                                {
                                    NounPhraseToken typ1 = NounPhraseHelper.TryParse(nar.FirstToken, NounPhraseParseAttr.No, 0, null);
                                    if (typ1 != null && DecreeToken.IsKeyword(typ1.EndToken, false) != null) 
                                        sd = typ1.EndToken.GetNormalCaseText(null, Dratalix.Morph.MorphNumber.Singular, Dratalix.Morph.MorphGender.Undefined, false);
                                    else if (nar.FirstToken.GetReferent() is DecreeReferent) 
                                        sd = (nar.FirstToken.GetReferent() as DecreeReferent).Typ0;
                                }
                                if (sd != null && sd != res.Doc.Typ && !res.Doc.m_AddTypes.Contains(sd)) 
                                    res.Doc.m_AddTypes.Add(sd);
                            }
                        }
                    }
                // Implants the structure into the Unitext as a doc block. The anchors dictionary
                // is local and discarded after the call.
                if (res.Doc.Structure != null) 
                {
                    Dictionary<string, int> anchs = new Dictionary<string, int>();
                    Dratalix.Unitext.UnitextDocblock hdb = DocPartHelperEx.ImplantateStruct(res.Doc.Structure, res.Doc.Text, res.Doc.UDoc, anchs, null);
                    if (hdb != null) 
                    {
                        // The title is set from res.Doc unless that yields the generic "Документ".
                        // The prop1 and prop2 merges happen only further below. The file name is
                        // then appended, so a title T with file c:\x\a.rtf becomes "T (a.rtf)".
                        if (hdb.HtmlTitle == null && res.Doc.ToString() != "Документ") 
                            hdb.HtmlTitle = res.Doc.ToString();
                        if (res.FileName != null) 
                        {
                            if (hdb.HtmlTitle == null) 
                                hdb.HtmlTitle = Path.GetFileName(res.FileName);
                            else 
                                hdb.HtmlTitle = string.Format("{0} ({1})", hdb.HtmlTitle, Path.GetFileName(res.FileName));
                        }
                    }
                    // Footnotes and external anchors are handled after implanting, on the final
                    // structure.
                    DocPartHelperEx.ManageFootnotes(res.Doc.Structure, res.Doc.Text, res.Doc.UDoc);
                    DocPartHelper.SetExtAncs(res.Doc.Structure);
                }
            }
            // prop1 comes from header metadata and prop2 from the body. Without prop1, prop2 is
            // merged if present; otherwise a no-requisites error is raised.
            if (prop1 == null) 
            {
                if (prop2 != null) 
                    res.Doc.Merge(prop2);
                else 
                {
                    context.OutMessage("Реквизиты не выделены");
                    if (res.ErrTag == null) 
                    {
                        res.ErrTag = "НетРекв";
                        res.AddErr("реквизиты документа не выделены");
                    }
                }
            }
            else if (prop2 == null || prop1.PropSets.Count > 1) 
            {
                // When the body gave nothing, or the metadata has more than one property set, the
                // metadata is merged first and the body requisites are added after it.
                res.Doc.Merge(prop1);
                if (prop2 != null) 
                    res.Doc.Merge(prop2);
            }
            else if (prop1.Typ != prop2.Typ) 
            {
                // On a type mismatch, only the metadata is merged. The error is reported only when
                // the body gave a type at all; a null body type merely loses out silently.
                if (prop2.Typ != null) 
                {
                    string err = string.Format("типы документа метаданных '{0}' и текста '{1}' не совпадают", prop1.Typ ?? "", prop2.Typ ?? "");
                    context.OutMessage(err);
                    res.AddErr(err);
                    if (res.ErrTag == null) 
                        res.ErrTag = "НеСовпТип";
                }
                res.Doc.Merge(prop1);
            }
            else 
            {
                // Same type: after merging the metadata, the two requisite sets are compared. A
                // negative coefficient records a conflict, overwriting any earlier ErrTag, yet the
                // body requisites are still merged afterwards.
                res.Doc.Merge(prop1);
                StringBuilder dif = new StringBuilder();
                if (prop2.CalcEqualCoef(prop1, false, dif) < 0) 
                {
                    context.OutMessage("Противоречие реквизитов документа и метаданных.");
                    res.AddErr(string.Format("противоречие реквизитов документа и метаданных: {0}", dif.ToString()));
                    res.ErrTag = "НеСовпРекв";
                }
                res.Doc.Merge(prop2);
            }
            // The XML registration number is used only as a fallback, when no property set exists
            // or the first one lacks a number; it takes the already-merged document type.
            if (regnum != null && res.Doc != null && (res.Doc.PropSets.Count == 0 || res.Doc.PropSets[0].RegNumber == null)) 
            {
                Document prop3 = new Document(null);
                DocPropertySet ps = new DocPropertySet() { RegNumber = regnum, Typ = res.Doc.Typ };
                prop3.PropSets.Add(ps);
                res.Doc.Merge(prop3);
            }
            // The XML date becomes UpdateDate at day precision, which stops the fallback at the
            // end from replacing it.
            if (date != null && res.Doc != null) 
                res.Doc.UpdateDate = new DocDate() { Year = date.Value.Year, Month = date.Value.Month, Day = date.Value.Day };
            // Builds state programs. A program-kind decree counts only if one of its occurrences
            // exactly matches the first occurrence of a Name block inside a Head block of an
            // InternalDocument child of irt.
            if (ar != null && irt != null) 
            {
                foreach (Referent r in ar.Entities) 
                {
                    if ((r is DecreeReferent) && (r as DecreeReferent).Kind == Dratalix.Ner.Decree.DecreeKind.Program) 
                    {
                        bool ok = false;
                        foreach (InstrumentBlockReferent tt in irt.Children) 
                        {
                            if (tt.Kind == Dratalix.Ner.Instrument.InstrumentKind.InternalDocument) 
                            {
                                foreach (InstrumentBlockReferent tt1 in tt.Children) 
                                {
                                    if (tt1.Kind == Dratalix.Ner.Instrument.InstrumentKind.Head) 
                                    {
                                        foreach (InstrumentBlockReferent tt2 in tt1.Children) 
                                        {
                                            if (tt2.Kind == Dratalix.Ner.Instrument.InstrumentKind.Name) 
                                            {
                                                int ib = tt2.Occurrence[0].BeginChar;
                                                int ie = tt2.Occurrence[0].EndChar;
                                                foreach (TextAnnotation oc in r.Occurrence) 
                                                {
                                                    if (oc.BeginChar == ib && oc.EndChar == ie) 
                                                    {
                                                        ok = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (!ok) 
                            continue;
                        // Storing the program in r.Tag lets the decree parts later in this same
                        // loop find it through their Owner. A part met before its owner is
                        // processed finds no StateProgram and is skipped.
                        StateProgram sp = _createStateProgram(r);
                        if (sp != null) 
                        {
                            res.Doc.Programs.Add(sp);
                            r.Tag = sp;
                        }
                    }
                    else if (r is DecreePartReferent) 
                    {
                        DecreePartReferent dpp = r as DecreePartReferent;
                        if (dpp.Owner == null || dpp.Subprogram == null || dpp.Name == null) 
                            continue;
                        if (dpp.Owner.Kind != Dratalix.Ner.Decree.DecreeKind.Program) 
                            continue;
                        StateProgram dd = dpp.Owner.Tag as StateProgram;
                        if (dd == null) 
                            continue;
                        StateSubprogram ss = new StateSubprogram() { Name = dpp.Name };
                        // Number is set only for a non-empty subprogram value; parts without a
                        // subprogram or name were already skipped.
                        if (!string.IsNullOrEmpty(dpp.Subprogram)) 
                            ss.Number = dpp.Subprogram;
                        dd.Subprograms.Add(ss);
                    }
                }
            }
            if (ar != null && res.Doc != null && res.Doc.UDoc != null) 
            {
                // Ids are generated only after hyperlinks are implanted, so the inserted items
                // receive ids too.
                DocHyperlinkHelper.ImplantateHyperlinks(res.Doc.UDoc, ar.FirstToken, res.Doc, res.Doc.Structure);
                res.Doc.UDoc.GenerateIds();
            }
            // Optional typographic fixes applied to both the Unitext plaintext items and Doc.Text.
            // chars marks every character, EndChar inclusive, inside occurrences of decrees,
            // decree parts and Head/Tail blocks, and the number-sign rule is relaxed inside those
            // areas.
            if ((DocCreateResult.CorrectNumberPrefix || DocCreateResult.CorrectBrackets) && (res.Doc != null && !string.IsNullOrEmpty(res.Doc.Text)) && ar != null) 
            {
                byte[] chars = new byte[res.Doc.Text.Length];
                foreach (Referent r in ar.Entities) 
                {
                    bool ok = false;
                    if (r is DecreeReferent || r is DecreePartReferent) 
                        ok = true;
                    else if (r is InstrumentBlockReferent) 
                    {
                        InstrumentKind k = (r as InstrumentBlockReferent).Kind;
                        if (k == Dratalix.Ner.Instrument.InstrumentKind.Head || k == Dratalix.Ner.Instrument.InstrumentKind.Tail) 
                            ok = true;
                    }
                    if (ok) 
                        foreach (TextAnnotation o in r.Occurrence) 
                            for (int i = o.BeginChar; i <= o.EndChar; i++) 
                                chars[i] = 1;
                }
                List<UnitextItem> units = new List<UnitextItem>();
                res.Doc.UDoc.GetAllItems(units, 0);
                StringBuilder sb = new StringBuilder(res.Doc.Text);
                StringBuilder sb2 = new StringBuilder();
                int cou = 0;
                // br1 holds 1 for an opening and 2 for a closing quote position. Each marked
                // character inside a plaintext item is replaced in the item text and at the same
                // offset in sb, so "Foo" becomes «Foo».
                if (DocCreateResult.CorrectBrackets) 
                {
                    byte[] br1 = new byte[res.Doc.Text.Length];
                    // Only top-level tokens are walked here; _corrBrackets descends into meta
                    // tokens itself.
                    for (Token t = ar.FirstToken; t != null; t = t.Next) 
                        _corrBrackets(t, 0, br1);
                    foreach (UnitextItem u in units) 
                    {
                        if (u is UnitextPlaintext) 
                        {
                            UnitextPlaintext pt = u as UnitextPlaintext;
                            if (string.IsNullOrEmpty(pt.Text)) 
                                continue;
                            for (int i = 0; i < pt.Text.Length; i++) 
                            {
                                int pos = u.BeginChar + i;
                                if (pos >= br1.Length || br1[pos] == 0) 
                                    continue;
                                sb2.Length = 0;
                                sb2.Append(pt.Text);
                                sb2[i] = (br1[pos] == 1 ? '«' : '»');
                                pt.Text = sb2.ToString();
                                sb[pos] = (br1[pos] == 1 ? '«' : '»');
                                cou++;
                            }
                        }
                    }
                }
                // Replaces a Latin 'N' used as a number sign with '№'. The character at the same
                // offset in sb must also be 'N'. The loop stops one short of the end, so a
                // trailing N is never considered and i+1 is always valid.
                if (DocCreateResult.CorrectNumberPrefix) 
                {
                    foreach (UnitextItem u in units) 
                    {
                        if (u is UnitextPlaintext) 
                        {
                            UnitextPlaintext pt = u as UnitextPlaintext;
                            if (string.IsNullOrEmpty(pt.Text)) 
                                continue;
                            for (int i = 0; i < (pt.Text.Length - 1); i++) 
                            {
                                if ((pt.Text[i] == 'N' && pt.BeginChar + i < sb.Length && sb[pt.BeginChar + i] == 'N')) 
                                {
                                    bool b0 = chars[pt.BeginChar + i] != 0;
                                    // Outside marked areas, the N must open the item or follow
                                    // whitespace. It must also be followed by a digit, or by
                                    // whitespace and then a digit. Inside marked areas, a digit or
                                    // any whitespace after it is enough.
                                    if (!b0 && i > 0 && !char.IsWhiteSpace(pt.Text[i - 1])) 
                                        continue;
                                    char nex = pt.Text[i + 1];
                                    if (char.IsDigit(nex)) 
                                    {
                                    }
                                    else if (char.IsWhiteSpace(nex)) 
                                    {
                                        if (!b0 && (((i + 2) >= pt.Text.Length || !char.IsDigit(pt.Text[i + 2])))) 
                                            continue;
                                    }
                                    else 
                                        continue;
                                    sb2.Length = 0;
                                    sb2.Append(pt.Text);
                                    sb[pt.BeginChar + i] = '№';
                                    sb2[i] = '№';
                                    if (char.IsWhiteSpace(nex)) 
                                    {
                                        sb[(pt.BeginChar + i) + 1] = '\u00A0';
                                        sb2[i + 1] = '\u00A0';
                                    }
                                    pt.Text = sb2.ToString();
                                    cou++;
                                }
                            }
                        }
                    }
                }
                // The text and hash are replaced only when a correction was actually made.
                if (cou > 0) 
                {
                    res.Doc.Text = sb.ToString();
                    res.Doc.TextHash = Document.CalcTextHash(res.Doc.Text);
                }
            }
            Document doc = res.Doc;
            // Without an update date, the first property set's date is used, then any edition date
            // later than the current value.
            if (doc != null && (doc.UpdateDate == null || doc.UpdateDate.IsEmpty)) 
            {
                if (doc.PropSets.Count > 0 && !doc.PropSets[0].Date.IsEmpty) 
                    doc.UpdateDate = doc.PropSets[0].Date;
                foreach (DocPropertySet ed in doc.Editions) 
                {
                    if (!ed.Date.IsEmpty && ed.Date.CompareTo(doc.UpdateDate) > 0) 
                        doc.UpdateDate = ed.Date;
                }
            }
            sw2.Stop();
            m_PostSec += (float)sw2.Elapsed.TotalSeconds;
            res.Timing.Add(new KeyValuePair<string, int>("восстановление структуры документа и реквизитов",(System.Int32)sw2.ElapsedMilliseconds));
            time += sw2.ElapsedMilliseconds;
            sw.Stop();
            context.OutMessage(string.Format("Анализ завершён за {0} сек.", sw.Elapsed.TotalSeconds));
            sw0.Stop();
            // The time not covered by the measured stages is logged only when it exceeds 100 ms.
            int rest = (int)(sw0.ElapsedMilliseconds - time);
            if (rest > 0x64) 
                res.Timing.Add(new KeyValuePair<string, int>("разные мелочи",rest));
            return true;
        }
        
        /// <summary>
        /// Marks quote pairs in res: 1 at an opening '"' or '&lt;' and 2 at a matching close. A
        /// meta token is entered recursively over its own tokens, with its EndChar as maxChar, so
        /// sequences crossing its boundary are ignored. A maxChar of 0 means no limit, and a
        /// position marked earlier is never overwritten.
        /// </summary>
        static void _corrBrackets(Token t, int maxChar, byte[] res)
        {
            MetaToken mt = t as MetaToken;
            if (mt != null) 
            {
                for (Token tt = mt.BeginToken; tt != null && tt.EndChar <= t.EndChar; tt = tt.Next) 
                    _corrBrackets(tt, t.EndChar, res);
                return;
            }
            if (!t.IsCharOf("\"<")) 
                return;
            if (!Dratalix.Ner.Core.BracketHelper.CanBeStartOfSequence(t, false, false)) 
                return;
            Dratalix.Ner.Core.BracketSequenceToken br = Dratalix.Ner.Core.BracketHelper.TryParse(t, Dratalix.Ner.Core.BracketParseAttr.CanContainsVerbs, 100);
            if (br == null) 
                return;
            if (maxChar > 0 && br.EndChar > maxChar) 
                return;
            if (res[t.BeginChar] == 0) 
                res[t.BeginChar] = 1;
            // The closing position is marked only when its token can end the sequence opened by t;
            // otherwise only the opening is marked.
            if (Dratalix.Ner.Core.BracketHelper.CanBeEndOfSequence(br.EndToken, false, t, false)) 
            {
                if (res[br.EndToken.BeginChar] == 0) 
                    res[br.EndToken.BeginChar] = 2;
            }
        }
        
        /// <summary>
        /// Hands the processor and text to the worker thread and returns Res or Err. These are read
        /// only after the thread has stopped.
        /// </summary>
        class ProcWork
        {
            public Dratalix.Ner.Processor Proc;
            public string Text;
            public Dratalix.Ner.AnalysisResult Res;
            public Exception Err;
        }
        
        /// <summary>
        /// Runs on the worker thread and stores any exception instead of letting it escape, so the
        /// polling loop can rethrow it on the calling thread.
        /// </summary>
        static void _runProc(object par)
        {
            ProcWork tt = par as ProcWork;
            try
            {
                tt.Res = tt.Proc.Process(new Dratalix.Ner.SourceOfAnalysis(tt.Text) { ClearDust = false }, null, null);
            }
            catch(Exception ex)
            {
                tt.Err = ex;
            }
        }
        
        /// <summary>
        /// Forwards percentages to the context stored in the processor's Tag. Negative values are
        /// ignored, and a false reply from the context stops processing.
        /// </summary>
        static void proc_Progress(object sender, ProgressChangedEventArgs e)
        {
            Processor proc = sender as Processor;
            if (proc == null) 
                return;
            IDocGeneratorContext ctx = proc.Tag as IDocGeneratorContext;
            if (ctx == null) 
                return;
            if (e.ProgressPercentage >= 0) 
            {
                if (!ctx.Progress(e.ProgressPercentage, 100)) 
                    proc.BreakProcess();
            }
        }
        
        /// <summary>
        /// Removes service blocks from the top-level children. These are a leading block whose text
        /// starts with the prefix tested here, with an optional hyperlink, newline, single-row
        /// table and newline; marker paragraphs after a newline; and short blocks fenced by
        /// horizontal lines.
        /// </summary>
        static void ClearConsultantComments(UnitextContainer cnt)
        {
            if (cnt.Children.Count == 0) 
                return;
            bool corr = false;
            int i;
            if ((cnt.Children[0] is UnitextPlaintext) && (cnt.Children[0] as UnitextPlaintext).Text.StartsWith("Документ предоставлен")) 
            {
                i = 1;
                if (i < cnt.Children.Count && (cnt.Children[i] is UnitextHyperlink)) 
                    i++;
                if (i < cnt.Children.Count && (cnt.Children[i] is UnitextNewline)) 
                    i++;
                if (i < cnt.Children.Count && (cnt.Children[i] is UnitextTable) && (cnt.Children[i] as UnitextTable).RowsCount == 1) 
                    i++;
                if (i < cnt.Children.Count && (cnt.Children[i] is UnitextNewline)) 
                    i++;
                // The leading text item and whichever of the optional followers matched, in order,
                // are removed together.
                cnt.Children.RemoveRange(0, i);
                corr = true;
            }
            for (i = 1; i < cnt.Children.Count; i++) 
            {
                if ((cnt.Children[i] is UnitextPlaintext) && (cnt.Children[i - 1] is UnitextNewline)) 
                {
                    UnitextPlaintext pt = cnt.Children[i] as UnitextPlaintext;
                    // A marker paragraph may take in the next newline and paragraph when it
                    // contains "ПРИМЕЧАНИ". After that an optional newline and misc item are
                    // added, and a preceding misc-plus-newline pair is included.
                    if (pt.Text.TrimStart().StartsWith("КОНСУЛЬТАНТПЛЮС", System.StringComparison.OrdinalIgnoreCase)) 
                    {
                        int j = i;
                        if (pt.Text.ToUpper().Contains("ПРИМЕЧАНИ")) 
                        {
                            if (i + 2 < cnt.Children.Count && (cnt.Children[i + 1] is UnitextNewline) && (cnt.Children[i + 2] is UnitextPlaintext)) 
                                j = i + 2;
                        }
                        if (j + 1 < cnt.Children.Count && (cnt.Children[j + 1] is UnitextNewline)) 
                            j++;
                        if (j + 1 < cnt.Children.Count && (cnt.Children[j + 1] is UnitextMisc)) 
                            j++;
                        if (i > 1) 
                        {
                            if ((cnt.Children[i - 1] is UnitextNewline) && (cnt.Children[i - 2] is UnitextMisc)) 
                                i -= 2;
                        }
                        // After removal, i steps back so the loop resumes at the first item after
                        // the cut. A newline left at i is reduced to a single line break.
                        cnt.Children.RemoveRange(i, (j + 1) - i);
                        i--;
                        if (i > 0 && (cnt.Children[i] is UnitextNewline)) 
                            (cnt.Children[i] as UnitextNewline).Count = 1;
                        corr = true;
                    }
                }
                else if ((cnt.Children[i] is UnitextMisc) && (cnt.Children[i] as UnitextMisc).Typ == UnitextMiscType.HorizontalLine && (i + 3) < cnt.Children.Count && (cnt.Children[i + 1] is UnitextNewline)) 
                {
                    // Looks for the next horizontal line; the pair and everything between them are
                    // removed when the closing line is at most 4 positions away. For example, HR,
                    // NL, text, NL, HR is removed.
                    int j = i + 2;
                    for (; j < cnt.Children.Count; j++) 
                    {
                        if ((cnt.Children[j] is UnitextMisc) && (cnt.Children[j] as UnitextMisc).Typ == UnitextMiscType.HorizontalLine) 
                            break;
                    }
                    // Without a closing line nothing is removed.
                    if (j >= cnt.Children.Count) 
                        continue;
                    if ((j - i) > 4) 
                        continue;
                    cnt.Children.RemoveRange(i, (j + 1) - i);
                    i--;
                    corr = true;
                }
            }
            // After any removal, adjacent newlines are merged: counts are summed, the span is
            // extended, and the index steps back so a run of three or more collapses into one.
            if (corr) 
                for (i = 0; i < (cnt.Children.Count - 1); i++) 
                {
                    if (cnt.Children[i] is UnitextNewline && cnt.Children[i + 1] is UnitextNewline) 
                    {
                        (cnt.Children[i] as UnitextNewline).Count += (cnt.Children[i + 1] as UnitextNewline).Count;
                        cnt.Children[i].EndChar = cnt.Children[i + 1].EndChar;
                        cnt.Children.RemoveAt(i + 1);
                        i--;
                    }
                }
        }
        
        /// <summary>
        /// Compares two requisite strings. Each is parsed with the shared processor after '&lt;'
        /// and '&gt;' are replaced by '«' and '»', and each must start with a decree referent. It
        /// returns true only when the match coefficient exceeds 1; parse exceptions or unrecognized
        /// input give false.
        /// </summary>
        public static bool CanBeEqualRequisites(string name1, string name2)
        {
            AnalysisResult ar;
            try 
            {
                ar = m_ProcessorSimple.Process(new SourceOfAnalysis(name1.Replace('<', '«').Replace('>', '»')), null, null);
            }
            catch(Exception ) 
            {
                return false;
            }
            if (ar == null || ar.FirstToken == null) 
                return false;
            Document doc1 = null;
            if (ar.FirstToken.GetReferent() is DecreeReferent) 
                doc1 = Document.CreateDocument(ar.FirstToken.GetReferent(), true);
            if (doc1 == null) 
                return false;
            try 
            {
                ar = m_ProcessorSimple.Process(new SourceOfAnalysis(name2.Replace('<', '«').Replace('>', '»')), null, null);
            }
            catch(Exception ) 
            {
                return false;
            }
            if (ar == null || ar.FirstToken == null) 
                return false;
            Document doc2 = null;
            if (ar.FirstToken.GetReferent() is DecreeReferent) 
                doc2 = Document.CreateDocument(ar.FirstToken.GetReferent(), true);
            if (doc2 == null) 
                return false;
            int res = doc1.CalcEqualCoef(doc2, false, null);
            return res > 1;
        }
        /// <summary>
        /// Fallback context: it ignores messages and errors, and Progress always returns true, so
        /// processing is never cancelled through it.
        /// </summary>
        class DocGeneratorContext : IDocGeneratorContext
        {
            public void OutMessage(string msg)
            {
            }
            public bool ProcessError(Exception ex)
            {
                return true;
            }
            public bool Progress(int val, int max)
            {
                return true;
            }
        }
        
        /// <summary>
        /// Builds a StateProgram from a program-kind decree that has a name; any other input yields
        /// null.
        /// </summary>
        internal static StateProgram _createStateProgram(Referent r)
        {
            DecreeReferent rt = r as DecreeReferent;
            if (rt != null) 
            {
                if (rt.Kind != Dratalix.Ner.Decree.DecreeKind.Program) 
                    return null;
                StateProgram sp = new StateProgram();
                sp.Name = rt.Name;
                if (sp.Name == null) 
                    return null;
                foreach (Dratalix.Ner.Slot s in rt.Slots) 
                {
                    if (s.TypeName == DecreeReferent.ATTR_DATE) 
                    {
                        // A date range moves YearFrom to the earliest positive start year and
                        // YearTo to the latest positive end year.
                        if (s.Value is Dratalix.Ner.Date.DateRangeReferent) 
                        {
                            Dratalix.Ner.Date.DateRangeReferent dr = s.Value as Dratalix.Ner.Date.DateRangeReferent;
                            if (dr.DateFrom != null && dr.DateFrom.Year > 0) 
                            {
                                if (sp.YearFrom == 0 || dr.DateFrom.Year < sp.YearFrom) 
                                    sp.YearFrom = dr.DateFrom.Year;
                            }
                            if (dr.DateTo != null && dr.DateTo.Year > 0) 
                            {
                                if (dr.DateTo.Year > sp.YearTo) 
                                    sp.YearTo = dr.DateTo.Year;
                            }
                        }
                        else if (s.Value is Dratalix.Ner.Date.DateReferent) 
                        {
                            Dratalix.Ner.Date.DateReferent dr = s.Value as Dratalix.Ner.Date.DateReferent;
                            if (dr.Year > 0) 
                            {
                                // A single date lowers YearFrom and raises YearTo only when it is
                                // later than both. With slot order 2015, 2020 this gives YearFrom
                                // 2015 and YearTo 2020.
                                if (sp.YearFrom <= 0 || sp.YearFrom > dr.Year) 
                                    sp.YearFrom = dr.Year;
                                if (dr.Year > sp.YearFrom && dr.Year > sp.YearTo) 
                                    sp.YearTo = dr.Year;
                            }
                        }
                    }
                }
                return sp;
            }
            return null;
        }
    }
}
