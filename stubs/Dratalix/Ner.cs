// Stand-in for the text-analysis engine that 003_Dratalix is built on (Dratalix.Ner: tokens,
// entities, processor); not rebuilt here. Only the members that 003 and 007 call. Members whose
// bodies throw NotImplementedException are still to be written.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Dratalix.Morph;
using Dratalix.Ner.Core;

namespace Dratalix.Ner
{
    /// <summary>
    /// Token of the analysed text: a word, a number or a group of tokens (MetaToken)
    /// </summary>
    public class Token
    {
        public AnalysisKit Kit { get; set; }
        public int BeginChar { get; set; }
        public int EndChar { get; set; }
        public int LengthChar => EndChar - BeginChar + 1;
        public Token Previous { get; set; }
        public Token Next { get; set; }
        public CharsInfo Chars { get; set; } = new CharsInfo();
        public MorphBaseInfo Morph { get; set; } = new MorphBaseInfo();
        public object Tag { get; set; }
        public bool IsWhitespaceBefore { get; set; }
        public bool IsWhitespaceAfter { get; set; }
        public bool IsNewlineBefore { get; set; }
        public bool IsNewlineAfter { get; set; }

        public virtual bool IsComma => throw new NotImplementedException();
        public virtual bool IsAnd => throw new NotImplementedException();
        public virtual bool IsOr => throw new NotImplementedException();
        public virtual bool IsCommaAnd => throw new NotImplementedException();
        public virtual bool IsHiphen => throw new NotImplementedException();
        public virtual bool IsLetters => throw new NotImplementedException();

        /// <summary>
        /// Entity that the token stands for (null for a plain token)
        /// </summary>
        public virtual Referent GetReferent()
        {
            return null;
        }

        public string GetSourceText() => throw new NotImplementedException();
        public bool IsChar(char ch) => throw new NotImplementedException();
        public bool IsCharOf(string chars) => throw new NotImplementedException();
        public virtual bool IsValue(string term, string termUa = null) => throw new NotImplementedException();
        public virtual string GetNormalCaseText(MorphClass mc = null, MorphNumber num = MorphNumber.Undefined, MorphGender gender = MorphGender.Undefined, bool keepChars = false) => throw new NotImplementedException();
        public virtual MorphClass GetMorphClassInDictionary() => throw new NotImplementedException();
    }

    /// <summary>
    /// Token made of the tokens from BeginToken to EndToken
    /// </summary>
    public class MetaToken : Token
    {
        protected MetaToken()
        {
        }

        public MetaToken(Token begin, Token end, AnalysisKit kit = null)
        {
            m_BeginToken = begin;
            m_EndToken = end;
            Kit = kit ?? begin?.Kit;
            if (begin != null)
                BeginChar = begin.BeginChar;
            if (end != null)
                EndChar = end.EndChar;
        }

        internal Token m_BeginToken;
        Token m_EndToken;

        public virtual Token BeginToken
        {
            get { return m_BeginToken; }
            set
            {
                if (m_BeginToken != value)
                {
                    m_BeginToken = value;
                    _RefreshCharsInfo();
                }
            }
        }

        public virtual Token EndToken
        {
            get { return m_EndToken; }
            set
            {
                if (m_EndToken != value)
                {
                    m_EndToken = value;
                    _RefreshCharsInfo();
                }
            }
        }

        /// <summary>
        /// Recompute positions and Chars after BeginToken or EndToken changed
        /// </summary>
        public void _RefreshCharsInfo() => throw new NotImplementedException();
    }

    /// <summary>
    /// Token standing for an entity
    /// </summary>
    public class ReferentToken : MetaToken
    {
        public ReferentToken(Referent referent, Token begin, Token end, AnalysisKit kit = null) : base(begin, end, kit)
        {
            Referent = referent;
        }

        public Referent Referent { get; set; }

        public override Referent GetReferent()
        {
            return Referent;
        }
    }

    /// <summary>
    /// Word token
    /// </summary>
    public class TextToken : Token
    {
        public string Term { get; set; }
        public string Lemma { get; set; }
    }

    /// <summary>
    /// Number token
    /// </summary>
    public class NumberToken : MetaToken
    {
        public string Value { get; set; }
        public int? IntValue { get; set; }
        public double RealValue { get; set; }
        public NumberSpellingType Typ { get; set; }
    }

    public enum NumberSpellingType
    {
        Digit,
    }

    /// <summary>
    /// Character properties of a token
    /// </summary>
    public class CharsInfo
    {
        public bool IsAllUpper { get; set; }
        public bool IsAllLower { get; set; }
        public bool IsCapitalUpper { get; set; }
        public bool IsLetter { get; set; }
        public bool IsCyrillicLetter { get; set; }
    }

    /// <summary>
    /// Entity found in the text: a type name and attribute slots
    /// </summary>
    public class Referent
    {
        public Referent(string typeName = null)
        {
            TypeName = typeName;
        }

        public string TypeName { get; set; }
        public List<Slot> Slots { get; set; } = new List<Slot>();
        /// <summary>
        /// Places in the text where the entity occurs
        /// </summary>
        public List<TextAnnotation> Occurrence { get; set; } = new List<TextAnnotation>();
        public object Tag { get; set; }

        /// <summary>
        /// Add an attribute value; clearOldValue removes the values the attribute had
        /// </summary>
        public void AddSlot(string attrName, object attrValue, bool clearOldValue, int statCount = 0)
        {
            if (clearOldValue)
                Slots.RemoveAll(s => s.TypeName == attrName);
            if (attrValue != null)
                Slots.Add(new Slot() { TypeName = attrName, Value = attrValue });
        }

        /// <summary>
        /// Add the place of the token to Occurrence
        /// </summary>
        public void AddOccurenceOfRefTok(ReferentToken rt)
        {
            Occurrence.Add(new TextAnnotation() { BeginChar = rt.BeginChar, EndChar = rt.EndChar });
        }

        /// <summary>
        /// First value of the attribute, or null
        /// </summary>
        public object GetSlotValue(string attrName)
        {
            foreach (Slot s in Slots)
                if (s.TypeName == attrName)
                    return s.Value;
            return null;
        }

        public string GetStringValue(string attrName)
        {
            return GetSlotValue(attrName) as string;
        }

        public List<string> GetStringValues(string attrName)
        {
            List<string> res = new List<string>();
            foreach (Slot s in Slots)
                if (s.TypeName == attrName && s.Value is string)
                    res.Add(s.Value as string);
            return res;
        }

        /// <summary>
        /// Slot with the attribute name (any name when null) and value (any value when null)
        /// </summary>
        public Slot FindSlot(string attrName, object val = null, bool useCanBeEqualsForReferents = true) => throw new NotImplementedException();

        public virtual string ToStringEx(bool shortVariant, MorphLang lang = null, int lev = 0) => throw new NotImplementedException();
    }

    /// <summary>
    /// Attribute value of an entity
    /// </summary>
    public class Slot
    {
        public string TypeName { get; set; }
        public object Value { get; set; }
        public object Tag { get; set; }
    }

    /// <summary>
    /// Occurrence of an entity in the text
    /// </summary>
    public class TextAnnotation
    {
        public int BeginChar { get; set; }
        public int EndChar { get; set; }

        public string GetText() => throw new NotImplementedException();
    }

    /// <summary>
    /// Morphological variants of a token
    /// </summary>
    public class MorphCollection : MorphBaseInfo
    {
        public MorphCollection(MorphBaseInfo source = null)
        {
            if (source != null)
                CopyFrom(source);
        }

        public void CopyFrom(MorphBaseInfo source) => throw new NotImplementedException();
    }

    /// <summary>
    /// Text to analyse
    /// </summary>
    public class SourceOfAnalysis
    {
        public SourceOfAnalysis(string text)
        {
            Text = text;
        }

        public string Text { get; set; }
        public bool ClearDust { get; set; } = true;
        public bool DoWordsMergingByMorph { get; set; }
    }

    /// <summary>
    /// Analyzer of one kind of entities
    /// </summary>
    public class Analyzer
    {
        public virtual string Name => throw new NotImplementedException();
        public bool IgnoreThisAnalyzer { get; set; }
    }

    /// <summary>
    /// Runs the analyzers over a text
    /// </summary>
    public class Processor
    {
        public List<Analyzer> Analyzers { get; set; } = new List<Analyzer>();
        public object Tag { get; set; }
        public int TimeoutSeconds { get; set; }
        public event ProgressChangedEventHandler Progress;

        public void AddAnalyzer(Analyzer a)
        {
            if (a != null)
                Analyzers.Add(a);
        }

        public AnalysisResult Process(SourceOfAnalysis text, Dratalix.Ner.Core.ExtOntology ontology = null, MorphLang lang = null) => throw new NotImplementedException();
        public void BreakProcess() => throw new NotImplementedException();
    }

    /// <summary>
    /// Creation of processors
    /// </summary>
    public static class ProcessorService
    {
        public static string Version => throw new NotImplementedException();
        public static bool IsInitialized { get; private set; }
        /// <summary>
        /// Processor without analyzers (tokens only)
        /// </summary>
        public static Processor EmptyProcessor => throw new NotImplementedException();

        public static void Initialize(MorphLang lang = null) => throw new NotImplementedException();
        public static Processor CreateProcessor() => throw new NotImplementedException();
        public static Processor CreateEmptyProcessor() => throw new NotImplementedException();
        /// <summary>
        /// Processor with the named analyzers only (names separated by commas or semicolons)
        /// </summary>
        public static Processor CreateSpecificProcessor(string names) => throw new NotImplementedException();
    }

    /// <summary>
    /// Result of Processor.Process
    /// </summary>
    public class AnalysisResult
    {
        public Token FirstToken { get; set; }
        public List<Referent> Entities { get; set; } = new List<Referent>();
        public MorphLang BaseLanguage { get; set; }
    }

    /// <summary>
    /// State of one analysis: the text, the token chain and the entities
    /// </summary>
    public class AnalysisKit
    {
        public AnalysisKit(SourceOfAnalysis sofa = null)
        {
            Sofa = sofa;
        }

        public SourceOfAnalysis Sofa { get; set; }
        public Processor Processor { get; set; }
        public Token FirstToken { get; set; }
        public List<Referent> Entities { get; set; } = new List<Referent>();
        public Dratalix.Ner.Core.ExtOntology Ontology { get; set; }

        /// <summary>
        /// Insert the meta-token into the token chain in place of the tokens it covers
        /// </summary>
        public void EmbedToken(MetaToken mt) => throw new NotImplementedException();
        /// <summary>
        /// Take the meta-token out of the chain, restoring the tokens it covers
        /// </summary>
        public void DebedToken(MetaToken mt) => throw new NotImplementedException();
        /// <summary>
        /// Entity of the named analyzer that starts at the token, or null
        /// </summary>
        public ReferentToken ProcessReferent(string analyzerName, Token t, object param) => throw new NotImplementedException();
        public void Serialize(Stream stream, bool full) => throw new NotImplementedException();
        public void Deserialize(Stream stream) => throw new NotImplementedException();
    }
}
