namespace Dratalix.Npa.Doc
{
    /// <summary>
    /// Тип элемента структуры документа
    /// </summary>
    public enum DocPartTyp
    {
        Undefined,
        Document,
        Subdocument,
        Name,
        /// <summary>
        /// Второе наименование (когда первого нет, берется оно)
        /// </summary>
        Name2,
        Preamble,
        Content,
        Docpart,
        Part,
        Section,
        Subsection,
        Chapter,
        Paragraph,
        Subparagraph,
        Clause,
        Item,
        Subitem,
        Indention,
        Notice,
        Footnote,
        Appendix,
    }
}
