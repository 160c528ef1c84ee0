// Stand-in for the text-analysis engine that Dratalix is built on (Dratalix.Ner.Law: legal predicates, actants and objects, beside Dratalix's own Ner/Law files); not rebuilt here.
// Only the members that Dratalix and MILENEX.Logic.Core call. The analyzer finds nothing (its
// Initialize registers nothing) and the helpers answer "nothing found".
using System.Collections.Generic;
using Dratalix.Morph;
using Dratalix.Ner.Core;
using Dratalix.Ner.Law.Internal;

namespace Dratalix.Ner.Law
{
    public class LawAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }

    /// <summary>Modality of a legal predicate (the names of LawModalKind, read from the MODAL slot)</summary>
    public enum LawModal { Undefined, Must, Can, CanNot, Banned, Def, Locsyn }

    /// <summary>Legal predicate: what someone must, can or may not do</summary>
    public class LawPredicateReferent : Referent
    {
        public string Keyword { get; set; }
        public LawModalKind Modal { get; set; }
        public bool Not { get; set; }
        public List<LawActantReferent> Actants { get; set; } = new List<LawActantReferent>();
    }

    /// <summary>Participant of a legal predicate with its question</summary>
    public class LawActantReferent : Referent
    {
        public string Question { get; set; }
        public bool IsAgent { get; set; }
        public List<LawObjectReferent> Objects { get; set; } = new List<LawObjectReferent>();
    }

    /// <summary>Object of a legal text (a noun phrase in normal form)</summary>
    public class LawObjectReferent : Referent
    {
        public string Spelling { get; set; }
        public string Formal { get; set; }
        public bool IsDoubt { get; set; }
    }
}

namespace Dratalix.Ner.Law.Internal
{
    public enum LawModalKind { Undefined, Must, Can, CanNot, Banned, Def, Locsyn }

    /// <summary>Ontology of legal objects (kept in AnalysisKit.Ontology.Tag)</summary>
    public class Ontology
    {
    }

    /// <summary>State of the recursive parsing of a legal sentence</summary>
    class LawStack
    {
        /// <summary>Next level of parsing below prev</summary>
        public LawStack(LawStack prev)
        {
            Level = prev == null ? 0 : prev.Level + 1;
            OntoRegime = prev != null && prev.OntoRegime;
            Verbs = new List<Verb>();
            List = new List<Objs>();
            Parents = new List<Objs>();
        }

        public int Level { get; set; }
        public bool IgnoreList { get; set; }
        public bool OntoRegime { get; set; }
        public LawItemToken VerbTok { get; set; }
        public List<Verb> Verbs { get; set; }
        public List<Objs> List { get; set; }
        public List<Objs> Parents { get; set; }
    }

    /// <summary>Item of a group of objects</summary>
    class ObjItem
    {
        public Token BeginToken { get; set; }
        public Token EndToken { get; set; }
        public NounPhraseToken Noun { get; set; }
        public MetaToken Misc { get; set; }
        public VerbPhraseToken Inf { get; set; }
        public PrepositionToken Preposition { get; set; }
        public PrepositionToken ExPreposition { get; set; }
        public ConjunctionToken ConjBefore { get; set; }
        public Referent Refer { get; set; }
        public string KeyWord { get; set; }
        public string AbstractQuestion { get; set; }
        public bool IsAnimated { get; set; }
        public bool IsSpecial { get; set; }
        public Objs Next { get; set; }
        public Objs Next2 { get; set; }
        public List<Verb> Parts { get; set; } = new List<Verb>();

        public ObjItem Clone() => (ObjItem)MemberwiseClone();
        public void RemoveNext(Objs next)
        {
            if (Next == next) Next = null;
            if (Next2 == next) Next2 = null;
        }
        public List<ResVar> GetAllResVars() => new List<ResVar>();
        public Dratalix.Semantic.Core.SemanticLink CalcLink(object next) => null;
        public bool CanBeNext(NounPhraseToken npt) => false;
        public bool CanBeNextInf(VerbPhraseToken inf) => false;
    }

    /// <summary>Variant of the result: parts and tokens</summary>
    class ResVar
    {
        public List<Verb> Parts { get; set; } = new List<Verb>();
        public List<MetaToken> Toks { get; set; } = new List<MetaToken>();

        public void MergeParts() { }
    }

    static class LawHelper
    {
        public static string CorrectText(string txt, Token t) => txt;
        public static string FindVerbForNoun(NounPhraseToken npt, VerbPhraseToken verb, MorphAspect aspect) => null;
        public static bool CheckIdiomLink(VerbPhraseToken verb, NounPhraseToken npt) => false;
        public static bool CheckStrongLink(MetaToken master, NounPhraseToken slave) => false;
        public static bool CanBeLike(ObjItem it1, ObjItem it2) => false;
        public static bool ContainsKeyword(List<Objs> list, string keyword) => false;
        public static LawObjectReferent CreatePartReferent(MetaToken mt) => null;
        public static Objs TryParseLocSyn(Token t) => null;
    }

    static class PartsHelper
    {
        public static Objs TryParse(List<LawItemToken> its, ref int i, LawStack st) => null;
        public static bool CheckAdverbPart(List<LawItemToken> its, int i, LawStack st) => false;
    }

    static class ListHelper
    {
        public static List<ObjItem> TryParse(List<LawItemToken> its, ref int i, ref int j, Objs prev, LawStack st) => null;
    }
}
