// Stand-in for the text-analysis engine that 003_Dratalix is built on (Dratalix.Ner.Core: noun,
// verb and bracket phrases, numbers, termins, ontology); not rebuilt here. Only the members that
// 003 and 007 call. Members whose bodies throw NotImplementedException are still to be written.
using System;
using System.Collections.Generic;
using System.Globalization;
using Dratalix.Morph;

namespace Dratalix.Ner.Core
{
    /// <summary>
    /// Entities collected by an analyzer
    /// </summary>
    public class AnalyzerData
    {
        public List<Referent> Referents { get; set; } = new List<Referent>();
    }

    [Flags]
    public enum BracketParseAttr
    {
        No = 0,
        CanContainsVerbs = 1,
    }

    /// <summary>
    /// Sequence in brackets or quotes
    /// </summary>
    public class BracketSequenceToken : MetaToken
    {
    }

    public static class BracketHelper
    {
        public static bool IsBracket(Token t, bool quotesOnly) => throw new NotImplementedException();
        public static bool CanBeStartOfSequence(Token t, bool quotesOnly, bool ignoreWhitespaces) => throw new NotImplementedException();
        public static bool CanBeEndOfSequence(Token t, bool quotesOnly, Token opening, bool ignoreWhitespaces) => throw new NotImplementedException();
        public static BracketSequenceToken TryParse(Token t, BracketParseAttr attrs = BracketParseAttr.No, int maxTokens = 100) => throw new NotImplementedException();
    }

    public enum ConjunctionType
    {
        Undefined,
        Comma,
        And,
        Or,
        But,
        If,
        Include,
        Except,
    }

    /// <summary>
    /// Conjunction ("и", "или", "но", "если", ...)
    /// </summary>
    public class ConjunctionToken : MetaToken
    {
        public ConjunctionType Typ { get; set; }
        public bool IsSimple { get; set; }
    }

    public static class ConjunctionHelper
    {
        public static ConjunctionToken TryParse(Token t) => throw new NotImplementedException();
    }

    [Flags]
    public enum GetTextAttr
    {
        No = 0,
        FirstNounGroupToNominative = 1,
        KeepQuotes = 2,
        KeepRegister = 4,
        RestoreRegister = 8,
    }

    [Flags]
    public enum CanBeEqualsAttr
    {
        No = 0,
    }

    public static class MiscHelper
    {
        public static string GetTextValue(Token begin, Token end, GetTextAttr attrs = GetTextAttr.No) => throw new NotImplementedException();
        public static string GetTextValueOfMetaToken(MetaToken mt, GetTextAttr attrs = GetTextAttr.No) => throw new NotImplementedException();
        public static bool CanBeStartOfSentence(Token t) => throw new NotImplementedException();
        public static Token CheckNumberPrefix(Token t) => throw new NotImplementedException();
        public static Token TryAttachWordByLetters(string word, Token t) => throw new NotImplementedException();
        public static bool IsTokenAnimate(Token t) => throw new NotImplementedException();
        public static string GetTextMorphVarByCase(string str, MorphCase cas, bool plural) => throw new NotImplementedException();
        public static string GetTextMorphVarBySample(string str, Token sample, bool useMorphSample, bool lowerFirst) => throw new NotImplementedException();
        public static bool CanBeEqualsEx(string s1, string s2, CanBeEqualsAttr attrs) => throw new NotImplementedException();

        /// <summary>
        /// First character upper case, the others lower case
        /// </summary>
        public static string ConvertFirstCharUpperAndOtherLower(string str)
        {
            if (string.IsNullOrEmpty(str))
                return str;
            return char.ToUpper(str[0]) + str.Substring(1).ToLower();
        }
    }

    [Flags]
    public enum NounPhraseParseAttr
    {
        No = 0,
        ParsePronouns = 1,
        ParsePreposition = 2,
        ParseAdverbs = 4,
        ParseNumericAsAdjective = 8,
        ParseVerbs = 0x10,
        AdjectiveCanBeLast = 0x20,
        ReferentCanBeNoun = 0x40,
    }

    /// <summary>
    /// Noun phrase: adjectives and the noun
    /// </summary>
    public class NounPhraseToken : MetaToken
    {
        protected NounPhraseToken()
        {
        }

        public NounPhraseToken(Token begin, Token end) : base(begin, end)
        {
        }

        public MetaToken Noun { get; set; }
        public List<MetaToken> Adjectives { get; set; } = new List<MetaToken>();
        public List<TextToken> Adverbs { get; set; }
        public PrepositionToken Preposition { get; set; }
        public NounPhraseToken InternalNoun { get; set; }
        public Token Anafor { get; set; }
        public NounPhraseToken AnaforaRef { get; set; }
        public bool MultiNouns { get; set; }

        public string GetNormalCaseTextWithoutAdjective(int adjIndex) => throw new NotImplementedException();
    }

    /// <summary>
    /// One of several variants of a noun phrase
    /// </summary>
    public class NounPhraseMultivarToken : NounPhraseToken
    {
        public NounPhraseToken Source { get; set; }
    }

    public static class NounPhraseHelper
    {
        public static NounPhraseToken TryParse(Token t, NounPhraseParseAttr attrs = NounPhraseParseAttr.No, int maxCharPos = 0, object noun = null) => throw new NotImplementedException();
    }

    public enum NumberExType
    {
        Undefined,
        Money,
        Percent,
        Santimeter,
    }

    /// <summary>
    /// Number with a unit or postfix (money, percent, length ...)
    /// </summary>
    public class NumberExToken : NumberToken
    {
        public NumberExType ExTyp { get; set; }
        public NumberExType ExTyp2 { get; set; }
        public string ExTypParam { get; set; }

        /// <summary>
        /// Value converted to the base unit of its kind; typ gets that unit
        /// </summary>
        public double NormalizeValue(ref NumberExType typ) => throw new NotImplementedException();
        public static string ExTypToString(NumberExType typ, NumberExType typ2) => throw new NotImplementedException();
    }

    public static class NumberHelper
    {
        public static NumberToken TryParseRealNumber(Token t, bool canStartWithPoint, bool isNotMoney) => throw new NotImplementedException();
        public static NumberExToken TryParseNumberWithPostfix(Token t) => throw new NotImplementedException();
        public static NumberExToken TryParsePostfixOnly(Token t) => throw new NotImplementedException();

        public static string DoubleToString(double d)
        {
            return d.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Preposition
    /// </summary>
    public class PrepositionToken : MetaToken
    {
        public string Normal { get; set; }
    }

    public static class PrepositionHelper
    {
        public static PrepositionToken TryParse(Token t) => throw new NotImplementedException();
    }

    [Flags]
    public enum TerminParseAttr
    {
        No = 0,
        IgnoreBrackets = 1,
    }

    /// <summary>
    /// Term with its variants, matched against the token chain
    /// </summary>
    public class Termin
    {
        public Termin(string source = null, MorphLang lang = null, bool sourIsNormal = false)
        {
            CanonicText = source;
        }

        public string CanonicText { get; set; }
        public object Tag { get; set; }

        public void AddVariant(string var, bool isNormal) => throw new NotImplementedException();
        public TerminToken TryParse(Token t, TerminParseAttr attrs = TerminParseAttr.No) => throw new NotImplementedException();
    }

    public class TerminCollection
    {
        public List<Termin> Termins { get; set; } = new List<Termin>();

        public void Add(Termin t)
        {
            Termins.Add(t);
        }

        public TerminToken TryParse(Token t, TerminParseAttr attrs = TerminParseAttr.No) => throw new NotImplementedException();
    }

    /// <summary>
    /// Tokens matching a termin
    /// </summary>
    public class TerminToken : MetaToken
    {
        public Termin Termin { get; set; }
    }

    /// <summary>
    /// Verb phrase: verbs, participles and adverbs
    /// </summary>
    public class VerbPhraseToken : MetaToken
    {
        public List<VerbPhraseItemToken> Items { get; set; } = new List<VerbPhraseItemToken>();
        public VerbPhraseItemToken FirstVerb { get; set; }
        public VerbPhraseItemToken LastVerb { get; set; }
        public PrepositionToken Preposition { get; set; }
        public bool IsVerbPassive { get; set; }

        public void MergeWith(VerbPhraseToken v) => throw new NotImplementedException();
    }

    public class VerbPhraseItemToken : MetaToken
    {
        public string Normal { get; set; }
        public bool Not { get; set; }
        public bool IsVerbInfinitive { get; set; }
        public bool IsVerbPassive { get; set; }
        public bool IsVerbReversive { get; set; }
        public bool IsVerbBe { get; set; }
        public bool IsParticiple { get; set; }
        public MorphWordForm VerbMorph { get; set; }
    }

    public static class VerbPhraseHelper
    {
        public static VerbPhraseToken TryParse(Token t, bool canBeParticiple, bool canBeAdjPartner, bool forceParse) => throw new NotImplementedException();
    }

    /// <summary>
    /// External ontology: entities known in advance, matched in the text
    /// </summary>
    public class ExtOntology
    {
        public ExtOntology(string specNames = null)
        {
        }

        public object Tag { get; set; }

        public ExtOntologyItem Add(object extId, string typeName, string definition) => throw new NotImplementedException();
        public ExtOntologyItem AddReferent(object extId, Referent referent) => throw new NotImplementedException();
    }

    public class ExtOntologyItem
    {
        public object ExtId { get; set; }
        public Referent Referent { get; set; }
    }

    /// <summary>
    /// Unit of measure
    /// </summary>
    public class MeasureUnit
    {
        public Dratalix.Ner.Measure.MeasureKind Kind { get; set; }
    }

    /// <summary>
    /// Unit of measure in the text
    /// </summary>
    public class UnitToken : MetaToken
    {
        public MeasureUnit Unit { get; set; }
        public bool IsDoubt { get; set; }

        public static List<UnitToken> TryParseList(Token t, object addUnits, bool parseUnknownUnits) => throw new NotImplementedException();
    }
}

namespace Dratalix.Ner.Core.Internal
{
    public enum BlkTyps
    {
        Undefined,
        Index,
        Intro,
        Chapter,
        Conslusion,
        Literature,
        Appendix,
    }

    /// <summary>
    /// Title of a block of a scientific text (introduction, chapter, conclusion ...)
    /// </summary>
    public class BlockTitleToken : MetaToken
    {
        public BlockTitleToken(Token begin, Token end) : base(begin, end)
        {
        }

        public BlkTyps Typ { get; set; }
        public string Value { get; set; }

        public static List<BlockTitleToken> TryAttachList(Token t) => throw new NotImplementedException();
    }
}
