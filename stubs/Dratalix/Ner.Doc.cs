// Stand-in for the text-analysis engine that Dratalix is built on (Dratalix.Ner.Doc: blocks of documents, beside Dratalix's own Ner/Doc files); not rebuilt here.
// Only the members that Dratalix and MILENEX.Logic.Core call. The analyzer finds nothing (its
// Initialize registers nothing) and the helpers answer "nothing found".
using System.Collections.Generic;
using Dratalix.Ner.Core;
using Dratalix.Ner.Doc.Internal;

namespace Dratalix.Ner.Doc
{
    public class DocAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }

    /// <summary>Block of a document (chapter, clause, appendix ...)</summary>
    public class BlockReferent : Referent
    {
        public BlockKind Kind { get; set; }
        public BlockAddKind AddKind { get; set; }
        public DocumentKind DocKind { get; set; }
        public string Number { get; set; }
        public string NormalNumber { get; set; }
        public string SecNumber { get; set; }
        public string SecNormalNumber { get; set; }
        public string Name { get; set; }
        public bool IsExpired { get; set; }
    }

    /// <summary>Fragment of a document</summary>
    public class FragmentReferent : Referent
    {
    }
}

namespace Dratalix.Ner.Doc.Internal
{
    public enum DocumentKind { Undefined, Decree, Justice }

    public enum BlockKind
    {
        Undefined,
        Document,
        Docpart,
        Preamble,
        Section,
        Subsection,
        Chapter,
        Paragraph,
        Subparagraph,
        Clause,
        Clausepart,
        Item,
        Subitem,
        Indention,
        Notice,
        Index,
        Appendix,
    }

    public enum BlockAddKind
    {
        Undefined,
        Master,
        Slave,
        Version,
        Annotation,
        Introduction,
        Conclusion,
        Bibliography,
        Listhead,
        Listchapter,
        Listitem,
    }

    public enum FragmentKind { Undefined, Text, Number, Doctyp, Blocktyp, Approved, DocReference, Comment, Editions }

    public enum LineKind { Undefined, StartOfDoc, StartOfBlock }

    /// <summary>Fragment of a block</summary>
    class FragToken : MetaToken
    {
        public FragToken(Token begin, Token end) : base(begin, end) { }

        public FragmentKind Typ { get; set; }
        public BlockKind BKind { get; set; }
        public NumToken Num { get; set; }
        public string Value { get; set; }
        public bool IsExpired { get; set; }
        public List<Referent> Refs { get; set; } = new List<Referent>();
        public List<FragToken> Children { get; set; } = new List<FragToken>();

        public FragmentReferent Register(AnalyzerData ad) => null;
        public Dratalix.Ner.Instrument.InstrumentBlockReferent RegisterAsInstrument(AnalyzerData ad, BlockToken block) => null;
    }

    /// <summary>Line of a document with its fragments</summary>
    class LineToken : MetaToken
    {
        public LineKind Kind { get; set; }
        public BlockKind BKind { get; set; }
        public BlockAddKind BAKind { get; set; }
        public List<FragToken> Frags { get; set; } = new List<FragToken>();
        public FragToken PossibleName { get; set; }
        public bool FragsOnBeginning { get; set; }
        public int Words { get; set; }
        public int Verbs { get; set; }
        public bool IsApp { get; set; }
        public bool IsDocpart { get; set; }
        public object AppendixTo { get; set; }
        public BlockToken RealBlock { get; set; }
    }

    /// <summary>Number of a block ("1.2.3")</summary>
    public class NumToken : MetaToken
    {
        public string Normal { get; set; }
        public List<NumTokenItem> Nums { get; set; } = new List<NumTokenItem>();
    }

    public class NumTokenItem
    {
        public List<NumTokenValue> Vals { get; set; } = new List<NumTokenValue>();
    }

    public class NumTokenValue
    {
        public int ToInt() => 0;
    }

    static class FragHelper
    {
        /// <summary>Note that the text has expired ("утратил силу"), or null</summary>
        public static MetaToken IsExpired(Token t) => null;
    }

    static class HeadHelper
    {
        public static void AnalyzeHead(List<LineToken> lines, BlockToken block) { }
        public static void AnalyzeTail(BlockToken block, List<LineToken> lines) { }
    }

    static class StructHelper
    {
        public static void ProcessMainBody(BlockToken block, List<LineToken> lines) { }
    }
}
