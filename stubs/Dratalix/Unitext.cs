// Stand-in for the text-analysis engine that 003_Dratalix is built on (Dratalix.Unitext: the
// document tree and the file-format readers); not rebuilt here. Only the members that 003 and 007
// call. Members whose bodies throw NotImplementedException are still to be written.
using System;
using System.Collections.Generic;
using System.Text;

namespace Dratalix.Unitext
{
    public enum FileFormat
    {
        Unknown,
        Unicode,
        Xml,
    }

    public enum FileFormatClass
    {
        Undefined,
        Archive,
    }

    /// <summary>
    /// Item of the document tree; BeginChar and EndChar are positions in its plain text
    /// </summary>
    public class UnitextItem
    {
        public string Id { get; set; }
        public int BeginChar { get; set; }
        public int EndChar { get; set; }
        public UnitextItem Parent { get; set; }
        public object Tag { get; set; }
        /// <summary>
        /// Object linked with the item by its user (e.g. a DocPart)
        /// </summary>
        public object ExtData { get; set; }

        /// <summary>
        /// Add this item and all the items inside it
        /// </summary>
        public virtual void GetAllItems(List<UnitextItem> res, int lev = 0) => throw new NotImplementedException();
        public virtual void GetPlaintext(StringBuilder res, GetPlaintextParam pars) => throw new NotImplementedException();
        public virtual void GetHtml(StringBuilder res, GetHtmlParam pars) => throw new NotImplementedException();
        public string GetPlaintextString(GetPlaintextParam pars = null) => throw new NotImplementedException();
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
        /// <summary>
        /// Container of user data (annotation of an analysis)
        /// </summary>
        USERDATA,
        /// <summary>
        /// Container of a user annotation (autotests)
        /// </summary>
        UserAnnotation,
    }

    /// <summary>
    /// Sequence of items
    /// </summary>
    public class UnitextContainer : UnitextItem
    {
        public List<UnitextItem> Children { get; set; } = new List<UnitextItem>();
        public UnitextContainerType Typ { get; set; }
        public bool IsInline { get; set; }
        public string HtmlStyle { get; set; }
        /// <summary>
        /// Key of the user data
        /// </summary>
        public string Data { get; set; }
        public object UserData { get; set; }
    }

    /// <summary>
    /// Whole document: its content tree and the source it was read from
    /// </summary>
    public class UnitextDocument : UnitextItem
    {
        public UnitextItem Content { get; set; }
        public List<UnilayPage> Pages { get; set; } = new List<UnilayPage>();
        public string SourceFileName { get; set; }
        public FileFormat SourceFormat { get; set; }
        public string SourceFilePages { get; set; }
        public string ErrorMessage { get; set; }
        public GetHtmlParam DefaultGetHtmlParam { get; set; }

        public void GenerateIds() => throw new NotImplementedException();
        /// <summary>
        /// Set the Parent of every item
        /// </summary>
        public void RefreshParents() => throw new NotImplementedException();
        /// <summary>
        /// Insert the container at its BeginChar..EndChar (positions of plaintext), inside owner when given
        /// </summary>
        public bool Implantate(UnitextContainer cnt, string plaintext, UnitextDocblock owner = null) => throw new NotImplementedException();
        /// <summary>
        /// Insert a block: head from begin, body from bodyBegin to bodyEnd, tail up to end
        /// </summary>
        public UnitextDocblock ImplantateBlock(int begin, int bodyBegin, int bodyEnd, int tailEnd, int end, string plaintext, UnitextDocblock owner) => throw new NotImplementedException();
        public void RemoveItemById(string id) => throw new NotImplementedException();
        /// <summary>
        /// Remove the items of the type (containers of the container type), keeping what is inside them
        /// </summary>
        public void RemoveItems(Type typ, UnitextContainerType contTyp) => throw new NotImplementedException();
        /// <summary>
        /// Remove the hyperlinks whose address contains the substring, keeping their content
        /// </summary>
        public void RemoveAllHyperlinks(string hrefPart) => throw new NotImplementedException();
        public object Clone() => throw new NotImplementedException();
        public byte[] Serialize() => throw new NotImplementedException();
        public void Deserialize(byte[] dat) => throw new NotImplementedException();
    }

    public enum UnitextDocblockType
    {
        Undefined,
        Index,
    }

    /// <summary>
    /// Structural block: head, body and tail
    /// </summary>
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
    }

    public enum UnitextPlaintextType
    {
        Undefined,
        Sup,
    }

    /// <summary>
    /// Piece of plain text
    /// </summary>
    public class UnitextPlaintext : UnitextItem
    {
        public string Text { get; set; }
        public UnitextPlaintextType Typ { get; set; }
        /// <summary>
        /// Rectangles of the text on the pages
        /// </summary>
        public UnilayRectangle[] Layout { get; set; }
    }

    public class UnitextNewline : UnitextItem
    {
        public int Count { get; set; }
    }

    public class UnitextPagebreak : UnitextItem
    {
    }

    public enum UnitextMiscType
    {
        Undefined,
        HorizontalLine,
    }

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
        /// <summary>
        /// The table was read with errors (cells may be misplaced)
        /// </summary>
        public bool MayHasError { get; set; }

        public UnitextTablecell GetCell(int row, int col) => throw new NotImplementedException();
    }

    public class UnitextTablecell : UnitextItem
    {
        public int RowBegin { get; set; }
        public int RowEnd { get; set; }
        public int ColBegin { get; set; }
        public int ColEnd { get; set; }
        public UnitextItem Content { get; set; }
    }

    public class UnitextList : UnitextItem
    {
        public List<UnitextListitem> Items { get; set; } = new List<UnitextListitem>();
    }

    public class UnitextListitem : UnitextItem
    {
        public UnitextItem Content { get; set; }
        public UnitextList Sublist { get; set; }
    }

    public class UnitextFootnote : UnitextItem
    {
        public UnitextItem Content { get; set; }
        public string CustomMark { get; set; }
        public string HtmlTitle { get; set; }
        public string DocBlockId { get; set; }
    }

    public class UnitextHyperlink : UnitextItem
    {
        public string Href { get; set; }
    }

    /// <summary>
    /// Comment mark; a range is marked by a start and an end mark naming each other by TwinId
    /// </summary>
    public class UnitextComment : UnitextItem
    {
        public string Text { get; set; }
        public string TwinId { get; set; }
        public bool IsEndOfComment { get; set; }
    }

    /// <summary>
    /// Page of a document read with its layout
    /// </summary>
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
        public string NewLine { get; set; }
        public string PageBreak { get; set; }
        public bool SetPositions { get; set; } = true;
    }

    public enum GetHtmlParamFootnoteOutType
    {
        Undefined,
        InTooltip,
    }

    /// <summary>
    /// Parameters and hooks of HTML generation
    /// </summary>
    public class GetHtmlParam
    {
        public object Tag { get; set; }
        public bool OutStyles { get; set; }
        public bool OutBeginEndChars { get; set; }
        public int MaxImageSize { get; set; }
        public GetHtmlParamFootnoteOutType Footnotes { get; set; }

        /// <summary>
        /// Called before an item is written; true means the hook wrote it and the default output is skipped
        /// </summary>
        public virtual bool CallBefore(UnitextItem it, StringBuilder res)
        {
            return false;
        }

        /// <summary>
        /// Called after an item is written
        /// </summary>
        public virtual void CallAfter(UnitextItem it, StringBuilder res)
        {
        }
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

    /// <summary>
    /// Reading of documents of all supported formats into the tree
    /// </summary>
    public static class UnitextService
    {
        public static UnitextDocument CreateDocument(string fileName, byte[] content, CreateDocumentParam pars) => throw new NotImplementedException();
        public static UnitextDocument CreateDocumentFromText(string text) => throw new NotImplementedException();
    }
}

namespace Dratalix.Unitext.Internal.Html
{
    /// <summary>
    /// MHT (MIME html) encoding helpers
    /// </summary>
    public static class MhtHelper
    {
        public static string _corrString(string str) => throw new NotImplementedException();
        public static string _encodeString(string str) => throw new NotImplementedException();
    }

    /// <summary>
    /// Part of an e-mail (MIME) message
    /// </summary>
    public class EmlPart
    {
        public string StringData { get; set; }
        /// <summary>
        /// Position of StringData in the parsed text
        /// </summary>
        public int StringDataPos { get; set; }

        public static EmlPart TryParse(string text, ref int pos) => throw new NotImplementedException();
    }
}
