// Stand-in for the text-analysis engine that 003_Dratalix is built on (Dratalix.Ner.Definition: definitions of terms); not rebuilt here.
// Only the members that 003 and 007 call. The analyzer finds nothing (its
// Initialize registers nothing) and the helpers answer "nothing found".
using System;

namespace Dratalix.Ner.Definition
{
    public class DefinitionAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }
}

namespace Dratalix.Ner.Definition.Internal
{
    /// <summary>Keeps the namespace that 003's using lines name.</summary>
    internal static class NamespaceHolder
    {
    }
}
