using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using Dratalix.Npa.Doc;
using Dratalix.Npa.LawUnits;
using Dratalix.Unitext;
using Dratalix.Npa.DocChange;
using Dratalix.Npa.Documentory.Internal;
using Dratalix.Util;
using Dratalix.Npa.LawTermins;

namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Клиент сервиса Documentory на REST-сервисах 
    /// </summary>
    public class DocumentoryRestClient : IDocumentory, IDisposable, ILawStorage, ILawTerminStorage
    {
        string m_SubDoc;
        /// <summary>
        /// One WebClient serves every request, and a WebClient does not allow overlapping requests
        /// on the same instance.
        /// </summary>
        WebClient m_Web;
        string m_Uri;
        /// <summary>
        /// Set only by a successful probe in Enabled and cleared when Uri is changed.
        /// </summary>
        string m_UriRest;
        string m_Id;
        LawCorrector m_LawCorr;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="uri">URI REST-сервиса</param>
        public DocumentoryRestClient(string uri)
        {
            m_Uri = uri;
            if (!string.IsNullOrEmpty(uri))
            {
                if (!m_Uri.StartsWith("http"))
                    m_Uri = "http://" + m_Uri;
                if (m_Uri.IndexOf(']') > 0 && m_Uri.IndexOf('[') > 0)
                {
                    int i = m_Uri.IndexOf('[');
                    int j = m_Uri.IndexOf(']');
                    m_SubDoc = m_Uri.Substring(i + 1, j - i - 1);
                    m_Uri = m_Uri.Substring(0, i);
                }
                if (!m_Uri.EndsWith("/"))
                    m_Uri += "/";
            }
            m_Web = new WebClient();
        }

        /// <summary>
        /// Adds the sub-store only when one was given and the URL carries no "&amp;Rep=". An
        /// explicit repository wins.
        /// </summary>
        string _corrUri(string uri)
        {
            if (m_SubDoc == null) 
                return uri;
            if (uri.Contains("&Rep=")) 
                return uri;
            return string.Format("{0}&Sub={1}", uri, m_SubDoc);
        }

        public override string ToString()
        {
            string res;
            if (string.IsNullOrEmpty(m_Id)) 
                res = m_Uri ?? "?";
            else 
                res = string.Format("{0} ({1})", m_Uri ?? "?", m_Id);
            // Reading this flag may send requests, so ToString can reach the network on first use.
            if (this.SupportLawStorage)
                res += " с ФПН";
            return res;
        }

        /// <summary>
        /// URI сервиса 
        /// </summary>
        public Uri Uri
        {
            get
            {
                if (m_Uri == null) return null;
                Uri res;
                if (!System.Uri.TryCreate(m_Uri, UriKind.Absolute, out res))
                    return null; 
                return res;
            }
            set
            {
                if (value == null) m_Uri = null;
                else m_Uri = value.ToString();
                // Clears the cached id, so Id falls back to the URI until the id is read again.
                m_Id = null;
                m_UriRest = null;
            }
        }

        /// <summary>
        /// Признак, что сервис поддержан и готов работать
        /// </summary>
        public bool Enabled
        {
            get
            {
                if (m_Uri == null) return false;
                for (int inc = 0; inc < 3; inc++)
                {
                    try
                    {
                        string uri = m_Uri;
                        if (inc == 0)
                            uri += "Rest.ashx?";
                        else if (inc == 1)
                            uri += "Rest?";
                        else
                            uri = uri.Substring(0, uri.Length - 1) + "?";
                        string gu = _corrUri(uri + "Oper=GetId");
                        byte[] dat = m_Web.DownloadData(gu);
                        if (dat != null && dat.Length > 0)
                            m_Id = Encoding.UTF8.GetString(dat);
                        m_UriRest = uri;
                        return true;
                    }
                    catch (Exception)
                    {
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Tri-state cache: -1 not yet asked, 0 no, 1 yes. It is set to 0 before the request, so a
        /// failed query caches false and is never retried. The setter ignores its value.
        /// </summary>
        int m_SupportLawStorage = -1;

        /// <summary>
        /// Поддержано хранилище актов, исправленных по тексту
        /// </summary>
        public bool SupportLawStorage
        {
            get
            {
                if (m_SupportLawStorage >= 0) 
                    return m_SupportLawStorage > 0;
                m_SupportLawStorage = 0;
                try
                {
                    _checkUri();
                    string res = m_Web.DownloadString(_corrUri(m_UriRest + "Oper=SupportLawStorage"));
                    // Only the exact reply "true" counts as support.
                    m_SupportLawStorage = (res == "true" ? 1 : 0);
                }
                catch (Exception)
                {
                }
                return m_SupportLawStorage > 0;
            }
            set
            {
            }
        }

        /// <summary>
        /// Встроен в Http-сервер
        /// </summary>
        public bool EmbededIntoHttpServer
        {
            get
            {
                // Always false; the setter ignores its value.
                return false;
            }
            set
            {
            }
        }

        /// <summary>
        /// Идентификатор системы
        /// </summary>
        public string Id { get { return m_Id ?? m_Uri; } }

        /// <summary>
        /// The server reports failures as a body beginning "ERROR:". The rest, decoded as UTF-8 and
        /// trimmed, becomes the exception message, so "ERROR: not found" throws "not found". Bodies
        /// under six bytes are never treated as errors.
        /// </summary>
        void _checkResult(byte[] dat)
        {
            if (dat == null || dat.Length < 6) return;
            if (dat[0] == (byte)'E' &&
                dat[1] == (byte)'R' &&
                dat[2] == (byte)'R' &&
                dat[3] == (byte)'O' &&
                dat[4] == (byte)'R' &&
                dat[5] == (byte)':')
            {
                string str = Encoding.UTF8.GetString(dat, 6, dat.Length - 6).Trim();
                throw new Exception(str);
            }
        }

        /// <summary>
        /// The first request triggers the endpoint probe; later calls skip it because the chosen
        /// endpoint is cached.
        /// </summary>
        void _checkUri()
        {
            if (string.IsNullOrEmpty(m_Uri))
                throw new Exception("Uri is null");
            if (m_UriRest == null)
            {
                if (!this.Enabled)
                    throw new Exception(string.Format("Service {0} not enabled", m_Uri));
            }
        }
        
        /// <summary>
        /// Выполнение серии задач Опроса
        /// </summary>
        /// <param name="docs">Передаваемые данные</param>
        public void GetDocumentsInfo(List<DocumentInfo> docs)
        {
            // An empty list returns without any request.
            if (docs.Count == 0)
                return;
            _checkUri();
            byte[] dat = DocumentInfo.SerializeList(docs);
            byte[] res = m_Web.UploadData(_corrUri(m_UriRest + "Oper=GetDocumentsInfo"), dat);
            if (res == null) throw new Exception("Unexpected null result from server");
            _checkResult(res);
            List<DocumentInfo> res2;
            try
            {
                res2 = DocumentInfo.DeserializeList(res);
            }
            catch (Exception ex)
            {
                throw new Exception("Bad xml result from server", ex);
            }
            // The reply is matched to the input by position, so its item count must equal the
            // input's.
            if (res2.Count != docs.Count) throw new Exception(string.Format("From server {0} items != input {1} items ", res2.Count, docs.Count));
            for (int ii = 0; ii < docs.Count; ii++)
            {
                DocumentInfo re1 = docs[ii];
                DocumentInfo re2 = res2[ii];
                re1.Target = re2.Target;
                // A missing repository id falls back to this client's id, which is the service URI
                // until the id has been read.
                re1.RepId = re2.RepId ?? Id;
                re1.Uri = re2.Uri;
                // A reply link not starting with "http" (this test also passes "https") is rebuilt
                // as a GetDocHtml link on the probed endpoint.
                if (re1.Uri != null && !re1.Uri.StartsWith("http") && re2.Target != null)
                    re1.Uri = string.Format("{0}Oper=GetDocHtml&Id={1}{2}", m_UriRest, re2.Target.Id, DocumentoryHelper.GetUrlParam("Rep", re2.Target.RepId));
                // Only the publication sources and the error message are copied, and only into
                // changes the caller already supplied.
                if (re1.Changes != null && re2.Changes != null)
                {
                    re1.Changes.PubSources = re2.Changes.PubSources;
                    re1.Changes.ErrMessage = re2.Changes.ErrMessage;
                }
                // Parts are copied field by field only when both lists have the same length.
                // Otherwise the caller's parts stay untouched.
                if (re1.Parts.Count == re2.Parts.Count)
                {
                    for (int j = 0; j < re1.Parts.Count; j++)
                    {
                        re1.Parts[j].Parts = re2.Parts[j].Parts;
                        re1.Parts[j].PartId = re2.Parts[j].PartId;
                        re1.Parts[j].PartExtAnchor = re2.Parts[j].PartExtAnchor;
                        re1.Parts[j].IsExpired = re2.Parts[j].IsExpired;
                        re1.Parts[j].Content = re2.Parts[j].Content;
                        re1.Parts[j].DocId = re2.Parts[j].DocId;
                        re1.Parts[j].RepId = re2.Parts[j].RepId;
                        re1.Parts[j].Uri = re2.Parts[j].Uri;
                        // A part link returned by the server is replaced by the document link plus
                        // the anchor. Parts without a server link keep null.
                        if (re1.Uri != null && re1.Parts[j].Uri != null && re1.Parts[j].PartExtAnchor != null)
                            re1.Parts[j].Uri = string.Format("{0}&#{1}", re1.Uri, re1.Parts[j].PartExtAnchor);
                    }
                }
            }
        }

        /// <summary>
        /// Количество документов
        /// </summary>
        public int DocumentsCount
        {
            // Any failure, including an unreachable service or a non-numeric reply, yields 0, the
            // same as an empty store.
            get
            {
                try
                {
                    _checkUri();
                    string res = m_Web.DownloadString(_corrUri(m_UriRest + "Oper=GetDocCount"));
                    int wid;
                    if (int.TryParse(res ?? "", out wid)) return wid;
                    return 0;
                }
                catch (Exception)
                {
                }
                return 0;
            }
        }

        /// <summary>
        /// Получить информацию о видах(типах) документов с количеством каждого вида.
        /// Цель функции - дать возможность узнать состав базы сервиса.
        /// </summary>
        /// <returns>Информация о типах</returns>
        public List<DocTypeInfo> GetDocTypesInfo()
        {
            _checkUri();
            byte[] dat = m_Web.DownloadData(_corrUri(m_UriRest + "Oper=GetDocTypesInfo"));
            if (dat == null) throw new Exception("Unexpected null result from server");
            _checkResult(dat);
            return DocTypeInfo.DeserializeList(dat);
        }

        /// <summary>
        /// The corrector is created once. If loading its data fails, it stays uninitialized and,
        /// being non-null, is never reloaded.
        /// </summary>
        void _setLawCorr()
        {
            if (m_LawCorr != null)
                return;
            m_LawCorr = new LawCorrector();
            try
            {
                string data = this.GetCorrectionData();
                m_LawCorr.Initialize(data, false);
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Проверка состояния документа
        /// </summary>
        /// <param name="ldoc">Исходный документ</param>
        /// <returns>Состояние</returns>
        public LoadingResult LoadDocument(LoadingDocument ldoc)
        {
            if (ldoc == null) throw new Exception("Input doc is null");
            // Sentences and terms are built here only when absent and the server supports that
            // storage. This must happen before serializing so that they are sent.
            if (ldoc.LawSents == null && SupportLawStorage)
            {
                _setLawCorr();
                ldoc.CreateLawSents(m_LawCorr);
            }
            if (ldoc.LawTermins == null && this.SupportLawTerminStorage)
                ldoc.CreateLawTermins();
            _checkUri();
            byte[] dat = ldoc.Serialize();
            byte[] res = m_Web.UploadData(_corrUri(m_UriRest + "Oper=LoadDocument"), dat);
            if (res == null) throw new Exception("Unexpected null result from server");
            _checkResult(res);
            LoadingResult ldr = new LoadingResult();
            ldr.Deserialize(res);
            return ldr;
        }

        /// <summary>
        /// Сообщить завершение загрузки загрузленных ранее в режиме NoLoadFullDocument документов (обновление статистической информации и прочее)
        /// </summary>
        public void EndOfLoad()
        {
            _checkUri();
            // The operation takes no payload, so an empty body is posted.
            byte[] res = m_Web.UploadData(_corrUri(m_UriRest + "Oper=EndOfLoad"), new byte[0]);
            if (res == null) throw new Exception("Unexpected null result from server");
            _checkResult(res);
        }

        /// <summary>
        /// Поиск документов по сформированным параметрам
        /// </summary>
        /// <param name="pars">Параметры поиска</param>
        /// <param name="pageIndex">Номер страницы (нумерация с 0)</param>
        /// <param name="maxCount">Количество документов на странице</param>
        /// <returns>Результат поиска или null, если ничего не найдено</returns>
        public SearchResult Search(SearchParams pars, int pageIndex, int maxCount)
        {
            _checkUri();
            string item = pars.Serialize(false);
            byte[] newdat = Encoding.UTF8.GetBytes(item);
            byte[] res = m_Web.UploadData(_corrUri(string.Format("{0}Oper=Search&Page={1}&Max={2}", m_UriRest, pageIndex, maxCount)), newdat);
            if (res == null) throw new Exception("Unexpected null result from server");
            _checkResult(res);
            SearchResult sr = new SearchResult();
            sr.Deserialize(res);
            // Attaches the caller's parameters so the result refers back to its request.
            sr.Params = pars;
            foreach (SearchDocument s in sr.Docs)
            {
                if (s.Uri != null && !s.Uri.StartsWith("http"))
                    s.Uri = string.Format("{0}Oper=GetDocHtml&Id={1}{2}", m_UriRest, s.Doc.Id, DocumentoryHelper.GetUrlParam("Rep", s.Doc.RepId));
            }
            return sr;
        }

        /// <summary>
        /// Выполнить поиск по хранилищу корректированных актов
        /// </summary>
        /// <param name="data">Данные поиска (сюда же помещаются найденные предложения)</param>
        public void Search(LawStorageSearchData data)
        {
            _checkUri();
            string item = data.Serialize(false);
            byte[] newdat = Encoding.UTF8.GetBytes(item);
            byte[] res = m_Web.UploadData(_corrUri(string.Format("{0}Oper=LawSearch", m_UriRest)), newdat);
            if (res == null) throw new Exception("Unexpected null result from server");
            _checkResult(res);
            // The reply is deserialized into the caller's object.
            data.Deserialize(Encoding.UTF8.GetString(res));
            foreach (LawUnits.LawSentence s in data.Result)
            {
                // Every result link is rebuilt from the document and repository ids, ignoring any
                // link in the reply. The part id becomes the fragment.
                s.Url = string.Format("{0}Oper=GetDocHtml&Id={1}{2}", m_UriRest, s.DocId, DocumentoryHelper.GetUrlParam("Rep", s.RepId));
                if (s.PartId != null)
                    s.Url = string.Format("{0}&#{1}", s.Url, s.PartId);
            }
        }

        /// <summary>
        /// Получить двоичное представлению документа
        /// </summary>
        /// <param name="docId">Идентификатор документа</param>
        /// <param name="repId">Идентификатор репозитария, в котором лежит документ (если null, то по умолчанию)</param>
        /// <return>Бинарное представление документа</return>
        public DocumentFile GetDocumentFile(int docId, string repId)
        {
            _checkUri();
            byte[] res = m_Web.DownloadData(_corrUri(string.Format("{0}Oper=GetDocFile&Id={1}{2}", m_UriRest, docId, DocumentoryHelper.GetUrlParam("Rep", repId))));
            if (res == null) return null;
            _checkResult(res);
            DocumentFile df = new DocumentFile();
            df.Deserialize(res);
            return df;
        }

        /// <summary>
        /// Получить документ в Unitext
        /// </summary>
        /// <param name="docId">Идентификатор документа</param>
        /// <param name="repId">Идентификатор репозитария, в котором лежит документ (если null, то по умолчанию)</param>
        /// <param name="fullTextQuery">Запрос полнотекстового поиска (если не null, то только фрагмент)</param>
        /// <returns>Документы</returns>
        public UnitextDocument GetDocumentUnitext(int docId, string repId, string fullTextQuery)
        {
            _checkUri();
            string url = _corrUri(string.Format("{0}Oper=GetDocUnitext&Id={1}{2}", m_UriRest, docId, DocumentoryHelper.GetUrlParam("Rep", repId)));
            if (!string.IsNullOrEmpty(fullTextQuery))
                url += DocumentoryHelper.GetUrlParam("fullText", fullTextQuery);
            byte[] res = m_Web.DownloadData(url);
            // An empty reply gives null, like a missing one.
            if (res == null || res.Length == 0) return null;
            _checkResult(res);
            UnitextDocument df = new UnitextDocument();
            df.Deserialize(res);
            return df;
        }

        /// <summary>
        /// Получить документ со всеми предложениями
        /// </summary>
        /// <param name="docId">Идентификатор документа</param>
        /// <param name="repId">Идентификатор репозитария, в котором лежит документ (если null, то по умолчанию)</param>
        /// <returns>Документы</returns>
        public List<LawSentence> GetDocumentSentences(int docId, string repId)
        {
            _checkUri();
            byte[] res = m_Web.DownloadData(_corrUri(string.Format("{0}Oper=GetDocSents&Id={1}{2}", m_UriRest, docId, DocumentoryHelper.GetUrlParam("Rep", repId))));
            if (res == null) return null;
            _checkResult(res);
            return LawSentence.DeserializeBin(res);
        }

        /// <summary>
        /// Получить без подтекста информацию по документу
        /// </summary>
        /// <param name="docId">Идентификатор документа</param>
        /// <param name="repId">Идентификатор репозитария, в котором лежит документ (если null, то по умолчанию)</param>
        /// <returns>Информация (или null, если документ не найден)</returns>
        public Document GetDocumentInfo(int docId, string repId)
        {
            _checkUri();
            byte[] res = m_Web.DownloadData(_corrUri(string.Format("{0}Oper=GetDocInfo&Id={1}{2}", m_UriRest, docId, DocumentoryHelper.GetUrlParam("Rep", repId))));
            if (res == null) return null;
            _checkResult(res);
            Document doc = new Document(null);
            doc.Deserialize(Encoding.UTF8.GetString(res), false);
            return doc;
        }

        /// <summary>
        /// Получить структуру разделов документа
        /// </summary>
        /// <param name="docId">Идентификатор документа</param>
        /// <param name="repId">Идентификатор репозитария, в котором лежит документ (если null, то по умолчанию)</param>
        /// <returns>Структура документа</returns>
        public DocPart GetDocumentStructure(int docId, string repId)
        {
            _checkUri();
            byte[] res = m_Web.DownloadData(_corrUri(string.Format("{0}Oper=GetDocStruct&Id={1}{2}", m_UriRest, docId, DocumentoryHelper.GetUrlParam("Rep", repId))));
            // An empty reply gives null, like a missing one.
            if (res == null || res.Length == 0) return null;
            _checkResult(res);
            DocPart df = new DocPart();
            df.Deserialize(Encoding.UTF8.GetString(res));
            return df;
        }

        /// <summary>
        /// Получить документ в текстовом представлении
        /// </summary>
        /// <param name="docId">Идентификатор документа</param>
        /// <param name="repId">Идентификатор репозитария, в котором лежит документ (если null, то по умолчанию)</param>
        /// <returns>Документ в текстовом представлении</returns>
        public string GetDocumentPlainText(int docId, string repId)
        {
            _checkUri();
            byte[] res = m_Web.DownloadData(_corrUri(string.Format("{0}Oper=GetDocText&Id={1}{2}", m_UriRest, docId, DocumentoryHelper.GetUrlParam("Rep", repId))));
            if (res == null) return null;
            _checkResult(res);
            return Encoding.UTF8.GetString(res);
        }

        /// <summary>
        /// Получить HTML-представлению документа
        /// </summary>
        /// <param name="docId">Идентификатор документа</param>
        /// <param name="repId">Идентификатор репозитария, в котором лежит документ (если null, то по умолчанию)</param>
        /// <returns>Документ в HTML</returns>
        public string GetDocumentHtml(int docId, string repId)
        {
            _checkUri();
            byte[] res = m_Web.DownloadData(_corrUri(string.Format("{0}Oper=GetDocHtml&Id={1}{2}", m_UriRest, docId, DocumentoryHelper.GetUrlParam("Rep", repId))));
            if (res == null) return null;
            _checkResult(res);
            return Encoding.UTF8.GetString(res);
        }

        /// <summary>
        /// Получить изменения в документе
        /// </summary>
        /// <param name="docId">Идентификатор текущего документа</param>
        /// <param name="repId">Идентификатор репозитария, здесь лежит текущий документ (если null, то по умолчанию)</param>
        /// <returns>Коллекция изменений</returns>
        public List<DocChanges> GetDocumentChanges(int docId, string repId)
        {
            _checkUri();
            byte[] res = m_Web.DownloadData(_corrUri(string.Format("{0}Oper=GetDocChanges&Id={1}{2}", m_UriRest, docId, DocumentoryHelper.GetUrlParam("Rep", repId))));
            if (res == null) return null;
            _checkResult(res);
            return DocChanges.DeserializeList(MiscHelper.DecodeStringUtf8(res, 0, -1));
        }

        /// <summary>
        /// Удалить документ из хранилища
        /// </summary>
        /// <param name="docId">Идентификатор документа</param>
        /// <param name="repId">Идентификатор репозитария, в котором лежит документ (если null, то по умолчанию)</param>
        /// <returns>Результат выполнения</returns>
        public bool RemoveDocument(int docId, string repId)
        {
            _checkUri();
            byte[] res = m_Web.DownloadData(_corrUri(string.Format("{0}Oper=RemoveDoc&Id={1}{2}", m_UriRest, docId, DocumentoryHelper.GetUrlParam("Rep", repId))));
            if (res == null) return false;
            _checkResult(res);
            // Anything but the exact reply "true" gives false.
            return Encoding.UTF8.GetString(res) == "true";
        }

        /// <summary>
        /// Записать атрибут в документ
        /// </summary>
        /// <param name="docId">Идентификатор документа</param>
        /// <param name="repId">Идентификатор репозитария, в котором лежит документ (если null, то по умолчанию)</param>
        /// <param name="attrName">Имя атрибута (если не указано, то будет записан вектор)</param>
        /// <param name="attrValue">Значение атрибута</param>
        public void WriteDocumentAttr(int docId, string repId, string attrName, string attrValue)
        {
            _checkUri();
            // Sent as a GET request with the name and value in the query string. The reply is only
            // checked for an error.
            byte[] res = m_Web.DownloadData(_corrUri(string.Format(
                "{0}Oper=WriteDocAttr&Id={1}{2}{3}{4}", m_UriRest, docId, 
                DocumentoryHelper.GetUrlParam("Rep", repId), DocumentoryHelper.GetUrlParam("Nam", attrName), 
                DocumentoryHelper.GetUrlParam("Val", attrValue))));
            if (res == null) return;
            _checkResult(res);
        }

        /// <summary>
        /// Получить сущности, для которых есть ссылки с указанным написанием
        /// </summary>
        /// <param name="spellingId">Идентификатор написания (в общем случае, не null)</param>
        /// <returns>Коллекция сущностей</returns>
        public List<LawStorageObject> GetObjects(string spellingId)
        {
            _checkUri();
            byte[] res = m_Web.DownloadData(_corrUri(string.Format("{0}Oper=GetObjects{1}", m_UriRest, DocumentoryHelper.GetUrlParam("Id", spellingId))));
            if (res == null) return null;
            _checkResult(res);
            return LawStorageObject.DeserializeList(res);
        }

        /// <summary>
        /// Получить корректирующую информацию для типов актов (Кодекс, Закон, Указ и т.п.)
        /// </summary>
        /// <returns>Строка с корректирующими данными или null, если не поддержано</returns>
        public string GetCorrectionData()
        {
            _checkUri();
            byte[] res = m_Web.DownloadData(_corrUri(string.Format("{0}Oper=GetCorrectionData", m_UriRest)));
            if (res == null) return null;
            _checkResult(res);
            return Encoding.UTF8.GetString(res);
        }

        /// <summary>
        /// Обновить корректирующую информацию для типов актов (Кодекс, Закон, Указ и т.п.)
        /// </summary>
        /// <param name="data">Новая версия данных</param>
        public void PutCorrectionData(string data)
        {
            _checkUri();
            byte[] res = m_Web.UploadData(_corrUri(m_UriRest + "Oper=PutCorrectionData"), data == null ? null : Encoding.UTF8.GetBytes(data));
            _checkResult(res);
        }

        /// <summary>
        /// Получить список файлов индекса (кэша для онтологии) - только для безконтрольного сервиса
        /// </summary>
        public List<string> GetIndexFiles()
        {
            _checkUri();
            byte[] res = m_Web.DownloadData(_corrUri(string.Format("{0}Oper=GetIndexFiles", m_UriRest)));
            if (res == null) return null;
            _checkResult(res);
            string str = Encoding.UTF8.GetString(res);
            // An empty reply gives a list holding one empty string, not an empty list.
            return new List<string>(str.Split(';'));
        }

        /// <summary>
        /// Получить файл индекса (кэша для онтологии) - только для безконтрольного сервиса
        /// </summary>
        public byte[] GetIndexFile(string name)
        {
            _checkUri();
            // The name goes into the query as given, without GetUrlParam.
            byte[] res = m_Web.DownloadData(_corrUri(string.Format("{0}Oper=GetIndexFile&Name={1}", m_UriRest, name)));
            if (res == null) return null;
            _checkResult(res);
            // Names over nine characters of the form "doc*.dat" come back raw and everything else
            // is gunzipped. "doc123.dat" (10 characters) is returned as is; "doc.dat" is
            // decompressed.
            if (name.Length > 9 && name.StartsWith("doc", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".dat", StringComparison.OrdinalIgnoreCase))
                return res;
            return ArchiveHelper.DecompressGZip(res);
        }

        /// <summary>
        /// То, что нужно для IDisposable
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Получить информацию об обработанных документах (актуально для закрытой системы!) 
        /// </summary>
        /// <param name="id0">Начиная с какого числа получать (вверх)</param>
        /// <param name="maxLen">Максимальное количество возвращаемых элементов</param>
        /// <returns>Коллекция из пар ID-Заголовок</returns>
        public List<LoadedDocInfo> GetLoadedDocumentsInfo(int id0, int maxLen)
        {
            _checkUri();
            byte[] res = m_Web.DownloadData(_corrUri(string.Format("{0}Oper=GetLoadedDocInfo&Id={1}&Count={2}", m_UriRest, id0, maxLen)));
            if (res == null) return null;
            _checkResult(res);
            return LoadedDocInfo.Deserialize(res);
        }

        /// <summary>
        /// Выполнить поиск терминов по параметрам
        /// </summary>
        /// <param name="data">Данные поиска</param>
        public void SearchTermins(LawTerminSearchData data)
        {
            _checkUri();
            string item = data.Serialize(false);
            byte[] newdat = Encoding.UTF8.GetBytes(item);
            byte[] res = m_Web.UploadData(_corrUri(string.Format("{0}Oper=SearchTermins", m_UriRest)), newdat);
            if (res == null) throw new Exception("Unexpected null result from server");
            _checkResult(res);
            LawTerminSearchData res2 = new LawTerminSearchData();
            res2.Deserialize(Encoding.UTF8.GetString(res));
            // The found terms replace the previous contents of the caller's list. The rest of the
            // caller's object keeps its request values.
            data.Termins.Clear();
            data.Termins.AddRange(res2.Termins);
        }

        /// <summary>
        /// Получить термины документа
        /// </summary>
        /// <param name="docId">Идентификатор документа</param>
        /// <param name="repId">Идентификатор репозитария, в котором лежит документ (если null, то по умолчанию)</param>
        /// <returns>Термины документа или пусто</returns>
        public List<LawTermin> GetDocumentTermins(int docId, string repId)
        {
            _checkUri();
            byte[] res = m_Web.DownloadData(_corrUri(string.Format("{0}Oper=GetDocTermins&Id={1}{2}", m_UriRest, docId, DocumentoryHelper.GetUrlParam("Rep", repId))));
            if (res == null) return null;
            _checkResult(res);
            LawTerminSearchData res2 = new LawTerminSearchData();
            res2.Deserialize(Encoding.UTF8.GetString(res));
            return res2.Termins;
        }

        /// <summary>
        /// Сформировать опись найденных документов (при этом только задаются идентификаторы, без дополнительной информации, которую необходимо получить отдельно)
        /// </summary>
        /// <param name="terminId">Идентификатор термина</param>
        /// <param name="pageIndex">Номер страницы с 0</param>
        /// <param name="maxCount">Количество документов на странице</param>
        public SearchResult GetTerminDocuments(int terminId, int pageIndex, int maxCount)
        {
            _checkUri();
            // Unlike the other search, the request parameters are not attached to the result.
            byte[] res = m_Web.DownloadData(_corrUri(string.Format("{0}Oper=GetTerminDocs&Termin={1}&Page={2}&Max={3}", m_UriRest, terminId, pageIndex, maxCount)));
            if (res == null) throw new Exception("Unexpected null result from server");
            _checkResult(res);
            SearchResult sr = new SearchResult();
            sr.Deserialize(res);
            foreach (SearchDocument s in sr.Docs)
            {
                if (s.Uri != null && !s.Uri.StartsWith("http"))
                    s.Uri = string.Format("{0}Oper=GetDocHtml&Id={1}{2}", m_UriRest, s.Doc.Id, DocumentoryHelper.GetUrlParam("Rep", s.Doc.RepId));
            }
            return sr;
        }

        /// <summary>
        /// Same tri-state cache as the law storage flag: set to 0 before asking, so a failure is
        /// cached as false.
        /// </summary>
        int m_SupportLawTerminStorage = -1;

        /// <summary>
        /// Поддержано хранилище терминов
        /// </summary>
        public bool SupportLawTerminStorage
        {
            get
            {
                if (m_SupportLawTerminStorage >= 0)
                    return m_SupportLawTerminStorage > 0;
                m_SupportLawTerminStorage = 0;
                try
                {
                    _checkUri();
                    string res = m_Web.DownloadString(_corrUri(m_UriRest + "Oper=SupportLawTerminStorage"));
                    m_SupportLawTerminStorage = (res == "true" ? 1 : 0);
                }
                catch (Exception)
                {
                }
                return m_SupportLawTerminStorage > 0;
            }
            set
            {
            }
        }

    }
}
