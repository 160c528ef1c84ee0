/*
 * Holds one processed document: source file details, an error message, the structured text (Npa
 * and the UniText derived from it), the entity analysis (Token chain, Entities, NpaDetail), the
 * raw file bytes and string key/value data. It can render itself as HTML, pair comment markers
 * into MarkupItem ranges, and save and load itself through a binary stream. Serialize and
 * Deserialize must keep the same field order: three strings, a length-prefixed Npa block, a
 * length-prefixed gzip entity kit, length-prefixed gzip file content, then the Datas count and
 * pairs. ReloadFile rebuilds the analysis through SdkGlobal.Engine from the file bytes or from the
 * plain text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using Dratalix.Unitext;
using Dratalix.Npa.Doc;
using Dratalix.Ner;
using Dratalix.Util;
using Dratalix.Ner.Core;
using Dratalix.Ner.Instrument;
using MiscHelper = Dratalix.Util.MiscHelper;

namespace MILENEX.Rule
{
    public class Document : IDocument 
    {
        public string FileName { get; set; }
        public string ErrorMessage { get; set; }
        public string Id { get; set; }

        /// <summary>
        /// Derived from Npa on each read, so it is null whenever Npa is null; the methods below
        /// check it before use.
        /// </summary>
        public UnitextDocument UniText { get { return Npa == null ? null : Npa.UDoc; } }

        /// <summary>
        /// Serialize writes this token's Kit, and Deserialize sets it to the first token of the
        /// restored kit.
        /// </summary>
        public Token Token;
        public string PlainText { get; set; }
        /// <summary>
        /// Deserialize and ReloadFile replace this list as a whole rather than adding to it.
        /// </summary>
        public List<Referent> Entities = new List<Referent>();
        public DocumentEx Npa;
        public InstrumentReferent NpaDetail;
        /// <summary>
        /// Raw source bytes; written to the stream only when serializeDocContent is true, and
        /// ReloadFile parses them again when present.
        /// </summary>
        public byte[] FileContent;

        /// <summary>
        /// Datas is written to the stream, while MiscDatas and Tag are never serialized.
        /// </summary>
        private Dictionary<string, string> m_Datas = new Dictionary<string, string>();
        public Dictionary<string, string> Datas
        {
            get { return m_Datas; }
        }

        private Dictionary<string, Object> m_MiscDatas = new Dictionary<string, Object>();
        public Dictionary<string, Object> MiscDatas
        {
            get { return m_MiscDatas; }
        }

        public Object Tag;

        /// <summary>
        /// Returns "?" without UniText; otherwise gives the file name without its directory, the
        /// page count when known, and the source format.
        /// </summary>
        public override string ToString()
        {
            if (UniText == null)
                return "?";
            if (string.IsNullOrEmpty(UniText.SourceFileName))
                return string.Format("Noname, format {0}", UniText.SourceFormat);
            if (UniText.SourceFilePages != null)
                return string.Format("{0} (pages {1}, format {2})", Path.GetFileName(UniText.SourceFileName), UniText.SourceFilePages, UniText.SourceFormat);
            return string.Format("{0} (format {1})", Path.GetFileName(UniText.SourceFileName), UniText.SourceFormat);
        }

        /// <summary>
        /// The error block, if any, comes first, with the file name and page count shown in bold;
        /// the document content follows it.
        /// </summary>
        public void GenerateHtml(StringBuilder res, List<Annotation> annos, SofaGetHtmlParams pars)
        {
            if (ErrorMessage != null)
            {
                res.AppendFormat("<div style=\"border:2pt solid red\">", new object[0]);
                if (FileName != null)
                {
                    res.Append("<b>Файл '");
                    MiscHelper.CorrectHtmlValue(res, Path.GetFileName(FileName), false, false);
                    res.Append("'");
                    if (UniText != null && UniText.SourceFilePages != null)
                        res.AppendFormat(" (стр.{0})", UniText.SourceFilePages);
                    res.Append("</b>: ");
                }
                MiscHelper.CorrectHtmlValue(res, ErrorMessage, false, false);
                res.Append("</div>");
            }

            if (UniText != null && UniText.Content != null)
            {
                // The caller's params travel in Tag, and OutSourceStyles is copied only when pars
                // is non-null.
                Internal.MilenexGetHtmlParams p = new Internal.MilenexGetHtmlParams() { Tag = pars };
                if (pars != null) p.OutStyles = pars.OutSourceStyles;
                UniText.GetHtml(res, p);
            }
        }

        /// <summary>
        /// Start comments are stored by Id, and each end comment finds its start through TwinId;
        /// every matched pair yields one item from the start's BeginChar to the end's EndChar. End
        /// comments with no stored start, starts that never close and comments without TwinId
        /// produce nothing.
        /// </summary>
        public List<MarkupItem> GetMarkups()
        {
            List<MarkupItem> _res = new List<MarkupItem>();
            if (UniText == null)
                return _res;

            List<UnitextItem> li = new List<UnitextItem>();
            if (UniText.Content != null)
                UniText.Content.GetAllItems(li, 0);

            Dictionary<string, UnitextComment> dic = new Dictionary<string, UnitextComment>();
            foreach (UnitextItem i in li)
            {
                UnitextComment co = i as UnitextComment;
                if (co == null)
                    continue;
                if (co.TwinId == null)
                    continue;
                if (!co.IsEndOfComment)
                {
                    // If two start comments share an Id, the first one is kept.
                    if (!dic.ContainsKey(co.Id))
                        dic.Add(co.Id, co);
                }
                else
                {
                    UnitextComment st;
                    if (!dic.TryGetValue(co.TwinId ?? "", out st))
                        continue;
                    // Removing the start means a second end comment cannot match it again, and a
                    // later start with the same Id can be stored.
                    dic.Remove(st.Id);
                    MarkupItem mi = new MarkupItem() { BeginChar = st.BeginChar, EndChar = co.EndChar };
                    mi.StartItem = st;
                    mi.EndItem = co;
                    mi.Name = st.Text;
                    try
                    {
                        // The range is inclusive: BeginChar 10 and EndChar 14 give Substring(10,
                        // 5). If PlainText is null or the range is out of bounds, Text stays null
                        // but the item is still added.
                        mi.Text = PlainText.Substring(mi.BeginChar, mi.EndChar + 1 - mi.BeginChar);
                    }
                    catch (Exception) { }
                    _res.Add(mi);
                }
            }

            return _res;
        }

        /// <summary>
        /// Shared by all instances; it is created on the first Deserialize that restores an entity
        /// kit.
        /// </summary>
        private static Dratalix.Ner.Processor m_Proc = null;
        public void Serialize(Stream stream, bool serializeDocContent = false)
        {
            MiscHelper.SerializeString(stream, FileName);
            MiscHelper.SerializeString(stream, ErrorMessage);
            MiscHelper.SerializeString(stream, Id);
            byte[] data = null;
            // A length of 0 stands for "no block" and is what Deserialize checks before reading.
            data = (Npa == null ? null : Npa.SerializeToBin(null, true));
            MiscHelper.SerializeInt(stream, data == null ? 0 : data.Length);
            if (data != null)
                stream.Write(data, 0, data.Length);

            // entities
            data = null;
            if (Token != null && Token.Kit != null)
            {
                using (MemoryStream tmp = new MemoryStream())
                {
                    Token.Kit.Serialize(tmp, false);
                    data = tmp.ToArray();
                }
                // The kit is serialized to memory and then compressed, so the length prefix gives
                // the compressed size.
                data = ArchiveHelper.CompressGZip(data);
            }
            MiscHelper.SerializeInt(stream, data == null ? 0 : data.Length);
            if (data != null)
                stream.Write(data, 0, data.Length);

            // content
            if (FileContent != null & serializeDocContent)
            {
                data = ArchiveHelper.CompressGZip(FileContent);
                MiscHelper.SerializeInt(stream, data == null ? 0 : data.Length);
                stream.Write(data, 0, data.Length);
            }
            else
                MiscHelper.SerializeInt(stream, 0);
            

            // datas
            MiscHelper.SerializeInt(stream, Datas.Count);
            foreach (KeyValuePair<string, string> kp in Datas)
            {
                // A null key is written as an empty string.
                MiscHelper.SerializeString(stream, kp.Key ?? "");
                MiscHelper.SerializeString(stream, kp.Value);
            }
        }

        /// <summary>
        /// Each block is read in full before its decoding is attempted, and decoding failures are
        /// swallowed, so the stream stays aligned for the fields after it.
        /// </summary>
        public void Deserialize(Stream stream)
        {
            FileName = MiscHelper.DeserializeString(stream);
            ErrorMessage = MiscHelper.DeserializeString(stream);
            Id = MiscHelper.DeserializeString(stream);
            int i = MiscHelper.DeserializeInt(stream);
            if (i > 0)
            {
                byte[] data = ReadBlock(stream, i);

                // Npa is assigned even if decoding then fails.
                Npa = new DocumentEx();

                try { Npa.DeseralizeBin(data, null); }
                catch (Exception) { }
            }
            i = MiscHelper.DeserializeInt(stream);
            if (i > 0)
            {
                byte[] data = ReadBlock(stream, i);
                try
                {
                    data = ArchiveHelper.DecompressGZip(data);
                    AnalysisKit kit = new AnalysisKit(null);
                    using (MemoryStream tmp = new MemoryStream(data))
                    {
                        kit.Deserialize(tmp);
                    }
                    if (kit.Sofa != null)
                        PlainText = kit.Sofa.Text;
                    if(m_Proc==null)
                        m_Proc = Dratalix.Ner.ProcessorService.CreateSpecificProcessor("INSTRUMENT");
                    kit.Processor = m_Proc;
                    Token = kit.FirstToken;
                    Entities = kit.Entities;
                    // NpaDetail takes the first InstrumentReferent; if there is none, it keeps its
                    // earlier value.
                    foreach (Referent ent in Entities)
                        if (ent is InstrumentReferent)
                        {
                            NpaDetail = ent as InstrumentReferent;
                            break;
                        }
                }
                catch (Exception) { }
            }
            i = MiscHelper.DeserializeInt(stream);
            if (i > 0)
            {
                byte[] data = ReadBlock(stream, i);
                FileContent = ArchiveHelper.DecompressGZip(data);
            }
            int ndat = MiscHelper.DeserializeInt(stream);
            if (ndat > 0)
                for (; ndat > 0; ndat--)
                {
                    string key = MiscHelper.DeserializeString(stream);
                    string val = MiscHelper.DeserializeString(stream);
                    // Duplicate keys keep the value already present, including pairs that were in
                    // Datas before this call.
                    if (!Datas.ContainsKey(key))
                        Datas.Add(key, val);
                }
        }

        /// <summary>
        /// Reads count bytes in chunks of at most 81920 and stops early at end of stream, so the
        /// result can be shorter than count. For example, 200000 bytes are read as 81920, 81920 and
        /// 36160.
        /// </summary>
        private static byte[] ReadBlock(Stream stream, int count)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[Math.Min(count, 81920)];
                while (count > 0)
                {
                    int n = stream.Read(buf, 0, Math.Min(buf.Length, count));
                    if (n <= 0)
                        break;
                    ms.Write(buf, 0, n);
                    count -= n;
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// With FileContent, the bytes are parsed again and the engine must return exactly one
        /// document, from which Npa, PlainText and NpaDetail are copied. Otherwise a document is
        /// built from PlainText and those three fields stay as they are. The method returns without
        /// changes when there is neither content nor text, or when the engine does not return
        /// exactly one document.
        /// </summary>
        public void ReloadFile()
        {
            Document doc = null;
            if (FileContent == null)
            {
                if (PlainText == null)
                    return;
                doc = SdkGlobal.Engine.CreateDocumentFromText(PlainText) as Document;
            }
            else
            {
                List<IDocument> docs = SdkGlobal.Engine.CreateDocuments(FileName, FileContent);
                if (docs == null || docs.Count != 1)
                    return;
                doc = docs[0] as Document;
                Npa = doc.Npa;
                PlainText = doc.PlainText;
                NpaDetail = doc.NpaDetail;
            }

            ErrorMessage = doc.ErrorMessage;
            Token = doc.Token;
            Entities = doc.Entities;
            // The Id is applied again so the rebuilt UniText carries this document's Id.
            if (Id != null && UniText != null)
                UniText.Id = Id;
        }
    }
}
