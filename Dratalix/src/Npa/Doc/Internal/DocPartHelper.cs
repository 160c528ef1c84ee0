/*
 * Builds a tree of DocPart nodes describing the structure of a normative document from instrument
 * referents produced by the shared analysis processor. Text goes through m_Proc, the first
 * InstrumentReferent found becomes the root, and _createPart recursively maps each block kind to a
 * DocPartTyp with ranges, numbers, names and change ids. _optimize then flattens and merges the
 * raw tree bottom-up, and _setIds numbers the final nodes in pre-order while widening parent
 * ranges. Separate helpers parse dotted part numbers, test whether two numbers can follow each
 * other, assign external anchors and delegate program creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Dratalix.Ner;
using Dratalix.Ner.Instrument;
using Dratalix.Ner.Decree;
using Dratalix.Ner.Decree.Internal;

namespace Dratalix.Npa.Doc.Internal
{
    public static class DocPartHelper
    {
        /// <summary>
        /// Shared by every call and created once by the static constructor; it stays null if
        /// creation failed.
        /// </summary>
        static Processor m_Proc;

        /// <summary>
        /// Any exception from processor creation is swallowed, so the type still loads and m_Proc
        /// is left null.
        /// </summary>
        static DocPartHelper()
        {
            try
            {
                m_Proc = ProcessorService.CreateSpecificProcessor("INSTRUMENT");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns null for null or empty text, for an analysis with no tokens, or when no
        /// InstrumentReferent is among the entities; otherwise builds the tree from the first one
        /// found.
        /// </summary>
        public static DocPart CreateStructure(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            // Runs the processor over the whole text with the second and third arguments passed as
            // null.
            AnalysisResult ar = m_Proc.Process(new SourceOfAnalysis(text), null, null);
            if (ar == null || ar.FirstToken == null)
                return null;
            InstrumentReferent inst = null;
            // Only the first instrument referent in entity order is used; any later ones are
            // ignored.
            foreach (Referent r in ar.Entities)
            {
                if (r is InstrumentReferent)
                {
                    inst = r as InstrumentReferent;
                    break;
                }
            }
            if (inst == null)
                return null;
            return CreateStructure(inst);
        }

        /// <summary>
        /// Root is a Document ending where the instrument's first occurrence ends, so the
        /// instrument must have at least one occurrence.
        /// </summary>
        public static DocPart CreateStructure(InstrumentReferent instr)
        {
            DocPart res = new DocPart() { Typ = DocPartTyp.Document, Tag = instr, EndChar = instr.Occurrence[0].EndChar };
            // An instrument carrying exactly one APPENDIX value is itself an appendix, and a
            // non-empty value becomes its number; with zero or several values it stays a Document.
            if (instr.FindSlot("APPENDIX", null, true) != null)
            {
                var apps = instr.GetStringValues("APPENDIX");
                if (apps.Count == 1)
                {
                    res.Typ = DocPartTyp.Appendix;
                    if (!string.IsNullOrEmpty(apps[0]))
                        res.Number = apps[0];
                }
            }
            // Head blocks contribute only the document name and Tail blocks are dropped, so
            // neither becomes a child part; every other block goes through _createPart, which may
            // return null to discard it.
            foreach (InstrumentBlockReferent ch in instr.Children)
            {
                if (ch.Kind == InstrumentKind.Head)
                {
                    foreach (InstrumentBlockReferent chh in ch.Children)
                    {
                        if (chh.Kind == InstrumentKind.Name && chh.Value != null)
                        {
                            res.Name = chh.Value;
                            break;
                        }
                    }
                    continue;
                }
                if (ch.Kind == InstrumentKind.Tail)
                    continue;
                DocPart chp = _createPart(ch);
                if (chp != null)
                {
                    chp.Parent = res;
                    res.Children.Add(chp);
                }
            }
            // Optimizing must precede id assignment so that ids follow the final, flattened tree.
            _optimize(res);

            // A root whose only child is itself a Document and which has no own text adds nothing,
            // so the child becomes the root and is detached from it.
            if (res.Children.Count == 1 && res.Children[0].Typ == DocPartTyp.Document && res.TextPeaces.Count == 0)
            {
                res = res.Children[0];
                res.Parent = null;
            }

            // Ids start at 1 for the root.
            int ii = 1;
            _setIds(res, ref ii);
            return res;
        }

        /// <summary>
        /// Numbers nodes in pre-order: for a root with children A (with one child) and B, the ids
        /// are root 1, A 2, A's child 3, B 4.
        /// </summary>
        static void _setIds(DocPart dp, ref int id)
        {
            dp.Id = id++;
            if (dp.Children != null && dp.Children.Count > 0)
            {
                foreach (DocPart ch in dp.Children)
                {
                    _setIds(ch, ref id);
                }
                // Children are numbered and widened first, so the last child's EndChar already
                // covers its own subtree before the parent is extended to it.
                int last = dp.Children[dp.Children.Count - 1].EndChar;
                if (last > dp.EndChar)
                    dp.EndChar = last;
            }
        }

        /// <summary>
        /// Works bottom-up: all children are optimized before this node's own child list is
        /// reshaped.
        /// </summary>
        static void _optimize(DocPart dp)
        {
            foreach (DocPart ch in dp.Children)
            {
                _optimize(ch);
            }
            // A Subdocument in first position with children and no text pieces is replaced in
            // place by its children, which are re-parented here.
            for (int i = 0; i < dp.Children.Count; i++)
            {
                DocPart ch = dp.Children[i];
                if (ch.Typ == DocPartTyp.Subdocument && i == 0 && ch.Children.Count > 0 && ch.TextPeaces.Count == 0)
                {
                    dp.Children.InsertRange(i + 1, ch.Children);
                    foreach (DocPart chch in ch.Children)
                    {
                        chch.Parent = dp;
                    }
                    dp.Children.RemoveAt(i);
                    // Stepping back makes the loop re-check index 0, which now holds the first
                    // lifted child, so nested leading subdocuments are flattened too.
                    i--;
                }
            }
            // True only when every child is an anonymous Content leaf (no number, no name, no
            // children) that has text.
            bool allExpired = true;
            foreach (DocPart ch in dp.Children)
            {
                if (ch.Number == null && ch.Name == null && (ch.TextLength > 0 && ch.Children.Count == 0 && ch.Typ == DocPartTyp.Content))
                    continue;
                allExpired = false;
                break;
            }
            // A node with no text of its own whose children are all such anonymous leaves absorbs
            // them: its range grows to cover them, their text pieces and change ids (without
            // duplicates) move up, and the children are removed.
            if (dp.TextLength == 0 && dp.Children.Count > 0 && allExpired)
            {
                foreach (DocPart ch in dp.Children)
                {
                    if (dp.BeginChar > ch.BeginChar)
                        dp.BeginChar = ch.BeginChar;
                    if (dp.EndChar < ch.EndChar)
                        dp.EndChar = ch.EndChar;
                    dp.TextPeaces.AddRange(ch.TextPeaces);
                    foreach (int cid in ch.ChangesIds)
                    {
                        if (!dp.ChangesIds.Contains(cid))
                            dp.ChangesIds.Add(cid);
                    }
                }
                dp.Children.Clear();
            }
            // Merges each neighbour pair into the earlier part: two Content parts, or a Preamble
            // followed by a Directive block (which _createPart types as Content).
            for (int i = 0; i < dp.Children.Count - 1; i++)
            {
                if ((dp.Children[i].Typ == DocPartTyp.Content && dp.Children[i + 1].Typ == DocPartTyp.Content) || 
                    (dp.Children[i].Typ == DocPartTyp.Preamble && dp.Children[i + 1].Tag is InstrumentBlockReferent && (dp.Children[i + 1].Tag as InstrumentBlockReferent).Kind == InstrumentKind.Directive))
                {
                    // The earlier part takes the later part's EndChar rather than the larger of
                    // the two.
                    dp.Children[i].EndChar = dp.Children[i + 1].EndChar;
                    dp.Children[i].TextPeaces.AddRange(dp.Children[i + 1].TextPeaces);
                    foreach (int cid in dp.Children[i + 1].ChangesIds)
                    {
                        if (!dp.Children[i].ChangesIds.Contains(cid))
                            dp.Children[i].ChangesIds.Add(cid);
                    }
                    dp.Children.RemoveAt(i + 1);
                    // Stepping back keeps the same index so runs collapse fully: Content, Content,
                    // Content becomes one part after two merges.
                    i--;
                }
            }
            // A sole Subdocument child is replaced by its children and its text pieces are
            // appended to this node's own.
            if (dp.Children.Count == 1 && dp.Children[0].Typ == DocPartTyp.Subdocument)
            {
                DocPart ch = dp.Children[0];
                dp.Children.Clear();
                foreach (DocPart chh in ch.Children)
                {
                    chh.Parent = dp;
                    dp.Children.Add(chh);
                }
                dp.TextPeaces.AddRange(ch.TextPeaces);
            }
            // For named nodes built from a block, a Name part is inserted first so the name
            // precedes the body; only the block's first four children are searched for a Name
            // block or a Head.
            if (dp.Name != null)
            {
                InstrumentBlockReferent ib = dp.Tag as InstrumentBlockReferent;
                if (ib != null)
                {
                    for (int ii = 0; ii < 4 && ii < ib.Children.Count; ii++)
                    {
                        if (ib.Children[ii].Kind == InstrumentKind.Name)
                        {
                            DocPart nam = new DocPart() { Typ = DocPartTyp.Name, BeginChar = ib.Children[ii].Occurrence[0].BeginChar, 
                                EndChar = ib.Children[ii].Occurrence[0].EndChar };
                            dp.Children.Insert(0, nam);
                            nam.Parent = dp;
                            nam.TextPeaces.Add(new TextPeace() { BeginChar = nam.BeginChar, EndChar = nam.EndChar });
                            // Only when the Name part is the sole child, meaning the node had no
                            // structured children, is a Content part rebuilt from the remaining
                            // blocks after the name.
                            if (dp.Children.Count == 1)
                            {
                                DocPart con = null;
                                ii++;
                                for (; ii < ib.Children.Count; ii++)
                                {
                                    // Editions and Comment blocks are excluded from the rebuilt
                                    // content.
                                    if (ib.Children[ii].Kind != InstrumentKind.Editions && ib.Children[ii].Kind != InstrumentKind.Comment)
                                    {
                                        // A block starting exactly where the node's first text
                                        // piece starts is skipped, but only while the node still
                                        // has text pieces; the first content block added clears
                                        // them.
                                        if (dp.TextPeaces.Count > 0 && dp.TextPeaces[0].BeginChar == ib.Children[ii].Occurrence[0].BeginChar)
                                            continue;
                                        if (con == null)
                                        {
                                            con = new DocPart() { Typ = DocPartTyp.Content, BeginChar = ib.Children[ii].Occurrence[0].BeginChar };
                                            dp.Children.Add(con);
                                            con.Parent = dp;
                                        }
                                        con.EndChar = ib.Children[ii].Occurrence[0].EndChar;
                                        // Each remaining block becomes a separate text piece of
                                        // the single Content part, whose EndChar ends up at the
                                        // last block's end.
                                        con.TextPeaces.Add(new TextPeace() { BeginChar = ib.Children[ii].Occurrence[0].BeginChar, EndChar = con.EndChar });
                                        dp.TextPeaces.Clear();
                                    }
                                }
                            }
                            break;
                        }
                        // When a Head is found before any direct Name block, only the first Name
                        // inside it is inserted and the search stops without rebuilding content.
                        if (ib.Children[ii].Kind == InstrumentKind.Head)
                        {
                            foreach (InstrumentBlockReferent chh in ib.Children[ii].Children)
                            {
                                if (chh.Kind == InstrumentKind.Name)
                                {
                                    DocPart nam = new DocPart() { Typ = DocPartTyp.Name, BeginChar = chh.Occurrence[0].BeginChar, EndChar = chh.Occurrence[0].EndChar };
                                    dp.Children.Insert(0, nam);
                                    nam.Parent = dp;
                                    nam.TextPeaces.Add(new TextPeace() { BeginChar = nam.BeginChar, EndChar = nam.EndChar });
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
            }
            // Ensures the node reaches at least as far as its last child after all the reshaping
            // above.
            if (dp.Children.Count > 0 && dp.EndChar < dp.Children[dp.Children.Count - 1].EndChar)
                dp.EndChar = dp.Children[dp.Children.Count - 1].EndChar;
        }

        /// <summary>
        /// Builds a dotted number from up to four levels, each appended only when positive: Number
        /// 3, SubNumber 0, SubNumber2 2 gives "3.2". A Number of zero or less leaves res.Number
        /// unchanged.
        /// </summary>
        public static void _setNumber(DocPart res, InstrumentBlockReferent b)
        {
            if (b.Number > 0)
            {
                res.Number = b.Number.ToString();
                if (b.SubNumber > 0)
                    res.Number = res.Number + "." + b.SubNumber;
                if (b.SubNumber2 > 0)
                    res.Number = res.Number + "." + b.SubNumber2;
                if (b.SubNumber3 > 0)
                    res.Number = res.Number + "." + b.SubNumber3;
            }
        }

        /// <summary>
        /// Maps one instrument block to a DocPart, recursing into its children; returns null when
        /// the block yields neither text, children nor a meaningful number or name.
        /// </summary>
        static DocPart _createPart(InstrumentBlockReferent b)
        {
            DocPart res = new DocPart() { Tag = b, IsExpired = b.IsExpired };
            if (b.Occurrence.Count > 0)
            {
                res.BeginChar = b.Occurrence[0].BeginChar;
                res.EndChar = b.Occurrence[0].EndChar;
            }
            // A number taken from the block is marked automatic unless a Number block appears
            // among the first two children, or among the first two children of a Head that is
            // itself among the first two children.
            if (b.Number > 0)
            {
                _setNumber(res, b);
                res.IsNumberAuto = true;
                List<InstrumentBlockReferent> cs = b.Children;
                for (int i = 0; i < 2 && i < cs.Count; i++)
                {
                    if (cs[i].Kind == InstrumentKind.Number)
                    {
                        res.IsNumberAuto = false;
                        if (cs[i].Occurrence.Count > 0)
                        {
                            res.SourceNumber = cs[i].Occurrence[0].GetText();
                            // The source number drops a trailing dot ("5." becomes "5") or a
                            // closing bracket when no opening bracket follows the first character
                            // ("a)" becomes "a").
                            if (res.SourceNumber.EndsWith("."))
                                res.SourceNumber = res.SourceNumber.Substring(0, res.SourceNumber.Length - 1);
                            else if (res.SourceNumber.EndsWith(")") && res.SourceNumber.IndexOf('(') < 1)
                                res.SourceNumber = res.SourceNumber.Substring(0, res.SourceNumber.Length - 1);
                        }
                        break;
                    }
                    if (cs[i].Kind == InstrumentKind.Head)
                    {
                        for (int ii = 0; ii < 2 && ii < cs[i].Children.Count; ii++)
                        {
                            if (cs[i].Children[ii].Kind == InstrumentKind.Number)
                            {
                                res.IsNumberAuto = false;
                                res.SourceNumber = cs[i].Children[ii].Occurrence[0].GetText();
                                if (res.SourceNumber.EndsWith("."))
                                    res.SourceNumber = res.SourceNumber.Substring(0, res.SourceNumber.Length - 1);
                                else if (res.SourceNumber.EndsWith(")") && res.SourceNumber.IndexOf('(') < 1)
                                    res.SourceNumber = res.SourceNumber.Substring(0, res.SourceNumber.Length - 1);
                                break;
                            }
                        }
                        // Stops scanning once a source number has been found inside a Head.
                        if (!res.IsNumberAuto)
                            break;
                    }
                }
            }
            foreach (Slot s in b.Slots)
            {
                // Referenced decrees are kept as edit documents only when a document is created
                // and has at least one property set.
                if (s.TypeName == "REF" && s.Value is DecreeReferent)
                {
                    Document doc = Document.CreateDocument(s.Value as DecreeReferent, true);
                    if (doc != null && doc.PropSets.Count > 0)
                        res.EditDocs.Add(doc);
                }
                else if (s.TypeName == "NAME" && res.Name == null)
                {
                    res.Name = s.Value as string;
                    res.SourceName = s.Tag as string;
                }
            }

            if (b.Kind == InstrumentKind.InternalDocument)
                res.Typ = DocPartTyp.Subdocument;
            else if (b.Kind == InstrumentKind.Appendix)
                res.Typ = DocPartTyp.Appendix;
            else if (b.Kind == InstrumentKind.Document || b is InstrumentReferent)
                res.Typ = DocPartTyp.Document;

            // Container kinds (internal document, appendix, document) recurse over children like
            // CreateStructure does, taking the name from a Head and skipping Tail, and return at
            // once without change ids or own text pieces.
            if (res.Typ != DocPartTyp.Undefined)
            {
                foreach (InstrumentBlockReferent cb in b.Children)
                {
                    if (cb.Kind == InstrumentKind.Head)
                    {
                        foreach (InstrumentBlockReferent chh in cb.Children)
                        {
                            if (chh.Kind == InstrumentKind.Name && chh.Value != null)
                            {
                                res.Name = chh.Value;
                                break;
                            }
                        }
                        continue;
                    }
                    if (cb.Kind == InstrumentKind.Tail)
                        continue;
                    DocPart chp = _createPart(cb);
                    if (chp != null)
                    {
                        chp.Parent = res;
                        res.Children.Add(chp);
                    }
                }
                return res;
            }

            if (b.Kind == InstrumentKind.DocPart)
                res.Typ = DocPartTyp.Docpart;
            else if (b.Kind == InstrumentKind.Section)
                res.Typ = DocPartTyp.Section;
            else if (b.Kind == InstrumentKind.Subsection)
                res.Typ = DocPartTyp.Subsection;
            else if (b.Kind == InstrumentKind.Chapter)
                res.Typ = DocPartTyp.Chapter;
            else if (b.Kind == InstrumentKind.Paragraph)
                res.Typ = DocPartTyp.Paragraph;
            else if (b.Kind == InstrumentKind.Subparagraph)
                res.Typ = DocPartTyp.Subparagraph;
            else if (b.Kind == InstrumentKind.Clause)
                res.Typ = DocPartTyp.Clause;
            else if (b.Kind == InstrumentKind.Preamble)
                res.Typ = DocPartTyp.Preamble;
            else if (b.Kind == InstrumentKind.Notice)
                res.Typ = DocPartTyp.Notice;
            else if (b.Kind == InstrumentKind.ClausePart)
                res.Typ = DocPartTyp.Part;
            else if (b.Kind == InstrumentKind.Indention)
                res.Typ = DocPartTyp.Indention;

            // Collects ids of all document changes attached to change referents, accepting either
            // a list of DocChange or a DocChanges holder in the Tag and ignoring duplicates.
            foreach (Slot s in b.Slots)
            {
                if (s.Value is DecreeChangeReferent)
                {
                    if ((s.Value as DecreeChangeReferent).Tag == null)
                        continue;
                    List<Npa.DocChange.DocChange> chs = (s.Value as DecreeChangeReferent).Tag as List<Npa.DocChange.DocChange>;
                    if (chs == null && (s.Value as DecreeChangeReferent).Tag is Npa.DocChange.DocChanges)
                        chs = ((s.Value as DecreeChangeReferent).Tag as Npa.DocChange.DocChanges).Changes;
                    if (chs == null)
                        continue;
                    foreach (Npa.DocChange.DocChange ch in chs)
                    {
                        if (!res.ChangesIds.Contains(ch.Id))
                            res.ChangesIds.Add(ch.Id);
                    }
                }
            }

            if (res.Typ != DocPartTyp.Undefined)
            {
                // beg becomes the start of the first child that is not a number, keyword, name,
                // comment or editions block, i.e. where the body text starts; ii keeps that index
                // so header blocks before it are not turned into children.
                int beg = 0;
                int ii = 0;
                for (; ii < b.Children.Count; ii++)
                {
                    InstrumentKind k = b.Children[ii].Kind;
                    if (k == InstrumentKind.Number || k == InstrumentKind.Keyword || k == InstrumentKind.Name || k == InstrumentKind.Comment || k == InstrumentKind.Editions)
                        continue;
                    beg = b.Children[ii].Occurrence[0].BeginChar;
                    break;
                }
                for (; ii < b.Children.Count; ii++)
                {
                    InstrumentBlockReferent cb = b.Children[ii];
                    DocPart chp = _createPart(b.Children[ii]);
                    if (chp != null)
                    {
                        // An expired block spanning several numbers gets one placeholder before it
                        // for each missing number: MinNumber 3 and Number 5 produce parts "3" and
                        // "4", then the block itself as "5", all sharing its range and text
                        // pieces.
                        if (cb.IsExpired && cb.MinNumber > 0 && cb.Number > cb.MinNumber && cb.SubNumber == 0)
                        {
                            // это на самом деле несколько пунктов подряд с одним номером!!!
                            for (int num = cb.MinNumber; num < cb.Number; num++)
                            {
                                DocPart ch2 = new DocPart() { Typ = chp.Typ, IsNumberAuto = chp.IsNumberAuto, IsExpired = true, Number = num.ToString(), Parent = res };
                                res.Children.Add(ch2);
                                ch2.EditDocs.AddRange(chp.EditDocs);
                                ch2.TextPeaces.AddRange(chp.TextPeaces);
                                ch2.BeginChar = chp.BeginChar;
                                ch2.EndChar = chp.EndChar;
                            }
                        }
                        chp.Parent = res;
                        res.Children.Add(chp);
                        // A Docpart directly under a Clause is retyped as Part.
                        if (chp.Typ == DocPartTyp.Docpart && res.Typ == DocPartTyp.Clause)
                            chp.Typ = DocPartTyp.Part;
                    }
                }
                // Leaf handling: a part with no number is dropped unless its type is one of those
                // listed; the rest need a text range or a name.
                if (res.Children.Count == 0)
                {
                    if (res.Number == null)
                    {
                        if (res.Typ != DocPartTyp.Clause && res.Typ != DocPartTyp.Chapter && res.Typ != DocPartTyp.Paragraph &&
                            res.Typ != DocPartTyp.Subparagraph && res.Typ != DocPartTyp.Notice && 
                            res.Typ != DocPartTyp.Indention && res.Typ != DocPartTyp.Preamble)
                            return null;
                    }
                    // With no body child, the text starts at the part's own beginning, unless the
                    // part has a name, in which case beg stays 0 and no text piece is added.
                    if (beg == 0 && res.Name == null)
                        beg = res.BeginChar;
                    // Position 0 counts as unset, so a text piece needs 0 < beg < EndChar.
                    if (beg > 0 && beg < res.EndChar)
                    {
                        res.TextPeaces.Add(new TextPeace() { BeginChar = beg, EndChar = res.EndChar });
                    }
                    else
                    {
                        // Without a valid range the part survives only if it has a name or a
                        // number written in the source text.
                        if ((res.Number == null || res.IsNumberAuto) && res.Name == null)
                            return null;
                    }
                }
                return res;
            }
            else
            {
                // Second group: items, sub-items and plain content kinds; unknown kinds end at the
                // final return null.
                if (b.Kind == InstrumentKind.Item)
                    res.Typ = DocPartTyp.Item;
                else if (b.Kind == InstrumentKind.Subitem)
                    res.Typ = DocPartTyp.Subitem;
                else if (b.Kind == InstrumentKind.Content || b.Kind == InstrumentKind.Undefined || b.Kind == InstrumentKind.Directive)
                    res.Typ = DocPartTyp.Content;
                else if (b.Kind == InstrumentKind.Table)
                {
                    // A table becomes one Content part whose text pieces are all its cells, taken
                    // from each child's children and sorted by TextPeace's own ordering; the
                    // number is cleared and no children are kept.
                    res.Typ = DocPartTyp.Content;
                    res.Number = null;
                    foreach (InstrumentBlockReferent r in b.Children)
                    {
                        foreach (InstrumentBlockReferent rr in r.Children)
                        {
                            res.TextPeaces.Add(new TextPeace() { BeginChar = rr.Occurrence[0].BeginChar, EndChar = rr.Occurrence[0].EndChar });
                        }
                    }
                    res.TextPeaces.Sort();
                    return res;
                }

                if (res.Typ != DocPartTyp.Undefined)
                {
                    int beg = 0;
                    int ii = 0;
                    // Here only leading Number blocks are skipped before the body starts.
                    for (; ii < b.Children.Count; ii++)
                    {
                        InstrumentKind k = b.Children[ii].Kind;
                        if (k == InstrumentKind.Number)
                            continue;
                        beg = b.Children[ii].Occurrence[0].BeginChar;
                        break;
                    }
                    for (; ii < b.Children.Count; ii++)
                    {
                        DocPart chp = _createPart(b.Children[ii]);
                        if (chp != null)
                        {
                            chp.Parent = res;
                            res.Children.Add(chp);
                        }
                    }
                    if (res.Children.Count == 0)
                    {
                        // A leaf in this group must have a non-empty range, otherwise it is
                        // discarded even if named or numbered.
                        if (beg == 0)
                            beg = res.BeginChar;
                        if (beg > 0 && beg < res.EndChar)
                        {
                            res.TextPeaces.Add(new TextPeace() { BeginChar = beg, EndChar = res.EndChar });
                        }
                        else
                            return null;
                    }
                    // Only a Content-kind block (not Undefined or Directive) that ended up with
                    // children is promoted to Subdocument, which _optimize may later flatten.
                    if (res.Typ == DocPartTyp.Content && b.Kind == InstrumentKind.Content && res.Children.Count > 0)
                        res.Typ = DocPartTyp.Subdocument;
                    return res;
                }
            }
            return null;
        }

        /// <summary>
        /// Parses a part label into p.Number or p.Name and returns whether it succeeded. "3.2-5" is
        /// cut at '-' to "3.2", then yields Number "3.2"; empty text, "0" or a leading dot give
        /// false. At most five dotted segments are read, and an existing Number is extended rather
        /// than replaced.
        /// </summary>
        internal static bool _setNum(DocPartBase p, string val)
        {
            if (string.IsNullOrEmpty(val)) return false;
            if (val == "0") return false;
            int i;
            if ((i = val.IndexOf('-')) > 0) val = val.Substring(0, i);
            for (int jj = 0; jj < 5; jj++)
            {
                i = val.IndexOf('.');
                if (i == 0) return false;
                string num = (i < 0 ? val : val.Substring(0, i));
                // -1 marks a segment that produced no usable number.
                int
                n = -1;
                // A segment starting with a non-digit is read by PartToken.GetNumber; unless that
                // gives a positive value and the whole remaining label is one character, the label
                // is stored upper-cased as the name instead.
                if (!char.IsDigit(num[0]))
                {
                    n = PartToken.GetNumber(num);
                    if (n == 0) n = -1;
                    if (n < 0 || val.Length > 1) { p.Name = val.ToUpper(); return true; }
                }
                else if (!int.TryParse(num, out n)) return false;
                if (n < 0)
                    return false;
                if (p.Number == null)
                    p.Number = n.ToString();
                else
                    p.Number = p.Number + "." + n.ToString();
                if (i < 0)
                    break;
                // The remainder after the dot is parsed next; a trailing dot ends parsing with
                // what has been collected.
                val = val.Substring(i + 1);
                if (val.Length < 1)
                    break;
            }
            return true;
        }

        /// <summary>
        /// Walks the whole subtree; each node with a UniItem gets a new GUID string as its id if it
        /// had none, and that id becomes the node's external anchor.
        /// </summary>
        internal static void SetExtAncs(DocPart dp)
        {
            if (dp == null)
                return;
            if (dp.UniItem != null)
            {
                if (string.IsNullOrEmpty(dp.UniItem.Id))
                    dp.UniItem.Id = Guid.NewGuid().ToString();
                dp.ExtAnchor = dp.UniItem.Id;
            }
            foreach (var ch in dp.Children)
            {
                SetExtAncs(ch);
            }
        }

        /// <summary>
        /// Splits a dotted number into integers, ignoring any non-digit other than '.': "1.2a.3"
        /// gives [1, 2, 3], and text with no digits gives [0]. The list always has at least one
        /// element.
        /// </summary>
        internal static List<int> _parseNum(string num)
        {
            List<int> res = new List<int>();
            int cur = 0;
            for (int i = 0; i < num.Length; i++)
            {
                if (num[i] == '.')
                {
                    res.Add(cur);
                    cur = 0;
                    continue;
                }
                if (char.IsDigit(num[i]))
                    cur = (cur * 10) + (num[i] - '0');
            }
            res.Add(cur);
            return res;
        }

        /// <summary>
        /// Decides whether next can directly follow prev by numbering, comparing the parsed dotted
        /// levels.
        /// </summary>
        public static bool CanBeSeqByNums(DocPartBase prev, DocPartBase next)
        {
            if (prev.Number == null || next.Number == null)
                return false;
            List<int> li1 = _parseNum(prev.Number);
            List<int> li2 = _parseNum(next.Number);
            if (li1.Count == 0 || li2.Count == 0)
                return false;
            // Same depth: all leading levels equal and the last one larger by one, e.g. "2.3" then
            // "2.4".
            if (li1.Count == li2.Count)
            {
                int ii = 0;
                for (; ii < li1.Count - 1; ii++)
                {
                    if (li1[ii] != li2[ii])
                        return false;
                }
                if (li1[ii] + 1 != li2[ii])
                    return false;
                return true;
            }
            // One level deeper: next must be the first child of prev, e.g. "2" then "2.1"; deeper
            // jumps fail.
            if (li1.Count < li2.Count)
            {
                if (li1.Count != (li2.Count - 1))
                    return false;
                int ii = 0;
                for (; ii < li1.Count; ii++)
                {
                    if (li1[ii] != li2[ii])
                        return false;
                }
                if (li2[ii] != 1)
                    return false;
                return true;
            }
            // One level shallower: next continues the parent's sequence, e.g. "1.2.5" then "1.3",
            // or "2.3" then "3".
            if ((li1.Count - 1) == li2.Count)
            {
                int ii = 0;
                for (; ii < li1.Count - 2; ii++)
                {
                    if (li1[ii] != li2[ii])
                        return false;
                }
                if (li1[ii] + 1 != li2[ii])
                    return false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Delegates to DocGenerator to build the program structure from the given referent.
        /// </summary>
        public static StateProgram CreateProgram(Referent dr)
        {
            return DocGenerator._createStateProgram(dr);
        }
    }
}
