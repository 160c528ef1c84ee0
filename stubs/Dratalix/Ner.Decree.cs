// Stand-in for the text-analysis engine that Dratalix is built on (Dratalix.Ner.Decree: references to normative acts, their parts and changes); not rebuilt here.
// Only the members that Dratalix and MILENEX.Logic.Core call. The analyzer finds nothing (its
// Initialize registers nothing) and the helpers answer "nothing found".
using System;
using System.Collections.Generic;
using Dratalix.Ner.Core;

namespace Dratalix.Ner.Decree
{
    public class DecreeAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }

    public enum DecreeKind { Undefined, Kodex, Contract, Program, Publisher }

    /// <summary>Normative act (its type, number, date, name ...)</summary>
    public class DecreeReferent : Referent
    {
        public const string ATTR_NAME = "NAME";
        public const string ATTR_NUMBER = "NUMBER";
        public const string ATTR_DATE = "DATE";
        public const string ATTR_SOURCE = "SOURCE";
        public const string ATTR_GEO = "GEO";

        public string Typ { get; set; }
        /// <summary>Type as it is written</summary>
        public string Typ0 { get; set; }
        public DecreeKind Kind { get; set; }
        public string Number { get; set; }
        public DateTime? Date { get; set; }
        public string Name { get; set; }
        public bool IsLaw { get; set; }
    }

    /// <summary>Part of a normative act (article, clause, item ...)</summary>
    public class DecreePartReferent : Referent
    {
        public DecreeReferent Owner { get; set; }
        public string Part { get; set; }
        public string Clause { get; set; }
        public string Subprogram { get; set; }
        public string Name { get; set; }
    }

    public enum DecreeChangeKind { Undefined, Container, Expire, New, Append }

    /// <summary>Change of a normative act or its part</summary>
    public class DecreeChangeReferent : Referent
    {
        /// <summary>What is changed (DecreeReferent or DecreePartReferent)</summary>
        public List<Referent> Owners { get; set; } = new List<Referent>();
        public DecreeChangeKind Kind { get; set; }
        /// <summary>Changes inside a Container</summary>
        public List<DecreeChangeReferent> Children { get; set; } = new List<DecreeChangeReferent>();
        /// <summary>The name of the owner is changed</summary>
        public bool IsOwnerName { get; set; }
        public DecreeChangeValueReferent Value { get; set; }
    }

    public enum DecreeChangeValueKind { Undefined, Text }

    /// <summary>Value of a change (new wording, new items ...)</summary>
    public class DecreeChangeValueReferent : Referent
    {
        public DecreeChangeValueKind Kind { get; set; }
        public List<string> NewItems { get; set; } = new List<string>();
    }
}

namespace Dratalix.Ner.Decree.Internal
{
    /// <summary>Element of a reference to a normative act (type, number ...)</summary>
    public class DecreeToken : MetaToken
    {
        public enum ItemType { Typ, Number }

        public ItemType Typ { get; set; }
        public string Value { get; set; }

        public static DecreeToken TryAttach(Token t, DecreeToken prev, bool mustBeDocument) => null;
        public static DecreeToken TryAttachName(Token t, string typ, bool veryProbable, bool mustBeDocument) => null;
        /// <summary>End of a keyword of an act type starting at t, or null</summary>
        public static Token IsKeyword(Token t, bool inclPart) => null;
    }

    /// <summary>Reference to a part of an act ("часть 2", "пункт 3" ...)</summary>
    public class PartToken : MetaToken
    {
        public enum ItemType { Part }

        public ItemType Typ { get; set; }
        public List<NumberToken> Values { get; set; } = new List<NumberToken>();

        public static PartToken TryAttach(Token t) => null;
        /// <summary>Number written with letters, digits or roman digits</summary>
        public static int GetNumber(string str) => int.TryParse(str, out int n) ? n : 0;
    }
}

namespace Dratalix.Ner.DecreeChange.Internal { internal static class NamespaceHolder { } }
