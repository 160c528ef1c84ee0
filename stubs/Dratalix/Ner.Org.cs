// Stand-in for the text-analysis engine that Dratalix is built on (Dratalix.Ner.Org: organizations); not rebuilt here.
// Only the members that Dratalix and MILENEX.Logic.Core call. The analyzer finds nothing (its
// Initialize registers nothing) and the helpers answer "nothing found".
using System.Collections.Generic;

namespace Dratalix.Ner.Org
{
    public class OrganizationAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }

    public class OrganizationReferent : Referent
    {
        public const string ATTR_GEO = "GEO";

        public List<string> Names { get; set; } = new List<string>();
        public string Number { get; set; }
        /// <summary>Higher organization</summary>
        public OrganizationReferent Higher { get; set; }
    }
}

namespace Dratalix.Ner.Org.Internal
{
    /// <summary>Type of an organization ("министерство", "ООО" ...)</summary>
    public class OrgItemTypeToken : MetaToken
    {
        public static OrgItemTypeToken TryAttach(Token t, bool canBeFirstLetterLower) => null;
    }
}
