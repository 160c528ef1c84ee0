// Stand-in for the text-analysis engine that Dratalix is built on (Dratalix.Ner.Person: persons and their properties); not rebuilt here.
// Only the members that Dratalix and MILENEX.Logic.Core call. The analyzer finds nothing (its
// Initialize registers nothing) and the helpers answer "nothing found".
using System;
using System.Collections.Generic;
using Dratalix.Morph;

namespace Dratalix.Ner.Person
{
    public class PersonAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }

    public class PersonReferent : Referent
    {
        public const string ATTR_LASTNAME = "LASTNAME";
    }

    /// <summary>Property of a person (post, role ...)</summary>
    public class PersonPropertyReferent : Referent
    {
        public const string ATTR_REF = "REF";

        public Referent ParentReferent { get; set; }
    }
}

namespace Dratalix.Ner.Person.Internal
{
    /// <summary>Part of a person name (surname, name, initial ...)</summary>
    public class PersonItemToken : MetaToken
    {
        public enum ItemType { Value, Initial }

        [Flags]
        public enum ParseAttr { No = 0 }

        /// <summary>Morphological variants of a name part</summary>
        public class MorphPersonItem
        {
            public List<MorphPersonItemVariant> Vars { get; set; } = new List<MorphPersonItemVariant>();
        }

        public class MorphPersonItemVariant
        {
            public string Value { get; set; }
            public MorphCase Case { get; set; }
        }

        public ItemType Typ { get; set; }
        public string Value { get; set; }
        public MorphPersonItem Lastname { get; set; }

        public static List<PersonItemToken> TryAttachList(Token t, ParseAttr attrs, int maxCount) => null;
    }
}
