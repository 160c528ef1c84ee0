// Stand-in for the text-analysis engine that 003_Dratalix is built on (Dratalix.Ner.Geo: countries, regions, cities); not rebuilt here.
// Only the members that 003 and 007 call. The analyzer finds nothing (its
// Initialize registers nothing) and the helpers answer "nothing found".
using System;

namespace Dratalix.Ner.Geo
{
    public class GeoAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }

    public class GeoReferent : Referent
    {
        public bool IsState { get; set; }
        /// <summary>
        /// Two-letter country code
        /// </summary>
        public string Alpha2 { get; set; }
    }
}

namespace Dratalix.Ner.Geo.Internal
{
    /// <summary>Keeps the namespace that 003's using lines name.</summary>
    internal static class NamespaceHolder
    {
    }
}
