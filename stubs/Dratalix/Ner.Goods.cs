// Stand-in for the text-analysis engine that Dratalix is built on (Dratalix.Ner.Goods: goods and their attributes); not rebuilt here.
// Only the members that Dratalix and MILENEX.Logic.Core call. The analyzer finds nothing (its
// Initialize registers nothing) and the helpers answer "nothing found".
using System.Collections.Generic;
using Dratalix.Ner.Core;

namespace Dratalix.Ner.Goods
{
    public class GoodsAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }

    public class GoodReferent : Referent
    {
    }

    public enum GoodAttrType { Undefined, Keyword, Character, Proper, Model, Numeric, Referent }

    /// <summary>Attribute of a good (keyword, characteristic, model ...)</summary>
    public class GoodAttributeReferent : Referent
    {
        public const string ATTR_NAME = "NAME";
        public const string ATTR_VALUE = "VALUE";
        public const string ATTR_ALTVALUE = "ALTVALUE";
        public const string ATTR_UNIT = "UNIT";

        public GoodAttrType Typ { get; set; }
        public List<string> Values => GetStringValues(ATTR_VALUE);
        /// <summary>Entity for the Referent type</summary>
        public Referent Ref { get; set; }
        public List<ExtOntologyItem> OntologyItems { get; set; }
    }
}
