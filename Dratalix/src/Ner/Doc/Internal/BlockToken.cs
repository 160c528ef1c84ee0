/*
 * Builds and registers a tree of structural blocks for a document, where each block covers a span
 * of tokens and holds a type, numbers, a name, head and tail fragments, an optional preamble and
 * child blocks. TopLevelSplitting drives the process from classified lines. It reads the header
 * into the root's Head, takes an optional prebuilt index, hands the body lines to
 * StructHelper.ProcessMainBody and then splits appendix sections recursively. CreateHead and
 * CreateBody fill one block from its heading line and body lines. Register and
 * RegisterAsInstrument then walk the finished tree and turn it into referents in
 * AnalyzerData.Referents. DKind is stored only on the root, and every other block reads and writes
 * it through its Parent chain.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dratalix.Ner.Core;
using Dratalix.Ner.Mail.Internal;

namespace Dratalix.Ner.Doc.Internal
{
    // БЛОК - основной объект структуры документа
    class BlockToken : MetaToken
    {
        /// <summary>
        /// Passes null as the base's third argument, so the block covers exactly the tokens from b
        /// to e.
        /// </summary>
        public BlockToken(Token b, Token e) : base(b, e, null)
        {
        }

        /// <summary>
        /// A null Parent marks the root. DKind and HasChanges walk this chain, so Parent must be
        /// set before a child's DKind is read, or the child reads its own unused field.
        /// </summary>
        public BlockToken Parent;

        DocumentKind m_DKind;
        /// <summary>
        /// Вид документа
        /// </summary>
        public DocumentKind DKind
        {
            // Reading DKind on a child recurses up to the root, and setting it on a child writes
            // the root's value. Assigning DKind on any block therefore changes it for the whole
            // tree, and m_DKind of a non-root block is never consulted.
            get { return (Parent == null ? m_DKind : Parent.DKind); }
            set { if (Parent == null)  m_DKind = value; else Parent.DKind = value; }
        }

        /// <summary>
        /// Вложенные блоки
        /// </summary>
        public List<BlockToken> Children = new List<BlockToken>();

        /// <summary>
        /// For the root, TopLevelSplitting sets Head to span the header lines. Register emits Head
        /// as the first CHILD slot, and _canBeAppendixTo inspects Head's DocReference children.
        /// </summary>
        public FragToken Head;

        /// <summary>
        /// These are the block's own fragments, in text order. CreateHead appends heading fragments
        /// such as type word, number and name, and CreateBody appends Text, Editions and Comment
        /// fragments after them.
        /// </summary>
        public List<FragToken> Frags = new List<FragToken>();

        /// <summary>
        /// RemovePreamble dissolves the preamble into Frags and Children. While a preamble exists,
        /// LastPureTextToken answers only from it.
        /// </summary>
        public BlockToken Preamble;

        /// <summary>
        /// In Register, children that begin after Tail.EndChar are emitted after the tail slot
        /// rather than before it.
        /// </summary>
        public FragToken Tail;

        public string Name;

        public BlockKind Typ = BlockKind.Undefined;

        public BlockAddKind AddTyp = BlockAddKind.Undefined;

        /// <summary>
        /// CreateHead stores the first Number fragment here, and ToString prints it before the
        /// optional Num2.
        /// </summary>
        public NumToken Num;

        /// <summary>
        /// CreateHead overwrites this with every Number fragment after the first, so with three
        /// number fragments it holds the third. ToString shows it as "Num - Num2".
        /// </summary>
        public NumToken Num2;

        /// <summary>
        /// CreateBody assigns 1, 2, 3 and so on to the Indention children it creates. Register uses
        /// the value as NormalNumber only when Num is null and the value is above zero.
        /// </summary>
        public int PsevdoNum;

        public bool IsExpired;

        /// <summary>
        /// Returns true if any token inside the span carries a "DECREECHANGE" referent. It also
        /// returns true if this block or any ancestor is an Appendix or Document whose name starts
        /// with one of three listed prefixes, compared ignoring case. CreateBody uses this to keep
        /// such blocks from being split into indentions.
        /// </summary>
        bool HasChanges
        {
            get
            {
                // Walks tokens from BeginToken until one ends past this block's EndChar or the
                // chain runs out.
                for (Token t = this.BeginToken; t != null && t.EndChar <= this.EndChar; t = t.Next)
                {
                    Referent r = t.GetReferent();
                    if (r != null)
                    {
                        if (r.TypeName == "DECREECHANGE")
                            return true;
                    }
                }
                // Climbs from this block through every ancestor up to the root.
                for (BlockToken b = this; b != null; b = b.Parent)
                {
                    if ((b.Typ == BlockKind.Appendix || b.Typ == BlockKind.Document) && b.Name != null)
                    {
                        if (b.Name.StartsWith("ИЗМЕНЕНИЯ", StringComparison.OrdinalIgnoreCase) || b.Name.StartsWith("СПИСОК ИЗМЕНЕНИЙ", StringComparison.OrdinalIgnoreCase) || b.Name.StartsWith("ПЕРЕЧЕНЬ ИЗМЕНЕНИЙ", StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Признак того, что этот или вложенный блок является Часть, Статья или пункт
        /// </summary>
        public bool ContainsClause
        {
            // Searches the subtree depth-first and returns as soon as any Clause is found. A block
            // with no Clause anywhere costs a visit to every descendant.
            get 
            {
                if (this.Typ == BlockKind.Clause)
                    return true;
                foreach (BlockToken ch in this.Children)
                {
                    if (ch.ContainsClause)
                        return true;
                }
                return false;
            }
        }


        /// <summary>
        /// If Num and Num2 print as 5 and 7, a Clause named X gives `Clause 5 - 7 "X" ` with a
        /// trailing space. Num2 is printed only when Num is present, and an empty block gives an
        /// empty string.
        /// </summary>
        public override string ToString()
        {
            StringBuilder tmp = new StringBuilder();
            if (Typ != BlockKind.Undefined)
                tmp.AppendFormat("{0} ", Typ);
            if (Num != null)
            {
                tmp.AppendFormat("{0} ", Num);
                if (Num2 != null)
                    tmp.AppendFormat("- {0} ", Num2);
            }
            if (Name != null)
                tmp.AppendFormat("\"{0}\" ", Name);
            return tmp.ToString();
        }

        /// <summary>
        /// When a preamble exists, the answer comes entirely from it. Otherwise the answer is the
        /// end of the last Text fragment, and when there is none it falls back to LastTextToken,
        /// which also looks into children.
        /// </summary>
        public Token LastPureTextToken
        {
            get
            {
                if (Preamble != null)
                    return Preamble.LastPureTextToken;
                Token res = ((Frags.Count == 0 && Children.Count == 0) ? EndToken : null);
                bool hasTxt = false;
                foreach (FragToken f in Frags)
                {
                    if (f.Typ == FragmentKind.Text)
                    {
                        res = f.EndToken;
                        hasTxt = true;
                    }
                }
                if (hasTxt)
                    return res;
                return this.LastTextToken;
            }
        }

        /// <summary>
        /// Starts from the end of the last Text fragment, or from EndToken for a block with no
        /// fragments and no children. A preamble's answer then replaces that value. Finally the
        /// last child that yields a token wins if res is null or the child ends later. For example,
        /// if res ends at char 100 and the child's token ends at 250, the child's token is
        /// returned.
        /// </summary>
        public Token LastTextToken
        {
            get
            {
                Token res = ((Frags.Count == 0 && Children.Count == 0) ? EndToken : null);
                bool hasTxt = false;
                foreach (FragToken f in Frags)
                {
                    if (f.Typ == FragmentKind.Text)
                    {
                        res = f.EndToken;
                        hasTxt = true;
                    }
                }
                if (Preamble != null)
                    res = Preamble.LastTextToken;
                // Children are scanned from the end, and those returning null are skipped. The
                // loop stops after the first child with a result, so earlier children are never
                // compared.
                for (int i = Children.Count - 1; i >= 0; i--)
                {
                    Token t = Children[i].LastTextToken;
                    if (t == null)
                        continue;
                    if (res == null)
                        return t;
                    if (res.EndChar < t.EndChar)
                        return t;
                    break;
                }
                return res;
            }
        }

        /// <summary>
        /// Consumes the leading fragments of the heading line that are block-type words, expired
        /// Editions or Numbers, and stops at the first fragment of any other kind. Then it either
        /// takes line.PossibleName as the block's name or, when names are not expected or the block
        /// is expired, stores the rest of the line as a Text fragment.
        /// </summary>
        public void CreateHead(LineToken line, bool hasNames = true)
        {
            // A line with an additional kind forces hasNames to true, so its PossibleName becomes
            // the name even when the caller passed false.
            if (line.BAKind != BlockAddKind.Undefined)
            {
                this.AddTyp = line.BAKind;
                hasNames = true;
            }
            // t marks the first token after the consumed fragments. It moves only when a consumed
            // fragment ends past it, so it follows the last such fragment.
            Token t = this.BeginToken;
            foreach (FragToken f in line.Frags)
            {
                if (f.Typ == FragmentKind.Blocktyp)
                {
                    this.Frags.Add(f);
                    if (f.BKind != BlockKind.Undefined)
                        this.Typ = f.BKind;
                    if (f.EndChar > t.EndChar)
                        t = f.EndToken.Next;
                }
                else if ((f.Typ == FragmentKind.Editions) && f.IsExpired)
                {
                    this.Frags.Add(f);
                    this.IsExpired = true;
                    if (f.EndChar > t.EndChar)
                        t = f.EndToken.Next;
                }
                else if (f.Typ == FragmentKind.Number)
                {
                    // The first Number fragment becomes Num and any later one replaces Num2. Every
                    // Number fragment is also kept in Frags.
                    if (Num == null)
                    {
                        Num = f.Num;
                        if (Num.Normal == "101.3")
                        {
                        }
                    }
                    else
                        Num2 = f.Num;
                    this.Frags.Add(f);
                    if (f.EndChar > t.EndChar)
                        t = f.EndToken.Next;
                }
                else
                    break;
            }
            // An expiration mark is looked for right at t, or one token later when t can open a
            // bracketed sequence, which catches a mark written in brackets after the number.
            if (FragHelper.IsExpired(t) != null)
                this.IsExpired = true;
            else if (BracketHelper.CanBeStartOfSequence(t, false, false) && FragHelper.IsExpired(t.Next) != null)
                this.IsExpired = true;
            if (hasNames && line.PossibleName != null)
            {
                // PossibleName is added as a fragment only if it is not already present and it
                // ends inside the line. The name string is set either way.
                if (!this.Frags.Contains(line.PossibleName))
                {
                    if (line.PossibleName.EndChar <= line.EndChar)
                        this.Frags.Add(line.PossibleName);
                }
                this.Name = line.PossibleName.Value;
            }
            else if (((!hasNames || this.IsExpired)) && line.Words > 0)
            {
                // Under a parent whose additional kind is Bibliography, the remaining words add no
                // Text fragment.
                if (this.Parent != null && this.Parent.AddTyp == BlockAddKind.Bibliography)
                {
                }
                else
                {
                    // The Text fragment runs from the first token after the consumed heading
                    // fragments to the end of the line.
                    FragToken ft = new FragToken(t, line.EndToken) { Typ = FragmentKind.Text };
                    if (this.IsExpired)
                    {
                        // For an expired block, each token in the line that carries a "DECREE"
                        // referent adds that referent to the fragment's Refs.
                        for (Token tt = t; tt != null && tt.EndChar <= line.EndChar; tt = tt.Next)
                        {
                            if (tt.GetReferent() != null && tt.GetReferent().TypeName == "DECREE")
                                ft.Refs.Add(tt.GetReferent());
                        }
                    }
                    this.Frags.Add(ft);
                }
            }
        }

        /// <summary>
        /// Does nothing without a preamble. Otherwise the preamble's fragments are appended after
        /// this block's own. A preamble with no children becomes an Indention child at position 0,
        /// while one with children hands them over at the front, keeps their order and re-parents
        /// them. Preamble is cleared at the end.
        /// </summary>
        public void RemovePreamble()
        {
            if (this.Preamble == null)
                return;
            if (this.Preamble.Frags.Count > 0)
                this.Frags.AddRange(this.Preamble.Frags);
            if (this.Preamble.Children.Count == 0)
            {
                this.Preamble.Typ = BlockKind.Indention;
                this.Children.Insert(0, Preamble);
            }
            else
            {
                // i is the insertion index, so preamble children A and B land at positions 0 and
                // 1, ahead of the existing children.
                int i = 0;
                foreach (BlockToken ch in this.Preamble.Children)
                {
                    this.Children.Insert(i, ch);
                    i++;
                    ch.Parent = this;
                }
            }
            this.Preamble = null;
        }

        /// <summary>
        /// Applies only to a leaf block that has fragments whose last fragment ends before the
        /// block does. For example, if the fragments end at char 40 and the block at 120, the
        /// trailing text up to EndToken is covered either by stretching a final Text fragment or by
        /// a new Text fragment starting after the last one.
        /// </summary>
        public void FillText()
        {
            if (this.Children.Count != 0 || this.Frags.Count <= 0 || this.Frags[this.Frags.Count - 1].EndChar >= this.EndChar)
                return;
            FragToken last = this.Frags[this.Frags.Count - 1];
            if (last.Typ == FragmentKind.Text)
                last.EndToken = this.EndToken;
            else 
                this.Frags.Add(new FragToken(last.EndToken.Next, this.EndToken) { Typ = FragmentKind.Text });
        }

        /// <summary>
        /// Chooses between two shapes. Preambles, clauses, clause parts, items, subitems and
        /// numbered blocks in a Decree document without changes, and Justice sections, get one
        /// Indention child per line. Every other block merges its lines into fragments.
        /// </summary>
        public void CreateBody(List<LineToken> lines, bool isPreamble = false)
        {
            bool hasChilds = false;
            if ((isPreamble || this.Typ == BlockKind.Clause || this.Typ == BlockKind.Clausepart || this.Typ == BlockKind.Item || this.Typ == BlockKind.Subitem || this.Num != null) && this.DKind == DocumentKind.Decree && !this.HasChanges)
                hasChilds = true;
            else if (this.Typ == BlockKind.Section && this.DKind == DocumentKind.Justice)
                hasChilds = true;
            if (hasChilds)
            {
                int num = 1;
                BlockToken ind = null;
                foreach (LineToken line in lines)
                {
                    // EndToken grows to cover each line that runs past it and never shrinks.
                    if (line.EndChar > this.EndChar)
                        this.EndToken = line.EndToken;
                    // A wordless line holding a single Editions or Comment fragment creates no
                    // child. It attaches to the latest indention, which first gets a Text fragment
                    // covering its span if it had none, or to this block when no indention exists
                    // yet.
                    if (line.Words == 0 && line.Frags.Count == 1 && (line.Frags[0].Typ == FragmentKind.Editions || line.Frags[0].Typ == FragmentKind.Comment))
                    {
                        if (ind != null)
                        {
                            if (ind.Frags.Count == 0)
                                ind.Frags.Add(new FragToken(ind.BeginToken, ind.EndToken) { Typ = FragmentKind.Text });
                            ind.Frags.Add(line.Frags[0]);
                            ind.EndToken = line.EndToken;
                        }
                        else
                            this.Frags.Add(line.Frags[0]);
                        continue;
                    }
                    // Before the first child is created, heading text that is already present (in
                    // a numbered block or preamble) is moved from the first Text fragment onward
                    // into an Indention child numbered 1. RemoveRange cuts Frags to length i,
                    // which also ends this loop.
                    if (this.Children.Count == 0 && this.Frags.Count > 0 && ((this.Num != null || isPreamble)))
                    {
                        for (int i = 0; i < this.Frags.Count; i++)
                        {
                            if (this.Frags[i].Typ == FragmentKind.Text)
                            {
                                 // The new indention spans from the first Text fragment to the end
                                 // of the last fragment.
                                 BlockToken pre = new BlockToken(this.Frags[i].BeginToken, this.Frags[this.Frags.Count - 1].EndToken) { Typ = BlockKind.Indention };
                                // Fragments are copied into the indention only when more fragments
                                // follow the text. A lone trailing Text fragment is represented
                                // just by the indention's span.
                                if (i + 1 < this.Frags.Count)
                                {
                                    // после текста ещё фрагменты
                                    for (int k = i; k < this.Frags.Count; k++)
                                    {
                                        pre.Frags.Add(this.Frags[k]);
                                    }
                                }
                                this.Frags.RemoveRange(i, this.Frags.Count - i);
                                pre.Parent = this;
                                this.Children.Add(pre);
                                pre.PsevdoNum = num;
                                num++;
                                ind = pre;
                            }
                        }
                    }
                    // Each ordinary line becomes its own Indention child with the next sequence
                    // number.
                    BlockToken ti = new BlockToken(line.BeginToken, line.EndToken) { Typ = BlockKind.Indention };
                    ti.Parent = this;
                    this.Children.Add(ti);
                    ti.PsevdoNum = num;
                    num++;
                    ind = ti;
                }
                // num equal to 2 with one child means exactly one indention was made. It is folded
                // back into this block's Frags, either as its own fragments or as one Text
                // fragment over its span, so a single-paragraph clause ends up with no children.
                if (num == 2 && this.Children.Count == 1)
                {
                    if (this.Children[0].Frags.Count == 0)
                        this.Frags.Add(new FragToken(this.Children[0].BeginToken, this.Children[0].EndToken) { Typ = FragmentKind.Text });
                    else
                        this.Frags.AddRange(this.Children[0].Frags);
                    this.Children.Clear();
                }
            }
            else
            {
                // In the merge path, consecutive text lines extend the last Text fragment. A
                // wordless Editions or Comment line extends a preceding fragment of the same type,
                // taking over its Refs, or else starts a new fragment.
                foreach (LineToken line in lines)
                {
                    if (line.EndChar > this.EndChar)
                        this.EndToken = line.EndToken;
                    FragToken last = null;
                    if (this.Frags.Count > 0)
                        last = this.Frags[this.Frags.Count - 1];
                    if (line.Words == 0 && line.Frags.Count == 1 && (line.Frags[0].Typ == FragmentKind.Editions || line.Frags[0].Typ == FragmentKind.Comment))
                    {
                        if (last != null && last.Typ == line.Frags[0].Typ)
                        {
                            last.EndToken = line.EndToken;
                            last.Refs.AddRange(line.Frags[0].Refs);
                        }
                        else
                            this.Frags.Add(line.Frags[0]);
                    }
                    else if (last != null && last.Typ == FragmentKind.Text)
                        last.EndToken = line.EndToken;
                    else
                        this.Frags.Add(new FragToken(line.BeginToken, line.EndToken) { Typ = FragmentKind.Text });
                }
                // A single fragment covering exactly the block's span is dropped, so a plain-text
                // block ends with empty Frags.
                if (this.Frags.Count == 1 && this.Frags[0].BeginToken == this.BeginToken && this.Frags[0].EndToken == this.EndToken)
                    this.Frags.Clear();
            }
        }

        /// <summary>
        /// Returns null for a null or empty list, and otherwise a list holding only the root, whose
        /// span starts as the first line and grows as lines are consumed. Recursive calls for
        /// document parts and appendices use the same routine, and their roots become children of
        /// this root.
        /// </summary>
        public static List<BlockToken> TopLevelSplitting(List<LineToken> lines, DocumentKind dkind = DocumentKind.Undefined)
        {
            if (lines == null || lines.Count == 0)
                return null;
            List<BlockToken> res = new List<BlockToken>();
            BlockToken root = new BlockToken(lines[0].BeginToken, lines[0].EndToken);
            root.DKind = dkind;
            res.Add(root);
            List<LineToken> headLines = new List<LineToken>();
            List<LineToken> docPartHeadLines = new List<LineToken>();
            List<LineToken> lines1;
            int i;
            int docCount = 0;
            bool hasDocPart = false;
            // First pass: a start-of-block line of kind Version, Index or Annotation ends the
            // header there, and the lines before it become Head. If the first line is a list of
            // chapters, bibliography, introduction or conclusion, that line alone is the head and
            // i moves past it. In both cases the normal header reading below is skipped.
            for (i = 0; i < lines.Count; i++)
            {
                LineToken line = lines[i];
                if ((line.Kind & LineKind.StartOfBlock) == LineKind.StartOfBlock)
                {
                    if (line.BAKind == BlockAddKind.Version || line.BKind == BlockKind.Index || line.BAKind == BlockAddKind.Annotation)
                    {
                        if (i > 0)
                        {
                            root.Head = new FragToken(lines[0].BeginToken, lines[i - 1].EndToken);
                            for (int k = 0; k < i; k++)
                            {
                                headLines.Add(lines[k]);
                            }
                        }
                        hasDocPart = true;
                        break;
                    }
                    if (i == 0 && (line.BAKind == BlockAddKind.Listchapter || line.BAKind == BlockAddKind.Bibliography || line.BAKind == BlockAddKind.Introduction || line.BAKind == BlockAddKind.Conclusion))
                    {
                        root.Head = new FragToken(lines[0].BeginToken, lines[0].EndToken);
                        headLines.Add(lines[0]);
                        i++;
                        hasDocPart = true;
                        break;
                    }
                }
            }
            if (!hasDocPart)
            {
                // прочитать шапку
                for (i = 0; i < lines.Count; i++)
                {
                    // The header reading stops at a mail keyword line. It also stops at a
                    // non-appendix start-of-document line, except in the two cases handled below,
                    // and at the first line that reads like a sentence.
                    LineToken line = lines[i];
                    if (MailLine.IsKeyword(line.BeginToken))
                        break;
                    if ((line.Kind & LineKind.StartOfDoc) != LineKind.Undefined && !line.IsApp)
                    {
                        bool br = true;
                        // When the first docpart start line is seen, it and every later docpart
                        // line are gathered. If fewer than two exist, header reading continues.
                        if (line.IsDocpart && docPartHeadLines.Count == 0)
                        {
                            docPartHeadLines.Add(line);
                            for (int k = i + 1; k < lines.Count; k++)
                            {
                                LineToken dp = lines[k];
                                if (dp.IsDocpart)
                                    docPartHeadLines.Add(dp);
                            }
                            if (docPartHeadLines.Count < 2)
                                br = false;
                        }
                        if (br)
                        {
                            // A line made entirely of leading fragments that starts with a Doctyp
                            // fragment and ends with the line does not stop the header.
                            if (line.Frags.Count > 0 && line.Frags[0].Typ == FragmentKind.Doctyp && line.FragsOnBeginning && line.Frags[line.Frags.Count - 1].EndToken == line.EndToken)
                                br = false;
                        }
                        if (br)
                            break;
                    }
                    // A line with verbs and more than one word ends the header, unless it is the
                    // first such line, at least three lines follow it, and the next line is not a
                    // start-of-document line, has no verbs and opens with a Doctyp fragment. After
                    // one such exception, docCount is 1, so the next sentence line ends the
                    // header.
                    if (line.Verbs > 0 && line.Words > 1)
                    {
                        bool ok = false;
                        if (docCount == 0 && (i + 3) < lines.Count)
                        {
                            LineToken first = lines[i + 1];
                            if ((first.Kind & LineKind.StartOfDoc) != LineKind.Undefined && !first.IsApp)
                            {
                            }
                            else if (first.Verbs == 0)
                            {
                                if (first.Frags.Count > 0 && first.Frags[0].Typ == FragmentKind.Doctyp)
                                    ok = true;
                            }
                        }
                        if (!ok)
                            break;
                        docCount++;
                    }
                    // Head grows to span from the first accepted header line to the latest one.
                    if (root.Head == null)
                        root.Head = new FragToken(line.BeginToken, line.EndToken);
                    else
                        root.Head.EndToken = line.EndToken;
                    headLines.Add(line);
                }
            }
            if (headLines.Count > 0)
                HeadHelper.AnalyzeHead(headLines, root);
            // An Index line that carries a prebuilt block is attached as a child of the root as-is
            // and consumed.
            if (i < lines.Count && lines[i].BKind == BlockKind.Index && lines[i].RealBlock != null)
            {
                root.Children.Add(lines[i].RealBlock);
                i++;
            }
            // With two or more docpart lines, each section from one docpart line up to the next,
            // or up to the end, is split recursively and attached to the root. For example,
            // docpart lines at 5 and 20 out of 30 give the ranges 5–19 and 20–29. The method
            // returns here without tail, body or appendix handling.
            if (docPartHeadLines.Count > 1)
            {
                for (int j = 0; j < docPartHeadLines.Count; j++)
                {
                    List<LineToken> lins = new List<LineToken>();
                    int next = lines.Count;
                    if ((j + 1) < docPartHeadLines.Count)
                        next = lines.IndexOf(docPartHeadLines[j + 1]);
                    for (int k = lines.IndexOf(docPartHeadLines[j]); k < next; k++)
                    {
                        lins.Add(lines[k]);
                    }
                    List<BlockToken> blks = TopLevelSplitting(lins, dkind);
                    foreach (BlockToken b in blks)
                    {
                        b.Parent = root;
                        root.Children.Add(b);
                        root.EndToken = b.EndToken;
                    }
                }
                return res;
            }
            List<LineToken> tailLines = new List<LineToken>();
            // Body lines run from i up to the first appendix start, and root's EndToken follows
            // them.
            for (; i < lines.Count;i++)
            {
                LineToken line = lines[i];
                if (root._checkStartOfAppendix(lines, i))
                    break;
                tailLines.Add(line);
                root.EndToken = line.EndToken;
            }
            // Tail analysis of the body lines is skipped when the root is typed Appendix.
            if (root.Typ != BlockKind.Appendix)
                HeadHelper.AnalyzeTail(root, tailLines);
            StructHelper.ProcessMainBody(root, tailLines);
            // Nothing remains when no appendix start was found. When the very first line starts an
            // appendix, no appendix splitting is done either.
            if (i >= lines.Count)
                return res;
            if (i == 0)
                return res;
            // If the body lines gave no tail, tail analysis is retried on the whole line list.
            if (root.Tail == null)
                HeadHelper.AnalyzeTail(root, lines);
            lines1 = new List<LineToken>();
            // Each appendix section starts at line i. It runs until the next appendix start, or
            // until a list-of-chapters line within the last 20 lines (with 100 lines, one at index
            // 85 ends the section and one at 70 does not).
            while (i < lines.Count)
            {
                lines1.Clear();
                lines1.Add(lines[i]);
                i++;
                for (; i < lines.Count; i++)
                {
                    LineToken line = lines[i];
                    if (root._checkStartOfAppendix(lines, i))
                        break;
                    if (line.BAKind == BlockAddKind.Listchapter && (i + 20) >= lines.Count)
                        break;
                    lines1.Add(line);
                }
                // Sections inherit the root's DKind, and an empty result is skipped.
                List<BlockToken> bs = TopLevelSplitting(lines1, root.DKind);
                if (bs == null || bs.Count == 0)
                    continue;
                foreach (BlockToken b in bs)
                {
                    BlockToken last = (root.Children.Count > 0 ? root.Children[root.Children.Count - 1] : null);
                    // An untyped block whose first line has an additional kind becomes a Chapter
                    // with that kind.
                    if (b.Typ == BlockKind.Undefined && lines1[0].BAKind != BlockAddKind.Undefined)
                    {
                        b.Typ = BlockKind.Chapter;
                        b.AddTyp = lines1[0].BAKind;
                    }
                    // If the previous child is an Appendix and this block qualifies, it nests
                    // under that appendix and extends both that appendix's and the root's ends.
                    // Only when the previous child is not an Appendix does an untyped block in a
                    // Decree document become an Appendix itself.
                    if (last != null && last.Typ == BlockKind.Appendix)
                    {
                        if (b._canBeAppendixTo(last))
                        {
                            b.Parent = last;
                            last.Children.Add(b);
                            root.EndToken = last.EndToken = b.EndToken;
                            continue;
                        }
                    }
                    else if (b.Typ == BlockKind.Undefined && root.DKind == DocumentKind.Decree)
                        b.Typ = BlockKind.Appendix;
                    b.Parent = root;
                    root.Children.Add(b);
                    root.EndToken = b.EndToken;
                }
            }
            return res;
        }

        /// <summary>
        /// Returns false past the end of the list. An appendix-type line whose first fragment is
        /// also an appendix counts as a start when it names what it belongs to (AppendixTo), or
        /// when neither neighbouring line is an appendix line. A line consisting of exactly one
        /// Approved fragment also counts as a start.
        /// </summary>
        bool _checkStartOfAppendix(List<LineToken> lines, int i)
        {
            if (i >= lines.Count)
                return false;
            LineToken line = lines[i];
            if (line.BKind == BlockKind.Appendix && line.Frags.Count > 0 && line.Frags[0].BKind == BlockKind.Appendix)
            {
                if (line.AppendixTo != null)
                    return true;
                if (i > 0 && lines[i - 1].BKind == BlockKind.Appendix)
                    return false;
                if ((i + 1) < lines.Count && lines[i + 1].BKind == BlockKind.Appendix)
                    return false;
                return true;
            }
            if (line.Frags.Count == 1 && line.Frags[0].Typ == FragmentKind.Approved && line.BeginToken == line.Frags[0].BeginToken && line.EndToken == line.Frags[0].EndToken)
                return true;
            return false;
        }

        /// <summary>
        /// Requires a Head and looks only at its first DocReference child. That child qualifies
        /// when it begins with one of the two listed words, or when the parent's name parses as a
        /// term at its start.
        /// </summary>
        bool _canBeAppendixTo(BlockToken parent)
        {
            if (this.Head == null)
                return false;
            foreach (FragToken ch in this.Head.Children)
            {
                if (ch.Typ == FragmentKind.DocReference)
                {
                    if (ch.BeginToken.IsValue("ПРИЛОЖЕНИЕ", "ДОДАТОК"))
                        return true;
                    if (parent.Name != null)
                    {
                        string tmp = parent.Name;
                        // Names longer than 40 characters are cut at the first space at or after
                        // index 30. For example, a 60-character name with a space at 33 keeps its
                        // first 33 characters, so only the leading words must match.
                        if (tmp.Length > 40)
                        {
                            for (int kk = 30; kk < tmp.Length; kk++)
                            {
                                if (tmp[kk] == ' ')
                                {
                                    tmp = tmp.Substring(0, kk);
                                    break;
                                }
                            }
                        }
                        Termin te = new Termin(tmp);
                        if (te.TryParse(ch.BeginToken, TerminParseAttr.IgnoreBrackets) != null)
                            return true;
                    }
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a BlockReferent for this block and recursively for its parts, adding each one to
        /// ad.Referents with the parent added before its children. An untyped block with no
        /// fragments whose single child covers the same span is registered as that child instead.
        /// </summary>
        public BlockReferent Register(AnalyzerData ad)
        {
            if (this.Typ == BlockKind.Undefined && this.Frags.Count == 0 && this.Children.Count == 1)
            {
                if (this.Children[0].BeginToken == this.BeginToken &&
                    this.Children[0].EndToken == this.EndToken)
                    return this.Children[0].Register(ad);
            }
            BlockReferent res = new BlockReferent();
            res.AddOccurenceOfRefTok(new ReferentToken(res, this.BeginToken, this.EndToken, null));
            ad.Referents.Add(res);
            if (this.Typ != BlockKind.Undefined)
                res.Kind = this.Typ;
            // DocKind is written only on the root's referent.
            if (this.DKind != DocumentKind.Undefined && this.Parent == null)
                res.DocKind = this.DKind;
            if (this.AddTyp != BlockAddKind.Undefined)
            {
                res.AddKind = this.AddTyp;
                // An untyped block with an additional kind other than Listhead, Listitem, Master
                // or Slave is registered as a Chapter.
                if (this.Typ == BlockKind.Undefined)
                {
                    if (this.AddTyp != BlockAddKind.Listhead && this.AddTyp != BlockAddKind.Listitem && this.AddTyp != BlockAddKind.Master && this.AddTyp != BlockAddKind.Slave)
                        res.Kind = BlockKind.Chapter;
                }
            }
            if (this.Num != null)
            {
                res.Number = this.Num.ToString();
                res.NormalNumber = this.Num.Normal;
                if (this.Num2 != null)
                {
                    res.SecNumber = this.Num2.ToString();
                    res.SecNormalNumber = this.Num2.Normal;
                }
            }
            else if (this.PsevdoNum > 0)
                res.NormalNumber = this.PsevdoNum.ToString();
            if (this.Name != null)
                res.Name = this.Name;
            if (this.IsExpired)
                res.IsExpired = true;
            if (this.Head != null)
            {
                FragmentReferent fr = this.Head.Register(ad);
                res.AddSlot("CHILD", fr, false, 0);
            }
            // CHILD slots go in this order: head, fragments, preamble, children before the tail,
            // the tail, then the children after it.
            for (int i = 0; i < this.Frags.Count; i++)
            {
                FragToken fr = this.Frags[i];
                // Any expired fragment marks the whole block expired and collects into that
                // fragment's Refs each token-level "DECREE" referent it does not already contain.
                if (fr.IsExpired)
                {
                    res.IsExpired = true;
                    for (Token tt = fr.BeginToken; tt != null && tt.EndChar <= fr.EndChar; tt = tt.Next)
                    {
                        if (tt.GetReferent() != null && tt.GetReferent().TypeName == "DECREE")
                        {
                            if (!fr.Refs.Contains(tt.GetReferent()))
                                fr.Refs.Add(tt.GetReferent());
                        }
                    }
                }
                FragmentReferent ff = fr.Register(ad);
                res.AddSlot("CHILD", ff, false, 0);
            }
            if (this.Preamble != null)
                res.AddSlot("CHILD", this.Preamble.Register(ad), false, 0);
            foreach (BlockToken c in this.Children)
            {
                // Stops at the first child that begins after the tail ends, and later children are
                // left to the loop after the tail.
                if (this.Tail != null && c.BeginChar > this.Tail.EndChar)
                    break;
                BlockReferent b = c.Register(ad);
                res.AddSlot("CHILD", b, false, 0);
            }
            if (this.Tail != null)
            {
                FragmentReferent f = this.Tail.Register(ad);
                res.AddSlot("CHILD", f, false, 0);
                // Emits the children that begin at or after the tail's end, after the tail slot.
                foreach (BlockToken c in this.Children)
                {
                    if (c.BeginChar < this.Tail.EndChar)
                        continue;
                    BlockReferent b = c.Register(ad);
                    res.AddSlot("CHILD", b, false, 0);
                }
            }
            return res;
        }

        /// <summary>
        /// Maps Typ to an instrument kind. A child of an Index is always an IndexItem, whatever its
        /// own type. An unmapped root becomes an InstrumentReferent, while an unmapped non-root
        /// returns null, so its whole subtree is left out.
        /// </summary>
        public Dratalix.Ner.Instrument.InstrumentBlockReferent RegisterAsInstrument(AnalyzerData ad)
        {
            Dratalix.Ner.Instrument.InstrumentBlockReferent res = new Dratalix.Ner.Instrument.InstrumentBlockReferent(null);
            if (Parent != null && (Parent.Typ == BlockKind.Index))
                res.Kind = Dratalix.Ner.Instrument.InstrumentKind.IndexItem;
            else if (Typ == BlockKind.Appendix)
                res.Kind = Dratalix.Ner.Instrument.InstrumentKind.Appendix;
            else if (Typ == BlockKind.Chapter)
                res.Kind = Dratalix.Ner.Instrument.InstrumentKind.Chapter;
            else if (Typ == BlockKind.Clause)
                res.Kind = Dratalix.Ner.Instrument.InstrumentKind.Clause;
            else if (Typ == BlockKind.Clausepart)
                res.Kind = Dratalix.Ner.Instrument.InstrumentKind.ClausePart;
            else if (Typ == BlockKind.Docpart)
                res.Kind = Dratalix.Ner.Instrument.InstrumentKind.DocPart;
            else if (Typ == BlockKind.Index)
                res.Kind = Dratalix.Ner.Instrument.InstrumentKind.Index;
            else if (Typ == BlockKind.Item)
                res.Kind = Dratalix.Ner.Instrument.InstrumentKind.Item;
            else if (Typ == BlockKind.Notice)
                res.Kind = Dratalix.Ner.Instrument.InstrumentKind.Notice;
            else if (Typ == BlockKind.Paragraph)
                res.Kind = Dratalix.Ner.Instrument.InstrumentKind.Paragraph;
            else if (Typ == BlockKind.Preamble)
                res.Kind = Dratalix.Ner.Instrument.InstrumentKind.Preamble;
            else if (Typ == BlockKind.Section)
                res.Kind = Dratalix.Ner.Instrument.InstrumentKind.Section;
            else if (Typ == BlockKind.Subitem)
                res.Kind = Dratalix.Ner.Instrument.InstrumentKind.Subitem;
            else if (Typ == BlockKind.Subparagraph)
                res.Kind = Dratalix.Ner.Instrument.InstrumentKind.Subparagraph;
            else if (Typ == BlockKind.Subsection)
                res.Kind = Dratalix.Ner.Instrument.InstrumentKind.Subsection;
            else if (Parent == null) 
                res = new Dratalix.Ner.Instrument.InstrumentReferent();
            else 
                return null;
            // Takes up to four levels from the first value of each part of Num. If Num has parts
            // whose first values are 3, 2 and 1, they become Number, SubNumber and SubNumber2.
            if (Num != null)
            {
                res.Number = Num.Nums[0].Vals[0].ToInt();
                if (Num.Nums.Count > 1)
                {
                    res.SubNumber = Num.Nums[1].Vals[0].ToInt();
                    if (Num.Nums.Count > 2)
                    {
                        res.SubNumber2 = Num.Nums[2].Vals[0].ToInt();
                        if (Num.Nums.Count > 3)
                            res.SubNumber3 = Num.Nums[3].Vals[0].ToInt();
                    }
                }
            }
            if (Name != null)
                res.Name = Name.ToUpper();
            if (Head != null)
            {
                Dratalix.Ner.Instrument.InstrumentBlockReferent h = this.Head.RegisterAsInstrument(ad, this);
                if (h != null)
                {
                    res.AddSlot("CHILD", h, false, 0);
                    // On a root referent, the head's Number child fills NUMBER (only the first
                    // one), and its Date and Typ children add DATE and TYPE slots.
                    if (res is Dratalix.Ner.Instrument.InstrumentReferent)
                    {
                        foreach (Dratalix.Ner.Instrument.InstrumentBlockReferent c in h.Children)
                        {
                            if (c.Kind == Dratalix.Ner.Instrument.InstrumentKind.Number && res.FindSlot("NUMBER", null, true) == null)
                                res.AddSlot("NUMBER", c.Value, false, 0);
                            else if (c.Kind == Dratalix.Ner.Instrument.InstrumentKind.Date)
                                res.AddSlot("DATE", c.Value, false, 0);
                            else if (c.Kind == Dratalix.Ner.Instrument.InstrumentKind.Typ)
                                res.AddSlot("TYPE", c.Value, false, 0);
                        }
                    }
                }
            }
            foreach (FragToken fr in Frags)
            {
                Dratalix.Ner.Instrument.InstrumentBlockReferent ff = fr.RegisterAsInstrument(ad, this);
                if (ff != null)
                    res.AddSlot("CHILD", ff, false, 0);
            }
            // onlyClauses stays true unless some child is an appendix, chapter, clause, clause
            // part, docpart, paragraph, section, subparagraph or subsection.
            bool onlyClauses = true;
            foreach (BlockToken c in this.Children)
            {
                if (c.Typ == BlockKind.Appendix || c.Typ == BlockKind.Chapter || c.Typ == BlockKind.Clause || c.Typ == BlockKind.Clausepart || c.Typ == BlockKind.Docpart || c.Typ == BlockKind.Paragraph || c.Typ == BlockKind.Section || c.Typ == BlockKind.Subparagraph || c.Typ == BlockKind.Subsection)
                    onlyClauses = false;
            }
            // In that case, the children and preamble are not registered one by one. A single
            // Content referent is added instead, spanning from the preamble start (or else the
            // first child) to the last child's end, or just the preamble when there are no
            // children.
            if (onlyClauses && this.Typ != BlockKind.Index)
            {
                if (this.Preamble != null || this.Children.Count > 0)
                {
                    // искусственно создадим блок содержания
                    Dratalix.Ner.Instrument.InstrumentBlockReferent content = new Dratalix.Ner.Instrument.InstrumentBlockReferent(null);
                    content.Kind = Dratalix.Ner.Instrument.InstrumentKind.Content;
                    Token b = (this.Preamble == null ? null : this.Preamble.BeginToken);
                    Token e = (this.Preamble == null ? null : this.Preamble.EndToken);
                    if (this.Children.Count > 0)
                    {
                        if (b == null)
                            b = this.Children[0].BeginToken;
                        e = this.Children[this.Children.Count - 1].EndToken;
                    }
                    content.AddOccurenceOfRefTok(new ReferentToken(content, b, e, null));
                    ad.Referents.Add(content);
                    res.AddSlot("CHILD", content, false, 0);
                }
            }
            else
            {
                if (this.Preamble != null)
                {
                    Dratalix.Ner.Instrument.InstrumentBlockReferent pre = this.Preamble.RegisterAsInstrument(ad);
                    if (pre != null)
                        res.AddSlot("CHILD", pre, false, 0);
                }
                List<Dratalix.Ner.Instrument.InstrumentBlockReferent> cli = new List<Dratalix.Ner.Instrument.InstrumentBlockReferent>();
                foreach (BlockToken c in Children)
                {
                    Dratalix.Ner.Instrument.InstrumentBlockReferent cl = c.RegisterAsInstrument(ad);
                    if (cl != null)
                        cli.Add(cl);
                }
                // Registered children of an Appendix or Document are wrapped in one Content
                // referent spanning the first to the last child. Other blocks take them directly
                // as CHILD slots.
                if (cli.Count > 0 && (res.Kind == Dratalix.Ner.Instrument.InstrumentKind.Appendix || res.Kind == Dratalix.Ner.Instrument.InstrumentKind.Document))
                {
                    // создадим блок содержания
                    Dratalix.Ner.Instrument.InstrumentBlockReferent content = new Dratalix.Ner.Instrument.InstrumentBlockReferent(null);
                    content.Kind = Dratalix.Ner.Instrument.InstrumentKind.Content;
                    content.AddOccurenceOfRefTok(new ReferentToken(content, Children[0].BeginToken, Children[Children.Count - 1].EndToken, null));
                    ad.Referents.Add(content);
                    res.AddSlot("CHILD", content, false, 0);
                    foreach (var cl in cli)
                    {
                        content.AddSlot("CHILD", cl, false, 0);
                    }
                }
                else
                    foreach (var cl in cli)
                    {
                        res.AddSlot("CHILD", cl, false, 0);
                    }
            }
            if (this.Tail != null)
            {
                Dratalix.Ner.Instrument.InstrumentBlockReferent tail = this.Tail.RegisterAsInstrument(ad, this);
                if (tail != null)
                    res.AddSlot("CHILD", tail, false, 0);
            }
            // This referent is added after all of its descendants, so in ad.Referents it follows
            // them, unlike in Register.
            res.AddOccurenceOfRefTok(new ReferentToken(res, BeginToken, EndToken, null));
            ad.Referents.Add(res);
            return res;
        }
    }
}
