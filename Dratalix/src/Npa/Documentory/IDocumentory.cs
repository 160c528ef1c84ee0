using System.Collections.Generic;

namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Хранилище документов (реализуется DocumentoryRestClient)
    /// </summary>
    public interface IDocumentory
    {
        /// <summary>
        /// Дополнить сведения о документах (цели ссылок, URI) по хранилищу
        /// </summary>
        void GetDocumentsInfo(List<DocumentInfo> docs);
        /// <summary>
        /// Получить структуру разделов документа
        /// </summary>
        Dratalix.Npa.Doc.DocPart GetDocumentStructure(int docId, string repId);
    }
}
