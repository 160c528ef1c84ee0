// Stand-in for the text-analysis engine that 003_Dratalix is built on (Dratalix.Semantic: semantic
// links and control models); not rebuilt here. Only the members that 003 and 007 call. Members
// whose bodies throw NotImplementedException are still to be written.
using System;
using System.Collections.Generic;
using Dratalix.Morph;
using Dratalix.Ner;
using Dratalix.Ner.Core;

namespace Dratalix.Semantic.Core
{
    public enum SemanticRole
    {
        Common,
        Agent,
        Pacient,
        Strong,
    }

    /// <summary>
    /// Semantic link between a master (verb or noun phrase) and a slave
    /// </summary>
    public class SemanticLink
    {
        public SemanticRole Role { get; set; }
        public Dratalix.Semantic.Utils.ControlModelQuestion Question { get; set; }
        public int Rank { get; set; }
        public bool Modelled { get; set; }
        public bool Idiom { get; set; }
        public bool IsPassive { get; set; }
    }

    /// <summary>
    /// Slave standing for a group of tokens: preposition and morphology of the whole group
    /// </summary>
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
        /// <summary>
        /// Possible links from master to slave (NounPhraseToken, MetaToken or SemanticAbstractSlave)
        /// </summary>
        public static List<SemanticLink> TryCreateLinks(MetaToken master, object slave, object onto) => throw new NotImplementedException();
        public static bool CheckMorphAccord(MorphBaseInfo m, bool plural, MorphBaseInfo vf, bool checkCase) => throw new NotImplementedException();
        public static string GetKeyword(NounPhraseToken npt) => throw new NotImplementedException();
    }
}

namespace Dratalix.Semantic.Utils
{
    /// <summary>
    /// Question of a control model ("кого?", "чем?", "о чём?" ...)
    /// </summary>
    public class ControlModelQuestion
    {
        public string Preposition { get; set; }
        public MorphCase Case { get; set; }
        public string SpellingEx { get; set; }
        public bool IsBase { get; set; }
        public bool IsAbstract { get; set; }

        public static List<ControlModelQuestion> Items => throw new NotImplementedException();
        public static ControlModelQuestion BaseNominative => throw new NotImplementedException();
        public static ControlModelQuestion BaseGenetive => throw new NotImplementedException();
        public static ControlModelQuestion BaseDative => throw new NotImplementedException();
        public static ControlModelQuestion BaseAccusative => throw new NotImplementedException();
        public static ControlModelQuestion BaseInstrumental => throw new NotImplementedException();

        public static ControlModelQuestion FindBySpel(string spel) => throw new NotImplementedException();
        public bool Check(string prep, MorphCase cas) => throw new NotImplementedException();
    }

    /// <summary>
    /// Group of words derived from one another
    /// </summary>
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
        public static List<DerivateGroup> FindDerivates(string word, bool tryVariants, MorphLang lang) => throw new NotImplementedException();
    }
}
