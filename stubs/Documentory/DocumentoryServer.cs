// Stand-in for the document store that Dratalix.Npa.Documentory.DocumentoryRestClient talks to (a
// server that this repository does not hold). An HttpListener on a prefix answers, on any path
// under it, the client's requests "Oper=...&Id=...": from an in-memory store that LoadDocument
// fills, in the client's own formats, read and written with Dratalix's serializers. It holds no law
// sentences, termins, index files or document changes (SupportLawStorage and
// SupportLawTerminStorage answer "false", those operations answer as an empty store); the
// correction data is what PutCorrectionData gave; GetDocUnitext gives the whole document also when
// a full-text fragment is asked.
// Run: dotnet run --project stubs/Documentory -- [prefix] (default http://localhost:5090/), Ctrl+C
// stops it; or Start / Stop in-process.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Dratalix.Npa.Doc;
using Dratalix.Npa.Documentory;
using Dratalix.Npa.LawTermins;
using Dratalix.Npa.LawUnits;
using Dratalix.Util;

namespace Documentory
{
    public class DocumentoryServer
    {
        class Stored
        {
            public DocumentEx Doc;
            public DocCreateResult Result;
            public DateTime Date;
        }

        HttpListener m_Listener = new HttpListener();
        Thread m_Thread;
        string m_Prefix;
        // One thread answers the requests in turn, so the store needs no lock.
        SortedDictionary<int, Stored> m_Docs = new SortedDictionary<int, Stored>();
        int m_NextId = 1;
        string m_CorrectionData = "";

        public static void Main(string[] args)
        {
            DocumentoryServer srv = new DocumentoryServer();
            srv.Start(args.Length > 0 ? args[0] : "http://localhost:5090/");
            Console.WriteLine("Documentory stand-in on {0}, Ctrl+C stops it", srv.m_Prefix);
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            srv.Stop();
        }

        public void Start(string prefix)
        {
            m_Prefix = prefix;
            m_Listener.Prefixes.Add(prefix);
            m_Listener.Start();
            m_Thread = new Thread(_run) { IsBackground = true };
            m_Thread.Start();
        }

        public void Stop()
        {
            m_Listener.Close();
            m_Thread.Join();
        }

        void _run()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    // the listener is closed
                    return;
                }
                byte[] res;
                try
                {
                    MemoryStream body = new MemoryStream();
                    ctx.Request.InputStream.CopyTo(body);
                    res = _answer(ctx.Request.QueryString, body.ToArray()) ?? new byte[0];
                }
                catch (Exception ex)
                {
                    res = Encoding.UTF8.GetBytes("ERROR: " + ex.Message);
                }
                ctx.Response.ContentLength64 = res.Length;
                ctx.Response.OutputStream.Write(res, 0, res.Length);
                ctx.Response.Close();
            }
        }

        static byte[] _utf8(string str)
        {
            return Encoding.UTF8.GetBytes(str);
        }

        byte[] _answer(NameValueCollection q, byte[] body)
        {
            string oper = q["Oper"];
            switch (oper)
            {
                case "GetId":
                    return _utf8(m_Prefix);
                case "SupportLawStorage":
                case "SupportLawTerminStorage":
                    return _utf8("false");
                case "LoadDocument":
                    return _utf8(_load(body).ToString());
                case "EndOfLoad":
                case "GetIndexFiles":
                    return null;
                case "GetDocCount":
                    return _utf8(m_Docs.Count.ToString());
                case "GetDocTypesInfo":
                    return DocTypeInfo.SerializeList(_typesInfo());
                case "GetDocumentsInfo":
                    return _docsInfo(body);
                case "GetLoadedDocInfo":
                    return LoadedDocInfo.Serialize(m_Docs.Values.Where(st => st.Doc.Id >= int.Parse(q["Id"])).Take(int.Parse(q["Count"]))
                        .Select(st => new LoadedDocInfo() { Id = st.Doc.Id, Title = st.Doc.ToString(true), TextLength = (st.Doc.Text ?? "").Length, Date = st.Date }).ToList());
                case "Search":
                    SearchParams pars = new SearchParams();
                    pars.Deserialize(Encoding.UTF8.GetString(body));
                    int max = int.Parse(q["Max"]);
                    return _utf8(Document.SerializeList(m_Docs.Values
                        .Where(st => pars.Text == null || (st.Doc.Text ?? "").IndexOf(pars.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                        .Skip(int.Parse(q["Page"]) * max).Take(max).Select(st => (Document)st.Doc).ToList()));
                case "GetTerminDocs":
                    return _utf8(Document.SerializeList(null));
                case "GetObjects":
                    return LawStorageObject.SerializeList(null);
                case "LawSearch":
                    return _utf8(new LawStorageSearchData().Serialize());
                case "SearchTermins":
                    return _utf8(new LawTerminSearchData().Serialize());
                case "GetCorrectionData":
                    return _utf8(m_CorrectionData);
                case "PutCorrectionData":
                    m_CorrectionData = Encoding.UTF8.GetString(body);
                    return null;
                case "GetIndexFile":
                    throw new Exception("Нет файла индекса " + q["Name"]);
                case "RemoveDoc":
                    return _utf8(m_Docs.Remove(int.Parse(q["Id"])) ? "true" : "false");
            }
            Stored stored;
            if (!m_Docs.TryGetValue(int.Parse(q["Id"] ?? "0"), out stored))
                throw new Exception(string.Format("Документ {0} не найден", q["Id"]));
            DocumentEx doc = stored.Doc;
            switch (oper)
            {
                case "GetDocInfo":
                    return _utf8(doc.Serialize());
                case "GetDocStruct":
                    return doc.Structure == null ? null : _utf8(doc.Structure.Serialize());
                case "GetDocUnitext":
                    return doc.UDoc == null ? null : doc.UDoc.Serialize();
                case "GetDocText":
                    return _utf8(doc.Text ?? "");
                case "GetDocHtml":
                    StringBuilder html = new StringBuilder();
                    if (doc.UDoc != null)
                        doc.UDoc.GetHtml(html, null);
                    else
                        MiscHelper.CorrectHtmlValue(html, doc.Text, false, false);
                    return _utf8(html.ToString());
                case "GetDocFile":
                    return new DocumentFile() { FileName = stored.Result.FileName, Content = doc.Body ?? _utf8(doc.Text ?? "") }.Serialize();
                case "GetDocChanges":
                    // SerializeToBin does not carry the document's changes, so none are held.
                    return null;
                case "GetDocSents":
                    return LawSentence.SerializeBin(null);
                case "GetDocTermins":
                    return _utf8(new LawTerminSearchData().Serialize());
                case "WriteDocAttr":
                    if (q["Nam"] == null)
                        throw new Exception("Вектор документа не хранится");
                    doc.Attrs[q["Nam"]] = q["Val"] ?? "";
                    return null;
            }
            throw new Exception("Неизвестная операция " + oper);
        }

        /// <summary>
        /// What LoadingDocument.Serialize posts: three blocks (Int32 length, -1 for none, then the
        /// bytes): the document with its creation result, the law sentences and the termins. The
        /// last two are read but not kept. The new document's id is the reply.
        /// </summary>
        int _load(byte[] body)
        {
            int pos = 0;
            byte[] dat = _block(body, ref pos);
            if (dat == null)
                throw new Exception("Документ не передан");
            Stored st = new Stored() { Doc = new DocumentEx(), Result = new DocCreateResult(), Date = DateTime.Now };
            st.Doc.DeseralizeBin(dat, st.Result);
            if ((dat = _block(body, ref pos)) != null)
                LawSentence.DeserializeBin(dat);
            if ((dat = _block(body, ref pos)) != null && !new LawTerminSearchData().Deserialize(Encoding.UTF8.GetString(dat)))
                throw new Exception("Термины не прочитаны");
            st.Doc.Id = m_NextId++;
            m_Docs.Add(st.Doc.Id, st);
            return st.Doc.Id;
        }

        static byte[] _block(byte[] body, ref int pos)
        {
            int len = BitConverter.ToInt32(body, pos);
            pos += 4;
            if (len < 0)
                return null;
            byte[] res = new byte[len];
            Array.Copy(body, pos, res, 0, len);
            pos += len;
            return res;
        }

        List<DocTypeInfo> _typesInfo()
        {
            List<DocTypeInfo> res = new List<DocTypeInfo>();
            foreach (Stored st in m_Docs.Values)
            {
                DocTypeInfo ti = res.Find(x => x.Typ == (st.Doc.Typ ?? ""));
                if (ti == null)
                    res.Add(ti = new DocTypeInfo() { Typ = st.Doc.Typ ?? "" });
                ti.Count++;
                foreach (DocPropertySet ps in st.Doc.PropSets)
                {
                    if (ps.Publisher == null)
                        continue;
                    string pub = ps.Publisher.ToString();
                    int n;
                    ti.StatByPublisher.TryGetValue(pub, out n);
                    ti.StatByPublisher[pub] = n + 1;
                }
            }
            return res;
        }

        /// <summary>
        /// Each posted document is answered with the stored one that CalcEqualCoef rates highest
        /// (none below 0), linked by a relative GetDocHtml link that the client completes.
        /// </summary>
        byte[] _docsInfo(byte[] body)
        {
            List<DocumentInfo> docs = DocumentInfo.DeserializeList(body);
            foreach (DocumentInfo di in docs)
            {
                int max = -1;
                foreach (Stored st in m_Docs.Values)
                {
                    int co = st.Doc.CalcEqualCoef(di.Source, true);
                    if (co > max)
                    {
                        max = co;
                        di.Target = st.Doc;
                        di.Uri = "Oper=GetDocHtml&Id=" + st.Doc.Id;
                    }
                }
            }
            return DocumentInfo.SerializeList(docs);
        }
    }
}
