// Stand-in for the text-analysis engine that 003_Dratalix is built on (Dratalix.Ner.Date: dates); not rebuilt here.
// Only the members that 003 and 007 call. The analyzer finds nothing (its
// Initialize registers nothing) and the helpers answer "nothing found".
using System;

namespace Dratalix.Ner.Date
{
    public class DateAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }

    /// <summary>
    /// Date (parts that are not known are 0)
    /// </summary>
    public class DateReferent : Referent
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
    }

    /// <summary>
    /// Date range
    /// </summary>
    public class DateRangeReferent : Referent
    {
        public DateReferent DateFrom { get; set; }
        public DateReferent DateTo { get; set; }
    }
}

namespace Dratalix.Ner.Date.Internal
{
    /// <summary>Keeps the namespace that 003's using lines name.</summary>
    internal static class NamespaceHolder
    {
    }
}
