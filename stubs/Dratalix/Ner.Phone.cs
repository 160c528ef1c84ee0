// Stand-in for the text-analysis engine that 003_Dratalix is built on (Dratalix.Ner.Phone: phone numbers); not rebuilt here.
// Only the members that 003 and 007 call. The analyzer finds nothing (its
// Initialize registers nothing) and the helpers answer "nothing found".
using System;

namespace Dratalix.Ner.Phone
{
    public class PhoneAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }

    public class PhoneReferent : Referent
    {
    }
}

namespace Dratalix.Ner.Phone.Internal
{
    /// <summary>Keeps the namespace that 003's using lines name.</summary>
    internal static class NamespaceHolder
    {
    }
}
