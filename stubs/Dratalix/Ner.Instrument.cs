// Stand-in for the text-analysis engine that 003_Dratalix is built on (Dratalix.Ner.Instrument: structure of normative acts); not rebuilt here.
// Only the members that 003 and 007 call. Members whose bodies throw NotImplementedException are
// still to be written.
using System;
using System.Collections.Generic;

namespace Dratalix.Ner.Instrument
{
    public class InstrumentAnalyzer : Analyzer
    {
        public const string ANALYZER_NAME = "INSTRUMENT";

        public static void Initialize() => throw new NotImplementedException();
    }

    public enum InstrumentKind
    {
        Undefined,
        Document,
        InternalDocument,
        Head,
        Content,
        Tail,
        Name,
        Typ,
        Number,
        CaseNumber,
        Date,
        Place,
        Approved,
        DocReference,
        Editions,
        Directive,
        Keyword,
        Comment,
        Preamble,
        DocPart,
        Section,
        Subsection,
        Chapter,
        Paragraph,
        Subparagraph,
        Clause,
        ClausePart,
        Item,
        Subitem,
        Indention,
        Notice,
        Index,
        IndexItem,
        Table,
        Appendix,
    }

    /// <summary>
    /// Element of the structure of a normative act
    /// </summary>
    public class InstrumentBlockReferent : Referent
    {
        public InstrumentBlockReferent(string typeName = null) : base(typeName)
        {
        }

        public InstrumentKind Kind { get; set; }
        public int Number { get; set; }
        public int SubNumber { get; set; }
        public int SubNumber2 { get; set; }
        public int SubNumber3 { get; set; }
        public int MinNumber { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Entity that the element stands for (place, approving act ...)
        /// </summary>
        public Referent Ref { get; set; }
        public bool IsExpired { get; set; }
        public List<InstrumentBlockReferent> Children { get; set; } = new List<InstrumentBlockReferent>();
    }

    /// <summary>
    /// Normative act as a whole
    /// </summary>
    public class InstrumentReferent : InstrumentBlockReferent
    {
        public string Typ { get; set; }
    }
}

namespace Dratalix.Ner.Instrument.Internal
{
    /// <summary>
    /// Fragment of the structure of an act
    /// </summary>
    public class FragToken : MetaToken
    {
        public FragToken(Token begin, Token end) : base(begin, end)
        {
        }

        public List<Referent> Referents { get; set; } = new List<Referent>();

        public InstrumentBlockReferent _CreateReferent(object arg1, object arg2) => throw new NotImplementedException();
        public static FragToken _createEditions(Token t) => throw new NotImplementedException();
    }

    /// <summary>
    /// Line of an act with its number and type
    /// </summary>
    public class InstrToken1 : MetaToken
    {
        public enum Types
        {
            Section,
            Subsection,
            Chapter,
            Paragraph,
            Subparagraph,
            Clause,
            Notice,
            Appendix,
        }

        public Types Typ { get; set; }
        public List<string> Numbers { get; set; } = new List<string>();
        public Token NumBeginToken { get; set; }
        public Token NumEndToken { get; set; }
        public bool AllUpper { get; set; }

        public static InstrToken1 Parse(Token t, bool ignoreDirectives, object arg2 = null, int lev = 0, object arg4 = null, bool arg5 = false, int maxChar = 0) => throw new NotImplementedException();
    }

    public static class NumberingHelper
    {
        /// <summary>
        /// Difference of the numbers of two lines (1 when next follows prev)
        /// </summary>
        public static int CalcDelta(InstrToken1 prev, InstrToken1 next, bool canSubNumbers) => throw new NotImplementedException();
        public static void CreateNumber(FragToken res, InstrToken1 itok) => throw new NotImplementedException();
    }
}
