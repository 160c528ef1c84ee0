/*
 * Maps a parsed tree of DocPart nodes onto a UnitextDocument by implanting nested docblocks and
 * typed containers over character ranges of the source text. ImplantateStruct walks the DocPart
 * tree recursively: it derives a part's ranges from the InstrumentBlockReferent in its Tag,
 * implants a block under the nearest implanted ancestor, adds containers for head items,
 * directives, editions and comments, builds an index sub-block when one is found, then descends
 * into the children. Each implanted part is cross-linked: DocPart.UniItem points to the Unitext
 * item and the item's ExtData points back. ManageFootnotes relies on that linkage to turn every
 * UnitextFootnote into a Footnote DocPart with its own docblock. Ids come from _getId, using
 * per-type counters in the shared ids dictionary, or GUIDs when it is null.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Dratalix.Ner.Instrument;
using Dratalix.Unitext;

namespace Dratalix.Npa.Doc.Internal
{
	public static class DocPartHelperEx
	{
		/// <summary>
		/// Implants part and its descendants and returns the docblock made for part, or null when
		/// part gets no block of its own. own is the enclosing block. A null return from one of the
		/// early checks below also skips the whole subtree. A null from a failed implant still lets
		/// the children be visited under own.
		/// </summary>
		public static UnitextDocblock ImplantateStruct(DocPart part, string text, UnitextDocument udoc, Dictionary<string, int> ids, UnitextDocblock own= null)
		{
            // Undefined parts, Content parts without children and Name parts never get a block,
            // and their children are not visited. A Name part is instead bound to a Name container
            // of its parent further down.
            if (part == null)
                return null;
            if (part.Typ == DocPartTyp.Undefined)
                return null;
            if (part.Typ == DocPartTyp.Content)
            {
                if (part.Children.Count == 0)
                    return null;
            }
            // An auto-numbered Indention gets a block only when the static
            // DocCreateResult.ManageIndents flag is set or some ancestor is a Clause. Otherwise it
            // and its subtree are dropped.
            if (part.Typ == DocPartTyp.Indention && part.IsNumberAuto)
            {
                bool ok = DocCreateResult.ManageIndents;
                for (DocPart pp = part.Parent; pp != null; pp = pp.Parent)
                {
                    if (pp.Typ == DocPartTyp.Clause)
                        ok = true;
                }
                if (!ok)
                    return null;
            }
            if (part.Typ == DocPartTyp.Name)
                return null;
            // Auto-numbered leaves produce nothing, except Part and Indention leaves, which may
            // still get an empty numbered block.
            if (part.IsNumberAuto && part.Children.Count == 0 && part.Typ != DocPartTyp.Part && part.Typ != DocPartTyp.Indention)
                return null;
            // anb is null when Tag holds no instrument data. The code below then falls back to the
            // DocPart children alone.
            InstrumentBlockReferent anb = part.Tag as InstrumentBlockReferent;
            // A Subdocument that is the first child of a Document, or the second one right after a
            // leading Name, is flattened. It gets no block. Only its Directive children become
            // containers, passed with a null parent block, and its children are implanted straight
            // under own. The method returns null.
            if (part.Typ == DocPartTyp.Subdocument && part.Parent != null && part.Parent.Typ ==DocPartTyp.Document)
            {
                DocPart par = part.Parent;
                bool ok = false;
                if (par.Children.Count > 0 && par.Children[0] == part) ok = true;
                else if (par.Children.Count > 1 && par.Children[0].Typ == DocPartTyp.Name && par.Children[1] == part) ok = true;
                if (ok)
                {
                    if (anb != null)
                    {
                        foreach (InstrumentBlockReferent ch in anb.Children)
                        {
                            InstrumentKind ki = ch.Kind;
                            UnitextContainerType uct = UnitextContainerType.Undefined;
                            if (ki == InstrumentKind.Directive)
                                uct = UnitextContainerType.Directive;
                            if (uct == UnitextContainerType.Undefined)
                                continue;
                            UnitextContainer cnt = new UnitextContainer()
                            {
                                Typ = uct,
                                BeginChar = ch.Occurrence[0].BeginChar,
                                EndChar = ch.Occurrence[0].EndChar
                            };
                            cnt.Id = _getId(cnt.Typ.ToString(), ids);
                            udoc.Implantate(cnt, text, null);
                        }
                    }
                    foreach (DocPart ch in part.Children)
                    {
                        ImplantateStruct(ch, text, udoc, ids, own);
                    }
                    return null;
                }
            }
            // bi..ei is the part's outer range. bi0..ei0 is an inner range that leaves out head
            // and tail text. All four are handed to ImplantateBlock below.
            InstrumentBlockReferent head = null;
            InstrumentBlockReferent number = null;
            InstrumentBlockReferent tail = null;
            int bi = part.BeginChar;
            int bi0 = part.BeginChar;
            int ei0 = part.EndChar;
            int ei = part.EndChar;
            bool ok2 = false;
            // First pass over the instrument children. A Head is remembered. A Tail ends the scan,
            // setting the inner end to the tail start and the outer end to the tail end. Appendix
            // or InternalDocument ends the scan unchanged. Editions and Comment stretch both ends.
            // Any other kind except Number, Keyword and Name counts as body: the first one fixes
            // bi0 and each one extends the ends. Example: Head[0..20], Content[21..80],
            // Content[81..150], Tail[151..170] gives bi0=21, ei0=151, ei=170.
            if (anb != null)
            {
                foreach (InstrumentBlockReferent ch in anb.Children)
                {
                    InstrumentKind ki = ch.Kind;
                    if (ki == InstrumentKind.Head)
                        head = ch;
                    else if (ki == InstrumentKind.Tail)
                    {
                        tail = ch;
                        ei0 = ch.Occurrence[0].BeginChar;
                        ei = ch.Occurrence[0].EndChar;
                        break;
                    }
                    else if (ki == InstrumentKind.Appendix || ki == InstrumentKind.InternalDocument)
                        break;
                    else if (ki == InstrumentKind.Editions || ki == InstrumentKind.Comment)
                    {
                        ei0 = ch.Occurrence[0].EndChar;
                        ei = ch.Occurrence[0].EndChar;
                    }
                    else if (!(ki == InstrumentKind.Number || ki == InstrumentKind.Keyword || ki == InstrumentKind.Name))
                    {
                        if (!ok2)
                        {
                            bi0 = ch.Occurrence[0].BeginChar;
                            ok2 = true;
                        }
                        ei0 = ei = ch.Occurrence[0].EndChar;
                    }
                }
            }
            // Reached when no body start was found or the body starts exactly at the part start. A
            // second scan takes the first child of any kind outside Number, Keyword, Name,
            // Editions, Comment and Head as the body start.
            if (number == null && bi0 == part.BeginChar)
            {
                if (anb != null)
                {
                    foreach (InstrumentBlockReferent ch in anb.Children)
                    {
                        InstrumentKind ki = ch.Kind;
                        if (!(ki == InstrumentKind.Number || ki == InstrumentKind.Keyword || ki == InstrumentKind.Name || ki == InstrumentKind.Editions || ki == InstrumentKind.Comment || ki == InstrumentKind.Head))
                        {
                            bi0 = ch.Occurrence[0].BeginChar;
                            ok2 = true;
                            break;
                        }
                    }
                    // If the body would still begin at the part's first character while a Head
                    // exists, or no child qualified as body, bi0 is moved to the inner end. That
                    // is the tail start with a tail, otherwise ei, which equals ei0 here. This
                    // makes the inner range empty.
                    if (part.BeginChar == bi0 && (head != null || (!ok2 && anb.Children.Count > 0)))
                    {
                        if (tail != null)
                            bi0 = ei0;
                        else
                            bi0 = ei;
                    }
                }
                else if (part.Children.Count > 0)
                {
                    int jj = 0;
                    if (part.Children[jj].Typ == DocPartTyp.Name)
                    {
                        jj++;
                        if (jj < part.Children.Count - 1)
                            bi0 = part.Children[jj].BeginChar;
                    }
                }
            }
            // Without a tail, both ends are cut to one character before the first Subdocument or
            // Appendix child, so those children lie outside this block. The leading Subdocument
            // flattened above is skipped. Example: an Appendix child starting at 500 gives ei =
            // ei0 = 499.
            if (tail == null)
            {
                foreach (DocPart ch in part.Children)
                {
                    if (ch.Typ == DocPartTyp.Subdocument || ch.Typ == DocPartTyp.Appendix)
                    {
                        if (ch.Typ == DocPartTyp.Subdocument && part.Children[0] == ch)
                            continue;
                        if (ch.Typ == DocPartTyp.Subdocument && part.Children.Count > 1 && part.Children[0].Typ == DocPartTyp.Name && part.Children[1] == ch)
                            continue;
                        ei = ei0 = ch.BeginChar - 1;
                        break;
                    }
                }
            }
            // The root part always reaches to its own end. The inner end follows too when it was
            // not split from the outer end by a tail. This undoes an appendix cut for the root.
            if (part.Parent == null && ei < part.EndChar)
            {
                if (ei0 == ei)
                    ei0 = part.EndChar;
                ei = part.EndChar;
            }
            // The block is first nested under own. If that yields null, it is retried with no
            // parent block. If both fail, no metadata is set and part.UniItem stays unset.
            UnitextDocblock udb = udoc.ImplantateBlock(bi, bi0, ei0, ei, ei, text, own);
            if (udb == null)
                udb = udoc.ImplantateBlock(bi, bi0, ei0, ei, ei, text, null);
            if (udb != null)
            {
                // Copies part metadata onto the block and cross-links the two. The title prefers
                // SourceName over Name.
                udb.Number = part.Number;
                udb.HtmlTitle = (part.SourceName ?? part.Name);
                udb.Typname = part.Typ.ToString();
                udb.ExtBlockId = part.Id.ToString();
                udb.Expired = part.IsExpired;
                udb.ExtData = part;
                part.UniItem = udb;
                InstrumentBlockReferent index = null;
                // A root Document whose instrument has an APPENDIX value is shown as an Appendix.
                // Its number comes from that value, and the NAME slot, when present, replaces the
                // title.
                if (part.Parent == null && anb != null && part.Typ == DocPartTyp.Document && anb != null && anb.GetStringValue("APPENDIX") != null)
                {
                    udb.Number = anb.GetStringValue("APPENDIX");
                    udb.Typname = DocPartTyp.Appendix.ToString();
                    if (anb.FindSlot("NAME", null, true) != null)
                        udb.HtmlTitle = anb.GetStringValue("NAME");
                }
                // The id prefix comes from part.Typ, not from the Typname set just above.
                // ExtAnchor keeps the same value. Example: the third Clause drawn from a shared
                // ids dictionary gets "Clause3".
                part.ExtAnchor = udb.Id = _getId(part.Typ.ToString(), ids);
                // Directive, Editions and Comment children anywhere in the instrument become
                // containers inside the block. An Index child is only remembered, for the index
                // block built below.
                if (anb != null)
                {
                    foreach (InstrumentBlockReferent ch in anb.Children)
                    {
                        InstrumentKind ki = ch.Kind;
                        UnitextContainerType uct = UnitextContainerType.Undefined;
                        if (ki == InstrumentKind.Directive)
                            uct = UnitextContainerType.Directive;
                        else if (ki == InstrumentKind.Editions)
                            uct = UnitextContainerType.Edition;
                        else if (ki == InstrumentKind.Comment)
                            uct = UnitextContainerType.Comment;
                        else if (ki == InstrumentKind.Index)
                            index = ch;
                        if (uct == UnitextContainerType.Undefined)
                            continue;
                        UnitextContainer cnt = new UnitextContainer()
                        {
                            Typ = uct,
                            BeginChar = ch.Occurrence[0].BeginChar,
                            EndChar = ch.Occurrence[0].EndChar
                        };
                        cnt.Id = _getId(cnt.Typ.ToString(), ids);
                        bool inu = udoc.Implantate(cnt, text, udb);
                    }
                }
                // Each head child of a known kind becomes a typed container. Number and CaseNumber
                // both map to Number. Kinds without a mapping are skipped and the scan goes on.
                if (head != null)
                {
                    foreach (InstrumentBlockReferent ch in head.Children)
                    {
                        InstrumentKind ki = ch.Kind;
                        UnitextContainerType uct = UnitextContainerType.Undefined;
                        if (ki == InstrumentKind.Directive)
                            uct = UnitextContainerType.Directive;
                        else if (ki == InstrumentKind.Number || ki == InstrumentKind.CaseNumber)
                            uct = UnitextContainerType.Number;
                        else if (ki == InstrumentKind.Keyword)
                            uct = UnitextContainerType.Keyword;
                        else if (ki == InstrumentKind.Name)
                            uct = UnitextContainerType.Name;
                        else if (ki == InstrumentKind.Editions)
                            uct = UnitextContainerType.Edition;
                        else if (ki == InstrumentKind.Comment)
                            uct = UnitextContainerType.Comment;
                        if (uct == UnitextContainerType.Undefined)
                            continue;
                        UnitextContainer cnt = new UnitextContainer()
                        {
                            Typ = uct,
                            BeginChar = ch.Occurrence[0].BeginChar,
                            EndChar = ch.Occurrence[0].EndChar
                        };
                        cnt.Id = _getId(cnt.Typ.ToString(), ids);
                        // A Name container starting where the part's leading Name DocPart starts
                        // is bound to that DocPart. It gets a "Name" id shared with the DocPart's
                        // ExtAnchor, and the two are cross-linked. This is how Name parts, which
                        // get no block of their own, gain a Unitext item.
                        if (ki == InstrumentKind.Name && part.Children.Count > 0 && part.Children[0].Typ == DocPartTyp.Name && part.Children[0].BeginChar == cnt.BeginChar)
                        {
                            cnt.Id = part.Children[0].ExtAnchor = _getId("Name", ids);
                            cnt.ExtData = part.Children[0];
                            part.Children[0].UniItem = cnt;
                        }
                        udoc.Implantate(cnt, text, udb);
                    }
                }
                else if (anb != null)
                {
                    foreach (InstrumentBlockReferent ch in anb.Children)
                    {
                        InstrumentKind ki = ch.Kind;
                        UnitextContainerType uct = UnitextContainerType.Undefined;
                        if (ki == InstrumentKind.Number || ki == InstrumentKind.CaseNumber)
                            uct = UnitextContainerType.Number;
                        else if (ki == InstrumentKind.Keyword)
                            uct = UnitextContainerType.Keyword;
                        else if (ki == InstrumentKind.Name)
                            uct = UnitextContainerType.Name;
                        else if (ki == InstrumentKind.Editions)
                            uct = UnitextContainerType.Edition;
                        else if (ki == InstrumentKind.Comment)
                            uct = UnitextContainerType.Comment;
                        else if (ki == InstrumentKind.Directive)
                            uct = UnitextContainerType.Directive;
                        else if (ki == InstrumentKind.Index)
                            index = ch;
                        if (uct == UnitextContainerType.Undefined)
                            break;
                        UnitextContainer cnt = new UnitextContainer()
                        {
                            Typ = uct,
                            BeginChar = ch.Occurrence[0].BeginChar,
                            EndChar = ch.Occurrence[0].EndChar
                        };
                        cnt.Id = _getId(cnt.Typ.ToString(), ids);
                        if (ki == InstrumentKind.Name && part.Children.Count > 0 && part.Children[0].Typ == DocPartTyp.Name && part.Children[0].BeginChar == cnt.BeginChar)
                        {
                            cnt.Id = part.Children[0].ExtAnchor = _getId("Name", ids);
                            cnt.ExtData = part.Children[0];
                            part.Children[0].UniItem = cnt;
                        }
                        udoc.Implantate(cnt, text, udb);
                    }
                }
                if (number != null)
                {
                    foreach (InstrumentBlockReferent ch in number.Children)
                    {
                        InstrumentKind ki = ch.Kind;
                        UnitextContainerType uct = UnitextContainerType.Undefined;
                        if (ki == InstrumentKind.Directive)
                            uct = UnitextContainerType.Directive;
                        else if (ki == InstrumentKind.Editions)
                            uct = UnitextContainerType.Edition;
                        else if (ki == InstrumentKind.Comment)
                            uct = UnitextContainerType.Comment;
                        else if (ki == InstrumentKind.Index)
                            index = ch;
                        if (uct == UnitextContainerType.Undefined)
                            continue;
                        UnitextContainer cnt = new UnitextContainer()
                        {
                            Typ = uct,
                            BeginChar = ch.Occurrence[0].BeginChar,
                            EndChar = ch.Occurrence[0].EndChar
                        };
                        cnt.Id = _getId(cnt.Typ.ToString(), ids);
                        bool inu = udoc.Implantate(cnt, text, udb);
                    }
                }
                else if (anb != null)
                {
                    foreach (InstrumentBlockReferent ch in anb.Children)
                    {
                        if (ch.Kind == InstrumentKind.Content)
                        {
                            if (index != null)
                                break;
                            foreach (InstrumentBlockReferent ch2 in ch.Children)
                            {
                                if (ch2.Kind == InstrumentKind.Index)
                                {
                                    index = ch2;
                                    break;
                                }
                                else if (ch2.Kind == InstrumentKind.Content)
                                {
                                    foreach (InstrumentBlockReferent ch3 in ch2.Children)
                                    {
                                        if (ch3.Kind == InstrumentKind.Index)
                                        {
                                            index = ch3;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The index gets its own block under udb only when it has more than one child. The
                // inner start is the first child after an optional leading Name.
                if (index != null && index.Children.Count > 1)
                {
                    int jj = 0;
                    if (index.Children[0].Kind == InstrumentKind.Name)
                        jj++;
                    UnitextDocblock udb2 = udoc.ImplantateBlock(index.Occurrence[0].BeginChar, index.Children[jj].Occurrence[0].BeginChar, index.Occurrence[0].EndChar, index.Occurrence[0].EndChar, index.Occurrence[0].EndChar, text, udb);
                    if (udb2 != null)
                    {
                        udb2.Typ = UnitextDocblockType.Index;
                        udb2.Typname = "Index";
                        // A leading Name child of the index becomes a Name container of the index
                        // block. It gets no id from _getId.
                        if (jj != 0)
                        {
                            UnitextContainer cnt = new UnitextContainer()
                            {
                                Typ = UnitextContainerType.Name,
                                BeginChar = index.Children[0].Occurrence[0].BeginChar,
                                EndChar = index.Children[0].Occurrence[0].EndChar
                            };
                            bool inu = udoc.Implantate(cnt, text, udb2);
                        }
                        // Every remaining index child becomes an Indexitem block inside the index
                        // block.
                        for (; jj < index.Children.Count; jj++)
                        {
                            InstrumentBlockReferent ind = index.Children[jj];
                            int cc0 = ind.Occurrence[0].BeginChar;
                            int cc1 = ind.Occurrence[0].EndChar;
                            // Trims the entry range: the start skips leading characters with code
                            // 30 or 7, and the second loop walks the end back over the trailing
                            // characters its condition accepts.
                            for(; cc0 < cc1; cc0++)
                            {
                                if (!(text[cc0] == 30 || text[cc0] == 7))
                                    break;
                            }
                            for (; cc1 > cc0; cc1--)
                            {
                                if (!(text[cc0] == 31 || text[cc1] == 7 || char.IsWhiteSpace(text[cc1])))
                                    break;
                            }
                            // From two characters past the start, the first code-7 character cuts
                            // the entry so it ends just before it. Example: cc0=100 with code 7 at
                            // 140 gives cc1=139.
                            for (int kk = cc0 + 2; kk < cc1; kk++)
                            {
                                if (text[kk] == 7)
                                {
                                    cc1 = kk - 1;
                                    break;
                                }
                            }
                            UnitextDocblock udbi = udoc.ImplantateBlock(cc0, cc0, cc1, cc1, cc1, text, udb2);
                            if (udbi != null)
                            {
                                // When the new block has no Body, it gets a fixed id and is
                                // removed by that id. A plain container over the same range is
                                // implanted first and the block is implanted again around it. The
                                // entry is skipped if either step fails.
                                if (udbi.Body == null)
                                {
                                    udbi.Id = "12345678";
                                    udoc.RemoveItemById(udbi.Id);
                                    UnitextContainer cnt = new UnitextContainer()
                                    {
                                        BeginChar = cc0,
                                        EndChar = cc1
                                    };
                                    if (!udoc.Implantate(cnt, text, udb2))
                                        continue;
                                    udbi = udoc.ImplantateBlock(cc0, cc0, cc1, cc1, cc1, text, udb2);
                                    if (udbi == null)
                                        continue;
                                }
                                udbi.Typname = "Indexitem";
                                // The number is built level by level, each level only when the
                                // previous one is positive. Example: Number 3, SubNumber 2,
                                // SubNumber2 0, SubNumber3 5 gives "3.2".
                                if (ind.Number > 0)
                                {
                                    udbi.Number = ind.Number.ToString();
                                    if (ind.SubNumber > 0)
                                    {
                                        udbi.Number = string.Format("{0}.{1}", udbi.Number, ind.SubNumber);
                                        if (ind.SubNumber2 > 0)
                                        {
                                            udbi.Number = string.Format("{0}.{1}", udbi.Number, ind.SubNumber2);
                                            if (ind.SubNumber3 > 0)
                                                udbi.Number = string.Format("{0}.{1}", udbi.Number, ind.SubNumber3);
                                        }
                                    }
                                }
                                // The entry's leading Number, Keyword and Name children become
                                // containers inside the item. The scan stops at the first other
                                // kind.
                                foreach (InstrumentBlockReferent ch in ind.Children)
                                {
                                    InstrumentKind ki = ch.Kind;
                                    UnitextContainerType uct = UnitextContainerType.Undefined;
                                    if (ki == InstrumentKind.Number || ki == InstrumentKind.CaseNumber)
                                        uct = UnitextContainerType.Number;
                                    else if (ki == InstrumentKind.Keyword)
                                        uct = UnitextContainerType.Keyword;
                                    else if (ki == InstrumentKind.Name)
                                        uct = UnitextContainerType.Name;
                                    if (uct == UnitextContainerType.Undefined)
                                        break;
                                    UnitextContainer cnt = new UnitextContainer()
                                    {
                                        Typ = uct,
                                        BeginChar = ch.Occurrence[0].BeginChar,
                                        EndChar = ch.Occurrence[0].EndChar
                                    };
                                    cnt.Id = _getId(cnt.Typ.ToString(), ids);
                                    bool inu = udoc.Implantate(cnt, text, udbi);
                                }
                            }
                        }
                    }
                }
            }
            // Children nest under this part's block, or under own when none was made, so a part
            // without a block does not lose its descendants.
            foreach (DocPart ch in part.Children)
            {
                ImplantateStruct(ch, text, udoc, ids, udb ?? own);
            }
            return udb;
		}
		/// <summary>
		/// Converts footnotes already in udoc into Footnote DocParts under the nearest linked
		/// DocPart and into footnote docblocks in the nearest container. It then numbers the
		/// footnotes that have no number yet. It needs the UniItem and ExtData links set by
		/// ImplantateStruct.
		/// </summary>
		public static int ManageFootnotes(DocPart stru, string text, UnitextDocument udoc)
		{
            List<UnitextItem> res = new List<UnitextItem>();
            // The loop below adds items to the tree while it runs, so it works from this separate
            // list.
            udoc.GetAllItems(res, 0);
            int cou = 0;
            int id = 0;
            // New Footnote ids continue after the largest Id in the tree. Example: a maximum of 57
            // makes the first footnote 58.
            _getMaxId(stru, ref id);
            List<DocPart> changed = new List<DocPart>();
            foreach (UnitextItem ui in res)
            {
                UnitextFootnote fn = ui as UnitextFootnote;
                if (fn == null)
                    continue;
                // Only the nearest ancestor item whose ExtData is a DocPart is used, since the
                // break at the end leaves the walk. A footnote with no such ancestor is left
                // unchanged.
                for (UnitextItem p0 = fn.Parent; p0 != null; p0 = p0.Parent)
                {
                    if (p0.ExtData is DocPart)
                    {
                        DocPart par = p0.ExtData as DocPart;
                        id++;
                        DocPart str = new DocPart()
                        {
                            Typ = DocPartTyp.Footnote,
                            Id = id
                        };
                        str.BeginChar = fn.BeginChar;
                        str.EndChar = fn.EndChar;
                        fn.ExtData = str;
                        // The parent is refined one level down, to the first child that begins
                        // before the footnote and ends at or after its end.
                        foreach (DocPart ch in par.Children)
                        {
                            if (ch.BeginChar < str.BeginChar && str.EndChar <= ch.EndChar)
                            {
                                par = ch;
                                break;
                            }
                        }
                        str.Parent = par;
                        par.Children.Add(str);
                        if (!changed.Contains(par))
                            changed.Add(par);
                        // Trims leading spaces and '(' and trailing spaces and ')' from the
                        // DocPart range only, so " (12)" narrows to "12". The footnote item keeps
                        // its own range.
                        for (; str.BeginChar < str.EndChar; str.BeginChar++)
                        {
                            if (!(text[str.BeginChar] == ' ' || text[str.BeginChar] == '('))
                                break;
                        }
                        for (; str.EndChar > str.BeginChar; str.EndChar--)
                        {
                            if (!(text[str.EndChar] == ' ' || text[str.EndChar] == ')'))
                                break;
                        }
                        // The new block goes into the parent block's Body when that Body is a
                        // container. Otherwise it goes into the nearest container above p0. If
                        // neither exists, this footnote gets no block, but the Footnote DocPart
                        // added above stays in the tree.
                        UnitextContainer pp = null;
                        UnitextDocblock udbpar = par.UniItem as UnitextDocblock;
                        if (udbpar != null && udbpar.Body is UnitextContainer)
                            pp = udbpar.Body as UnitextContainer;
                        else
                        {
                            for (UnitextItem p1 = p0.Parent; p1 != null; p1 = p1.Parent)
                            {
                                if ((pp = p1 as UnitextContainer) != null)
                                    break;
                            }
                        }
                        if (pp == null)
                            break;
                        // The footnote's content moves into the new block as its Body. fn.Content
                        // is cleared so the content hangs under one item only.
                        UnitextDocblock udb = new UnitextDocblock() { BeginChar = str.BeginChar, EndChar = str.EndChar };
                        udb.Body = fn.Content;
                        if (fn.Content != null)
                            udb.Body.Parent = udb;
                        fn.Content = null;
                        udb.Typ = UnitextDocblockType.Undefined;
                        udb.Typname = "Footnote";
                        udb.ExtBlockId = str.Id.ToString();
                        udb.ExtData = str;
                        str.UniItem = udb;
                        StringBuilder tmp = new StringBuilder();
                        udb.GetPlaintext(tmp, new GetPlaintextParam() { SetPositions = false });
                        fn.HtmlTitle = tmp.ToString();
                        // The block id is a GUID rather than an ids counter value. DocBlockId lets
                        // the footnote find its block.
                        udb.Id = Guid.NewGuid().ToString();
                        fn.DocBlockId = udb.Id;
                        pp.Children.Add(udb);
                        udb.Parent = pp;
                        // A custom mark is kept on the footnote, but it becomes the DocPart number
                        // only when it starts with a digit. Other marks leave Number null for the
                        // pass at the end.
                        if (!string.IsNullOrEmpty(fn.CustomMark))
                        {
                            if (char.IsDigit(fn.CustomMark[0]))
                                str.Number = fn.CustomMark;
                        }
                        else
                        {
                            // Counts the run of Footnote blocks ending at the new one,
                            // case-insensitively. Example: a container ending [Paragraph,
                            // Footnote, Footnote, new] gives "3".
                            int cou2 = 1;
                            for (int ii = pp.Children.Count - 2; ii >= 0; ii--)
                            {
                                UnitextDocblock ud = pp.Children[ii] as UnitextDocblock;
                                if (ud == null || string.Compare(ud.Typname ?? "", "Footnote", true) != 0)
                                    break;
                                else
                                    cou2++;
                            }
                            str.Number = cou2.ToString();
                            fn.CustomMark = str.Number;
                        }
                        // The head shows the mark as superscript text followed by a space.
                        UnitextContainer num = new UnitextContainer() { Typ = UnitextContainerType.Number };
                        num.Children.Add(new UnitextPlaintext() { Text = fn.CustomMark + " ", Typ = UnitextPlaintextType.Sup });
                        udb.Head = num;
                        num.Parent = udb;
                        udb.Number = fn.CustomMark;
                        break;
                    }
                }
            }
            // In each parent that gained footnotes, every Footnote child still without a number
            // gets its 1-based position among the Footnote children and is flagged auto-numbered.
            // Example: numbers null, "5", null become "1", "5", "3".
            foreach (DocPart ch2 in changed)
            {
                int i = 0;
                foreach (DocPart ch3 in ch2.Children)
                {
                    if (ch3.Typ == DocPartTyp.Footnote)
                    {
                        i++;
                        if (ch3.Number == null)
                        {
                            ch3.Number = i.ToString();
                            ch3.IsNumberAuto = true;
                        }
                    }
                }
            }
            return cou;
		}
        /// <summary>
        /// With no dictionary the id is the type, an underscore and a GUID. Otherwise each type
        /// string keeps a counter starting at 1, so two Clause ids are "Clause1" and "Clause2".
        /// Keys are plain strings, so equally named values of different enums share one counter.
        /// </summary>
        static string _getId(string typ, Dictionary<string, int> ids)
        {
            if (ids == null)
                return string.Format("{0}_{1}", typ, Guid.NewGuid().ToString());
            if (!ids.ContainsKey(typ))
                ids.Add(typ, 1);
            else
                ids[typ]++;
            return string.Format("{0}{1}", typ, ids[typ]);
        }
        /// <summary>
        /// Finds the largest Id in the subtree depth-first. dp must not be null, but a null
        /// Children list is allowed.
        /// </summary>
        private static void _getMaxId(DocPart dp, ref int max)
        {
            if (dp.Id > max)
                max = dp.Id;
            if (dp.Children != null)
            {
                foreach (DocPart ch in dp.Children)
                {
                    _getMaxId(ch, ref max);
                }
            }
        }
	}
}
