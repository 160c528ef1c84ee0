// Stand-in for the text-analysis engine that 003_Dratalix is built on (Dratalix.Ner.Denomination: denominations); not rebuilt here.
// Only the members that 003 and 007 call. Members whose bodies throw NotImplementedException are
// still to be written.
using System;

namespace Dratalix.Ner.Denomination
{
    public class DenominationAnalyzer : Analyzer
    {
        public static void Initialize() => throw new NotImplementedException();
    }
}

namespace Dratalix.Ner.Denomination.Internal
{
    /// <summary>Keeps the namespace that 003's using lines name.</summary>
    internal static class NamespaceHolder
    {
    }
}
