// Stand-in for the text-analysis engine that Dratalix is built on (Dratalix.Morph: morphology);
// not rebuilt here. Only the members that Dratalix and MILENEX.Logic.Core call. There is no dictionary: a word is its
// upper-cased term, with one word form outside the dictionary (a noun) and no lemma beyond the term.
using System.Collections.Generic;
using System.Linq;
using Dratalix.Ner;

namespace Dratalix.Morph
{
    public static class LanguageHelper
    {
        public static bool IsCyrillicChar(char ch) => ch >= '\u0400' && ch <= '\u04FF';

        public static bool IsCyrillic(string str) => (str ?? "").Any(char.IsLetter) && str.Where(char.IsLetter).All(IsCyrillicChar);
        public static bool IsLatin(string str) => (str ?? "").Any(char.IsLetter) && str.Where(char.IsLetter).All(ch => (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'));
        /// <summary>Cases that can follow the preposition</summary>
        public static MorphCase GetCaseAfterPreposition(string prep) => new MorphCase();
    }

    /// <summary>Grammatical cases (a set of them)</summary>
    public class MorphCase
    {
        short m_Value;

        public MorphCase() { }

        MorphCase(short val) => m_Value = val;

        public static MorphCase Nominative => new MorphCase(1);
        public static MorphCase Genitive => new MorphCase(2);
        public static MorphCase Dative => new MorphCase(4);
        public static MorphCase Accusative => new MorphCase(8);
        public static MorphCase Instrumental => new MorphCase(0x10);
        public static MorphCase Prepositional => new MorphCase(0x20);

        public bool IsUndefined => m_Value == 0;
        public bool IsNominative => (m_Value & 1) != 0;
        public bool IsGenitive => (m_Value & 2) != 0;
        public bool IsDative => (m_Value & 4) != 0;
        public bool IsAccusative => (m_Value & 8) != 0;
        public bool IsInstrumental => (m_Value & 0x10) != 0;

        public static MorphCase operator &(MorphCase a, MorphCase b) => new MorphCase((short)((a?.m_Value ?? 0) & (b?.m_Value ?? 0)));
    }

    /// <summary>Parts of speech and properties of a word (a set of them)</summary>
    public class MorphClass
    {
        short m_Value;

        public MorphClass() { }

        MorphClass(short val) => m_Value = val;

        public static MorphClass Noun => new MorphClass(1);
        public static MorphClass Adjective => new MorphClass(2);
        public static MorphClass Verb => new MorphClass(4);
        public static MorphClass Adverb => new MorphClass(8);
        public static MorphClass Pronoun => new MorphClass(0x10);

        public bool IsUndefined => m_Value == 0;
        public bool IsNoun => (m_Value & 1) != 0;
        public bool IsAdjective => (m_Value & 2) != 0;
        public bool IsVerb => (m_Value & 4) != 0;
        public bool IsAdverb => (m_Value & 8) != 0;
        public bool IsPronoun => (m_Value & 0x10) != 0;
        public bool IsMisc => (m_Value & 0x20) != 0;
        public bool IsPreposition => (m_Value & 0x40) != 0;
        public bool IsConjunction => (m_Value & 0x80) != 0;
        public bool IsProper => (m_Value & 0x100) != 0;
        public bool IsProperSurname => (m_Value & 0x200) != 0;
        public bool IsProperName => (m_Value & 0x400) != 0;
        public bool IsProperSecname => (m_Value & 0x800) != 0;
        public bool IsProperGeo => (m_Value & 0x1000) != 0;
        public bool IsPersonalPronoun => (m_Value & 0x2000) != 0;

        public static MorphClass operator |(MorphClass a, MorphClass b) => new MorphClass((short)((a?.m_Value ?? 0) | (b?.m_Value ?? 0)));
    }

    /// <summary>Languages (a set of them)</summary>
    public class MorphLang
    {
        short m_Value;

        public MorphLang() { }

        MorphLang(short val) => m_Value = val;

        public static MorphLang RU => new MorphLang(1);
        public static MorphLang UA => new MorphLang(2);
        public static MorphLang EN => new MorphLang(4);

        public bool IsRu => (m_Value & 1) != 0;
        public bool IsUa => (m_Value & 2) != 0;
        public bool IsEn => (m_Value & 4) != 0;

        public static MorphLang operator |(MorphLang a, MorphLang b) => new MorphLang((short)((a?.m_Value ?? 0) | (b?.m_Value ?? 0)));

        public static bool operator ==(MorphLang a, MorphLang b) => (a?.m_Value ?? 0) == (b?.m_Value ?? 0);

        public static bool operator !=(MorphLang a, MorphLang b) => !(a == b);

        public override bool Equals(object obj) => obj is MorphLang && this == (obj as MorphLang);

        public override int GetHashCode() => m_Value;

        public override string ToString()
        {
            List<string> res = new List<string>();
            if (IsRu) res.Add("RU");
            if (IsUa) res.Add("UA");
            if (IsEn) res.Add("EN");
            return string.Join(";", res);
        }
    }

    public enum MorphGender { Undefined, Masculine, Feminie, Neuter }

    public enum MorphNumber { Undefined, Singular, Plural }

    public enum MorphAspect { Undefined, Perfective }

    public enum MorphVoice { Undefined, Passive }

    /// <summary>Morphological properties of a word form (or of a token, for all its forms)</summary>
    public class MorphBaseInfo
    {
        public MorphClass Class { get; set; } = new MorphClass();
        public MorphCase Case { get; set; } = new MorphCase();
        public MorphGender Gender { get; set; }
        public MorphNumber Number { get; set; }
        public MorphLang Language { get; set; } = new MorphLang();
        /// <summary>Variants, when the token has several word forms</summary>
        public List<MorphBaseInfo> Items { get; set; } = new List<MorphBaseInfo>();

        public bool ContainsAttr(string attrValue, MorphClass cla = null) => false;
        /// <summary>Remove the variants that do not agree with inf: with no dictionary, no variant has attributes to disagree</summary>
        public void RemoveItems(MorphBaseInfo inf) { }
    }

    /// <summary>Word form from the dictionary</summary>
    public class MorphWordForm : MorphBaseInfo
    {
        public string NormalCase { get; set; }
        public string NormalFull { get; set; }
        public bool IsInDictionary { get; set; }
        public int UndefCoef { get; set; }
        public MorphMiscInfo Misc { get; set; } = new MorphMiscInfo();
    }

    public class MorphMiscInfo
    {
        public int Tense { get; set; }
        public int Person { get; set; }
        public int Mood { get; set; }
        public MorphVoice Voice { get; set; }
    }

    /// <summary>Word of a text with its word forms</summary>
    public class MorphToken
    {
        public string Term { get; set; }
        public CharsInfo CharInfo { get; set; }
        public List<MorphWordForm> WordForms { get; set; }

        public string GetLemma() => WordForms?.FirstOrDefault()?.NormalFull ?? WordForms?.FirstOrDefault()?.NormalCase ?? Term;
    }

    public static class MorphologyService
    {
        /// <summary>One token per word (a run of letters or of digits) with its upper-cased term</summary>
        public static List<MorphToken> Process(string text, MorphLang lang = null, object progress = null)
        {
            List<MorphToken> res = new List<MorphToken>();
            for (Token t = AnalysisKit.Tokenize(new AnalysisKit(new SourceOfAnalysis(text))); t != null; t = t.Next)
                if (t is NumberToken || t.IsLetters)
                    res.Add(new MorphToken() { Term = t.GetNormalCaseText(), CharInfo = t.Chars, WordForms = new List<MorphWordForm>(t.Morph.Items.OfType<MorphWordForm>()) });
            return res;
        }

        /// <summary>The word as a form outside the dictionary (null when only dictionary forms are asked for)</summary>
        public static MorphWordForm GetWordBaseInfo(string word, MorphLang lang = null, bool isCaseNominative = false, bool inDictOnly = false) => inDictOnly ? null : new MorphWordForm() { NormalCase = word?.ToUpper(), Language = lang ?? new MorphLang() };
        /// <summary>Form of the word with the given properties: none without a dictionary</summary>
        public static string GetWordform(string word, MorphBaseInfo morphInfo) => null;
    }

    /// <summary>Translation of words between languages (handed in by the caller, see CompareService.Initialize)</summary>
    public interface ITranslator
    {
        void Commit();
        void TranslateWords(List<string> words, string fromLang, string toLang);
        /// <summary>Translation: a string, a list of strings, or null</summary>
        object TranslateWord(string word, string fromLang, string toLang, bool normalize);
    }
}

namespace Dratalix.Morph.Internal
{
    /// <summary>Reading of values from a byte array</summary>
    public class ByteArrayWrapper
    {
        public ByteArrayWrapper(byte[] arr) => m_Array = arr;

        public byte[] m_Array;

        /// <summary>Four bytes, low byte first</summary>
        public int DeserializeInt(ref int pos)
        {
            pos += 4;
            return m_Array[pos - 4] | (m_Array[pos - 3] << 8) | (m_Array[pos - 2] << 16) | (m_Array[pos - 1] << 24);
        }

        public char DeserializeShort(ref int pos)
        {
            pos += 2;
            return (char)(m_Array[pos - 2] | (m_Array[pos - 1] << 8));
        }

        /// <summary>One length byte (255 for null) and the UTF-8 bytes</summary>
        public string DeserializeString(ref int pos)
        {
            int len = m_Array[pos++];
            return len == 255 ? null : _getString(ref pos, len);
        }

        /// <summary>Two length bytes (0xFFFF for null) and the UTF-8 bytes</summary>
        public string DeserializeStringEx(ref int pos)
        {
            int len = DeserializeShort(ref pos);
            return len == 0xFFFF ? null : _getString(ref pos, len);
        }

        string _getString(ref int pos, int len)
        {
            pos += len;
            return System.Text.Encoding.UTF8.GetString(m_Array, pos - len, len);
        }
    }
}
