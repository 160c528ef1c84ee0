// Stand-in for the text-analysis engine that Dratalix is built on (Dratalix.Ner.Measure: measures and units); not rebuilt here.
// Only the members that Dratalix and MILENEX.Logic.Core call. The analyzer finds nothing (its
// Initialize registers nothing) and the helpers answer "nothing found".
using System;
using System.Collections.Generic;
using Dratalix.Ner.Core;

namespace Dratalix.Ner.Measure
{
    public class MeasureAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }

    public enum MeasureKind { Undefined, Time, Weight, Volume }

    public class MeasureReferent : Referent
    {
        public MeasureKind Kind { get; set; }
        public List<Referent> Units { get; set; } = new List<Referent>();
    }
}

namespace Dratalix.Ner.Measure.Internal
{
    [Flags]
    public enum NumberWithUnitParseAttr { No = 0 }

    /// <summary>Numbers with their units</summary>
    public class NumbersWithUnitToken : MetaToken
    {
        public List<UnitToken> Units { get; set; } = new List<UnitToken>();

        public static NumbersWithUnitToken TryParse(Token t, object addUnits, NumberWithUnitParseAttr attrs) => null;
    }
}
