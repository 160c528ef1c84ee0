// Stand-in for the text-analysis engine that 003_Dratalix is built on (Dratalix.Ner.Keyword: keywords and annotations); not rebuilt here.
// Only the members that 003 and 007 call. The analyzer finds nothing (its
// Initialize registers nothing) and the helpers answer "nothing found".
using System;

namespace Dratalix.Ner.Keyword
{
    public class KeywordAnalyzer : Analyzer
    {
        public static int AnnotationMaxSentences { get; set; }

        public static void Initialize() { }
    }

    public enum KeywordType
    {
        Undefined,
        Referent,
        Annotation,
    }

    public class KeywordReferent : Referent
    {
        public KeywordType Typ { get; set; }
    }
}

namespace Dratalix.Ner.Keyword.Internal
{
    /// <summary>Keeps the namespace that 003's using lines name.</summary>
    internal static class NamespaceHolder
    {
    }
}
