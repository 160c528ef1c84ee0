/*
 * Compares an old and a new version of a document's part tree and turns the differences into
 * change records on a ConstructorData. CompNodes.Create first pairs old and new parts by number
 * and type. It recurses into matched pairs and marks each pair whose text is unchanged. AddChanges
 * then walks the same tree, emitting fragment insertions and removals for unpaired nodes and a
 * token-level word diff for changed nodes with no compared children, and it may roll these back in
 * favour of one whole-fragment new edition that prints shorter. Create must run before AddChanges
 * on the same tree, since AddChanges relies on the IsTextEqual flags and children that Create
 * builds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dratalix.Unitext;
using Dratalix.Morph;
using Dratalix.Ner.Core;
using Dratalix.Ner.Instrument;
using Dratalix.Ner.Instrument.Internal;
using Dratalix.Ner;
using Dratalix.Ner.Core.Internal;
using Dratalix.Npa.Doc;
using Dratalix.Npa.Doc.Internal;


namespace Dratalix.Npa.Constructor.Internal
{
    /// <summary>
    /// Сравнить два текста одного документа и выделить элементы, что-то отличающиеся.
    /// После - нужно построить на них изменения
    /// </summary>
    static class DiffChangesHelper
    {
        /// <summary>
        /// One node of the comparison tree: an old part, a new part, or both when they were
        /// matched. A node with only NewNode is an insertion and one with only OldNode a removal;
        /// Create is never called on such nodes, so their IsTextEqual stays false and AddChanges
        /// always handles them.
        /// </summary>
        class CompNodes
        {
            public DocPart OldNode;
            public DocPart NewNode;

            /// <summary>
            /// True when the paired texts are equal; set by Create, and false by default for nodes
            /// lacking one side.
            /// </summary>
            public bool IsTextEqual;

            /// <summary>
            /// Parent comparison node, null at the root; AddChanges uses it to find where an
            /// inserted part attaches and what changes are printed against.
            /// </summary>
            public CompNodes Parent;
            public List<CompNodes> Children = new List<CompNodes>();

            public CompNodes(CompNodes parent)
            {
                Parent = parent;
            }

            /// <summary>
            /// Fills IsTextEqual and Children for this pair by matching child parts in order. When
            /// every child matches, the node is equal and its child list is cleared, so AddChanges
            /// finds nothing below it.
            /// </summary>
            public void Create(string oldTxt, string newTxt)
            {
                // With a side missing there is nothing to compare, and IsTextEqual stays false.
                if (OldNode == null || NewNode == null)
                    return;
                // Two leaves are compared by their whole extracted text, with the text pieces
                // joined by blank lines.
                if (OldNode.Children.Count == 0 && NewNode.Children.Count == 0)
                {
                    string s1 = OldNode.ExtractText(oldTxt, "\r\n\r\n");
                    string s2 = NewNode.ExtractText(newTxt, "\r\n\r\n");
                    if (Dratalix.Util.TextHelper.CompareTexts(s1, s2, false, false) == Dratalix.Util.TextHelper.ComapreTextsResult.Equals)
                        IsTextEqual = true;
                    else 
                        IsTextEqual = false;
                    return;
                }
                // Two-pointer walk with i over old children and j over new ones; each pass
                // consumes a child from at least one side, so the loop ends.
                int i = 0, j = 0;
                for (; i < OldNode.Children.Count || j < NewNode.Children.Count; )
                {
                    DocPart oldc = (i < OldNode.Children.Count ? OldNode.Children[i] : null);
                    DocPart newc = (j < NewNode.Children.Count ? NewNode.Children[j] : null);
                    if (oldc == null)
                    {
                        Children.Add(new CompNodes(this) { NewNode = newc });
                        j++;
                    }
                    else if (newc == null)
                    {
                        Children.Add(new CompNodes(this) { OldNode = oldc });
                        i++;
                    }
                    else if (oldc.Number == newc.Number && oldc.Typ == newc.Typ)
                    {
                        // Same number and same type count as the same part, which is compared
                        // recursively.
                        CompNodes cn = new CompNodes(this) { OldNode = oldc, NewNode = newc };
                        cn.Create(oldTxt, newTxt);
                        Children.Add(cn);
                        i++;
                        j++;
                    }
                    else
                    {
                        // On a mismatch, look ahead to decide which side has an extra child.
                        // Example with old numbers 1,2,3 and new 1,3 of one type: after pairing 1,
                        // old 2 faces new 3. No later new child is numbered 2, but old 3 matches
                        // new 3, so old 2 becomes a removal and the walk then pairs 3 with 3.
                        bool ok = false;
                        // If the old child appears later among the new ones, the current new child
                        // is an insertion.
                        for (int k = j + 1; k < NewNode.Children.Count; k++)
                        {
                            if (oldc.Number == NewNode.Children[k].Number && oldc.Typ == NewNode.Children[k].Typ)
                            {
                                Children.Add(new CompNodes(this) { NewNode = newc });
                                j++;
                                ok = true;
                                break;
                            }
                        }
                        if (ok)
                            continue;
                        for (int k = i + 1; k < OldNode.Children.Count; k++)
                        {
                            if (newc.Number == OldNode.Children[k].Number && newc.Typ == OldNode.Children[k].Typ)
                            {
                                Children.Add(new CompNodes(this) { OldNode = oldc });
                                i++;
                                ok = true;
                                break;
                            }
                        }
                        if (ok)
                            continue;
                        // No match either way: record a removal of the old child and an insertion
                        // of the new one.
                        Children.Add(new CompNodes(this) { OldNode = oldc });
                        i++;
                        Children.Add(new CompNodes(this) { NewNode = newc });
                        j++;
                    }
                }
                // Unpaired children carry IsTextEqual false, so any insertion or removal makes
                // this node unequal.
                IsTextEqual = true;
                foreach (CompNodes ch in Children)
                {
                    if (!ch.IsTextEqual)
                        IsTextEqual = false;
                }
                if (IsTextEqual)
                    Children.Clear();
            }

            /// <summary>
            /// Appends to res the changes for this node and, where structure is kept, for its
            /// unequal children. ignoreStruct skips the child walk and goes straight to the
            /// word-level diff; recursive calls pass the default, so the flag affects only the node
            /// it is given to.
            /// </summary>
            public void AddChanges(ConstructorData res, string oldTxt, string newTxt, bool ignoreStruct = false)
            {
                if (IsTextEqual)
                    return;
                // Insertion: the new text is attached after the nearest earlier sibling that
                // exists in the old version, or to the parent's old part when no such sibling
                // precedes it.
                if (OldNode == null)
                {
                    Selection s = new Selection();
                    if (Parent != null)
                    {
                        int k = Parent.Children.IndexOf(this);
                        for (k--; k >= 0; k--)
                        {
                            CompNodes cn = Parent.Children[k];
                            if (cn.OldNode != null)
                            {
                                s.Part = cn.OldNode;
                                break;
                            }
                        }
                        if (s.Part == null)
                            s.Part = Parent.OldNode;
                    }
                    if (s.Part != null)
                    {
                        s.BeginChar = s.Part.BeginChar;
                        s.EndChar = s.Part.EndChar;
                    }
                    // EndChar is inclusive, hence the +1 in the length.
                    string txt = newTxt.Substring(NewNode.BeginChar, NewNode.EndChar + 1 - NewNode.BeginChar);
                    ChangeAppendFragments ch = res.CreateChange(s, ChangeTyp.AppendFragments, txt) as ChangeAppendFragments;
                    if (ch != null)
                    {
                        ch.IsAuto = true;
                        ch.AddTyp = NewNode.Typ;
                        ch.AddNumbers = new List<string>();
                        // SourceNumber is used when set, otherwise the parsed Number.
                        ch.AddNumbers.Add(NewNode.SourceNumber ?? NewNode.Number);
                    }
                    return;
                }
                // Removal: the whole old part is marked for deletion.
                if (NewNode == null)
                {
                    ChangeBase b = res.CreateChange(new Selection(OldNode), ChangeTyp.RemoveFragment, null);
                    if (b != null)
                        b.IsAuto = true;
                    return;
                }
                // Index of the first change this node adds, so those changes can later be measured
                // or rolled back together.
                int cbeg = res.ChangesCount;
                if (!ignoreStruct && Children.Count > 0)
                {
                    foreach (CompNodes cn in Children)
                    {
                        if (!cn.IsTextEqual)
                            cn.AddChanges(res, oldTxt, newTxt);
                    }
                }
                else
                {
                    // маленькие изменения по словам
                    string o = OldNode.ExtractText(oldTxt, "\r\n\r\n");
                    string n = NewNode.ExtractText(newTxt, "\r\n\r\n");
                    // The shared processor is created on the first word-level diff; only its token
                    // chains are used here.
                    if (m_Proc == null)
                        m_Proc = Ner.ProcessorService.CreateEmptyProcessor();
                    AnalysisResult aro = m_Proc.Process(new Ner.SourceOfAnalysis(o), null, null);
                    AnalysisResult arn = m_Proc.Process(new Ner.SourceOfAnalysis(n), null, null);
                    // New text with no tokens means the part became empty, so it is removed
                    // outright and the whole-fragment comparison below is skipped.
                    if (arn == null || arn.FirstToken == null)
                    {
                        ChangeBase b = res.CreateChange(new Selection(OldNode), ChangeTyp.RemoveFragment, null);
                        if (b != null)
                            b.IsAuto = true;
                        return;
                    }
                    // Token offsets are relative to the extracted old text; shift, the start of
                    // its first text piece or of the part, moves them to the plain-text positions
                    // that selections use.
                    int shift = (OldNode.TextPeaces.Count > 0 ? OldNode.TextPeaces[0].BeginChar : OldNode.BeginChar);
                    Token to = aro.FirstToken;
                    Token tn = arn.FirstToken;
                    // Walk both token chains in step; equal tokens are skipped, and each mismatch
                    // is resolved into one change before walking on.
                    while (to != null && tn != null)
                    {
                        if (to.GetSourceText() == tn.GetSourceText())
                        {
                            to = to.Next;
                            tn = tn.Next;
                            continue;
                        }
                        // Find the nearest resync point: positions n0 tokens into the old rest and
                        // n1 into the new where _checkEqCount scores at least 3, with the least
                        // n0+n1. Example: old a b c d e, new a x c d e; at b against x the best
                        // pair is c with c at row 2, so b is rewritten to x.
                        int bestRow = 10000;
                        Token tob = null;
                        Token tnb = null;
                        int n0 = 0;
                        for (Token tt = to; tt != null; tt = tt.Next, n0++)
                        {
                            int n1 = 0;
                            // Any later old start has row at least n0, so it cannot beat the best
                            // found.
                            if (n0 > bestRow)
                                break;
                            for (Token tt2 = tn; tt2 != null; tt2 = tt2.Next, n1++)
                            {
                                int cnt = _checkEqCount(tt, tt2);
                                if (cnt < 3)
                                    continue;
                                int row = n0 + n1;
                                if (bestRow > row)
                                {
                                    bestRow = row;
                                    tob = tt;
                                    tnb = tt2;
                                }
                            }
                        }
                        // No resync point: take the last tokens of both chains, so everything
                        // before them is rewritten and the last tokens are compared on the next
                        // pass.
                        if (tob == null)
                        {
                            for (tob = to; tob.Next != null; tob = tob.Next)
                            {
                            }
                            for (tnb = tn; tnb.Next != null; tnb = tnb.Next)
                            {
                            }
                        }
                        // The old token itself begins the resync run, so no old word is lost.
                        if (tob == to)
                        {
                            // Reached only when both current tokens are the last ones: one word is
                            // replaced by one word.
                            if (tnb == tn)
                            {
                                ChangeBase newc = res.CreateChange(new Selection() { Part = OldNode, BeginChar = to.BeginChar + shift, EndChar = to.EndChar + shift }, ChangeTyp.NewEditionWords, tn.GetSourceText());
                                if (newc != null)
                                    newc.IsAuto = true;
                                to = tob.Next;
                                tn = tnb.Next;
                                continue;
                            }
                            // Insert the new words before the old token, as a zero-width selection
                            // at its start.
                            Selection sel = new Selection() { Part = OldNode };
                            string txt = new MetaToken(tn, tnb.Previous).GetSourceText();
                            sel.BeginChar = shift + to.BeginChar;
                            sel.EndChar = sel.BeginChar;
                            ChangeBase newc0 = res.CreateChange(sel, ChangeTyp.AppendWords, txt);
                            if (newc0 != null)
                                newc0.IsAuto = true;
                            tn = tnb;
                            continue;
                        }
                        // The new token begins the resync run, so the old tokens before tob were
                        // deleted.
                        if (tnb == tn)
                        {
                            ChangeBase alter = res.CreateChange(new Selection() { Part = OldNode, BeginChar = to.BeginChar + shift, EndChar = tob.Previous.EndChar + shift }, ChangeTyp.RemoveWords, null);
                            if (alter != null)
                                alter.IsAuto = true;
                            to = tob;
                            continue;
                        }

                        // Both sides differ up to the resync point: the old span is rewritten with
                        // the new words.
                        string ss = new MetaToken(tn, tnb.Previous).GetSourceText();
                        ChangeBase newc1 = res.CreateChange(new Selection() { Part = OldNode, BeginChar = to.BeginChar + shift, EndChar = tob.Previous.EndChar + shift }, ChangeTyp.NewEditionWords, ss);
                        if (newc1 != null)
                            newc1.IsAuto = true;
                        to = tob;
                        tn = tnb;
                        continue;
                    }
                    // The new text ran out first: the rest of the old words is deleted, except
                    // that a final '.', ';' or ':' is left out of the selection.
                    if (to != null)
                    {
                        Selection sel = new Selection() { Part = OldNode, BeginChar = to.BeginChar + shift };
                        for (; to != null; to = to.Next)
                        {
                            if (to.Next == null && to.IsCharOf(".;:"))
                                break;
                            sel.EndChar = to.EndChar + shift;
                        }
                        ChangeBase del = res.CreateChange(sel, ChangeTyp.RemoveWords, null);
                        if (del != null)
                            del.IsAuto = true;
                    }
                    else if (tn != null)
                    {
                        // The old text ran out first. If the extra new words begin on a new line
                        // and parse as a heading, they are attached as new fragments after a
                        // matching old part rather than as words.
                        DocPartTyp typ = DocPartTyp.Undefined;
                        InstrToken1 tok = (tn.IsNewlineBefore ? InstrToken1.Parse(tn, true) : null);
                        DocPart prepart = null;
                        List<string> nums = new List<string>();
                        if (tok != null)
                        {
                            if (tok.Typ == InstrToken1.Types.Appendix)
                                typ = DocPartTyp.Appendix;
                            else if (tok.Typ == InstrToken1.Types.Chapter)
                                typ = DocPartTyp.Chapter;
                            else if (tok.Typ == InstrToken1.Types.Clause)
                                typ = DocPartTyp.Clause;
                            else if (tok.Typ == InstrToken1.Types.Notice)
                                typ = DocPartTyp.Notice;
                            else if (tok.Typ == InstrToken1.Types.Paragraph)
                                typ = DocPartTyp.Paragraph;
                            else if (tok.Typ == InstrToken1.Types.Section)
                                typ = DocPartTyp.Section;
                            else if (tok.Typ == InstrToken1.Types.Subparagraph)
                                typ = DocPartTyp.Subparagraph;
                            else if (tok.Typ == InstrToken1.Types.Subsection)
                                typ = DocPartTyp.Subsection;
                            // Known heading type: the anchor is the nearest ancestor-or-self of
                            // that type, or the document node for an appendix.
                            if (typ != DocPartTyp.Undefined)
                            {
                                for (DocPart p = OldNode; p != null; p = p.Parent)
                                {
                                    if (p.Typ == typ)
                                    {
                                        prepart = p;
                                        break;
                                    }
                                    if (p.Typ == DocPartTyp.Document && typ == DocPartTyp.Appendix)
                                    {
                                        prepart = p;
                                        break;
                                    }
                                }
                                if (prepart != null)
                                {
                                    // Collect this heading's number, then the numbers of the
                                    // following headings of the same type, skipping other headings
                                    // and stopping at the first token that is not a heading.
                                    if (tok.Numbers.Count > 0)
                                        nums.Add(new MetaToken(tok.NumBeginToken, tok.NumEndToken).GetSourceText());
                                    for (Token tt = tok.EndToken.Next; tt != null; tt = tt.Next)
                                    {
                                        InstrToken1 tok1 = InstrToken1.Parse(tt, true);
                                        if (tok1 == null)
                                            break;
                                        if (tok1.Typ == tok.Typ && nums.Count > 0)
                                            nums.Add(new MetaToken(tok1.NumBeginToken, tok1.NumEndToken).GetSourceText());
                                        tt = tok1.EndToken;
                                    }
                                }
                            }
                            else if (tok.Numbers.Count > 0)
                            {
                                // Numbered line of no known type: build a DocPart holding just its
                                // number, so it can be tested as the next number after an old
                                // ancestor.
                                FragToken ft = new FragToken(tok.BeginToken, tok.EndToken);
                                NumberingHelper.CreateNumber(ft, tok);
                                InstrumentBlockReferent tmp = ft._CreateReferent(null, null);
                                DocPart cur1 = new DocPart();
                                DocPartHelper._setNumber(cur1, tmp);
                                for (DocPart par = OldNode; par != null; par = par.Parent)
                                {
                                    // Only ancestors with an explicit number can take the
                                    // continuation, and only of type Item, Part or Subitem, or a
                                    // Chapter with a name.
                                    if (par.IsNumberAuto || par.Number == null)
                                        continue;
                                    if (par.Typ != DocPartTyp.Item && par.Typ != DocPartTyp.Part && par.Typ != DocPartTyp.Subitem && (par.Typ != DocPartTyp.Chapter || par.Name == null))
                                        continue;
                                    if (!Dratalix.Npa.Doc.Internal.DocPartHelper.CanBeSeqByNums(par, cur1))
                                        continue;
                                    typ = par.Typ;
                                    prepart = par;
                                    nums.Add(new MetaToken(tok.NumBeginToken, tok.NumEndToken).GetSourceText());
                                    break;
                                }
                                if (prepart != null)
                                {
                                    for (Token tt = tok.EndToken.Next; tt != null; tt = tt.Next)
                                    {
                                        InstrToken1 tok1 = InstrToken1.Parse(tt, true);
                                        if (tok1 == null)
                                            break;
                                        if (tok1.Typ == tok.Typ && nums.Count > 0)
                                        {
                                            ft = new FragToken(tok1.BeginToken, tok1.EndToken);
                                            NumberingHelper.CreateNumber(ft, tok1);
                                            tmp = ft._CreateReferent(null, null);
                                            DocPart cur2 = new DocPart();
                                            DocPartHelper._setNumber(cur2, tmp);
                                            // Further numbers are kept only while each can follow
                                            // the last accepted one, with cur1 moving on to each
                                            // number taken.
                                            if (Dratalix.Npa.Doc.Internal.DocPartHelper.CanBeSeqByNums(cur1, cur2))
                                            {
                                                nums.Add(new MetaToken(tok1.NumBeginToken, tok1.NumEndToken).GetSourceText());
                                                cur1 = cur2;
                                            }
                                        }
                                        tt = tok1.EndToken;
                                    }
                                }
                            }
                        }
                        // mt spans every remaining new token.
                        MetaToken mt = new MetaToken(tn, tn);
                        for (; tn != null; tn = tn.Next)
                            mt.EndToken = tn;
                        if (prepart != null)
                        {
                            Selection sel = new Selection(prepart);
                            ChangeAppendFragments ch = res.CreateChange(sel, ChangeTyp.AppendFragments, mt.GetSourceText()) as ChangeAppendFragments;
                            if (ch != null)
                            {
                                ch.IsAuto = true;
                                ch.AddTyp = typ;
                                ch.AddNumbers.AddRange(nums);
                            }
                        }
                        else
                        {
                            // No anchor: append the words at a zero-width point just past the last
                            // old token.
                            Selection sel = new Selection() { Part = OldNode };
                            to = aro.FirstToken;
                            for (; to != null; to = to.Next)
                                sel.BeginChar = (sel.EndChar = to.EndChar + shift + 1);
                            ChangeBase newc = res.CreateChange(sel, ChangeTyp.AppendWords, mt.GetSourceText());
                            if (newc != null)
                                newc.IsAuto = true;
                        }
                    }
                }
                // A fragment append anywhere in res rules out the whole-fragment alternative, for
                // this node and for any node that reaches this check later.
                foreach (ChangeBase a in res.Changes)
                {
                    if (a is ChangeAppendFragments)
                        return;
                }
                // Candidate replacement of the whole old part, used here to measure printed
                // length; the change actually added is made through CreateChange below. The root
                // takes the whole new text.
                ChangeNewEditionFragment newch = new ChangeNewEditionFragment(res);
                newch.Target = OldNode;
                newch.NewText = (OldNode.Parent == null ? newTxt : newTxt.Substring(NewNode.BeginChar, NewNode.EndChar + 1 - NewNode.BeginChar));
                newch.BeginChar = OldNode.BeginChar;
                newch.EndChar = OldNode.EndChar;
                // When this node added finer changes, the printed length of all of them is
                // compared with the candidate's. They are kept if shorter and non-empty, and at
                // the root up to twice the candidate's length. Example: 300 printed characters
                // against a 200-character candidate are replaced at an inner node but kept at the
                // root, since 300 < 400.
                if (cbeg < res.ChangesCount)
                {
                    StringBuilder sb0 = new StringBuilder();
                    StringBuilder sb1 = new StringBuilder();
                    int i = 0;
                    foreach (ChangeBase ch in res.Changes)
                    {
                        if (i >= cbeg)
                            ch.Print(sb0, (Parent == null ? null : Parent.OldNode));
                        i++;
                    }
                    newch.Print(sb1, (Parent == null ? null : Parent.OldNode));
                    if (sb0.Length < sb1.Length && sb0.Length > 0)
                        return;
                    if (OldNode.Parent == null)
                    {
                        if (sb0.Length < (sb1.Length * 2) && sb0.Length > 0)
                            return;
                    }
                    // Drop this node's finer changes before adding the single replacement.
                    res._removeChanges(cbeg, res.ChangesCount - cbeg);
                }
                ChangeBase newch2 = res.CreateChange(new Selection(OldNode), ChangeTyp.NewEditionFragment, newch.NewText);
                if (newch2 != null)
                    newch2.IsAuto = true;
            }
            /// <summary>
            /// Counts tokens with equal text from t1 and t2 in step until the first difference. If
            /// the run reaches the end of either chain and covers more than 6 characters, 2 is
            /// added, so a run at the tail can pass the caller's threshold of 3. Example: a single
            /// 7-character final word scores 3.
            /// </summary>
            static int _checkEqCount(Token t1, Token t2)
            {
                int cnt = 0;
                int ch = 0;
                for (; t1 != null && t2 != null; t1 = t1.Next, t2 = t2.Next)
                {
                    if (t1.GetSourceText() != t2.GetSourceText())
                        return cnt;
                    cnt++;
                    ch += t1.LengthChar;
                }
                if (t1 == null || t2 == null)
                {
                    if (ch > 6)
                        cnt += 2;
                }
                return cnt;
            }
        }

        /// <summary>
        /// Static, so one processor serves every comparison.
        /// </summary>
        static Dratalix.Ner.Processor m_Proc;

        /// <summary>
        /// Diffs the stored structure and plain text of cdata against a new document and writes the
        /// changes straight into cdata.
        /// </summary>
        public static void CreateByDiff(ConstructorData cdata, DocumentEx newDoc)
        {
            CompNodes cn = new CompNodes(null) { OldNode = cdata.Struct, NewNode = newDoc.Structure };
            cn.Create(cdata.PlainText, newDoc.Text);
            cn.AddChanges(cdata, cdata.PlainText, newDoc.Text);
        }

        /// <summary>
        /// Создать набор микроизменений для указанного текста указанной части документа путём сравнения структур.
        /// </summary>
        /// <param name="cdata">существующий документ</param>
        /// <param name="newText">новый непустой текст</param>
        /// <returns>список изменений</returns>
        public static List<ChangeBase> CreateMicroChanges(ConstructorData cdata, Dratalix.Npa.Doc.DocPart dp, string newText)
        {
            List<ChangeBase> res = new List<ChangeBase>();
            // Empty new text means the whole part is deleted.
            if (string.IsNullOrEmpty(newText))
            {
                // выделили и удалили
                ChangeRemoveFragment rem = new ChangeRemoveFragment(cdata);
                rem.Target = dp;
                res.Add(rem);
                return res;
            }

            // Build the new plain text by replacing the part's span with newText; the span runs
            // from its first to its last text piece, or uses its own bounds when it has no pieces.
            // Example: BeginChar 100 and pieces 110..149 with a 30-char newText replace chars
            // 110..149, and nodeAfter spans 100..139 with one piece 110..139.
            StringBuilder sb = new StringBuilder(cdata.PlainText);
            int beg = dp.BeginChar;
            if (dp.TextPeaces.Count > 0)
                beg = dp.TextPeaces[0].BeginChar;
            int end = dp.EndChar;
            if (dp.TextPeaces.Count > 0)
                end = dp.TextPeaces[dp.TextPeaces.Count - 1].EndChar;
            sb.Remove(beg, end + 1 - beg);
            sb.Insert(beg, newText);
            string txt = sb.ToString();
            // nodeAfter has no children, and AddChanges is told to ignore structure, so the pair
            // is diffed at word level.
            Dratalix.Npa.Doc.DocPart nodeAfter = new Dratalix.Npa.Doc.DocPart() { Typ = dp.Typ };
            nodeAfter.BeginChar = dp.BeginChar;
            nodeAfter.EndChar = beg + newText.Length - 1;
            if (dp.TextPeaces.Count > 0)
                nodeAfter.TextPeaces.Add(new TextPeace() { BeginChar = dp.TextPeaces[0].BeginChar, EndChar = nodeAfter.EndChar });
            CompNodes cn = new CompNodes(null) { OldNode = dp, NewNode = nodeAfter };
            cn.Create(cdata.PlainText, txt);
            // With no textual change the method returns null rather than an empty list.
            if (cn.IsTextEqual)
                return null;
            // Changes are gathered in a separate ConstructorData and then moved into res.
            ConstructorData resch = new ConstructorData(cdata.Doc as DocumentEx, true);
            cn.AddChanges(resch, cdata.PlainText, txt, true);
            foreach (ChangeBase ch in resch.Changes)
            {
                if (ch == null)
                    continue;
                bool ok = false;
                // Each change is retargeted to the nearest ancestor-or-self of dp that CanBeEqual
                // its target, falling back to dp, and is then bound to cdata.
                for (Dratalix.Npa.Doc.DocPart dpp = dp; dpp != null; dpp = dpp.Parent)
                {
                    if (dpp.CanBeEqual(ch.Target))
                    {
                        ch.Target = dpp;
                        ok = true;
                        break;
                    }
                }
                if (!ok)
                    ch.Target = dp;
                ch.ConstrData = cdata;
                res.Add(ch);
            }
            // The HTML generator of cdata's document is reset after the changes are computed.
            cdata.UniDoc.DefaultGetHtmlParam = new GenHtml(cdata);
            return res;
        }
    }
}
