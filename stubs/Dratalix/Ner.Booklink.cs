// Stand-in for the text-analysis engine that 003_Dratalix is built on (Dratalix.Ner.Booklink: bibliographic links); not rebuilt here.
// Only the members that 003 and 007 call. Members whose bodies throw NotImplementedException are
// still to be written.
using System;

namespace Dratalix.Ner.Booklink
{
    public class BookLinkAnalyzer : Analyzer
    {
        public static void Initialize() => throw new NotImplementedException();
    }
}

namespace Dratalix.Ner.Booklink.Internal
{
    /// <summary>Keeps the namespace that 003's using lines name.</summary>
    internal static class NamespaceHolder
    {
    }
}
