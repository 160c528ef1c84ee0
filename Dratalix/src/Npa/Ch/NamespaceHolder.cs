namespace Dratalix.Npa.Ch
{
    /// <summary>Keeps the namespace that ConstructorResultData.cs imports; nothing in it is used.</summary>
    internal static class NamespaceHolder
    {
    }
}
