// Stand-in for the text-analysis engine that Dratalix is built on (Dratalix.Unitext: the
// document tree and the file-format readers); not rebuilt here. Only the members that Dratalix and MILENEX.Logic.Core
// call. Text files (UTF-8, else code page 1251; UTF-16 with its mark) and texts become a container
// of plaintext and newline items; other file formats (binary, RTF, HTML, XML) are not read (the
// document comes back with ErrorMessage and no Content).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Dratalix.Unitext
{
    public enum FileFormat { Unknown, Unicode, Xml }

    public enum FileFormatClass { Undefined, Archive }

    /// <summary>Item of the document tree; BeginChar and EndChar are positions in its plain text</summary>
    public class UnitextItem
    {
        public string Id { get; set; }
        public int BeginChar { get; set; }
        public int EndChar { get; set; }
        public UnitextItem Parent { get; set; }
        public object Tag { get; set; }
        /// <summary>Object linked with the item by its user (e.g. a DocPart)</summary>
        public object ExtData { get; set; }

        /// <summary>Items directly inside this one, in text order</summary>
        internal virtual IEnumerable<UnitextItem> Inside => Enumerable.Empty<UnitextItem>();

        /// <summary>Add this item and all the items inside it</summary>
        public virtual void GetAllItems(List<UnitextItem> res, int lev = 0)
        {
            res.Add(this);
            foreach (UnitextItem it in Inside)
                it.GetAllItems(res, lev + 1);
        }

        /// <summary>Append the text of the item; with SetPositions its BeginChar and EndChar become its place in res</summary>
        public virtual void GetPlaintext(StringBuilder res, GetPlaintextParam pars)
        {
            pars = pars ?? new GetPlaintextParam();
            int b = res.Length;
            AppendText(res, pars);
            if (pars.SetPositions)
            {
                BeginChar = b;
                EndChar = res.Length - 1;
            }
        }

        protected virtual void AppendText(StringBuilder res, GetPlaintextParam pars)
        {
            foreach (UnitextItem it in Inside)
                it.GetPlaintext(res, pars);
        }

        public virtual void GetHtml(StringBuilder res, GetHtmlParam pars)
        {
            pars = pars ?? new GetHtmlParam();
            if (!pars.CallBefore(this, res))
                return;
            AppendHtml(res, pars);
            pars.CallAfter(this, res);
        }

        protected virtual void AppendHtml(StringBuilder res, GetHtmlParam pars)
        {
            foreach (UnitextItem it in Inside)
                it.GetHtml(res, pars);
        }

        public string GetPlaintextString(GetPlaintextParam pars = null)
        {
            StringBuilder res = new StringBuilder();
            GetPlaintext(res, pars);
            return res.ToString();
        }

        internal static string Escape(string txt)
        {
            return (txt ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }

    public enum UnitextContainerType
    {
        Undefined,
        Head,
        Name,
        Number,
        Tail,
        Directive,
        Edition,
        Keyword,
        Comment,
        /// <summary>Container of user data (annotation of an analysis)</summary>
        USERDATA,
        /// <summary>Container of a user annotation (autotests)</summary>
        UserAnnotation,
    }

    /// <summary>Sequence of items</summary>
    public class UnitextContainer : UnitextItem
    {
        public List<UnitextItem> Children { get; set; } = new List<UnitextItem>();
        public UnitextContainerType Typ { get; set; }
        public bool IsInline { get; set; }
        public string HtmlStyle { get; set; }
        /// <summary>Key of the user data</summary>
        public string Data { get; set; }
        public object UserData { get; set; }

        internal override IEnumerable<UnitextItem> Inside => Children;

        protected override void AppendHtml(StringBuilder res, GetHtmlParam pars)
        {
            res.Append("<span");
            if (Id != null)
                res.AppendFormat(" id=\"{0}\"", Escape(Id));
            if (HtmlStyle != null)
                res.AppendFormat(" style=\"{0}\"", Escape(HtmlStyle));
            res.Append(">");
            base.AppendHtml(res, pars);
            res.Append("</span>");
        }

        /// <summary>
        /// Split the plaintext child that pos falls inside, so that an item starts at pos; false
        /// when another kind of item lies across pos
        /// </summary>
        internal bool SplitAt(int pos)
        {
            for (int i = 0; i < Children.Count; i++)
            {
                UnitextItem it = Children[i];
                if (it.BeginChar >= pos || it.EndChar < pos)
                    continue;
                UnitextPlaintext pt = it as UnitextPlaintext;
                if (pt == null || pt.Text.Length != pt.EndChar - pt.BeginChar + 1)
                    return false;
                int k = pos - pt.BeginChar;
                Children.Insert(i + 1, new UnitextPlaintext() { Text = pt.Text.Substring(k), Typ = pt.Typ, BeginChar = pos, EndChar = pt.EndChar, Parent = this });
                pt.Text = pt.Text.Substring(0, k);
                pt.EndChar = pos - 1;
                return true;
            }
            return true;
        }
    }

    /// <summary>Whole document: its content tree and the source it was read from</summary>
    public class UnitextDocument : UnitextItem
    {
        public UnitextItem Content { get; set; }
        public List<UnilayPage> Pages { get; set; } = new List<UnilayPage>();
        public string SourceFileName { get; set; }
        public FileFormat SourceFormat { get; set; }
        public string SourceFilePages { get; set; }
        public string ErrorMessage { get; set; }
        public GetHtmlParam DefaultGetHtmlParam { get; set; }

        internal override IEnumerable<UnitextItem> Inside => Content == null ? Enumerable.Empty<UnitextItem>() : new[] { Content };

        public override string ToString() => string.IsNullOrEmpty(SourceFileName) ? "Текст" : Path.GetFileName(SourceFileName);

        public override void GetHtml(StringBuilder res, GetHtmlParam pars) => base.GetHtml(res, pars ?? DefaultGetHtmlParam);

        /// <summary>Give an id to every item that has none</summary>
        public void GenerateIds()
        {
            List<UnitextItem> all = new List<UnitextItem>();
            GetAllItems(all, 0);
            HashSet<string> ids = new HashSet<string>(all.Where(it => it.Id != null).Select(it => it.Id));
            int n = 0;
            foreach (UnitextItem it in all)
            {
                if (it.Id != null || it == this)
                    continue;
                string id;
                do
                    id = "ut" + (++n);
                while (ids.Contains(id));
                it.Id = id;
            }
        }

        /// <summary>Set the Parent of every item</summary>
        public void RefreshParents()
        {
            List<UnitextItem> all = new List<UnitextItem>();
            GetAllItems(all, 0);
            foreach (UnitextItem it in all)
                foreach (UnitextItem ch in it.Inside)
                    ch.Parent = it;
        }

        /// <summary>Deepest container that holds the whole range begin..end</summary>
        static UnitextContainer Host(UnitextItem it, int begin, int end)
        {
            if (it == null || it.BeginChar > begin || it.EndChar < end)
                return null;
            foreach (UnitextItem ch in it.Inside)
            {
                UnitextContainer h = Host(ch, begin, end);
                if (h != null)
                    return h;
            }
            return it as UnitextContainer;
        }

        /// <summary>
        /// Insert the container at its BeginChar..EndChar (positions of plaintext), inside owner when
        /// given: the items of that range become its children. False when the range cuts an item
        /// that is not a plaintext
        /// </summary>
        public bool Implantate(UnitextContainer cnt, string plaintext, UnitextDocblock owner = null)
        {
            UnitextContainer host = Host(owner ?? Content, cnt.BeginChar, cnt.EndChar);
            if (host == null || !host.SplitAt(cnt.BeginChar) || !host.SplitAt(cnt.EndChar + 1))
                return false;
            int i = host.Children.FindIndex(it => it.BeginChar >= cnt.BeginChar);
            int j = host.Children.FindLastIndex(it => it.EndChar <= cnt.EndChar);
            if (i < 0 || j < i)
                return false;
            cnt.Children.AddRange(host.Children.GetRange(i, j + 1 - i));
            host.Children.RemoveRange(i, j + 1 - i);
            host.Children.Insert(i, cnt);
            cnt.Parent = host;
            foreach (UnitextItem it in cnt.Children)
                it.Parent = cnt;
            return true;
        }

        /// <summary>
        /// Insert a block over begin..end: head up to bodyBegin, body from bodyBegin to bodyEnd (none
        /// when nothing is there), tail after it
        /// </summary>
        public UnitextDocblock ImplantateBlock(int begin, int bodyBegin, int bodyEnd, int tailEnd, int end, string plaintext, UnitextDocblock owner)
        {
            UnitextContainer tmp = new UnitextContainer() { BeginChar = begin, EndChar = end };
            if (!Implantate(tmp, plaintext, owner))
                return null;
            UnitextContainer par = tmp.Parent as UnitextContainer;
            UnitextDocblock res = new UnitextDocblock() { BeginChar = begin, EndChar = end, Parent = par };
            par.Children[par.Children.IndexOf(tmp)] = res;
            tmp.SplitAt(bodyBegin);
            tmp.SplitAt(bodyEnd + 1);
            foreach (UnitextItem it in tmp.Children)
            {
                UnitextContainer part;
                if (it.BeginChar < bodyBegin)
                    part = res.Head = res.Head ?? new UnitextContainer() { Typ = UnitextContainerType.Head, BeginChar = it.BeginChar };
                else if (it.BeginChar <= bodyEnd)
                    part = (UnitextContainer)(res.Body = res.Body ?? new UnitextContainer() { BeginChar = it.BeginChar });
                else
                    part = res.Tail = res.Tail ?? new UnitextContainer() { Typ = UnitextContainerType.Tail, BeginChar = it.BeginChar };
                part.Children.Add(it);
                part.EndChar = it.EndChar;
                part.Parent = res;
                it.Parent = part;
            }
            return res;
        }

        /// <summary>Items inside it (for a container, a block or a hyperlink), which take its place when it is removed</summary>
        static IEnumerable<UnitextItem> Inner(UnitextItem it)
        {
            if (it is UnitextDocblock)
                return it.Inside.SelectMany(Inner);
            if (it is UnitextContainer || (it is UnitextHyperlink && !((it as UnitextHyperlink).Content is UnitextContainer)))
                return it.Inside;
            if (it is UnitextHyperlink)
                return ((it as UnitextHyperlink).Content as UnitextContainer).Children;
            return Enumerable.Empty<UnitextItem>();
        }

        /// <summary>Remove the items that match from the containers, putting what is inside them in their place</summary>
        void Unwrap(Func<UnitextItem, bool> match)
        {
            List<UnitextItem> all = new List<UnitextItem>();
            GetAllItems(all, 0);
            foreach (UnitextContainer c in all.OfType<UnitextContainer>())
            {
                for (int i = 0; i < c.Children.Count; i++)
                {
                    UnitextItem it = c.Children[i];
                    if (!match(it))
                        continue;
                    List<UnitextItem> inner = Inner(it).ToList();
                    c.Children.RemoveAt(i);
                    c.Children.InsertRange(i, inner);
                    inner.ForEach(x => x.Parent = c);
                    i--;
                }
            }
        }

        public void RemoveItemById(string id) => Unwrap(it => it.Id == id);

        /// <summary>Remove the items of the type (containers of the container type), keeping what is inside them</summary>
        public void RemoveItems(Type typ, UnitextContainerType contTyp)
        {
            Unwrap(it => typ.IsInstanceOfType(it) && (!(it is UnitextContainer) || (it as UnitextContainer).Typ == contTyp));
        }

        /// <summary>Remove the hyperlinks whose address contains the substring, keeping their content</summary>
        public void RemoveAllHyperlinks(string hrefPart)
        {
            Unwrap(it => it is UnitextHyperlink && ((it as UnitextHyperlink).Href ?? "").Contains(hrefPart));
        }

        public object Clone()
        {
            UnitextDocument res = new UnitextDocument() { DefaultGetHtmlParam = DefaultGetHtmlParam };
            res.Deserialize(Serialize());
            return res;
        }

        /// <summary>The tree with its items' properties (not the objects in Tag, ExtData, UserData)</summary>
        public byte[] Serialize()
        {
            using (MemoryStream mem = new MemoryStream())
            {
                using (BinaryWriter w = new BinaryWriter(mem, Encoding.UTF8, true))
                    Write(w, this);
                return mem.ToArray();
            }
        }

        public void Deserialize(byte[] dat)
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(dat), Encoding.UTF8))
            {
                r.ReadString();
                Read(r, this);
            }
            RefreshParents();
        }

        static IEnumerable<PropertyInfo> Props(Type t)
        {
            return t.GetProperties().Where(p => p.CanWrite && p.Name != "Parent" && p.GetIndexParameters().Length == 0 &&
                (p.PropertyType == typeof(string) || p.PropertyType == typeof(int) || p.PropertyType == typeof(bool) || p.PropertyType.IsEnum ||
                p.PropertyType == typeof(byte[]) || typeof(UnitextItem).IsAssignableFrom(p.PropertyType) || ItemOf(p.PropertyType) != null)).OrderBy(p => p.Name);
        }

        static Type ItemOf(Type list)
        {
            return list.IsGenericType && list.GetGenericTypeDefinition() == typeof(List<>) && typeof(UnitextItem).IsAssignableFrom(list.GetGenericArguments()[0]) ? list.GetGenericArguments()[0] : null;
        }

        static void Write(BinaryWriter w, UnitextItem it)
        {
            w.Write(it == null ? "" : it.GetType().Name);
            if (it == null)
                return;
            foreach (PropertyInfo p in Props(it.GetType()))
            {
                object v = p.GetValue(it);
                if (p.PropertyType == typeof(int) || p.PropertyType.IsEnum)
                    w.Write(Convert.ToInt32(v));
                else if (p.PropertyType == typeof(bool))
                    w.Write((bool)v);
                else if (p.PropertyType == typeof(string) || p.PropertyType == typeof(byte[]))
                {
                    w.Write(v != null);
                    if (v is string)
                        w.Write((string)v);
                    else if (v != null)
                    {
                        w.Write(((byte[])v).Length);
                        w.Write((byte[])v);
                    }
                }
                else if (ItemOf(p.PropertyType) != null)
                {
                    IList li = (IList)v ?? new List<UnitextItem>();
                    w.Write(li.Count);
                    foreach (UnitextItem ch in li)
                        Write(w, ch);
                }
                else
                    Write(w, (UnitextItem)v);
            }
        }

        static UnitextItem Read(BinaryReader r, UnitextItem it)
        {
            foreach (PropertyInfo p in Props(it.GetType()))
            {
                if (p.PropertyType == typeof(int))
                    p.SetValue(it, r.ReadInt32());
                else if (p.PropertyType.IsEnum)
                    p.SetValue(it, Enum.ToObject(p.PropertyType, r.ReadInt32()));
                else if (p.PropertyType == typeof(bool))
                    p.SetValue(it, r.ReadBoolean());
                else if (p.PropertyType == typeof(string))
                    p.SetValue(it, r.ReadBoolean() ? r.ReadString() : null);
                else if (p.PropertyType == typeof(byte[]))
                    p.SetValue(it, r.ReadBoolean() ? r.ReadBytes(r.ReadInt32()) : null);
                else if (ItemOf(p.PropertyType) != null)
                {
                    IList li = (IList)Activator.CreateInstance(p.PropertyType);
                    for (int n = r.ReadInt32(); n > 0; n--)
                        li.Add(ReadItem(r));
                    p.SetValue(it, li);
                }
                else
                    p.SetValue(it, ReadItem(r));
            }
            return it;
        }

        static UnitextItem ReadItem(BinaryReader r)
        {
            string name = r.ReadString();
            return name.Length == 0 ? null : Read(r, (UnitextItem)Activator.CreateInstance(typeof(UnitextItem).Assembly.GetType("Dratalix.Unitext." + name)));
        }
    }

    public enum UnitextDocblockType { Undefined, Index }

    /// <summary>Structural block: head, body and tail</summary>
    public class UnitextDocblock : UnitextItem
    {
        public UnitextDocblockType Typ { get; set; }
        public string Typname { get; set; }
        public string Number { get; set; }
        public string HtmlTitle { get; set; }
        public string ExtBlockId { get; set; }
        public bool Expired { get; set; }
        public UnitextContainer Head { get; set; }
        public UnitextItem Body { get; set; }
        public UnitextContainer Tail { get; set; }

        internal override IEnumerable<UnitextItem> Inside => new UnitextItem[] { Head, Body, Tail }.Where(it => it != null);

        protected override void AppendHtml(StringBuilder res, GetHtmlParam pars)
        {
            res.AppendFormat("\r\n<div id=\"{0}\">", Escape(Id));
            base.AppendHtml(res, pars);
            res.Append("</div>");
        }
    }

    public enum UnitextPlaintextType { Undefined, Sup }

    /// <summary>Piece of plain text</summary>
    public class UnitextPlaintext : UnitextItem
    {
        public string Text { get; set; }
        public UnitextPlaintextType Typ { get; set; }
        /// <summary>Rectangles of the text on the pages</summary>
        public UnilayRectangle[] Layout { get; set; }

        protected override void AppendText(StringBuilder res, GetPlaintextParam pars) => res.Append(Text);

        protected override void AppendHtml(StringBuilder res, GetHtmlParam pars)
        {
            if (pars.OutBeginEndChars)
                res.AppendFormat("<span bc=\"{0}\" ec=\"{1}\">", BeginChar, EndChar);
            res.Append(Typ == UnitextPlaintextType.Sup ? "<sup>" : "").Append(Escape(Text)).Append(Typ == UnitextPlaintextType.Sup ? "</sup>" : "");
            if (pars.OutBeginEndChars)
                res.Append("</span>");
        }
    }

    public class UnitextNewline : UnitextItem
    {
        public int Count { get; set; }

        protected override void AppendText(StringBuilder res, GetPlaintextParam pars)
        {
            for (int i = 0; i < Count; i++)
                res.Append(pars.NewLine);
        }

        protected override void AppendHtml(StringBuilder res, GetHtmlParam pars)
        {
            for (int i = 0; i < Count; i++)
                res.Append("<BR/>\r\n");
        }
    }

    public class UnitextPagebreak : UnitextItem
    {
        protected override void AppendText(StringBuilder res, GetPlaintextParam pars) => res.Append(pars.PageBreak);

        protected override void AppendHtml(StringBuilder res, GetHtmlParam pars) => res.Append("\r\n<hr/>\r\n");
    }

    public enum UnitextMiscType { Undefined, HorizontalLine }

    public class UnitextMisc : UnitextItem
    {
        public UnitextMiscType Typ { get; set; }
    }

    public class UnitextImage : UnitextItem
    {
        public byte[] Content { get; set; }
    }

    public class UnitextTable : UnitextItem
    {
        public int RowsCount { get; set; }
        public int ColsCount { get; set; }
        /// <summary>The table was read with errors (cells may be misplaced)</summary>
        public bool MayHasError { get; set; }
        public List<UnitextTablecell> Cells { get; set; } = new List<UnitextTablecell>();

        internal override IEnumerable<UnitextItem> Inside => Cells;

        public UnitextTablecell GetCell(int row, int col) => Cells.FirstOrDefault(c => c.RowBegin <= row && row <= c.RowEnd && c.ColBegin <= col && col <= c.ColEnd);
    }

    public class UnitextTablecell : UnitextItem
    {
        public int RowBegin { get; set; }
        public int RowEnd { get; set; }
        public int ColBegin { get; set; }
        public int ColEnd { get; set; }
        public UnitextItem Content { get; set; }

        internal override IEnumerable<UnitextItem> Inside => Content == null ? Enumerable.Empty<UnitextItem>() : new[] { Content };
    }

    public class UnitextList : UnitextItem
    {
        public List<UnitextListitem> Items { get; set; } = new List<UnitextListitem>();

        internal override IEnumerable<UnitextItem> Inside => Items;
    }

    public class UnitextListitem : UnitextItem
    {
        public UnitextItem Content { get; set; }
        public UnitextList Sublist { get; set; }

        internal override IEnumerable<UnitextItem> Inside => new UnitextItem[] { Content, Sublist }.Where(it => it != null);
    }

    public class UnitextFootnote : UnitextItem
    {
        public UnitextItem Content { get; set; }
        public string CustomMark { get; set; }
        public string HtmlTitle { get; set; }
        public string DocBlockId { get; set; }

        internal override IEnumerable<UnitextItem> Inside => Content == null ? Enumerable.Empty<UnitextItem>() : new[] { Content };
    }

    public class UnitextHyperlink : UnitextItem
    {
        public string Href { get; set; }
        public UnitextItem Content { get; set; }

        internal override IEnumerable<UnitextItem> Inside => Content == null ? Enumerable.Empty<UnitextItem>() : new[] { Content };

        protected override void AppendHtml(StringBuilder res, GetHtmlParam pars)
        {
            res.AppendFormat("<a href=\"{0}\">", Escape(Href));
            base.AppendHtml(res, pars);
            res.Append("</a>");
        }
    }

    /// <summary>Comment mark; a range is marked by a start and an end mark naming each other by TwinId</summary>
    public class UnitextComment : UnitextItem
    {
        public string Text { get; set; }
        public string TwinId { get; set; }
        public bool IsEndOfComment { get; set; }
    }

    /// <summary>Page of a document read with its layout</summary>
    public class UnilayPage
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int TopNumber { get; set; }
        public int BottomNumber { get; set; }
        public object Tag { get; set; }
    }

    public class UnilayRectangle
    {
        public UnilayPage Page { get; set; }
    }

    public class GetPlaintextParam
    {
        public string NewLine { get; set; } = "\r\n";
        public string PageBreak { get; set; } = "\r\n";
        public bool SetPositions { get; set; } = true;
    }

    public enum GetHtmlParamFootnoteOutType { Undefined, InTooltip }

    /// <summary>Parameters and hooks of HTML generation</summary>
    public class GetHtmlParam
    {
        public object Tag { get; set; }
        public bool OutStyles { get; set; }
        /// <summary>Plain text goes out in spans with its positions (attributes bc and ec)</summary>
        public bool OutBeginEndChars { get; set; }
        public int MaxImageSize { get; set; }
        public GetHtmlParamFootnoteOutType Footnotes { get; set; }

        /// <summary>
        /// Called before an item is written; false means the hook wrote it itself and the default
        /// output (and CallAfter) is skipped
        /// </summary>
        public virtual bool CallBefore(UnitextItem it, StringBuilder res) => true;

        /// <summary>Called after an item is written</summary>
        public virtual void CallAfter(UnitextItem it, StringBuilder res) { }
    }

    public class CorrectDocumentParam
    {
        public bool ChooseAll { get; set; }
        public bool ReplaceNbspBySpace { get; set; }
    }

    public class CreateDocumentParam
    {
        public bool OnlyForPureText { get; set; }
        public bool DontGenerateItemsId { get; set; }
        public bool IgnoreWord6 { get; set; }
        public CorrectDocumentParam CorrectParams { get; set; }
    }

    /// <summary>Reading of documents into the tree: only plain text is read</summary>
    public static class UnitextService
    {
        /// <summary>
        /// Document of a text file (UTF-8, or code page 1251 when the bytes are not UTF-8); any
        /// other content gives a document with ErrorMessage and no Content
        /// </summary>
        public static UnitextDocument CreateDocument(string fileName, byte[] content, CreateDocumentParam pars)
        {
            if (content == null && fileName != null)
                content = File.ReadAllBytes(fileName);
            string text = DecodeText(content ?? new byte[0]);
            if (text == null)
                return new UnitextDocument() { SourceFileName = fileName, ErrorMessage = "Формат файла не поддерживается: читаются только текстовые файлы" };
            if (pars?.CorrectParams != null && pars.CorrectParams.ReplaceNbspBySpace)
                text = text.Replace('\u00A0', ' ');
            UnitextDocument res = CreateDocumentFromText(text);
            res.SourceFileName = fileName;
            if (pars == null || !pars.DontGenerateItemsId)
                res.GenerateIds();
            return res;
        }

        /// <summary>
        /// Text of the content (UTF-16 with its mark, UTF-8, else code page 1251), or null for
        /// binary content or a text in another format (RTF, HTML, XML)
        /// </summary>
        static string DecodeText(byte[] content)
        {
            bool utf16 = content.Length >= 2 && ((content[0] == 0xFF && content[1] == 0xFE) || (content[0] == 0xFE && content[1] == 0xFF));
            if (!utf16 && content.Any(b => b < 0x20 && b != '\t' && b != '\n' && b != '\r' && b != '\f'))
                return null;
            string res = Dratalix.Util.TextHelper.ReadStringFromBytes(content, false);
            string start = res.TrimStart().ToLower();
            return start.StartsWith("{\\rtf") || start.StartsWith("<?xml") || start.StartsWith("<html") || start.StartsWith("<!doctype") ? null : res;
        }

        /// <summary>
        /// Document of the text: a container of plaintext, newline (a run of line breaks) and page
        /// break items at their places in the text
        /// </summary>
        public static UnitextDocument CreateDocumentFromText(string text)
        {
            text = text ?? "";
            UnitextContainer cnt = new UnitextContainer() { BeginChar = 0, EndChar = text.Length - 1 };
            for (int i = 0, j; i < text.Length; i = j)
            {
                UnitextItem it;
                if (text[i] == '\f')
                {
                    j = i + 1;
                    it = new UnitextPagebreak();
                }
                else if (text[i] == '\r' || text[i] == '\n')
                {
                    int cou = 0;
                    for (j = i; j < text.Length && (text[j] == '\r' || text[j] == '\n'); cou++)
                        j += (text[j] == '\r' && j + 1 < text.Length && text[j + 1] == '\n') ? 2 : 1;
                    it = new UnitextNewline() { Count = cou };
                }
                else
                {
                    j = text.IndexOfAny(new char[] { '\r', '\n', '\f' }, i);
                    if (j < 0)
                        j = text.Length;
                    it = new UnitextPlaintext() { Text = text.Substring(i, j - i) };
                }
                it.BeginChar = i;
                it.EndChar = j - 1;
                it.Parent = cnt;
                cnt.Children.Add(it);
            }
            UnitextDocument res = new UnitextDocument() { Content = cnt, SourceFormat = FileFormat.Unicode, EndChar = text.Length - 1 };
            cnt.Parent = res;
            return res;
        }
    }
}

namespace Dratalix.Unitext.Internal.Html
{
    /// <summary>MHT (MIME html) helpers: the strings pass unchanged, not decoded (quotes and ';' trimmed)</summary>
    public static class MhtHelper
    {
        public static string _corrString(string str) => str?.Trim('"', '\'', ';');
        public static string _encodeString(string str) => str;
    }

    /// <summary>Part of an e-mail (MIME) message</summary>
    public class EmlPart
    {
        public string StringData { get; set; }
        /// <summary>Position of StringData in the parsed text</summary>
        public int StringDataPos { get; set; }

        /// <summary>
        /// Read the part at pos: its boundary line ("--..."), when it opens with one, and its headers
        /// up to the blank line are passed over; the body runs to the line break before the next
        /// line of the same boundary, else to the end of the text, and pos moves to that line (or
        /// the end). The body is not decoded. Null when no blank line ends the headers.
        /// </summary>
        public static EmlPart TryParse(string text, ref int pos)
        {
            string boundary = null;
            int i = pos;
            for (bool first = true; ; first = false)
            {
                int eol = text.IndexOf('\n', i);
                if (eol < 0)
                    return null;
                string line = text.Substring(i, eol - i).TrimEnd('\r');
                i = eol + 1;
                if (first && line.StartsWith("--"))
                    boundary = line;
                else if (line.Length == 0)
                    break;
            }
            int next = boundary == null ? -1 : text.IndexOf("\n" + boundary, i - 1);
            int end = next < 0 ? text.Length : (next > i && text[next - 1] == '\r' ? next - 1 : next);
            pos = next < 0 ? text.Length : next + 1;
            return new EmlPart() { StringData = text.Substring(i, Math.Max(end - i, 0)), StringDataPos = i };
        }
    }
}
