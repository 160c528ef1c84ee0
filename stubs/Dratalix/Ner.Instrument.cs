// Stand-in for the text-analysis engine that Dratalix is built on (Dratalix.Ner.Instrument:
// structure of normative acts); not rebuilt here. Only the members that Dratalix and MILENEX.Logic.Core call. The
// analyzer finds no headings, names, dates or requisites: for a text of two or more paragraphs it
// gives one InstrumentReferent over the whole text with one block per paragraph (a line of text).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratalix.Ner.Instrument
{
    public class InstrumentAnalyzer : Analyzer
    {
        public const string ANALYZER_NAME = "INSTRUMENT";

        public override string Name => ANALYZER_NAME;

        /// <summary>Nothing is registered: CreateSpecificProcessor("INSTRUMENT") knows this analyzer anyway</summary>
        public static void Initialize() { }

        /// <summary>
        /// One InstrumentReferent over the text, one block per paragraph: a Clause carrying its
        /// number when the paragraph opens with one ("1.", "2)", "1.2."), with a Number block and a
        /// Content block for the rest; else a Content block
        /// </summary>
        public override void Process(AnalysisKit kit)
        {
            List<Token> begins = new List<Token>();
            for (Token t = kit.FirstToken; t != null; t = t.Next)
                if (t.Previous == null || t.IsNewlineBefore)
                    begins.Add(t);
            if (begins.Count < 2)
                return;
            InstrumentReferent doc = new InstrumentReferent();
            Token last = begins[0];
            foreach (Token b in begins)
            {
                Token e = b;
                for (; e.Next != null && !e.Next.IsNewlineBefore; e = e.Next) ;
                last = e;
                InstrumentBlockReferent blk = new InstrumentBlockReferent() { Kind = InstrumentKind.Content };
                List<int> nums = new List<int>();
                Token ne = null;
                for (Token t = b; ; t = t.Next.Next)
                {
                    if (!(t is NumberToken) || (t as NumberToken).IntValue == null || t == e || t.IsWhitespaceAfter || nums.Count == 4)
                    {
                        nums.Clear();
                        break;
                    }
                    nums.Add((t as NumberToken).IntValue.Value);
                    if (t.Next.IsChar('.') && t.Next != e && !t.Next.IsWhitespaceAfter && t.Next.Next is NumberToken)
                        continue;
                    if (t.Next.IsChar('.') || t.Next.IsChar(')'))
                        ne = t.Next;
                    else
                        nums.Clear();
                    break;
                }
                if (ne != null)
                {
                    blk.Kind = InstrumentKind.Clause;
                    blk.Number = nums[0];
                    blk.SubNumber = nums.Count > 1 ? nums[1] : 0;
                    blk.SubNumber2 = nums.Count > 2 ? nums[2] : 0;
                    blk.SubNumber3 = nums.Count > 3 ? nums[3] : 0;
                    InstrumentBlockReferent num = new InstrumentBlockReferent() { Kind = InstrumentKind.Number, Value = string.Join(".", nums) };
                    num.AddOccurenceOfRefTok(new ReferentToken(num, b, ne, kit));
                    blk.AddSlot("CHILD", num, false);
                    if (ne != e)
                    {
                        InstrumentBlockReferent con = new InstrumentBlockReferent() { Kind = InstrumentKind.Content };
                        con.AddOccurenceOfRefTok(new ReferentToken(con, ne.Next, e, kit));
                        blk.AddSlot("CHILD", con, false);
                    }
                }
                blk.AddOccurenceOfRefTok(new ReferentToken(blk, b, e, kit));
                doc.AddSlot("CHILD", blk, false);
            }
            doc.AddOccurenceOfRefTok(new ReferentToken(doc, begins[0], last, kit));
            kit.Entities.Add(doc);
        }
    }

    public enum InstrumentKind
    {
        Undefined, Document, InternalDocument, Head, Content, Tail, Name, Typ, Number, CaseNumber, Date, Place, Approved,
        DocReference, Editions, Directive, Keyword, Comment, Preamble, DocPart, Section, Subsection, Chapter, Paragraph,
        Subparagraph, Clause, ClausePart, Item, Subitem, Indention, Notice, Index, IndexItem, Table, Appendix,
    }

    /// <summary>Element of the structure of a normative act; its properties are its slots, the children its CHILD slots</summary>
    public class InstrumentBlockReferent : Referent
    {
        public InstrumentBlockReferent(string typeName = null) : base(typeName) { }

        public InstrumentKind Kind
        {
            get { return Enum.TryParse(GetStringValue("KIND"), out InstrumentKind k) ? k : InstrumentKind.Undefined; }
            set { AddSlot("KIND", value == InstrumentKind.Undefined ? null : value.ToString(), true); }
        }
        public int Number { get { return GetIntValue("NUMBER"); } set { AddSlot("NUMBER", value == 0 ? null : (object)value, true); } }
        public int SubNumber { get { return GetIntValue("SUBNUMBER"); } set { AddSlot("SUBNUMBER", value == 0 ? null : (object)value, true); } }
        public int SubNumber2 { get { return GetIntValue("SUBNUMBER2"); } set { AddSlot("SUBNUMBER2", value == 0 ? null : (object)value, true); } }
        public int SubNumber3 { get { return GetIntValue("SUBNUMBER3"); } set { AddSlot("SUBNUMBER3", value == 0 ? null : (object)value, true); } }
        public int MinNumber { get { return GetIntValue("MINNUMBER"); } set { AddSlot("MINNUMBER", value == 0 ? null : (object)value, true); } }
        public string Name { get { return GetStringValue("NAME"); } set { AddSlot("NAME", value, true); } }
        public string Value { get { return GetStringValue("VALUE"); } set { AddSlot("VALUE", value, true); } }
        /// <summary>Entity that the element stands for (place, approving act ...)</summary>
        public Referent Ref { get { return GetSlotValue("REF") as Referent; } set { AddSlot("REF", value, true); } }
        public bool IsExpired { get { return GetStringValue("EXPIRED") == "true"; } set { AddSlot("EXPIRED", value ? "true" : null, true); } }
        public List<InstrumentBlockReferent> Children => GetValues<InstrumentBlockReferent>("CHILD");
    }

    /// <summary>Normative act as a whole</summary>
    public class InstrumentReferent : InstrumentBlockReferent
    {
        public string Typ { get { return GetStringValue("TYPE"); } set { AddSlot("TYPE", value, true); } }
    }
}

namespace Dratalix.Ner.Instrument.Internal
{
    /// <summary>Fragment of the structure of an act</summary>
    public class FragToken : MetaToken
    {
        public FragToken(Token begin, Token end) : base(begin, end) { }

        public List<Referent> Referents { get; set; } = new List<Referent>();

        public InstrumentBlockReferent _CreateReferent(object arg1, object arg2) => null;
        public static FragToken _createEditions(Token t) => null;
    }

    /// <summary>Line of an act with its number and type</summary>
    public class InstrToken1 : MetaToken
    {
        public enum Types { Section, Subsection, Chapter, Paragraph, Subparagraph, Clause, Notice, Appendix }

        public Types Typ { get; set; }
        public List<string> Numbers { get; set; } = new List<string>();
        public Token NumBeginToken { get; set; }
        public Token NumEndToken { get; set; }
        public bool AllUpper { get; set; }

        public static InstrToken1 Parse(Token t, bool ignoreDirectives, object arg2 = null, int lev = 0, object arg4 = null, bool arg5 = false, int maxChar = 0) => null;
    }

    public static class NumberingHelper
    {
        /// <summary>Difference of the numbers of two lines (1 when next follows prev)</summary>
        public static int CalcDelta(InstrToken1 prev, InstrToken1 next, bool canSubNumbers) => 0;
        public static void CreateNumber(FragToken res, InstrToken1 itok) { }
    }
}
