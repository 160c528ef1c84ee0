// Stand-in for the text-analysis engine that Dratalix is built on (Dratalix.Ner: tokens,
// entities, processor); not rebuilt here. Only the members that Dratalix and MILENEX.Logic.Core call. The processor
// splits the real text into tokens (runs of letters, runs of digits, single other characters);
// only the INSTRUMENT analyzer finds anything (see Ner.Instrument.cs), the others find nothing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Dratalix.Morph;
using Dratalix.Ner.Core;

namespace Dratalix.Ner
{
    /// <summary>Token of the analysed text: a word, a number or a group of tokens (MetaToken)</summary>
    public class Token
    {
        public AnalysisKit Kit { get; set; }
        public int BeginChar { get; set; }
        public int EndChar { get; set; }
        public int LengthChar => EndChar - BeginChar + 1;
        public Token Previous { get; set; }
        public Token Next { get; set; }
        public MorphBaseInfo Morph { get; set; } = new MorphBaseInfo();
        public object Tag { get; set; }

        string Text => Kit?.Sofa?.Text ?? "";
        public CharsInfo Chars => CharsInfo.Of(GetSourceText());
        // Whitespace and newlines around the token, read from the text; its start and end count as newlines
        public bool IsWhitespaceBefore => BeginChar <= 0 || BeginChar > Text.Length || char.IsWhiteSpace(Text[BeginChar - 1]);
        public bool IsWhitespaceAfter => EndChar + 1 >= Text.Length || char.IsWhiteSpace(Text[EndChar + 1]);
        public bool IsNewlineBefore
        {
            get
            {
                int i = Math.Min(BeginChar, Text.Length) - 1;
                for (; i >= 0 && char.IsWhiteSpace(Text[i]); i--)
                    if (Text[i] == '\n' || Text[i] == '\r')
                        return true;
                return i < 0;
            }
        }
        public bool IsNewlineAfter
        {
            get
            {
                int i = EndChar + 1;
                for (; i < Text.Length && char.IsWhiteSpace(Text[i]); i++)
                    if (Text[i] == '\n' || Text[i] == '\r')
                        return true;
                return i >= Text.Length;
            }
        }

        public virtual bool IsComma => IsChar(',');
        public virtual bool IsAnd => IsValue("И", "І") || IsValue("AND");
        public virtual bool IsOr => IsValue("ИЛИ", "АБО") || IsValue("OR");
        public virtual bool IsCommaAnd => IsComma || IsAnd;
        public virtual bool IsHiphen => IsCharOf("-\u2010\u2011\u2012\u2013\u2014\u2015\u00AD");
        public virtual bool IsLetters => !string.IsNullOrEmpty((this as TextToken)?.Term) && char.IsLetter((this as TextToken).Term[0]);

        /// <summary>Entity that the token stands for (null for a plain token)</summary>
        public virtual Referent GetReferent() => null;

        public string GetSourceText()
        {
            if (BeginChar < 0 || EndChar < BeginChar || EndChar >= Text.Length)
                return null;
            return Text.Substring(BeginChar, LengthChar);
        }

        public bool IsChar(char ch) => LengthChar == 1 && BeginChar >= 0 && BeginChar < Text.Length && Text[BeginChar] == ch;
        public bool IsCharOf(string chars) => LengthChar == 1 && BeginChar >= 0 && BeginChar < Text.Length && chars.IndexOf(Text[BeginChar]) >= 0;
        public virtual bool IsValue(string term, string termUa = null) => this is TextToken && ((this as TextToken).Term == term || (termUa != null && (this as TextToken).Term == termUa));
        /// <summary>Normal form: with no dictionary, the upper-cased text of the token</summary>
        public virtual string GetNormalCaseText(MorphClass mc = null, MorphNumber num = MorphNumber.Undefined, MorphGender gender = MorphGender.Undefined, bool keepChars = false) => (this as TextToken)?.Term ?? (this as NumberToken)?.Value ?? MiscHelper.GetTextValue(this, this);
        public virtual MorphClass GetMorphClassInDictionary() => new MorphClass();
    }

    /// <summary>Token made of the tokens from BeginToken to EndToken</summary>
    public class MetaToken : Token
    {
        protected MetaToken() { }

        public MetaToken(Token begin, Token end, AnalysisKit kit = null)
        {
            m_BeginToken = begin;
            m_EndToken = end;
            Kit = kit ?? begin?.Kit;
            _RefreshCharsInfo();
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

        /// <summary>Recompute positions after BeginToken or EndToken changed (the rest is read from the text)</summary>
        public void _RefreshCharsInfo()
        {
            if (m_BeginToken != null)
                BeginChar = m_BeginToken.BeginChar;
            if (m_EndToken != null)
                EndChar = m_EndToken.EndChar;
        }
    }

    /// <summary>Token standing for an entity</summary>
    public class ReferentToken : MetaToken
    {
        public ReferentToken(Referent referent, Token begin, Token end, AnalysisKit kit = null) : base(begin, end, kit)
        {
            Referent = referent;
        }

        public Referent Referent { get; set; }

        public override Referent GetReferent() => Referent;
    }

    /// <summary>Word token (or a single character that is not a letter, a digit or a space)</summary>
    public class TextToken : Token
    {
        public string Term { get; set; }
        public string Lemma { get; set; }
    }

    /// <summary>Number token: a run of digits (its BeginToken and EndToken are a TextToken of the digits)</summary>
    public class NumberToken : MetaToken
    {
        public string Value { get; set; }
        public int? IntValue { get; set; }
        public double RealValue { get; set; }
        public NumberSpellingType Typ { get; set; }
    }

    public enum NumberSpellingType { Digit }

    /// <summary>Character properties of a token</summary>
    public class CharsInfo
    {
        public bool IsAllUpper { get; set; }
        public bool IsAllLower { get; set; }
        public bool IsCapitalUpper { get; set; }
        public bool IsLetter { get; set; }
        public bool IsCyrillicLetter { get; set; }

        public static CharsInfo Of(string s)
        {
            CharsInfo res = new CharsInfo();
            string lets = new string((s ?? "").Where(char.IsLetter).ToArray());
            if (lets.Length == 0)
                return res;
            res.IsLetter = true;
            res.IsCyrillicLetter = lets.All(LanguageHelper.IsCyrillicChar);
            res.IsAllUpper = lets.All(char.IsUpper);
            res.IsAllLower = lets.All(char.IsLower);
            res.IsCapitalUpper = lets.Length > 1 && char.IsUpper(lets[0]) && lets.Skip(1).All(char.IsLower);
            return res;
        }
    }

    /// <summary>Entity found in the text: a type name and attribute slots (a property bag)</summary>
    public class Referent
    {
        public Referent(string typeName = null) => TypeName = typeName;

        public string TypeName { get; set; }
        public List<Slot> Slots { get; set; } = new List<Slot>();
        /// <summary>Places in the text where the entity occurs</summary>
        public List<TextAnnotation> Occurrence { get; set; } = new List<TextAnnotation>();
        public object Tag { get; set; }

        /// <summary>Add an attribute value; clearOldValue removes the values the attribute had</summary>
        public void AddSlot(string attrName, object attrValue, bool clearOldValue, int statCount = 0)
        {
            if (clearOldValue)
                Slots.RemoveAll(s => s.TypeName == attrName);
            if (attrValue != null)
                Slots.Add(new Slot() { TypeName = attrName, Value = attrValue });
        }

        /// <summary>Add the place of the token to Occurrence</summary>
        public void AddOccurenceOfRefTok(ReferentToken rt)
        {
            Occurrence.Add(new TextAnnotation() { Sofa = rt.Kit?.Sofa, BeginChar = rt.BeginChar, EndChar = rt.EndChar });
        }

        /// <summary>First value of the attribute, or null</summary>
        public object GetSlotValue(string attrName) => FindSlot(attrName)?.Value;

        public string GetStringValue(string attrName) => GetSlotValue(attrName) as string;

        public List<string> GetStringValues(string attrName)
        {
            return Slots.Where(s => s.TypeName == attrName && s.Value is string).Select(s => s.Value as string).ToList();
        }

        protected int GetIntValue(string attrName) => GetSlotValue(attrName) is int i ? i : 0;
        protected List<T> GetValues<T>(string attrName) => Slots.Where(s => s.TypeName == attrName).Select(s => s.Value).OfType<T>().ToList();

        /// <summary>Slot with the attribute name (any name when null) and value (any value when null)</summary>
        public Slot FindSlot(string attrName, object val = null, bool useCanBeEqualsForReferents = true)
        {
            return Slots.FirstOrDefault(s => (attrName == null || s.TypeName == attrName) && (val == null || Equals(s.Value, val)));
        }

        public virtual string ToStringEx(bool shortVariant, MorphLang lang = null, int lev = 0)
        {
            IEnumerable<Slot> vals = Slots.Where(s => !(s.Value is Referent));
            if (shortVariant)
                vals = vals.Take(1);
            string res = string.Join(", ", vals.Select(s => string.Format("{0}: {1}", s.TypeName, s.Value)));
            return res.Length > 0 ? res : (TypeName ?? GetType().Name);
        }

        public override string ToString() => ToStringEx(false);
    }

    /// <summary>Attribute value of an entity</summary>
    public class Slot
    {
        public string TypeName { get; set; }
        public object Value { get; set; }
        public object Tag { get; set; }
    }

    /// <summary>Occurrence of an entity in the text</summary>
    public class TextAnnotation
    {
        public SourceOfAnalysis Sofa { get; set; }
        public int BeginChar { get; set; }
        public int EndChar { get; set; }

        public string GetText()
        {
            string txt = Sofa?.Text;
            if (txt == null || BeginChar < 0 || EndChar < BeginChar || EndChar >= txt.Length)
                return null;
            return txt.Substring(BeginChar, EndChar + 1 - BeginChar);
        }
    }

    /// <summary>Morphological variants of a token</summary>
    public class MorphCollection : MorphBaseInfo
    {
        public MorphCollection(MorphBaseInfo source = null)
        {
            if (source != null)
                CopyFrom(source);
        }

        public void CopyFrom(MorphBaseInfo source)
        {
            Class = source.Class;
            Case = source.Case;
            Gender = source.Gender;
            Number = source.Number;
            Language = source.Language;
            Items = new List<MorphBaseInfo>(source.Items);
        }
    }

    /// <summary>Text to analyse</summary>
    public class SourceOfAnalysis
    {
        public SourceOfAnalysis(string text) => Text = text;

        public string Text { get; set; }
        public bool ClearDust { get; set; } = true;
        public bool DoWordsMergingByMorph { get; set; }
    }

    /// <summary>Analyzer of one kind of entities; the stand-in's analyzers find nothing, except INSTRUMENT</summary>
    public class Analyzer
    {
        public virtual string Name => GetType().Name.Replace("Analyzer", "").ToUpper();
        public bool IgnoreThisAnalyzer { get; set; }

        /// <summary>Add the entities found in the kit's tokens to kit.Entities</summary>
        public virtual void Process(AnalysisKit kit) { }
    }

    /// <summary>Runs the analyzers over a text</summary>
    public class Processor
    {
        public List<Analyzer> Analyzers { get; set; } = new List<Analyzer>();
        public object Tag { get; set; }
        public int TimeoutSeconds { get; set; }
        public event ProgressChangedEventHandler Progress;
        bool m_Break;

        public void AddAnalyzer(Analyzer a)
        {
            if (a != null)
                Analyzers.Add(a);
        }

        public AnalysisResult Process(SourceOfAnalysis text, Dratalix.Ner.Core.ExtOntology ontology = null, MorphLang lang = null)
        {
            m_Break = false;
            AnalysisKit kit = new AnalysisKit(text) { Processor = this, Ontology = ontology };
            kit.FirstToken = AnalysisKit.Tokenize(kit);
            for (int i = 0; i < Analyzers.Count && !m_Break; i++)
            {
                if (!Analyzers[i].IgnoreThisAnalyzer)
                    Analyzers[i].Process(kit);
                Progress?.Invoke(this, new ProgressChangedEventArgs(((i + 1) * 100) / Analyzers.Count, null));
            }
            return new AnalysisResult() { FirstToken = kit.FirstToken, Entities = kit.Entities, BaseLanguage = kit.BaseLanguage };
        }

        public void BreakProcess() => m_Break = true;
    }

    /// <summary>
    /// Creation of processors. No analyzer registers itself: CreateProcessor gives a processor
    /// that only makes tokens, CreateSpecificProcessor knows the INSTRUMENT analyzer alone.
    /// </summary>
    public static class ProcessorService
    {
        public static string Version => "stand-in";
        public static bool IsInitialized { get; private set; }
        /// <summary>Processor without analyzers (tokens only)</summary>
        public static Processor EmptyProcessor { get; } = new Processor();

        public static void Initialize(MorphLang lang = null) => IsInitialized = true;

        public static Processor CreateProcessor() => new Processor();
        public static Processor CreateEmptyProcessor() => new Processor();

        /// <summary>Processor with the named analyzers only (names separated by commas or semicolons)</summary>
        public static Processor CreateSpecificProcessor(string names)
        {
            Processor res = new Processor();
            foreach (string n in (names ?? "").Split(',', ';'))
                if (n.Trim().ToUpper() == Dratalix.Ner.Instrument.InstrumentAnalyzer.ANALYZER_NAME)
                    res.AddAnalyzer(new Dratalix.Ner.Instrument.InstrumentAnalyzer());
            return res;
        }
    }

    /// <summary>Result of Processor.Process</summary>
    public class AnalysisResult
    {
        public Token FirstToken { get; set; }
        public List<Referent> Entities { get; set; } = new List<Referent>();
        public MorphLang BaseLanguage { get; set; }
    }

    /// <summary>State of one analysis: the text, the token chain and the entities</summary>
    public class AnalysisKit
    {
        public AnalysisKit(SourceOfAnalysis sofa = null) => Sofa = sofa;

        public SourceOfAnalysis Sofa { get; set; }
        public Processor Processor { get; set; }
        public Token FirstToken { get; set; }
        public List<Referent> Entities { get; set; } = new List<Referent>();
        public Dratalix.Ner.Core.ExtOntology Ontology { get; set; }

        /// <summary>RU when most letters are Cyrillic, EN when most are Latin</summary>
        public MorphLang BaseLanguage
        {
            get
            {
                int ru = 0, en = 0;
                for (Token t = FirstToken; t != null; t = t.Next)
                {
                    if (t.Morph.Language.IsRu) ru++;
                    else if (t.Morph.Language.IsEn) en++;
                }
                return ru == 0 && en == 0 ? new MorphLang() : (ru >= en ? MorphLang.RU : MorphLang.EN);
            }
        }

        static bool IsDig(char ch) => ch >= '0' && ch <= '9';

        /// <summary>
        /// Token chain of the kit's text: a TextToken for each run of letters and for each other
        /// character that is not a space, a NumberToken for each run of digits
        /// </summary>
        internal static Token Tokenize(AnalysisKit kit)
        {
            string txt = kit.Sofa?.Text ?? "";
            Token first = null, prev = null;
            for (int i = 0, j; i < txt.Length; i = j)
            {
                j = i + 1;
                if (char.IsWhiteSpace(txt[i]))
                    continue;
                if (char.IsLetter(txt[i]))
                    for (; j < txt.Length && char.IsLetter(txt[j]); j++) ;
                else if (IsDig(txt[i]))
                    for (; j < txt.Length && IsDig(txt[j]); j++) ;
                string s = txt.Substring(i, j - i);
                Token t;
                if (IsDig(txt[i]))
                {
                    TextToken dig = new TextToken() { Kit = kit, BeginChar = i, EndChar = j - 1, Term = s, Lemma = s };
                    NumberToken nt = new NumberToken() { BeginToken = dig, EndToken = dig, Value = s, RealValue = double.Parse(s, CultureInfo.InvariantCulture), Typ = NumberSpellingType.Digit };
                    if (int.TryParse(s, out int v))
                        nt.IntValue = v;
                    t = nt;
                }
                else
                {
                    t = new TextToken() { Term = s.ToUpper(), Lemma = s.ToUpper() };
                    if (char.IsLetter(txt[i]))
                    {
                        t.Morph.Language = LanguageHelper.IsCyrillicChar(txt[i]) ? MorphLang.RU : (txt[i] < 0x250 ? MorphLang.EN : new MorphLang());
                        // no dictionary: the word is its own form, outside the dictionary, taken as a noun
                        t.Morph.Items.Add(new MorphWordForm() { NormalCase = s.ToUpper(), Class = MorphClass.Noun, Language = t.Morph.Language });
                    }
                }
                t.Kit = kit;
                t.BeginChar = i;
                t.EndChar = j - 1;
                t.Previous = prev;
                if (prev == null)
                    first = t;
                else
                    prev.Next = t;
                prev = t;
            }
            return first;
        }

        /// <summary>Insert the meta-token into the token chain in place of the tokens it covers</summary>
        public void EmbedToken(MetaToken mt)
        {
            mt.Previous = mt.BeginToken.Previous;
            mt.Next = mt.EndToken.Next;
            if (mt.Previous != null)
                mt.Previous.Next = mt;
            else
                FirstToken = mt;
            if (mt.Next != null)
                mt.Next.Previous = mt;
            mt.BeginToken.Previous = null;
            mt.EndToken.Next = null;
        }

        /// <summary>Take the meta-token out of the chain, restoring the tokens it covers</summary>
        public void DebedToken(MetaToken mt)
        {
            mt.BeginToken.Previous = mt.Previous;
            mt.EndToken.Next = mt.Next;
            if (mt.Previous != null)
                mt.Previous.Next = mt.BeginToken;
            else
                FirstToken = mt.BeginToken;
            if (mt.Next != null)
                mt.Next.Previous = mt.EndToken;
        }

        /// <summary>Entity of the named analyzer that starts at the token: the analyzers find nothing</summary>
        public ReferentToken ProcessReferent(string analyzerName, Token t, object param) => null;

        /// <summary>
        /// Writes the text and the entities (with the entities their slots refer to); the tokens
        /// are made again from the text on reading
        /// </summary>
        public void Serialize(Stream stream, bool full)
        {
            List<Referent> all = new List<Referent>();
            void collect(Referent r)
            {
                if (all.Contains(r))
                    return;
                all.Add(r);
                foreach (Slot s in r.Slots)
                    if (s.Value is Referent)
                        collect(s.Value as Referent);
            }
            Entities.ForEach(collect);
            using (BinaryWriter w = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                w.Write(Sofa?.Text != null);
                w.Write(Sofa?.Text ?? "");
                w.Write(all.Count);
                foreach (Referent r in all)
                {
                    w.Write(r.GetType().FullName);
                    w.Write(r.TypeName ?? "");
                }
                foreach (Referent r in all)
                {
                    w.Write(r.Slots.Count);
                    foreach (Slot s in r.Slots)
                    {
                        w.Write(s.TypeName ?? "");
                        w.Write(s.Value is Referent ? 2 : (s.Value is int ? 1 : 0));
                        if (s.Value is Referent)
                            w.Write(all.IndexOf(s.Value as Referent));
                        else if (s.Value is int)
                            w.Write((int)s.Value);
                        else
                            w.Write(s.Value?.ToString() ?? "");
                    }
                    w.Write(r.Occurrence.Count);
                    foreach (TextAnnotation a in r.Occurrence)
                    {
                        w.Write(a.BeginChar);
                        w.Write(a.EndChar);
                    }
                }
                w.Write(Entities.Count);
                foreach (Referent r in Entities)
                    w.Write(all.IndexOf(r));
            }
        }

        public void Deserialize(Stream stream)
        {
            using (BinaryReader rd = new BinaryReader(stream, Encoding.UTF8, true))
            {
                bool hasText = rd.ReadBoolean();
                string text = rd.ReadString();
                Sofa = hasText ? new SourceOfAnalysis(text) : null;
                FirstToken = Tokenize(this);
                Referent[] all = new Referent[rd.ReadInt32()];
                for (int i = 0; i < all.Length; i++)
                {
                    Type typ = typeof(Referent).Assembly.GetType(rd.ReadString()) ?? typeof(Referent);
                    all[i] = (Referent)(typ.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(typ) : Activator.CreateInstance(typ, new object[] { null }));
                    string tn = rd.ReadString();
                    all[i].TypeName = tn.Length > 0 ? tn : null;
                }
                foreach (Referent r in all)
                {
                    for (int n = rd.ReadInt32(); n > 0; n--)
                    {
                        string name = rd.ReadString();
                        int kind = rd.ReadInt32();
                        r.Slots.Add(new Slot() { TypeName = name, Value = kind == 2 ? all[rd.ReadInt32()] : (kind == 1 ? rd.ReadInt32() : (object)rd.ReadString()) });
                    }
                    for (int n = rd.ReadInt32(); n > 0; n--)
                        r.Occurrence.Add(new TextAnnotation() { Sofa = Sofa, BeginChar = rd.ReadInt32(), EndChar = rd.ReadInt32() });
                }
                Entities = new List<Referent>();
                for (int n = rd.ReadInt32(); n > 0; n--)
                    Entities.Add(all[rd.ReadInt32()]);
            }
        }
    }
}
