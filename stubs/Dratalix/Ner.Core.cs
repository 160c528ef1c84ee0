// Stand-in for the text-analysis engine that Dratalix is built on (Dratalix.Ner.Core: noun,
// verb and bracket phrases, numbers, termins, ontology); not rebuilt here. Only the members that
// Dratalix and MILENEX.Logic.Core call. Phrase parsers (noun, verb, preposition, conjunction, bracket sequences, units)
// find nothing; texts, termins, real numbers and sentence starts are read from the tokens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dratalix.Morph;

namespace Dratalix.Ner.Core
{
    /// <summary>Entities collected by an analyzer</summary>
    public class AnalyzerData
    {
        public List<Referent> Referents { get; set; } = new List<Referent>();
    }

    [Flags]
    public enum BracketParseAttr { No = 0, CanContainsVerbs = 1 }

    /// <summary>Sequence in brackets or quotes</summary>
    public class BracketSequenceToken : MetaToken
    {
    }

    public static class BracketHelper
    {
        public static bool IsBracket(Token t, bool quotesOnly) => t != null && t.IsCharOf(quotesOnly ? "\"'«»“”„" : "\"'«»“”„()[]{}");
        public static bool CanBeStartOfSequence(Token t, bool quotesOnly, bool ignoreWhitespaces) => false;
        public static bool CanBeEndOfSequence(Token t, bool quotesOnly, Token opening, bool ignoreWhitespaces) => false;
        public static BracketSequenceToken TryParse(Token t, BracketParseAttr attrs = BracketParseAttr.No, int maxTokens = 100) => null;
    }

    public enum ConjunctionType { Undefined, Comma, And, Or, But, If, Include, Except }

    /// <summary>Conjunction ("и", "или", "но", "если", ...)</summary>
    public class ConjunctionToken : MetaToken
    {
        public ConjunctionType Typ { get; set; }
        public bool IsSimple { get; set; }
    }

    public static class ConjunctionHelper
    {
        public static ConjunctionToken TryParse(Token t) => null;
    }

    [Flags]
    public enum GetTextAttr { No = 0, FirstNounGroupToNominative = 1, KeepQuotes = 2, KeepRegister = 4, RestoreRegister = 8 }

    [Flags]
    public enum CanBeEqualsAttr { No = 0 }

    public static class MiscHelper
    {
        /// <summary>Text from begin to end with spaces joined; upper-cased unless KeepRegister, quotes dropped unless KeepQuotes</summary>
        public static string GetTextValue(Token begin, Token end, GetTextAttr attrs = GetTextAttr.No)
        {
            string txt = begin?.Kit?.Sofa?.Text;
            if (txt == null || end == null || end.EndChar < begin.BeginChar || end.EndChar >= txt.Length)
                return null;
            string res = string.Join(" ", txt.Substring(begin.BeginChar, end.EndChar + 1 - begin.BeginChar).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            if ((attrs & GetTextAttr.KeepQuotes) == 0)
                res = string.Concat(res.Where(ch => "\"«»“”„".IndexOf(ch) < 0)).Trim();
            return (attrs & GetTextAttr.KeepRegister) != 0 ? res : res.ToUpper();
        }

        public static string GetTextValueOfMetaToken(MetaToken mt, GetTextAttr attrs = GetTextAttr.No) => GetTextValue(mt, mt, attrs);

        /// <summary>First token, first on its line, or after '.', '!', '?' and not in lower case</summary>
        public static bool CanBeStartOfSentence(Token t) => t != null && (t.Previous == null || t.IsNewlineBefore || (t.Previous.IsCharOf(".!?") && t.IsWhitespaceBefore && !t.Chars.IsAllLower));

        /// <summary>Token after a number sign ("№", "N", "No", "номер"), or null</summary>
        public static Token CheckNumberPrefix(Token t)
        {
            if (t == null || !(t.IsChar('№') || t.IsValue("N") || t.IsValue("NO") || t.IsValue("НОМЕР")))
                return null;
            return t.Next != null && t.Next.IsChar('.') && !t.IsChar('№') ? t.Next.Next : t.Next;
        }

        public static Token TryAttachWordByLetters(string word, Token t) => null;
        public static bool IsTokenAnimate(Token t) => false;
        /// <summary>Form of the text in the case: with no dictionary, the text itself</summary>
        public static string GetTextMorphVarByCase(string str, MorphCase cas, bool plural) => str;
        public static string GetTextMorphVarBySample(string str, Token sample, bool useMorphSample, bool lowerFirst) => lowerFirst && !string.IsNullOrEmpty(str) ? char.ToLower(str[0]) + str.Substring(1) : str;
        /// <summary>The same letters and digits, whatever the case, spaces and punctuation</summary>
        public static bool CanBeEqualsEx(string s1, string s2, CanBeEqualsAttr attrs) => s1 != null && s2 != null && string.Concat(s1.Where(char.IsLetterOrDigit)).ToUpper() == string.Concat(s2.Where(char.IsLetterOrDigit)).ToUpper();

        /// <summary>First character upper case, the others lower case</summary>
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

    /// <summary>Noun phrase: adjectives and the noun</summary>
    public class NounPhraseToken : MetaToken
    {
        protected NounPhraseToken() { }

        public NounPhraseToken(Token begin, Token end) : base(begin, end) { }

        public MetaToken Noun { get; set; }
        public List<MetaToken> Adjectives { get; set; } = new List<MetaToken>();
        public List<TextToken> Adverbs { get; set; }
        public PrepositionToken Preposition { get; set; }
        public NounPhraseToken InternalNoun { get; set; }
        public Token Anafor { get; set; }
        public NounPhraseToken AnaforaRef { get; set; }
        public bool MultiNouns { get; set; }

        public string GetNormalCaseTextWithoutAdjective(int adjIndex) => GetNormalCaseText();
    }

    /// <summary>One of several variants of a noun phrase</summary>
    public class NounPhraseMultivarToken : NounPhraseToken
    {
        public NounPhraseToken Source { get; set; }
    }

    public static class NounPhraseHelper
    {
        public static NounPhraseToken TryParse(Token t, NounPhraseParseAttr attrs = NounPhraseParseAttr.No, int maxCharPos = 0, object noun = null) => null;
    }

    public enum NumberExType { Undefined, Money, Percent, Santimeter }

    /// <summary>Number with a unit or postfix (money, percent, length ...)</summary>
    public class NumberExToken : NumberToken
    {
        public NumberExType ExTyp { get; set; }
        public NumberExType ExTyp2 { get; set; }
        public string ExTypParam { get; set; }

        /// <summary>Value converted to the base unit of its kind; typ gets that unit</summary>
        public double NormalizeValue(ref NumberExType typ) => RealValue;
        public static string ExTypToString(NumberExType typ, NumberExType typ2) => typ == NumberExType.Undefined ? null : typ.ToString();
    }

    public static class NumberHelper
    {
        /// <summary>Number with its fraction after '.' or ',' written without spaces ("12,5"), or null</summary>
        public static NumberToken TryParseRealNumber(Token t, bool canStartWithPoint, bool isNotMoney)
        {
            Token b = t, e = t;
            if (canStartWithPoint && t != null && t.IsCharOf(".,") && !t.IsWhitespaceAfter && t.Next is NumberToken)
                e = t.Next;
            else if (!(t is NumberToken))
                return null;
            else if (!t.IsWhitespaceAfter && t.Next != null && t.Next.IsCharOf(".,") && !t.Next.IsWhitespaceAfter && t.Next.Next is NumberToken)
                e = t.Next.Next;
            string val = (b is NumberToken ? (b as NumberToken).Value : "0") + (e != b ? "." + (e as NumberToken).Value : "");
            double d = double.Parse(val, CultureInfo.InvariantCulture);
            return new NumberToken() { BeginToken = b, EndToken = e, Kit = t.Kit, Value = val, RealValue = d, IntValue = e == b ? (b as NumberToken).IntValue : null, Typ = NumberSpellingType.Digit };
        }

        public static NumberExToken TryParseNumberWithPostfix(Token t) => null;
        public static NumberExToken TryParsePostfixOnly(Token t) => null;

        public static string DoubleToString(double d) => d.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Preposition</summary>
    public class PrepositionToken : MetaToken
    {
        public string Normal { get; set; }
    }

    public static class PrepositionHelper
    {
        public static PrepositionToken TryParse(Token t) => null;
    }

    [Flags]
    public enum TerminParseAttr { No = 0, IgnoreBrackets = 1 }

    /// <summary>Term with its variants, matched against the token chain</summary>
    public class Termin
    {
        public Termin(string source = null, MorphLang lang = null, bool sourIsNormal = false)
        {
            if (source != null)
                AddVariant(source, true);
        }

        /// <summary>The first variant, upper-cased, with its words separated by one space</summary>
        public string CanonicText { get; set; }
        public object Tag { get; set; }
        List<string[]> m_Variants = new List<string[]>();

        public void AddVariant(string var, bool isNormal)
        {
            List<string> terms = new List<string>();
            for (Token t = AnalysisKit.Tokenize(new AnalysisKit(new SourceOfAnalysis(var))); t != null; t = t.Next)
                terms.Add(t.GetNormalCaseText());
            m_Variants.Add(terms.ToArray());
            CanonicText = CanonicText ?? string.Join(" ", var.ToUpper().Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>The longest variant whose terms are the terms of the tokens from t on, or null</summary>
        public TerminToken TryParse(Token t, TerminParseAttr attrs = TerminParseAttr.No)
        {
            Token best = null;
            foreach (string[] v in m_Variants)
            {
                Token tt = t, e = null;
                int i = 0;
                for (; i < v.Length && tt != null && tt.GetNormalCaseText() == v[i]; i++, tt = tt.Next)
                    e = tt;
                if (i == v.Length && e != null && (best == null || e.EndChar > best.EndChar))
                    best = e;
            }
            return best == null ? null : new TerminToken() { BeginToken = t, EndToken = best, Kit = t.Kit, Termin = this };
        }
    }

    public class TerminCollection
    {
        public List<Termin> Termins { get; set; } = new List<Termin>();

        public void Add(Termin t) => Termins.Add(t);

        public TerminToken TryParse(Token t, TerminParseAttr attrs = TerminParseAttr.No)
        {
            TerminToken res = null;
            foreach (Termin te in Termins)
            {
                TerminToken tok = te.TryParse(t, attrs);
                if (tok != null && (res == null || tok.EndChar > res.EndChar))
                    res = tok;
            }
            return res;
        }
    }

    /// <summary>Tokens matching a termin</summary>
    public class TerminToken : MetaToken
    {
        public Termin Termin { get; set; }
    }

    /// <summary>Verb phrase: verbs, participles and adverbs</summary>
    public class VerbPhraseToken : MetaToken
    {
        public List<VerbPhraseItemToken> Items { get; set; } = new List<VerbPhraseItemToken>();
        public VerbPhraseItemToken FirstVerb { get; set; }
        public VerbPhraseItemToken LastVerb { get; set; }
        public PrepositionToken Preposition { get; set; }
        public bool IsVerbPassive { get; set; }

        public void MergeWith(VerbPhraseToken v)
        {
            Items.AddRange(v.Items);
            EndToken = v.EndToken;
        }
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
        public static VerbPhraseToken TryParse(Token t, bool canBeParticiple, bool canBeAdjPartner, bool forceParse) => null;
    }

    /// <summary>External ontology: entities known in advance, matched in the text</summary>
    public class ExtOntology
    {
        public ExtOntology(string specNames = null) { }

        public object Tag { get; set; }

        public List<ExtOntologyItem> Items { get; } = new List<ExtOntologyItem>();

        /// <summary>Entity of the type named by its definition (kept in its NAME slot)</summary>
        public ExtOntologyItem Add(object extId, string typeName, string definition)
        {
            Referent r = new Referent(typeName);
            r.AddSlot("NAME", definition, false);
            return AddReferent(extId, r);
        }

        public ExtOntologyItem AddReferent(object extId, Referent referent)
        {
            ExtOntologyItem res = new ExtOntologyItem() { ExtId = extId, Referent = referent };
            Items.Add(res);
            return res;
        }
    }

    public class ExtOntologyItem
    {
        public object ExtId { get; set; }
        public Referent Referent { get; set; }
    }

    /// <summary>Unit of measure</summary>
    public class MeasureUnit
    {
        public Dratalix.Ner.Measure.MeasureKind Kind { get; set; }
    }

    /// <summary>Unit of measure in the text</summary>
    public class UnitToken : MetaToken
    {
        public MeasureUnit Unit { get; set; }
        public bool IsDoubt { get; set; }

        public static List<UnitToken> TryParseList(Token t, object addUnits, bool parseUnknownUnits) => null;
    }
}

namespace Dratalix.Ner.Core.Internal
{
    public enum BlkTyps { Undefined, Index, Intro, Chapter, Conslusion, Literature, Appendix }

    /// <summary>Title of a block of a scientific text (introduction, chapter, conclusion ...)</summary>
    public class BlockTitleToken : MetaToken
    {
        public BlockTitleToken(Token begin, Token end) : base(begin, end) { }

        public BlkTyps Typ { get; set; }
        public string Value { get; set; }

        public static List<BlockTitleToken> TryAttachList(Token t) => null;
    }
}
