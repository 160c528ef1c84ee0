namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Найденный документ
    /// </summary>
    public class SearchDocument
    {
        /// <summary>
        /// Документ (реквизиты, Id и RepId в хранилище)
        /// </summary>
        public Dratalix.Npa.Doc.Document Doc;
        /// <summary>
        /// Ссылка на документ
        /// </summary>
        public string Uri;
    }
}
