/*
 * Cuts a normative document into sentence-sized DocSentence records. Each record holds its text,
 * its span in the document as an inline UnitextContainer, and the DocPart it came from. CreateEx
 * first fills a byte map over the document text: bit 1 marks characters whose text pieces are
 * skipped, and bit 8 marks characters whose whole part is dropped. It then chooses which part
 * subtrees to walk and passes them to the recursive _create, which runs the shared static
 * processor over each text piece and splits it wherever a new sentence can start.
 * _tryParseSubSents further splits a sentence at semicolons that are followed by verb phrases.
 * When a part's last piece ends with a colon, its text becomes a prefix for the sentences of later
 * sibling parts.
 */
using System;
using System.Collections.Generic;


using Dratalix.Unitext;
using Dratalix.Npa.Doc;

namespace Dratalix.Npa.Helpers
{
    public class DocSentence
    {
        /// <summary>
        /// Sentence text, possibly preceded by a prefix (a lead-in that ended with a colon) and a
        /// space plus CRLF.
        /// </summary>
        public string Text;
        /// <summary>
        /// Span of the sentence in document character offsets; its ExtData points back to this
        /// sentence and its Id is "sent" plus the sentence's 1-based position in the result list at
        /// the moment it was added.
        /// </summary>
        public UnitextContainer Uni;
        public DocPart Part;
        public object Tag;
        /// <summary>
        /// One processor built once in the static constructor and shared by every _create call.
        /// </summary>
        static Dratalix.Ner.Processor m_Proc;
        static DocSentence()
        {
            m_Proc = Dratalix.Ner.ProcessorService.CreateProcessor();
        }
        public override string ToString()
        {
            // Yields "label: text" when a part exists, and just the text (or "?" when Text is
            // null) otherwise.
            return (Part != null ? ((Part.ToRusString(true, 1) + ": ")) : "") + (Text != null ? Text : "?");
        }
        public static List<DocSentence> Create(Dratalix.Npa.Documentory.LoadingDocument doc)
        {
            // Reads doc.m_Dcr directly, so doc itself must not be null.
            return Create(doc.m_Dcr);
        }
        public static List<DocSentence> CreateFromText(string txt)
        {
            // The document is created before the empty check; bits stays all zero, so nothing is
            // excluded by the map.
            UnitextDocument ud = UnitextService.CreateDocumentFromText(txt);
            byte[] bits = new byte[txt.Length];
            List<DocSentence> res = new List<DocSentence>();
            if (txt.Length == 0)
                return res;
            // One Content part with one piece spanning the whole text. The part has no Number, so
            // _create reads its piece only when ud.SourceFormat is Unicode.
            DocPart p = new DocPart()
            {
                Typ = DocPartTyp.Content,
                EndChar = txt.Length - 1
            };
            p.TextPeaces.Add(new TextPeace()
            {
                BeginChar = 0,
                EndChar = txt.Length - 1
            });
            _create(ud, txt, null, p, bits, res);
            return res;
        }
        public static List<DocSentence> Create(Dratalix.Npa.Doc.DocCreateResult dres)
        {
            // A null result or a result without a document gives null; a missing SemanticResult
            // passes null entities and tokens, so no bit-8 marking happens.
            if (dres == null || dres.Doc == null)
                return null;
            else
                return CreateEx(dres.Doc, (dres.SemanticResult == null ? null : dres.SemanticResult.Entities), (dres.SemanticResult == null ? null : dres.SemanticResult.FirstToken));
        }
        public static List<DocSentence> CreateEx(Dratalix.Npa.Doc.DocumentEx doc, List<Dratalix.Ner.Referent> entities, Dratalix.Ner.Token firstToken)
        {
            // Null means "not split": no document, no unitext, empty text, a budget-like name, an
            // amending or repealing name, or no structure. An empty list means it was split but
            // nothing qualified.
            if (doc == null || doc.UDoc == null || string.IsNullOrEmpty(doc.Text))
                return null;
            if (doc.Names.Count > 0)
            {
                // Parses the first name with the empty processor. If its first noun phrase, or the
                // noun phrase right after it, ends with "БЮДЖЕТ", the document is not split.
                Dratalix.Ner.AnalysisResult ar = Dratalix.Ner.ProcessorService.EmptyProcessor.Process(new Dratalix.Ner.SourceOfAnalysis(doc.Names[0]), null, null);
                Dratalix.Ner.Core.NounPhraseToken npt = Dratalix.Ner.Core.NounPhraseHelper.TryParse(ar.FirstToken, Dratalix.Ner.Core.NounPhraseParseAttr.ParsePreposition, 0, null);
                if (npt != null)
                {
                    if (npt.EndToken.IsValue("БЮДЖЕТ", null))
                        return null;
                    Dratalix.Ner.Core.NounPhraseToken npt2 = Dratalix.Ner.Core.NounPhraseHelper.TryParse(npt.EndToken.Next, Dratalix.Ner.Core.NounPhraseParseAttr.No, 0, null);
                    if (npt2 != null && npt2.EndToken.IsValue("БЮДЖЕТ", null))
                        return null;
                }
            }
            List<UnitextItem> its = new List<UnitextItem>();
            doc.UDoc.GetAllItems(its, 0);
            List<DocSentence> res = new List<DocSentence>();
            // A document whose content is a table is handled on its own: only the column with the
            // most plaintext is used, one sentence per row.
            if (doc.UDoc.Content is UnitextTable)
            {
                UnitextTable tab = doc.UDoc.Content as UnitextTable;
                int[] lens = new int[tab.ColsCount];
                GetPlaintextParam par = new GetPlaintextParam();
                for (int i = 0; i < tab.RowsCount; i++)
                {
                    for (int j = 0; j < tab.ColsCount; j++)
                    {
                        UnitextTablecell cell = tab.GetCell(i, j);
                        if (cell == null || cell.Content == null)
                            continue;
                        string str = cell.Content.GetPlaintextString(par);
                        if (!(str == null))
                            lens[j] += str.Length;
                    }
                }
                // Picks the column with the largest total length. Ties keep the earlier column,
                // and an all-empty table uses column 0. For example, totals [10, 250, 40] select
                // column 1.
                int max_col = 0;
                int max_len = 0;
                for (int j = 0; j < lens.Length; j++)
                {
                    if (lens[j] > max_len)
                    {
                        max_len = lens[j];
                        max_col = j;
                    }
                }
                for (int i = 0; i < tab.RowsCount; i++)
                {
                    UnitextTablecell cell = tab.GetCell(i, max_col);
                    if (cell == null || cell.Content == null)
                        continue;
                    string str = cell.Content.GetPlaintextString(par);
                    if (string.IsNullOrEmpty(str))
                        continue;
                    DocSentence ds = new DocSentence() { Text = str };
                    ds.Uni = new UnitextContainer() { BeginChar = cell.Content.BeginChar, EndChar = cell.Content.EndChar, ExtData = ds, IsInline = true };
                    ds.Uni.Id = string.Format("sent{0}", res.Count + 1);
                    // Each row becomes an Item part numbered from 1; styles alternate by row
                    // index, so skipped rows can make neighbouring sentences share a colour.
                    ds.Part = new DocPart() { Typ = DocPartTyp.Item, Number = string.Format("{0}", i + 1) };
                    ds.Uni.HtmlStyle = ((i & 1) == 0 ? "background:lightyellow" : "background:aqua");
                    res.Add(ds);
                }
                return res;
            }
            // Map over doc.Text: bit 1 marks excluded regions (tables, footnotes,
            // comment/head/name/number/tail containers, footnote docblocks), and bit 8 marks text
            // that disqualifies any part touching it.
            byte[] bits = new byte[doc.Text.Length];
            foreach (UnitextItem it in its)
            {
                // Items reaching past the text length are ignored, which keeps the loops below
                // inside bits.
                if (it.EndChar >= bits.Length)
                    continue;
                bool excluded = false;
                bool isNote = false;
                if (it is UnitextTable || it is UnitextFootnote)
                    excluded = true;
                else if (it is UnitextContainer)
                {
                    UnitextContainer co = it as UnitextContainer;
                    if (co.Typ == UnitextContainerType.Comment || co.Typ == UnitextContainerType.Head || co.Typ == UnitextContainerType.Name || co.Typ == UnitextContainerType.Number || co.Typ == UnitextContainerType.Tail)
                        excluded = true;
                }
                else if (it is UnitextFootnote)
                    isNote = true;
                else if (it is UnitextDocblock)
                {
                    UnitextDocblock db = it as UnitextDocblock;
                    if (db.Typname == "Footnote")
                        excluded = true;
                }
                if (excluded)
                {
                    for (int j = it.BeginChar; j <= it.EndChar; j++)
                        bits[j] |= 1;
                }
                if (isNote)
                {
                    for (int j = it.BeginChar; j <= it.EndChar; j++)
                        bits[j] |= 2;
                }
            }
            // Every occurrence of a decree-change or person referent gets bit 8, so the parts
            // containing them produce no sentences.
            if (entities != null)
            {
                foreach (Dratalix.Ner.Referent e in entities)
                {
                    if (e is Dratalix.Ner.Decree.DecreeChangeReferent || e is Dratalix.Ner.Person.PersonReferent)
                    {
                        foreach (Dratalix.Ner.TextAnnotation a in e.Occurrence)
                        {
                            for (int j = a.BeginChar; j <= a.EndChar; j++)
                                bits[j] |= 8;
                        }
                    }
                }
            }
            // Bit 8 is also set on tokens referring to a decree change and on each token that
            // starts the lemma sequence "ВСТУПАТЬ В СИЛА".
            for (Dratalix.Ner.Token t = firstToken; t != null; t = t.Next)
            {
                bool ok = false;
                if (t.IsValue("ВСТУПАТЬ", null) && t.Next != null && t.Next.IsValue("В", null) && t.Next.Next != null && t.Next.Next.IsValue("СИЛА", null))
                    ok = true;
                else if (t.GetReferent() is Dratalix.Ner.Decree.DecreeChangeReferent)
                    ok = true;
                if (ok)
                {
                    for (int j = t.BeginChar; j <= t.EndChar; j++)
                        bits[j] |= 8;
                }
            }
            // Any document name starting with or containing one of these phrases makes the whole
            // document return null, even though the map was already built.
            foreach (string n in doc.Names)
            {
                if (n.StartsWith("О ВНЕСЕНИИ ИЗМЕНЕНИ") || n.StartsWith("ОБ УТРАТЕ СИЛЫ") || n.Contains("УТРАТИВШИМИ СИЛУ") || n.Contains("УТРАТИВШИМ СИЛУ"))
                    return null;
            }
            if (doc.Structure == null || doc.Structure.Children.Count == 0)
                return null;
            // For the constitution type, or types containing "КОДЕКС" or "ЗАКОН", the whole
            // structure is walked; otherwise only qualifying top-level appendices are walked.
            bool onlycl = false;
            if (doc.Typ != null)
            {
                if ((doc.Typ == "КОНСТИТУЦИЯ") || doc.Typ.Contains("КОДЕКС") || doc.Typ.Contains("ЗАКОН"))
                    onlycl = true;
            }
            if (onlycl)
                _create(doc.UDoc, doc.Text, null, doc.Structure, bits, res);
            else
            {
                foreach (DocPart app in doc.Structure.Children)
                {
                    // An appendix needs more than two children and a name without the amending or
                    // repealing phrases.
                    if (app.Typ == DocPartTyp.Appendix && app.Children.Count > 2)
                    {
                        if (app.Name != null)
                        {
                            string str = app.Name.ToUpper();
                            if (str.StartsWith("О ВНЕСЕНИИ ИЗМЕНЕНИ") || str.StartsWith("ОБ УТРАТЕ СИЛЫ") || str.Contains("УТРАТИВШИМИ СИЛУ") || str.Contains("УТРАТИВШИМ СИЛУ"))
                                continue;
                        }
                        bool hasStruct = false;
                        int others = 0;
                        int its2 = 0;
                        foreach (DocPart p in app.Children)
                        {
                            if (p.Typ == DocPartTyp.Clause || p.Typ == DocPartTyp.Chapter)
                                hasStruct = true;
                            else if (p.Typ == DocPartTyp.Item && p.Number != null && !p.IsNumberAuto)
                                its2++;
                            else if (p.Typ != DocPartTyp.Name)
                                others++;
                        }
                        // Without a clause or chapter child, the appendix qualifies only with at
                        // least 10 explicitly numbered items and at most one other non-Name child.
                        // For example, 12 numbered items plus 2 other parts are rejected.
                        if (!hasStruct)
                        {
                            if (its2 < 10)
                                continue;
                            if (others > 1)
                                continue;
                        }
                        _create(doc.UDoc, doc.Text, null, app, bits, res);
                    }
                }
            }
            // After collection, styles alternate by result index, and a sentence from a Content
            // part reports that part's parent instead.
            for (int i = 0; i < res.Count; i++)
            {
                res[i].Uni.HtmlStyle = ((i & 1) == 0 ? "background:lightyellow" : "background:aqua");
                DocPart p = res[i].Part;
                if (p != null && p.Typ == DocPartTyp.Content && p.Parent != null)
                    res[i].Part = p.Parent;
            }
            return res;
        }
        /// <summary>
        /// Walks p and its children depth-first, appending sentences to res. It returns a
        /// colon-ended lead-in text when p's last piece ends with ':', and null otherwise.
        /// </summary>
        static string _create(UnitextDocument doc, string text, string pref, DocPart p, byte[] map, List<DocSentence> res)
        {
            // Expired and Name parts are skipped with their children. So is any part whose pieces
            // touch a bit-8 character.
            if (p.IsExpired)
                return null;
            if (p.Typ == DocPartTyp.Name)
                return null;
            foreach (TextPeace pp in p.TextPeaces)
            {
                for (int j = pp.BeginChar; j <= pp.EndChar; j++)
                {
                    if ((map[j] & 8) != 0)
                        return null;
                }
            }
            // Pieces of unnumbered parts whose parent is also unnumbered are read only in
            // Unicode-source documents; children are still visited.
            bool reg = false;
            if (p.Number != null)
                reg = true;
            else if (p.Parent != null && p.Parent.Number != null)
                reg = true;
            foreach (TextPeace pp in p.TextPeaces)
            {
                if (!reg && doc.SourceFormat != FileFormat.Unicode)
                    break;
                // A piece is skipped when its first character carries bit 1; only that first
                // character is checked.
                if ((map[pp.BeginChar] & 1) != 0)
                    continue;
                string s = text.Substring(pp.BeginChar, (pp.EndChar + 1) - pp.BeginChar);
                // Short pieces are dropped: under 20 characters they are kept only when a prefix
                // exists and they have at least 5. For example, a 12-character piece is kept under
                // a prefix, and a 3-character one never is.
                if (s.Length < 20)
                {
                    if (pref == null || s.Length < 5)
                        continue;
                }
                // A last piece ending in ':' is turned into prefix text (the colon becomes a
                // space) and returned at once, so p's children are not visited.
                if (s.EndsWith(":") && pp == p.TextPeaces[p.TextPeaces.Count - 1])
                {
                    s = s.Substring(0, s.Length - 1) + " ";
                    if (pref == null)
                        pref = s;
                    else
                        pref += s;
                    return pref;
                }
                // Token offsets are relative to s; pp.BeginChar is added below to get document
                // offsets.
                Dratalix.Ner.AnalysisResult ar = m_Proc.Process(new Dratalix.Ner.SourceOfAnalysis(s), null, null);
                Dratalix.Ner.Token t0 = ar.FirstToken;
                if (t0 == null)
                    continue;
                string beforeCol = null;
                Dratalix.Ner.Token startCol = null;
                bool endOfSent = false;
                for (Dratalix.Ner.Token t = ar.FirstToken; t != null; t = t.Next)
                {
                    // A bracketed sequence is stepped over whole, so a sentence start inside
                    // brackets never ends the sentence.
                    Dratalix.Ner.Core.BracketSequenceToken br = Dratalix.Ner.Core.BracketHelper.TryParse(t, Dratalix.Ner.Core.BracketParseAttr.No, 100);
                    if (br != null)
                    {
                        t = br.EndToken;
                        continue;
                    }
                    // A sentence ends at the last token, before a token that can start a sentence,
                    // or at ';' while a colon lead-in is active.
                    if ((t.Next == null || Dratalix.Ner.Core.MiscHelper.CanBeStartOfSentence(t.Next)) || ((beforeCol != null && t.IsChar(';'))))
                    {
                        string ss = null;
                        // After "lead-in:", the text starts after the colon. Once a '.' has ended
                        // a sentence, endOfSent makes later sentences use t0 and drop the prefix.
                        if (startCol != null && !endOfSent)
                        {
                            ss = s.Substring(startCol.BeginChar, (t.EndChar + 1) - startCol.BeginChar);
                            startCol = null;
                        }
                        else
                            ss = s.Substring(t0.BeginChar, (t.EndChar + 1) - t0.BeginChar);
                        string pref0 = null;
                        if ((pref != null || beforeCol != null) && !endOfSent)
                        {
                            // When a prefix is attached, a capitalised dictionary word of the
                            // listed classes is lowercased so it reads as a continuation.
                            if ((t0.Chars.IsCapitalUpper && t0 is Dratalix.Ner.TextToken))
                            {
                                Dratalix.Morph.MorphClass mc = t0.GetMorphClassInDictionary();
                                if (mc.IsNoun || mc.IsPreposition || mc.IsAdjective || mc.IsVerb || mc.IsAdverb || mc.IsConjunction || mc.IsPronoun || mc.IsPersonalPronoun)
                                    ss = string.Format("{0}{1}", char.ToLower(ss[0]), ss.Substring(1));
                            }
                            if (beforeCol != null)
                                pref0 = beforeCol.Trim();
                            else
                                pref0 = pref.Trim();
                        }
                        List<Dratalix.Ner.MetaToken> subs = _tryParseSubSents(t0, t);
                        if (subs == null)
                        {
                            DocSentence ds = new DocSentence();
                            ds.Text = ss;
                            if (pref0 != null)
                                ds.Text = string.Format("{0} \r\n{1}", pref0, ss);
                            // The span starts at t0 even when the text starts after a colon, so
                            // the lead-in stays inside the highlighted span.
                            ds.Uni = new UnitextContainer() { BeginChar = t0.BeginChar + pp.BeginChar, EndChar = t.EndChar + pp.BeginChar, ExtData = ds, IsInline = true };
                            ds.Uni.Id = string.Format("sent{0}", res.Count + 1);
                            ds.Part = p;
                            res.Add(ds);
                        }
                        else
                        {
                            // Text before the first verb phrase joins the prefix, so each
                            // semicolon item reads as "prefix + lead + item".
                            if (subs[0].BeginToken != t0)
                            {
                                string s1 = s.Substring(t0.BeginChar, (subs[0].BeginToken.Previous.EndChar + 1) - t0.BeginChar);
                                if (pref0 == null)
                                    pref0 = s1;
                                else
                                    pref0 = string.Format("{0} {1}", pref0, s1);
                            }
                            foreach (Dratalix.Ner.MetaToken s0 in subs)
                            {
                                DocSentence ds = new DocSentence();
                                ds.Text = s.Substring(s0.BeginChar, (s0.EndChar + 1) - s0.BeginChar);
                                if (pref0 != null)
                                    ds.Text = string.Format("{0} \r\n{1}", pref0, ds.Text);
                                ds.Uni = new UnitextContainer() { BeginChar = s0.BeginChar + pp.BeginChar, EndChar = s0.EndChar + pp.BeginChar, ExtData = ds, IsInline = true };
                                // The first piece's span is stretched back to t0 so that the spans
                                // together cover the whole sentence.
                                if (s0 == subs[0])
                                    ds.Uni.BeginChar = t0.BeginChar + pp.BeginChar;
                                ds.Uni.Id = string.Format("sent{0}", res.Count + 1);
                                ds.Part = p;
                                res.Add(ds);
                            }
                        }
                        // A colon lead-in lasts through ';'-ended items and is cleared by any
                        // other boundary.
                        if (beforeCol != null && !t.IsChar(';'))
                            beforeCol = null;
                        if (t.IsChar('.'))
                            endOfSent = true;
                        t0 = t.Next;
                    }
                    // A colon with text between t0 and it starts a lead-in; the next sentence
                    // begins after the colon.
                    if (t.IsChar(':') && t0 != null && t.Previous != null)
                    {
                        if (t.Previous.EndChar > t0.BeginChar)
                        {
                            beforeCol = s.Substring(t0.BeginChar, (t.Previous.EndChar + 1) - t0.BeginChar) + " ";
                            startCol = t.Next;
                        }
                    }
                }
            }
            // Only the first non-Name child's returned lead-in becomes the prefix for its later
            // siblings, and only if no prefix was passed in.
            bool first = true;
            foreach (DocPart cp in p.Children)
            {
                if (cp.Typ == DocPartTyp.Name)
                    continue;
                string pr = _create(doc, text, pref, cp, map, res);
                if (pref == null && pr != null && first)
                    pref = pr;
                first = false;
            }
            return null;
        }
        /// <summary>
        /// Splits t0..t1 into clauses when every ';' before t1 is followed by a verb phrase and a
        /// verb phrase occurs before the first ';'. It returns null otherwise, or when there is no
        /// such ';'.
        /// </summary>
        static List<Dratalix.Ner.MetaToken> _tryParseSubSents(Dratalix.Ner.Token t0, Dratalix.Ner.Token t1)
        {
            List<Dratalix.Ner.MetaToken> res = null;
            for (Dratalix.Ner.Token t = t0; t != null && t.EndChar < t1.EndChar; t = t.Next)
            {
                if (t.IsChar(';') && t.Next != null && t.Next.EndChar < t1.EndChar)
                {
                    Dratalix.Ner.Core.VerbPhraseToken vv = Dratalix.Ner.Core.VerbPhraseHelper.TryParse(t.Next, false, false, false);
                    if (vv == null)
                        return null;
                    if (res == null)
                        res = new List<Dratalix.Ner.MetaToken>();
                    res.Add(vv);
                }
            }
            if (res == null)
                return null;
            Dratalix.Ner.Core.VerbPhraseToken vvv = null;
            // Looks for the opening verb phrase; reaching the first ';' without one rejects the
            // split.
            for (Dratalix.Ner.Token t = t0; t != null && t.EndChar < res[0].BeginChar; t = t.Next)
            {
                if (t.IsChar(';'))
                    return null;
                Dratalix.Ner.Core.VerbPhraseToken vv = Dratalix.Ner.Core.VerbPhraseHelper.TryParse(t, false, false, false);
                if (vv == null)
                    continue;
                if (vvv == null)
                    vvv = vv;
                break;
            }
            if (vvv == null)
                return null;
            res.Insert(0, vvv);
            // Each clause's EndToken is moved to the token before the next clause, so it includes
            // the ';'. The last clause ends at t1. These EndToken values are changed on the parsed
            // tokens themselves.
            for (int i = 0; i < res.Count - 1; i++)
            {
                res[i].EndToken = res[i + 1].BeginToken.Previous;
            }
            res[res.Count - 1].EndToken = t1;
            return res;
        }
    }
}
