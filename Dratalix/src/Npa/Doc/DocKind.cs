namespace Dratalix.Npa.Doc
{
    /// <summary>
    /// Вид документа (вычисляется из его типа, Document.Kind)
    /// </summary>
    public enum DocKind
    {
        Undefined,
        Constitution,
        Law,
        Justice,
        Contract,
        Project,
    }
}
