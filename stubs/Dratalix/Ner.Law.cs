// Stand-in for the text-analysis engine that 003_Dratalix is built on (Dratalix.Ner.Law: legal predicates, actants and objects, beside 003's own Ner/Law files); not rebuilt here.
// Only the members that 003 and 007 call. Members whose bodies throw NotImplementedException are
// still to be written.
using System;
using System.Collections.Generic;
using Dratalix.Morph;
using Dratalix.Ner.Core;
using Dratalix.Ner.Law.Internal;

namespace Dratalix.Ner.Law
{
    public class LawAnalyzer : Analyzer
    {
        public static void Initialize() => throw new NotImplementedException();
    }

    /// <summary>
    /// Modality of a legal predicate (the names of LawModalKind, read from the MODAL slot)
    /// </summary>
    public enum LawModal
    {
        Undefined,
        Must,
        Can,
        CanNot,
        Banned,
        Def,
        Locsyn,
    }

    /// <summary>
    /// Legal predicate: what someone must, can or may not do
    /// </summary>
    public class LawPredicateReferent : Referent
    {
        public string Keyword { get; set; }
        public LawModalKind Modal { get; set; }
        public bool Not { get; set; }
        public List<LawActantReferent> Actants { get; set; } = new List<LawActantReferent>();
    }

    /// <summary>
    /// Participant of a legal predicate with its question
    /// </summary>
    public class LawActantReferent : Referent
    {
        public string Question { get; set; }
        public bool IsAgent { get; set; }
        public List<LawObjectReferent> Objects { get; set; } = new List<LawObjectReferent>();
    }

    /// <summary>
    /// Object of a legal text (a noun phrase in normal form)
    /// </summary>
    public class LawObjectReferent : Referent
    {
        public string Spelling { get; set; }
        public string Formal { get; set; }
        public bool IsDoubt { get; set; }
    }
}

namespace Dratalix.Ner.Law.Internal
{
    public enum LawModalKind
    {
        Undefined,
        Must,
        Can,
        CanNot,
        Banned,
        Def,
        Locsyn,
    }

    /// <summary>
    /// Ontology of legal objects (kept in AnalysisKit.Ontology.Tag)
    /// </summary>
    public class Ontology
    {
    }

    /// <summary>
    /// State of the recursive parsing of a legal sentence
    /// </summary>
    class LawStack
    {
        /// <summary>
        /// Next level of parsing below prev
        /// </summary>
        public LawStack(LawStack prev) => throw new NotImplementedException();

        public int Level { get; set; }
        public bool IgnoreList { get; set; }
        public bool OntoRegime { get; set; }
        public LawItemToken VerbTok { get; set; }
        public List<Verb> Verbs { get; set; }
        public List<Objs> List { get; set; }
        public List<Objs> Parents { get; set; }
    }

    /// <summary>
    /// Item of a group of objects
    /// </summary>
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

        public ObjItem Clone() => throw new NotImplementedException();
        public void RemoveNext(Objs next) => throw new NotImplementedException();
        public List<ResVar> GetAllResVars() => throw new NotImplementedException();
        public Dratalix.Semantic.Core.SemanticLink CalcLink(object next) => throw new NotImplementedException();
        public bool CanBeNext(NounPhraseToken npt) => throw new NotImplementedException();
        public bool CanBeNextInf(VerbPhraseToken inf) => throw new NotImplementedException();
    }

    /// <summary>
    /// Variant of the result: parts and tokens
    /// </summary>
    class ResVar
    {
        public List<Verb> Parts { get; set; } = new List<Verb>();
        public List<MetaToken> Toks { get; set; } = new List<MetaToken>();

        public void MergeParts() => throw new NotImplementedException();
    }

    static class LawHelper
    {
        public static string CorrectText(string txt, Token t) => throw new NotImplementedException();
        public static string FindVerbForNoun(NounPhraseToken npt, VerbPhraseToken verb, MorphAspect aspect) => throw new NotImplementedException();
        public static bool CheckIdiomLink(VerbPhraseToken verb, NounPhraseToken npt) => throw new NotImplementedException();
        public static bool CheckStrongLink(MetaToken master, NounPhraseToken slave) => throw new NotImplementedException();
        public static bool CanBeLike(ObjItem it1, ObjItem it2) => throw new NotImplementedException();
        public static bool ContainsKeyword(List<Objs> list, string keyword) => throw new NotImplementedException();
        public static LawObjectReferent CreatePartReferent(MetaToken mt) => throw new NotImplementedException();
        public static Objs TryParseLocSyn(Token t) => throw new NotImplementedException();
    }

    static class PartsHelper
    {
        public static Objs TryParse(List<LawItemToken> its, ref int i, LawStack st) => throw new NotImplementedException();
        public static bool CheckAdverbPart(List<LawItemToken> its, int i, LawStack st) => throw new NotImplementedException();
    }

    static class ListHelper
    {
        public static List<ObjItem> TryParse(List<LawItemToken> its, ref int i, ref int j, Objs prev, LawStack st) => throw new NotImplementedException();
    }
}
