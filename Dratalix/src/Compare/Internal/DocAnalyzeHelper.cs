/*
 * Turns a file's bytes into a Document. The text is extracted as plain text with form feeds
 * between pages, tokenized by a shared processor and cut into blocks such as title page, contents,
 * chapters and appendices. Each block is then flattened into TextItem entries that carry a page
 * number, a surface form, a normal form and any linked Word or termin. Analyze extracts the text
 * and hands it to Analyze2, which runs a fixed order of passes over one token chain: words are
 * registered, noun phrases and frequently adjacent phrase pairs are embedded as composite tokens
 * tagged with SemVectorItem entries, and those failing a count threshold are undone again before
 * items are built. Each pass relies on the Tag the earlier ones leave on tokens, so the passes
 * cannot be reordered freely; afterwards blocks are merged, split and repaged, a year is guessed
 * from the file name, and embedded images are placed among the items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using Dratalix.Ner;
using Dratalix.Ner.Core;
using Dratalix.Unitext;
using Dratalix.Morph;

namespace Dratalix.Compare.Internal
{
    static class DocAnalyzeHelper
    {
        /// <summary>
        /// Shared by every call and built once in the static constructor. It processes both the
        /// document text and, when a year is searched for, the file name.
        /// </summary>
        static Processor m_Proc;

        static DocAnalyzeHelper() 
        {
            // Only the URI analyzer is added to the empty processor made here.
            m_Proc = ProcessorService.CreateEmptyProcessor();
            m_Proc.AddAnalyzer(new Dratalix.Ner.Uri.UriAnalyzer());
        }

        /// <summary>
        /// Returns null when the file cannot be turned into a document or yields no text.
        /// createImages only decides the OnlyForPureText flag; the image pass in Analyze2 adds
        /// items only for images that come back with content.
        /// </summary>
        public static Document Analyze(string fileName, byte[] fileContent, WordsContainer words, TerminsContainer termins, bool canAddTermins, bool createImages, bool noTerms = false)
        {
            UnitextDocument doc = UnitextService.CreateDocument(fileName, fileContent, new CreateDocumentParam() { OnlyForPureText = !createImages });
            if (doc == null)
                return null;
            // Page breaks become a form feed, and Analyze2 counts pages by finding exactly this
            // character, so the two settings must stay in step.
            GetPlaintextParam pp = new GetPlaintextParam() { NewLine = "\n", PageBreak = "\u000C" };
            string text = doc.GetPlaintextString(pp);
            if (string.IsNullOrEmpty(text))
                return null;
            return DocAnalyzeHelper.Analyze2(doc, text, words, termins, canAddTermins, noTerms);
        }
        /// <summary>
        /// Can be called directly with an already built UnitextDocument and its plain text; page
        /// numbers only come out if that text uses form feeds as page breaks. Null containers are
        /// replaced by fresh ones, which are kept on the result as Wc and Tc. When noTerms is true,
        /// every pass that touches words, termins or translation is skipped, leaving block
        /// structure, items, pages and images.
        /// </summary>
        public static Document Analyze2(UnitextDocument doc, string text, WordsContainer words, TerminsContainer termins, bool canAddTermins, bool noTerms = false)
        {
            Document res = new Document() { Text = text };
            if (doc.SourceFileName != null)
                res.Info.FileName = Path.GetFileName(doc.SourceFileName);
            // metaInfoPos is where the meta information found in the text ends; a value above zero
            // later moves the body start past it.
            int metaInfoPos = MetaInfoHelper.Analyze(text, res.Info);

            if (termins == null)
                termins = new TerminsContainer();
            if (words == null)
                words = new WordsContainer(termins, false);
            res.Wc = words;
            res.Tc = termins;

            // формируем таблипу соответсвия позиции в тексте к страницам
            List<int> poss = new List<int>();
            // poss holds the index of each page's last character: the character just before each
            // form feed, plus the last character of the text. For text of length 100 with form
            // feeds at 40 and 80 it becomes [39, 79, 99] and PagesCount 3. Without any form feed
            // it stays empty, and page numbers stay 0 until the repaging pass.
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\x000C')
                    poss.Add(i - 1);
            }
            if (poss.Count > 0)
            {
                poss.Add(res.Text.Length - 1);
                res.Info.PagesCount = poss.Count;
            }

            // обрабатываем
            AnalysisResult ar = m_Proc.Process(new Dratalix.Ner.SourceOfAnalysis(res.Text) { DoWordsMergingByMorph = true }, null, null);
            // With no tokens the document is returned with only its text and info filled, and no
            // blocks or items.
            if (ar == null || ar.FirstToken == null)
                return res;
            res.Info.Lang = ar.BaseLanguage.ToString();

            // For Ukrainian or English text, distinct dictionary lemmas in the base language are
            // collected and sent to the translator in one batch per language, toward Russian. Only
            // the call is made here; _addItems later asks the same translator word by word for
            // Ukrainian normal forms.
            if ((ar.BaseLanguage.IsUa || ar.BaseLanguage.IsEn) && !noTerms)
            { 
                // это украинский или английский - будем переводить слова
                Dictionary<string, bool> ens = new Dictionary<string, bool>();
                Dictionary<string, bool> uas = new Dictionary<string, bool>();
                for (Token t = ar.FirstToken; t != null; t = t.Next)
                {
                    TextToken tt = t as TextToken;
                    // Single-character tokens, Russian tokens and tokens whose language differs
                    // from the document's base language are left out.
                    if (tt == null || tt.LengthChar < 2)
                        continue;
                    if (tt.Morph.Language.IsRu)
                        continue;
                    if (ar.BaseLanguage != tt.Morph.Language)
                        continue;
                    MorphClass mc = tt.GetMorphClassInDictionary();
                    // Function words are dropped, except personal pronouns; proper names are kept
                    // only when they are geographic.
                    if ((mc.IsMisc || mc.IsConjunction || mc.IsPreposition || mc.IsPronoun) && !mc.IsPersonalPronoun)
                        continue;
                    if (mc.IsProper)
                    {
                        if (!mc.IsProperGeo)
                            continue;
                    }
                    string norm = tt.Lemma;
                    if (tt.Morph.Language.IsUa)
                    {
                        // A Ukrainian lemma must be Cyrillic, at least three characters long, new
                        // to the set and known to the Ukrainian morphology.
                        if (!LanguageHelper.IsCyrillic(norm)) continue;
                        if (uas.ContainsKey(norm))
                            continue;
                        if (norm.Length < 3)
                            continue;
                        MorphWordForm wf = MorphologyService.GetWordBaseInfo(norm, Morph.MorphLang.UA, true);
                        if (wf.Class.IsUndefined)
                            continue;
                        uas.Add(norm, false);
                    }
                    else if (tt.Morph.Language.IsEn)
                    {
                        // An English lemma must be Latin, new to the set and known to the English
                        // morphology; there is no minimum length beyond the two characters checked
                        // above.
                        if (!LanguageHelper.IsLatin(norm)) continue;
                        if (ens.ContainsKey(norm))
                            continue;
                        MorphWordForm wf = MorphologyService.GetWordBaseInfo(norm, Morph.MorphLang.EN, false);
                        if (wf.Class.IsUndefined)
                            continue;
                        ens.Add(norm, false);
                    }
                }
                // Each batch is skipped when no translator is set.
                if (ens.Count > 0 && CompareService.Translator != null)
                    CompareService.Translator.TranslateWords(new List<string>(ens.Keys), "en", "ru");
                if (uas.Count > 0 && CompareService.Translator != null)
                    CompareService.Translator.TranslateWords(new List<string>(uas.Keys), "uk", "ru");
            }

            // отделяем титульный лист
            Token t0 = ar.FirstToken;
            // t0 becomes the first token that begins a new line after metaInfoPos; if no token
            // does, the body starts at the very first token again.
            if (metaInfoPos > 0)
            { 
                for (; t0 != null; t0 = t0.Next)
                {
                    if (t0.BeginChar > metaInfoPos && t0.IsNewlineBefore)
                        break;
                }
            }
            if (t0 == null)
                t0 = ar.FirstToken;
            // Each heading found from t0 onward becomes one block, and the token range between
            // consecutive headings gives each block its extent.
            List<Dratalix.Ner.Core.Internal.BlockTitleToken> li = Dratalix.Ner.Core.Internal.BlockTitleToken.TryAttachList(t0);
            if (li == null || li.Count == 0)
            { 
                // Without headings the text splits into at most two blocks. A title page covers
                // everything before t0, only when t0 moved, and one chapter titled 'Содержимое'
                // (contents) runs to the last token.
                if (t0 != ar.FirstToken && t0 != null)
                    res.Blocks.Add(new TextBlock(res) { Begin = ar.FirstToken, Begin1 = ar.FirstToken, End = t0.Previous, Typ = TextBlockType.Titlepage, Title = "Титульный лист" });
                TextBlock tbl = new TextBlock(res) { Typ = TextBlockType.Chapter, Begin = t0, Begin1 = t0, Title = "Содержимое" };
                res.Blocks.Add(tbl);
                // The loop only walks to the last token so that End holds it.
                for (Token t = t0; t != null; t = t.Next)
                {
                    tbl.End = t;
                }
            }
            else
            {
                // When a body start is known and the first heading lies more than 1000 characters
                // after it, a synthetic heading is put in front, so the text between t0 and that
                // heading becomes its own block instead of part of the title page. It is built
                // with begin t0 and end t0.Previous, so its BeginChar exceeds its EndChar, which
                // the block loop uses to recognise it. If the gap is under 3000 characters and the
                // first heading is a table of contents, the inserted block is typed Undefined
                // instead of Chapter.
                if (t0 != ar.FirstToken && li[0].BeginChar - t0.BeginChar > 1000)
                {
                    Dratalix.Ner.Core.Internal.BlockTitleToken bti = new Dratalix.Ner.Core.Internal.BlockTitleToken(t0, t0.Previous) { Typ = Dratalix.Ner.Core.Internal.BlkTyps.Chapter, Value = "Похоже на начало" };
                    if (li[0].BeginChar - t0.BeginChar < 3000 && li[0].Typ == Dratalix.Ner.Core.Internal.BlkTyps.Index)
                    {
                        bti.Typ = Dratalix.Ner.Core.Internal.BlkTyps.Undefined;
                        bti.Value = "Какой-то фрагмент";
                    }
                    li.Insert(0, bti);
                }
                // Anything before the first heading becomes the title page block.
                if (li[0].BeginToken != ar.FirstToken)
                    res.Blocks.Add(new TextBlock(res) { Begin = ar.FirstToken, Begin1 = ar.FirstToken, End = li[0].BeginToken.Previous, Typ = TextBlockType.Titlepage, Title = "Титульный лист" });
                for (int i = 0; i < li.Count; i++)
                {
                    // Begin is the heading's first token and Begin1 the first token after the
                    // heading, so the passes that start at Begin1 skip the heading text.
                    TextBlock tbl = new TextBlock(res) { Begin = li[i].BeginToken, Begin1 = li[i].EndToken.Next };
                    res.Blocks.Add(tbl);
                    // For the synthetic heading (begin after end), or a value starting with
                    // 'Похоже', that value becomes the title. The body then starts at Begin,
                    // because there is no real heading text to skip.
                    if (li[i].Value != null && (li[i].BeginChar > li[i].EndChar || li[i].Value.StartsWith("Похоже")))
                    {
                        tbl.Title = li[i].Value;
                        tbl.Begin1 = tbl.Begin;
                    }
                    if (li[i].Typ == Dratalix.Ner.Core.Internal.BlkTyps.Intro)
                        tbl.Typ = TextBlockType.Introduction;
                    else if (li[i].Typ == Dratalix.Ner.Core.Internal.BlkTyps.Chapter)
                        tbl.Typ = TextBlockType.Chapter;
                    else if (li[i].Typ == Dratalix.Ner.Core.Internal.BlkTyps.Conslusion)
                        tbl.Typ = TextBlockType.Conclusion;
                    else if (li[i].Typ == Dratalix.Ner.Core.Internal.BlkTyps.Literature)
                        tbl.Typ = TextBlockType.Literature;
                    else if (li[i].Typ == Dratalix.Ner.Core.Internal.BlkTyps.Appendix)
                        tbl.Typ = TextBlockType.Appendix;
                    // A table-of-contents block keeps its heading inside the scanned range by
                    // setting Begin1 back to Begin.
                    if (li[i].Typ == Dratalix.Ner.Core.Internal.BlkTyps.Index)
                    {
                        tbl.Begin1 = tbl.Begin;
                        tbl.Typ = TextBlockType.Index;
                    }
                    if (i + 1 < li.Count)
                    {
                        // A table of contents followed by more than 100 characters before the next
                        // heading is cut at its own heading, and the remaining text becomes a
                        // separate Introduction block. Every other block ends at the token just
                        // before the next heading.
                        if (tbl.Typ == TextBlockType.Index && (li[i + 1].BeginToken.Previous.EndChar - li[i].EndToken.Next.BeginChar) > 100)
                        {
                            tbl.End = li[i].EndToken;
                            TextBlock tbl1 = new TextBlock(res) { Typ = TextBlockType.Introduction, Title = "Похоже на введение" };
                            tbl1.Begin = tbl1.Begin1 = li[i].EndToken.Next;
                            tbl1.End = li[i + 1].BeginToken.Previous;
                            res.Blocks.Add(tbl1);
                        }
                        else
                            tbl.End = li[i + 1].BeginToken.Previous;
                    }
                    else
                    {
                        // The last block runs to the final token of the document.
                        for (Token t = li[i].EndToken; t != null; t = t.Next)
                        {
                            tbl.End = t;
                        }
                    }
                    // A block still without a title gets one rebuilt from the heading tokens
                    // between Begin and Begin1, with a single space wherever the source had
                    // whitespace.
                    if (tbl.Title == null && tbl.Begin != tbl.Begin1 && tbl.Begin1 != null)
                    {
                        StringBuilder tot = new StringBuilder();
                        for (Token tt = tbl.Begin; tt != null && tt.EndChar < tbl.Begin1.BeginChar; tt = tt.Next)
                        {
                            if (tt.IsWhitespaceBefore && tt != tbl.Begin)
                                tot.Append(' ');
                            tot.Append(TextItem.GetCorrText(tt));
                        }
                        if (tot.Length > 0)
                            tbl.Title = tot.ToString();
                    }
                    // Fallback titles by block type, in Russian: introduction, conclusion,
                    // appendix, chapter, references, table of contents.
                    if (tbl.Title == null)
                    {
                        if (tbl.Typ == TextBlockType.Introduction)
                            tbl.Title = "Введение";
                        else if (tbl.Typ == TextBlockType.Conclusion)
                            tbl.Title = "Заключение";
                        else if (tbl.Typ == TextBlockType.Appendix)
                            tbl.Title = "Приложение";
                        else if (tbl.Typ == TextBlockType.Chapter)
                            tbl.Title = "Глава";
                        else if (tbl.Typ == TextBlockType.Literature)
                            tbl.Title = "Список литературы";
                        else if (tbl.Typ == TextBlockType.Index)
                            tbl.Title = "Оглавление";
                        else if (res.Blocks.Count == 0)
                        {
                            tbl.Title = "Титульный лист";
                            tbl.Typ = TextBlockType.Titlepage;
                        }
                        else
                            tbl.Title = "Непонятный фрагмент";
                    }
                }
            }

            // Word pass: each letter token in the body of each block is registered in the words
            // container and tagged with the returned Word. rus and eng count Cyrillic tokens
            // longer than four characters that are, or are not, in the morphological dictionary.
            // Tokens the container rejects get per-term counts of total and all-caps occurrences
            // in als.
            int rus = 0;
            int eng = 0;
            int misc = 0;
            int oth = 0;
            Dictionary<string, PairStat> als = new Dictionary<string, PairStat>();
            foreach (TextBlock tbl in res.Blocks)
            {
                if (tbl.IsIgnored || noTerms)
                    continue;
                for (Token t = tbl.Begin1; t != null && t.EndChar <= tbl.End.EndChar; t = t.Next)
                {
                    // Every scanned token's Tag is reset, including non-letter tokens, so later
                    // passes see only tags set from here on.
                    t.Tag = null;
                    if (!(t is TextToken) || !t.Chars.IsLetter)
                        continue;
                    if (t.LengthChar > 4 && t.Chars.IsCyrillicLetter)
                    { 
                        MorphClass mc = t.GetMorphClassInDictionary();
                        if (mc.IsUndefined)
                        {
                            // An all-caps Cyrillic word unknown to the dictionary is skipped
                            // entirely: it is not counted, not added to the words container and
                            // not added to als.
                            if (t.Chars.IsAllUpper)
                                continue;
                            eng++;
                        }
                        else
                            rus++;
                    }
                    // Tokens that are shorter than five characters or not Cyrillic reach this
                    // point without being counted in rus or eng.
                    Word w = words.Add(t as TextToken, canAddTermins);
                    if (w != null)
                        t.Tag = w;
                    if (w == null && t.LengthChar > 1)
                    {
                        PairStat ps;
                        // Keyed by the token's Term, so all occurrences with the same Term share
                        // one PairStat across blocks.
                        if (!als.TryGetValue((t as TextToken).Term, out ps))
                            als.Add((t as TextToken).Term, ps = new PairStat());
                        ps.TotalCount++;
                        if (t.Chars.IsAllUpper)
                            ps.UpperCount++;
                    }
                }
            }
            // The language is cleared when unknown Cyrillic words outnumber known ones more than
            // threefold, for example 31 unknown against 10 known.
            if (eng > rus * 3)
                res.Info.Lang = null;

            // Second pass: a Word tag is replaced by the word's LastReal when it has a Real, and
            // all-caps tokens without a Word may get one from als.
            foreach (TextBlock tbl in res.Blocks)
            {
                if (tbl.IsIgnored || noTerms)
                    continue;
                for (Token t = tbl.Begin1; t != null && t.EndChar <= tbl.End.EndChar; t = t.Next)
                {
                    Word w = t.Tag as Word;
                    if (w != null && w.Real != null)
                        t.Tag = w.LastReal;
                    if (t.Tag == null && t is TextToken && t.Chars.IsAllUpper && t.LengthChar > 1)
                    {
                        PairStat ps;
                        if (als.TryGetValue((t as TextToken).Term, out ps))
                        {
                            // Integer test that the all-caps share is above roughly three
                            // quarters, with more than five occurrences. With TotalCount 8,
                            // UpperCount 7 gives 28/3 = 9 > 8 and passes, while UpperCount 6 gives
                            // 8 and fails. The Word is made once per term from the term itself and
                            // reused for every later token with that term.
                            if (ps.UpperCount * 4 / 3 > ps.TotalCount && ps.TotalCount > 5)
                            {
                                if (ps.Word == null)
                                {
                                    List<string> norms = new List<string>();
                                    norms.Add((t as TextToken).Term);
                                    ps.Word = words.Add(norms, canAddTermins);
                                    if (ps.Word.Real != null)
                                        ps.Word = ps.Word.Real;
                                }
                                t.Tag = ps.Word;
                            }
                        }
                    }
                }
            }

            // наделяем слова векторами согласно словам из терминов и убираем лимитированный словарь
            SemVector sv = new SemVector();
            // ww1 is a scratch list reused to pass word lists to termins.Add; it starts with one
            // null slot so the single-word passes can fill index 0.
            List<Word> ww1 = new List<Word>();
            ww1.Add(null);
            // Noun phrase pass: a phrase is embedded as one token only if every token in it
            // carries a Word tag. When the block's Begin or Begin1 pointed at the phrase's first
            // token, it is moved to the new token so that later walks of the block start there.
            foreach (TextBlock tbl in res.Blocks)
            {
                if (tbl.IsIgnored || noTerms)
                    continue;
                for (Token t = tbl.Begin1; t != null && t.EndChar <= tbl.End.EndChar; t = t.Next)
                {
                    Word w = t.Tag as Word;
                    if (w == null)
                        continue;
                    NounPhraseToken np = Dratalix.Ner.Core.NounPhraseHelper.TryParse(t);
                    if (np != null)
                    {
                        bool ok = true;
                        for (Token tt = np.BeginToken; tt != null && tt.EndChar <= np.EndChar; tt = tt.Next)
                        {
                            if (!(tt.Tag is Word))
                            {
                                ok = false;
                                break;
                            }
                        }
                        if (ok)
                        {
                            // Phrases of more than four words, adjectives plus the noun, are
                            // skipped.
                            if (np.Adjectives.Count + 1 > 4)
                                continue;

                            // An adverb joined by a hyphen in front extends the phrase to the
                            // left, unless the phrase already has three adjectives.
                            if (t.Previous != null && t.Previous.IsHiphen && t.Previous.Previous is TextToken && t.Previous.Previous.Morph.Class.IsAdverb && np.Adjectives.Count < 3)
                                np.BeginToken = t.Previous.Previous;

                            // The phrase is embedded only when the vector accepts its termin; t
                            // then jumps to the phrase, so the loop continues after it.
                            SemVectorItem svi = sv.Add(termins.Add(np, canAddTermins));
                            if (svi != null)
                            {
                                t.Kit.EmbedToken(np);
                                if (tbl.Begin1 == t)
                                    tbl.Begin1 = np;
                                if (tbl.Begin == t)
                                    tbl.Begin = np;
                                np.Tag = svi;
                                t = np;
                            }
                        }
                    }
                }
            }
            // Counting pass: for each termin-tagged token, the next termin-tagged token, either
            // adjacent or after one preposition or hyphen, is counted in a dictionary kept in the
            // first item's Tag. A pair is not counted when it repeats the same item or when the
            // two termins together have more than four words.
            foreach (TextBlock tbl in res.Blocks)
            {
                // объединяем словосочетания из существительных, встречающиеся в разных документах
                if (tbl.IsIgnored || noTerms)
                    continue;
                for (Token t = tbl.Begin1; t != null && t.EndChar <= tbl.End.EndChar; t = t.Next)
                {
                    SemVectorItem sv1 = t.Tag as SemVectorItem;
                    if (sv1 == null || t.Next == null)
                        continue;
                    SemVectorItem sv2 = t.Next.Tag as SemVectorItem;
                    if (sv2 == null && (t.Next.Morph.Class.IsPreposition || t.Next.IsHiphen) && t.Next.Next != null)
                        sv2 = t.Next.Next.Tag as SemVectorItem;
                    if (sv2 == null || sv2 == sv1)
                        continue;
                    if (sv1.Termin.Words.Count + sv2.Termin.Words.Count > 4)
                        continue;
                    Dictionary<SemVectorItem, int> stats = sv1.Tag as Dictionary<SemVectorItem, int>;
                    if (stats == null)
                        sv1.Tag = stats = new Dictionary<SemVectorItem, int>();
                    if (!stats.ContainsKey(sv2))
                        stats.Add(sv2, 1);
                    else
                        stats[sv2]++;
                }
            }
            // Merging pass: the same neighbour lookup as the counting pass is used. Pairs counted
            // at least twice can be joined into one termin built from both word lists and embedded
            // as a MetaToken.
            foreach (TextBlock tbl in res.Blocks)
            {
                // объединение
                if (tbl.IsIgnored || noTerms)
                    continue;
                for (Token t = tbl.Begin1; t != null && t.EndChar <= tbl.End.EndChar; t = t.Next)
                {
                    SemVectorItem sv1 = t.Tag as SemVectorItem;
                    if (sv1 == null || t.Next == null)
                        continue;
                    SemVectorItem sv2 = t.Next.Tag as SemVectorItem;
                    Token realSv2 = t.Next;
                    if (sv2 == null && (t.Next.Morph.Class.IsPreposition || t.Next.IsHiphen) && t.Next.Next != null)
                    {
                        sv2 = t.Next.Next.Tag as SemVectorItem;
                        realSv2 = t.Next.Next;
                    }
                    if (sv2 == null || sv2 == sv1)
                        continue;
                    Dictionary<SemVectorItem, int> stats = sv1.Tag as Dictionary<SemVectorItem, int>;
                    if (stats == null || !stats.ContainsKey(sv2))
                        continue;
                    int val = stats[sv2];
                    if (val < 2)
                        continue;
                    // per is the pair count as a percentage of the two items' combined Count. The
                    // pair is left apart only when per is at most 15 and each side has Count at
                    // most 5 or at least val/0.9. For val 3 with both Counts 20, per is 7.5 and 18
                    // >= 3 holds on both sides, so they stay apart; for val 3 with both Counts 3,
                    // per is 50 and they merge.
                    float per = (float)(val * 100);
                    per /= ((float)(sv1.Count + sv2.Count));
                    if (per <= 15)
                    {
                        if (sv1.Count <= 5 || (sv1.Count * 0.9) >= val)
                        {
                            if (sv2.Count <= 5 || (sv2.Count * 0.9) >= val)
                                continue;
                        }
                    }
                    // объединяем
                    ww1.Clear();
                    ww1.AddRange(sv1.Termin.Words);
                    ww1.AddRange(sv2.Termin.Words);
                    SemVectorItem svi = sv.Add(termins.Add(ww1, canAddTermins));
                    if (svi == null)
                        continue;
                    // The merged token spans from t through realSv2, so a preposition or hyphen
                    // between the two phrases becomes part of it.
                    MetaToken mt = new MetaToken(t, realSv2) { Tag = svi };
                    if (tbl.Begin1 == t)
                        tbl.Begin1 = mt;
                    if (tbl.Begin == t)
                        tbl.Begin = mt;
                    t.Kit.EmbedToken(mt);
                    t = mt;
                }
            }

            // Undo pass for multi-word termins: a phrase stays only when its Count is above 1 and
            // it is either fully in the dictionary or has a Count of 4 or more. Other phrases are
            // unwrapped if they are MetaTokens, and the unwrapped end token, when it holds a Word,
            // gets a single-word termin instead.
            if (!noTerms)
            {
                // переводим в единичные слова из словосочетаний с плохим векторным представлением
                for (Token t = ar.FirstToken; t != null; t = t.Next)
                {
                    SemVectorItem sv1 = t.Tag as SemVectorItem;
                    if (sv1 == null)
                        continue;
                    if (sv1.Termin.Words.Count == 1)
                        continue;
                    if (sv1.Count > 1)
                    {
                        if (!sv1.Termin.IsAllInDictionary && sv1.Count < 4)
                        { }
                        else
                            continue;
                    }
                    MetaToken mt = t as MetaToken;
                    if (mt == null)
                        continue;
                    t.Kit.DebedToken(mt);
                    // Continuing from the end token means the other tokens of the unwrapped phrase
                    // are not visited here; the next pass covers any of them that carry a Word
                    // tag.
                    t = mt.EndToken;
                    Word w = t.Tag as Word;
                    if (w != null)
                    {
                        // ww1 may still hold a merged word list from the merging pass, so it is
                        // reset to a single slot before reuse.
                        if (ww1.Count != 1)
                        {
                            ww1.Clear();
                            ww1.Add(null);
                        }
                        ww1[0] = w;
                        SemVectorItem svi = sv.Add(termins.Add(ww1, canAddTermins));
                        if (svi != null)
                            t.Tag = svi;
                    }
                }
            }
            // Every token still tagged with a Word gets the SemVectorItem of its single-word
            // termin, when the vector accepts it.
            if (!noTerms)
            {
                // переводим в единичные слова из w
                for (Token t = ar.FirstToken; t != null; t = t.Next)
                {
                    Word w = t.Tag as Word;
                    if (w == null)
                        continue;
                    if (ww1.Count != 1)
                    {
                        ww1.Clear();
                        ww1.Add(null);
                    }
                    ww1[0] = w;
                    SemVectorItem svi = sv.Add(termins.Add(ww1, canAddTermins));
                    if (svi != null)
                        t.Tag = svi;
                }
            }
            // Final pruning with the same keep rule as above, now applied to single-word termins
            // too. Any item that fails it goes back to a plain Word tag, the first word of its
            // termin, and a MetaToken holding it is unwrapped with that tag placed on its end
            // token.
            if (!noTerms)
            {
                // убираем словосочетания и массируем узкие слова
                for (Token t = ar.FirstToken; t != null; t = t.Next)
                {
                    SemVectorItem svi = t.Tag as SemVectorItem;
                    if (svi == null)
                        continue;
                    if (svi.Count > 1)
                    {
                        if (!svi.Termin.IsAllInDictionary && svi.Count < 4)
                        { }
                        else
                            continue;
                    }

                    if (t is MetaToken)
                    {
                        MetaToken mt = t as MetaToken;
                        t.Kit.DebedToken(mt);
                        t = mt.EndToken;
                    }
                    t.Tag = svi.Termin.Words[0];
                }
            }

            // Item pass: pos is the index of the current page in poss, advanced to the block start
            // and then token by token. A token at character 50 with poss [39, 79, 99] moves pos to
            // 1 and is given page 2; without form feeds every item gets page 0.
            int pos = 0;
            foreach (TextBlock tbl in res.Blocks)
            {
                if (res.Info.PagesCount > 0)
                {
                    while (pos < poss.Count)
                    {
                        if (tbl.Begin.BeginChar >= poss[pos])
                            pos++;
                        else
                            break;
                    }
                }
                CitationToken cur = null;
                for (Token t = tbl.Begin1; t != null && t.EndChar <= tbl.End.EndChar; t = t.Next)
                {
                    if (poss.Count > 0)
                    {
                        while (pos < poss.Count)
                        {
                            if (t.BeginChar >= poss[pos])
                            {
                                // Punctuation glued to the previous token stays on the previous
                                // page even when it lies past the break.
                                if ((t is TextToken) && !t.Chars.IsLetter && !t.IsWhitespaceBefore)
                                    break;
                                pos++;
                            }
                            else
                                break;
                        }
                    }
                    // A citation found by CitationToken stays active until a token starts past its
                    // end. When a citation is found, items already added from its BeginChar on are
                    // marked as citations by walking back from the last item.
                    if (cur != null)
                    {
                        if (t.BeginChar > cur.EndChar)
                            cur = null;
                    }
                    if (cur == null)
                    {
                        cur = CitationToken.TryParse(t);
                        if (cur != null)
                        {
                            for (int i = tbl.Items.Count - 1; i >= 0; i--)
                            {
                                if (tbl.Items[i].PlainTextPos < cur.BeginChar)
                                    break;
                                tbl.Items[i].IsCitation = true;
                            }
                        }
                    }
                    // Only top-level tokens are walked here; _addItems expands composite tokens
                    // into their parts.
                    _addItems(tbl, t, (poss.Count > 0 && pos < poss.Count ? pos + 1 : 0), cur != null);
                }
            }
            // в начале блоков убираем дублирование нумерации страниц
            if (poss.Count > 0)
            {
                // The first item on each new page of a block is dropped when it is a number that
                // equals that page or is followed by a line break, which treats it as a printed
                // page number. For example, a leading item '3' on page 3 is removed.
                foreach (TextBlock tbl in res.Blocks)
                {
                    int pgg = 0;
                    for (int j = 0; j < tbl.Items.Count; j++)
                    {
                        TextItem itj = tbl.Items[j];
                        if (itj.Page <= 0)
                            continue;
                        if (itj.Page == pgg)
                            continue;
                        pgg = itj.Page;
                        int nni;
                        if (int.TryParse(itj.Term ?? "", out nni))
                        {
                            if (nni == pgg || ((j + 1) < tbl.Items.Count && tbl.Items[j + 1].Before == WhitespacesBefore.Newline))
                                tbl.Items.RemoveAt(j);
                        }
                    }
                }
            }
            // если блок "Непонятный фрагмент", то убираем претензии на индекс
            for (int i = res.Blocks.Count - 1; i >= 0; i--)
            {
                TextBlock wt = res.Blocks[i];
                // A table of contents spanning more than a third of the whole text is retyped as a
                // chapter, with a title saying it is unclear what it is.
                if (wt.Typ == TextBlockType.Index && (wt.End.EndChar - wt.Begin.BeginChar) > (text.Length / 3))
                {
                    wt.Typ = TextBlockType.Chapter;
                    wt.Title = "Непонятно, что такое";
                }
            }
            // если был переход через страницу, убираем разрыв
            for (int i = 1; i < res.Blocks.Count; i++)
            {
                TextBlock tek = res.Blocks[i];
                TextBlock pred = res.Blocks[i - 1];
                TextBlock next = ((i + 1) < res.Blocks.Count ? res.Blocks[i + 1] : null);
                // Introduction blocks that follow an Introduction or Undefined block are folded
                // into it. i is stepped back so the same block is checked again against its new
                // neighbour.
                if (tek.Typ == TextBlockType.Introduction || tek.Typ == TextBlockType.Undefined)
                {
                    if (next != null && next.Typ == TextBlockType.Introduction)
                    {
                        tek.Items.AddRange(next.Items);
                        res.Blocks.RemoveAt(i + 1);
                        i--;
                        continue;
                    }
                }
                // Two empty neighbours are joined, and so is an empty Chapter or Appendix followed
                // by a non-empty Undefined block. An empty block before a non-empty one takes that
                // block's PageBegin when its own is 0. Joining concatenates the titles, appends
                // the items and rechecks the same index.
                bool join = false;
                if (tek.Items.Count == 0 && pred.Items.Count == 0)
                    join = true;
                else if (tek.Items.Count > 0 && pred.Items.Count == 0)
                {
                    if (pred.PageBegin == 0)
                        pred.PageBegin = tek.PageBegin;
                    if (pred.Typ == TextBlockType.Chapter || pred.Typ == TextBlockType.Appendix)
                    {
                        if (tek.Typ == TextBlockType.Undefined)
                            join = true;
                    }
                }
                if (join)
                {
                    pred.Title = string.Format("{0} {1}", pred.Title ?? "", tek.Title);
                    pred.Items.AddRange(tek.Items);
                    res.Blocks.RemoveAt(i);
                    i--;
                }
            }
            // слишком большие блоки делим
            int minPart = 7000;
            // Walking blocks from the end lets a block be replaced by its parts without shifting
            // the indices still to be visited.
            for (int i = res.Blocks.Count - 1; i >= 0; i--)
            {
                TextBlock tbl = res.Blocks[i];
                if (tbl.IsIgnored)
                    continue;
                int parts = tbl.Items.Count / minPart;
                if (parts < 2)
                    continue;
                int part = tbl.Items.Count / parts;
                List<int> pos1 = new List<int>();
                int cur = 0;
                for (int j = tbl.Items.Count - 1; j > 0; j--)
                {
                    if ((++cur) < part)
                        continue;
                    if (tbl.Items[j].Before == WhitespacesBefore.Newline && tbl.Items[j - 1].Term == ".")
                    {
                        pos1.Insert(0, j);
                        cur = 0;
                        if (pos1.Count == (parts - 1))
                            break;
                    }
                }
                if (pos1.Count != (parts - 1))
                    continue;
                res.Blocks.RemoveAt(i);
                for (int j = 0; j < parts; j++)
                {
                    // A part copies only the type and title, with ' (часть N)' (part N) appended
                    // or 'Документ' when untitled, and takes the items; token bounds are not set
                    // on it.
                    TextBlock bl = new TextBlock(res) { Typ = tbl.Typ, Title = string.Format("{0} (часть {1})", tbl.Title ?? "Документ", j + 1) };
                    int p0 = (j == 0 ? 0 : pos1[j - 1]);
                    int p1 = (j == parts - 1 ? tbl.Items.Count - 1 : pos1[j] - 1);
                    for (int k = p0; k <= p1; k++)
                    {
                        bl.Items.Add(tbl.Items[k]);
                    }
                    res.Blocks.Insert(i + j, bl);
                }
            }

            // Repaging: within each block, each run of items on one page is measured by total term
            // length, and runs of 3200 characters or more are cut into pieces of about len / parts
            // characters. Each new piece starts at a line-start item, and addPage, the number of
            // pages added so far, is added to every later page number across all blocks. A
            // 5000-character run has parts 3 and a target of 1666, so a new page begins at the
            // first line-start item once more than 1666 characters have gone by.
            int addPage = 0;
            foreach (TextBlock tbl in res.Blocks)
            {
                for (int i = 0; i < tbl.Items.Count; )
                {
                    TextItem ti = tbl.Items[i];
                    // When a block's first item has page 0 and nothing has been added yet,
                    // numbering is shifted to start at 1.
                    if (i == 0 && ti.Page == 0 && addPage == 0)
                        addPage = 1;
                    int len = ti.Term.Length;
                    int j = i + 1;
                    for (; j < tbl.Items.Count; j++)
                    {
                        // Items whose page is lower than the run's first item are raised to it, so
                        // page numbers do not decrease inside a block.
                        if (tbl.Items[j].Page < ti.Page)
                            tbl.Items[j].Page = ti.Page;
                        if (ti.Page != tbl.Items[j].Page)
                            break;
                        len += tbl.Items[j].Term.Length;
                    }
                    int parts = len / 1600;
                    if (parts > 1)
                        len /= parts;
                    int cur = 0;
                    for (; i < j; i++)
                    {
                        ti = tbl.Items[i];
                        if (cur > len && ti.Before == WhitespacesBefore.Newline)
                        {
                            addPage++;
                            cur = 0;
                        }
                        cur += ti.Term.Length;
                        ti.Page += addPage;
                    }
                }
            }
            res.CalcStats();
            res.Info.TextLength = text.Length;
            // PagesCount is taken from the last block's end page, replacing the form-feed count.
            if (res.Blocks.Count > 0)
                res.Info.PagesCount = res.Blocks[res.Blocks.Count - 1].PageEnd;
            // When the meta information gave no year, the file name is tokenized and the first
            // integer above 1990 and not later than the current year is taken.
            if (res.Info.Year == 0)
            {
                AnalysisResult ar1 = m_Proc.Process(new SourceOfAnalysis(res.Info.FileName), null, null);
                if (ar1 != null)
                {
                    for (Token t = ar1.FirstToken; t != null; t = t.Next)
                    {
                        Dratalix.Ner.NumberToken nt = t as Dratalix.Ner.NumberToken;
                        if (nt == null || !nt.IntValue.HasValue)
                            continue;
                        if (nt.IntValue.Value <= 1990 || nt.IntValue.Value > DateTime.Now.Year)
                            continue;
                        res.Info.Year = nt.IntValue.Value;
                        break;
                    }
                }
            }
            // выискиваем объекты и цитаты
            List<UnitextItem> objs = new List<UnitextItem>();
            // Images are placed by comparing the image's BeginChar with the PlainTextPos of blocks
            // and items. Each image with content is stored under a new GUID key and represented by
            // an item 'IMG_' plus that key, starting a line.
            doc.GetAllItems(objs, 0);
            foreach (UnitextItem i in objs)
            {
                if (i is UnitextImage && (i as UnitextImage).Content != null)
                {
                    string guid = Guid.NewGuid().ToString();
                    if (res.Images == null)
                        res.Images = new Dictionary<string, byte[]>();
                    if (!res.Images.ContainsKey(guid))
                        res.Images.Add(guid, (i as UnitextImage).Content);
                    TextItem oi = new TextItem() { Term = "IMG_" + guid, Before = WhitespacesBefore.Newline, PlainTextPos = i.BeginChar };
                    // When a block starts after the image, the item goes at the end of the
                    // previous block with its PageEnd, or at the front of the first block.
                    // Otherwise, in the last block starting at or before the image, it is inserted
                    // before the first item at or after the image position, taking that item's
                    // page, or appended with the block's PageEnd. With no blocks the image is
                    // stored but gets no item.
                    for (int j = 0; j < res.Blocks.Count; j++)
                    {
                        TextBlock ww = res.Blocks[j];
                        if (i.BeginChar < ww.PlainTextPos)
                        {
                            if (j > 0)
                            {
                                res.Blocks[j - 1].Items.Add(oi);
                                oi.Page = res.Blocks[j - 1].PageEnd;
                            }
                            else
                            {
                                ww.Items.Insert(0, oi);
                                oi.Page = ww.PageBegin;
                            }
                            break;
                        }
                        if ((j + 1) < res.Blocks.Count && i.BeginChar >= res.Blocks[j + 1].PlainTextPos)
                            continue;
                        for (int k = 0; k < ww.Items.Count; k++)
                        {
                            if (i.BeginChar <= ww.Items[k].PlainTextPos)
                            {
                                oi.Page = ww.Items[k].Page;
                                ww.Items.Insert(k, oi);
                                oi = null;
                                break;
                            }
                        }
                        if (oi != null)
                        {
                            oi.Page = ww.PageEnd;
                            ww.Items.Add(oi);
                        }
                        break;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Analysis with fresh containers, no termin adding, images kept and noTerms set, so no
        /// words or termins are built.
        /// </summary>
        public static Document AnalyzeAnno(string fileName, byte[] fileContent)
        {
            return Analyze(fileName, fileContent, null, null, false, true, true);
        }

        /// <summary>
        /// Surface text of a composite token. A single text token is returned with its case
        /// normalized: all lower stays lower, a capitalized word becomes first upper and the rest
        /// lower, and other casings such as all caps stay as in Term. Longer tokens are joined with
        /// a space wherever whitespace preceded, recursing into nested composite tokens and leaving
        /// out any other non-text token.
        /// </summary>
        static string _getTerm(MetaToken nt)
        {
            if (nt.BeginToken == nt.EndToken && nt.BeginToken is TextToken)
            {
                string r1 = (nt.BeginToken as TextToken).Term;
                if (nt.BeginToken.Chars.IsAllLower)
                    r1 = r1.ToLower();
                else if (nt.BeginToken.Chars.IsCapitalUpper)
                    r1 = MiscHelper.ConvertFirstCharUpperAndOtherLower(r1);
                return r1;
            }
            StringBuilder sb = new StringBuilder();
            for (Token t = nt.BeginToken; t != null && t.EndChar <= nt.EndChar; t = t.Next)
            {
                if (t != nt.BeginToken && t.IsWhitespaceBefore)
                    sb.Append(' ');
                if (!(t is TextToken))
                {
                    if (t is MetaToken)
                        sb.Append(_getTerm(t as MetaToken));
                    continue;
                }
                string r = (t as TextToken).Term;
                if (t.Chars.IsAllLower)
                    r = r.ToLower();
                else if (t.Chars.IsCapitalUpper)
                    r = MiscHelper.ConvertFirstCharUpperAndOtherLower(r);
                sb.Append(r);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Appends one TextItem per text token to the block, in chain order. Numbers and referents
        /// become a single item whose Normal is the value or the referent's text, and plain text
        /// tokens get a lemma-based Normal. Any other composite token is expanded recursively into
        /// its parts with the same page and citation flag, and a token that is none of these adds
        /// nothing.
        /// </summary>
        static void _addItems(TextBlock block, Token tok, int page, bool isCit)
        {
            TextItem ti = new TextItem() { Page = page, IsCitation = isCit, PlainTextPos = tok.BeginChar };
            // Newline is recorded only when the token could start a sentence; otherwise the token
            // falls through to the whitespace check.
            if (tok.IsNewlineBefore && MiscHelper.CanBeStartOfSentence(tok))
                ti.Before = WhitespacesBefore.Newline;
            else if (tok.IsWhitespaceBefore)
                ti.Before = WhitespacesBefore.Space;
            if (tok is NumberToken)
            {
                ti.Term = _getTerm(tok as NumberToken);
                ti.Normal = (tok as NumberToken).Value.ToString();
                block.Items.Add(ti);
                return;
            }
            if (tok is ReferentToken && tok.GetReferent() != null)
            {
                ti.Term = _getTerm(tok as ReferentToken);
                ti.Normal = tok.GetReferent().ToString();
                block.Items.Add(ti);
                return;
            }
            if (tok is TextToken)
            {
                TextToken tt = tok as TextToken;
                ti.Term = tt.Term;
                if (tok.Chars.IsLetter)
                {
                    // Function words get a fixed category name in Russian as Normal (conjunction,
                    // preposition, pronoun, misc), so all words of one category share one Normal.
                    // Known Ukrainian words get their Russian translation, taking the first one
                    // when a list comes back.
                    ti.Normal = tt.Lemma ?? ti.Term;
                    MorphClass mc = tok.GetMorphClassInDictionary();
                    if (mc.IsConjunction)
                        ti.Normal = "союз";
                    else if (mc.IsPreposition)
                        ti.Normal = "предлог";
                    else if (mc.IsPronoun || mc.IsPersonalPronoun)
                        ti.Normal = "местоим";
                    else if (mc.IsMisc)
                        ti.Normal = "разное";
                    else if (tok.Morph.Language.IsUa && !mc.IsUndefined)
                    {
                        object ret = null;
                        if (CompareService.Translator != null)
                            ret = CompareService.Translator.TranslateWord(ti.Normal, "uk", "ru", true);
                        if (ret is string)
                            ti.Normal = ret as string;
                        else if (ret is List<string>)
                            ti.Normal = (ret as List<string>)[0];
                    }
                    if (tok.Chars.IsAllLower)
                        ti.Term = ti.Term.ToLower();
                    else if (tok.Chars.IsCapitalUpper)
                        ti.Term = MiscHelper.ConvertFirstCharUpperAndOtherLower(ti.Term);
                }
                else if (tok.IsHiphen)
                    ti.Normal = "-";
                else if (BracketHelper.IsBracket(tok, true))
                    ti.Normal = "\"";
                else
                    ti.Normal = ti.Term;
                // A termin tag links the item to the termin's LastReal, and a single-word termin
                // also sets Word.
                if (tok.Tag is SemVectorItem)
                {
                    ti.Termin = (tok.Tag as SemVectorItem).Termin.LastReal;
                    if (ti.Termin.Words.Count == 1)
                        ti.Word = ti.Termin.Words[0];
                }
                else if (tok.Tag is Word)
                    ti.Word = tok.Tag as Word;
                block.Items.Add(ti);
                return;
            }
            // погружаемся в составную лексему
            MetaToken mt = tok as MetaToken;
            if (mt == null)
                return;
            // i0 marks where this token's items begin, so a termin on the composite token can be
            // written onto every item its parts produced, replacing any termin they set
            // themselves.
            int i0 = block.Items.Count;
            for (Token tt = mt.BeginToken; tt != null && tt.EndChar <= mt.EndChar; tt = tt.Next)
            {
                _addItems(block, tt, page, isCit);
            }
            if (mt.Tag is SemVectorItem)
            {
                for (int ii = i0; ii < block.Items.Count; ii++)
                {
                    block.Items[ii].Termin = (mt.Tag as SemVectorItem).Termin.LastReal;
                }
            }
        }

        /// <summary>
        /// Counts for one surface term that the words container rejected: total and all-caps
        /// occurrences, plus the Word created for it once the all-caps rule holds.
        /// </summary>
        class PairStat
        {
            public int UpperCount;
            public int TotalCount;
            public Word Word;
        }
    }
}
