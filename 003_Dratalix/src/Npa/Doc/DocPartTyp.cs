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
