// Stand-in for the text-analysis engine that Dratalix is built on (Dratalix.Semantic: semantic
// links and control models); not rebuilt here. Only the members that Dratalix and MILENEX.Logic.Core call. No link, no
// derivative and no morphological accord is found; the control-model questions are the base cases.
using System.Collections.Generic;
using Dratalix.Morph;
using Dratalix.Ner;
using Dratalix.Ner.Core;

namespace Dratalix.Semantic.Core
{
    public enum SemanticRole { Common, Agent, Pacient, Strong }

    /// <summary>Semantic link between a master (verb or noun phrase) and a slave</summary>
    public class SemanticLink
    {
        public SemanticRole Role { get; set; }
        public Dratalix.Semantic.Utils.ControlModelQuestion Question { get; set; }
        public int Rank { get; set; }
        public bool Modelled { get; set; }
        public bool Idiom { get; set; }
        public bool IsPassive { get; set; }
    }

    /// <summary>Slave standing for a group of tokens: preposition and morphology of the whole group</summary>
    public class SemanticAbstractSlave
    {
        public SemanticAbstractSlave(Token begin, Token end)
        {
            BeginToken = begin;
            EndToken = end;
        }

        public Token BeginToken { get; set; }
        public Token EndToken { get; set; }
        public string Preposition { get; set; }
        public MorphCollection Morph { get; set; }
        public NounPhraseToken Source { get; set; }
    }

    public static class SemanticHelper
    {
        /// <summary>Possible links from master to slave (NounPhraseToken, MetaToken or SemanticAbstractSlave)</summary>
        public static List<SemanticLink> TryCreateLinks(MetaToken master, object slave, object onto) => new List<SemanticLink>();
        public static bool CheckMorphAccord(MorphBaseInfo m, bool plural, MorphBaseInfo vf, bool checkCase) => false;
        public static string GetKeyword(NounPhraseToken npt) => null;
    }
}

namespace Dratalix.Semantic.Utils
{
    /// <summary>Question of a control model ("кого?", "чем?", "о чём?" ...)</summary>
    public class ControlModelQuestion
    {
        public string Preposition { get; set; }
        public MorphCase Case { get; set; }
        public string SpellingEx { get; set; }
        public bool IsBase { get; set; }
        public bool IsAbstract { get; set; }

        public static ControlModelQuestion BaseNominative { get; } = new ControlModelQuestion() { Case = MorphCase.Nominative, SpellingEx = "кто?", IsBase = true };
        public static ControlModelQuestion BaseGenetive { get; } = new ControlModelQuestion() { Case = MorphCase.Genitive, SpellingEx = "кого?", IsBase = true };
        public static ControlModelQuestion BaseDative { get; } = new ControlModelQuestion() { Case = MorphCase.Dative, SpellingEx = "кому?", IsBase = true };
        public static ControlModelQuestion BaseAccusative { get; } = new ControlModelQuestion() { Case = MorphCase.Accusative, SpellingEx = "кого-что?", IsBase = true };
        public static ControlModelQuestion BaseInstrumental { get; } = new ControlModelQuestion() { Case = MorphCase.Instrumental, SpellingEx = "кем?", IsBase = true };
        public static List<ControlModelQuestion> Items { get; } = new List<ControlModelQuestion>() { BaseNominative, BaseGenetive, BaseDative, BaseAccusative, BaseInstrumental };

        public static ControlModelQuestion FindBySpel(string spel) => Items.Find(q => q.SpellingEx == spel);
        public bool Check(string prep, MorphCase cas) => Preposition == prep && !(Case & cas).IsUndefined;
    }

    /// <summary>Group of words derived from one another</summary>
    public class DerivateGroup
    {
        public List<DerivateWord> Words { get; set; } = new List<DerivateWord>();
    }

    public class DerivateWord
    {
        public string Spelling { get; set; }
    }

    public static class DerivateService
    {
        public static List<DerivateGroup> FindDerivates(string word, bool tryVariants, MorphLang lang) => null;
    }
}
