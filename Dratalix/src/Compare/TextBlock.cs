/*
 * Represents a logical block of a document as a list of text items with a type, title and page
 * range, and converts lists of blocks to a compact compressed byte form and back. Serialize writes
 * a shared string table, then each block's header and items, with item fields packed as
 * variable-length integers by _outInt. Deserialize reads the same layout with _getInt and resolves
 * word and termin Ids through the containers it is given. CreateAnnotation derives a short summary
 * from the block's plain text using one keyword processor shared by all blocks.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Dratalix.Ner;
using Dratalix.Ner.Core;

namespace Dratalix.Compare
{
    /// <summary>
    /// Логический блок текста в документе
    /// </summary>
    public class TextBlock
    {
        public TextBlock(Document doc)
        {
            Owner = doc;
        }

        public Document Owner;

        /// <summary>
        /// Название (если обнаружено)
        /// </summary>
        public string Title;

        /// <summary>
        /// Тип 
        /// </summary>
        public TextBlockType Typ = TextBlockType.Undefined;

        /// <summary>
        /// Shows at most the first 200 characters of the source text between Begin1 and End but
        /// reports its full length; without both tokens in order only the type and title are shown.
        /// </summary>
        public override string ToString()
        {
            if (Begin1 != null && End != null && Begin1.EndChar <= End.EndChar) 
            {
                string txt = new MetaToken(Begin1, End, null).GetSourceText();
                int len = txt.Length;
                if (txt.Length > 200) 
                    txt = txt.Substring(0, 200) + "...";
                return string.Format("{0} {1} [{2} chars] {3}", Typ, Title ?? "", len, txt);
            }
            return string.Format("{0} {1}", Typ, Title ?? "");
        }

        public List<TextItem> Items = new List<TextItem>();

        public SemVector Vector = new SemVector();

        /// <summary>
        /// Номер блока
        /// </summary>
        public int Id
        {
            // 1-based position in the owner's Blocks list, or 0 when the block is not in it.
            get
            {
                int i = Owner.Blocks.IndexOf(this);
                if (i < 0) 
                    return 0;
                return i + 1;
            }
        }

        internal int PlainTextPos
        {
            // Plain-text offset of the first item, or 0 for an empty block.
            get { return (Items.Count == 0 ? 0 : Items[0].PlainTextPos); }
        }
        
        /// <summary>
        /// Признак, что блок игнорируется при обработке (ТРИЗ, термины и пр.)
        /// </summary>
        public bool IsIgnored
        {
            // True for Undefined, Literature and Index blocks and false for every other type.
            get { return !(Typ != TextBlockType.Undefined && Typ != TextBlockType.Literature) || Typ == TextBlockType.Index; }
        }

        int m_Page = 0;
        public int PageBegin
        {
            // The stored page is used only while the block has no items; otherwise the first
            // item's page wins, so the setter has no visible effect on a non-empty block.
            get
            {
                if (Items.Count == 0) 
                    return m_Page;
                return Items[0].Page;
            }
            set
            {
                m_Page = value;
            }
        }
        public int PageEnd
        {
            get
            {
                if (Items.Count == 0) 
                    return m_Page;
                return Items[Items.Count - 1].Page;
            }
        }

        /// <summary>
        /// Сериализовать список логических блоков
        /// </summary>
        /// <param name="blocks"></param>
        /// <returns></returns>
        public static byte[] Serialize(List<TextBlock> blocks)
        {
            // Maps each distinct Term and Normal string to a 1-based index into the string table;
            // index 0 is left for a missing Normal.
            Dictionary<string, int> dic = new Dictionary<string, int>();
            // Only an estimate for the initial buffer capacity; the list grows as needed.
            int len = blocks.Count * 100;
            foreach (TextBlock b in blocks)
            {
                len += b.Items.Count * 20;
            }
            List<byte> res = new List<byte>((int)(len * 0.1));
            foreach (TextBlock b in blocks)
            {
                // Block header: 2-byte type, 4-byte zero, 4-byte start page, the title string,
                // then the 4-byte item count, read back by Deserialize in the same order.
                res.AddRange(BitConverter.GetBytes((Int16)b.Typ));
                res.AddRange(BitConverter.GetBytes(0));
                res.AddRange(BitConverter.GetBytes(b.PageBegin));
                Dratalix.Util.Repository.BaseTable.GetBytesForString(res, b.Title, null);
                res.AddRange(BitConverter.GetBytes(b.Items.Count));
                // Item pages are written relative to this running page, so only a page increase
                // adds bits to an item.
                int prevPage = b.PageBegin;
                foreach (TextItem ti in b.Items)
                {
                    // Before must fit in bits 0-1. Bit 8 marks a citation, and 0x10 marks a page
                    // greater than the last one marked; the bits from 0x20 up hold how many pages
                    // more than one it is ahead.
                    int val = (int)ti.Before;
                    if (ti.IsCitation) 
                        val |= 8;
                    // With prevPage 3 and an item on page 5, val gets 0x10 | (1 << 5) = 0x30, and
                    // Deserialize adds 1 + (0x30 >> 5) = 2 to reach page 5. Items on page 0 or on
                    // an earlier or equal page get no page bits and take the running page when
                    // read.
                    if (ti.Page > 0 && ti.Page > prevPage) 
                    {
                        val |= 0x10 | ((ti.Page - prevPage - 1) << 5);
                        prevPage = ti.Page;
                    }
                    _outInt(res, val);
                    // A null Term is stored as the empty string, so every item gets a non-zero
                    // term index.
                    if (!dic.TryGetValue((ti.Term ?? ""), out val)) 
                    {
                        val = (dic.Count + 1);
                        dic.Add((ti.Term ?? ""), val);
                    }
                    _outInt(res, val);
                    val = 0;
                    if (ti.Normal != null) 
                    {
                        if (!dic.TryGetValue(ti.Normal, out val)) 
                        {
                            val = (dic.Count + 1);
                            dic.Add(ti.Normal, val);
                        }
                    }
                    _outInt(res, val);
                    // Words and termins are written by canonical Id, or 0 when absent.
                    val = (ti.Word == null ? 0 : (int)ti.Word.LastReal.Id);
                    _outInt(res, val);
                    val = (ti.Termin == null ? 0 : (int)ti.Termin.LastReal.Id);
                    _outInt(res, val);
                }
            }
            // The string table can only be written after all items have been seen; it goes ahead
            // of the block data so the reader has it before any index.
            len = 0;
            foreach (string s in dic.Keys)
            {
                len += s.Length;
            }
            len *= 3;
            List<byte> res0 = new List<byte>(len + res.Count);
            res0.AddRange(BitConverter.GetBytes(dic.Count));
            // The reader maps the i-th string read to index i + 1, so the key order here has to
            // match the order in which indexes were assigned.
            foreach (string s in dic.Keys)
            {
                Dratalix.Util.Repository.BaseTable.GetBytesForString(res0, s, null);
            }
            res0.AddRange(res);
            byte[] res1 = res0.ToArray();
            // The whole buffer is GZip-compressed; Deserialize decompresses it first.
            res1 = Dratalix.Util.ArchiveHelper.CompressGZip(res1);
            return res1;
        }

        /// <summary>
        /// Writes a non-negative value in 1 to 5 bytes, with the leading bits of the first byte
        /// giving the length: 0 for one byte up to 0x7F, 10 for two up to 0x3FFF, 110 for three up
        /// to 0x1FFFFF, 1110 for four up to 0xFFFFFFF, and 0xF0 followed by four full bytes beyond
        /// that. For example 300 (0x12C) becomes 0x81 0x2C.
        /// </summary>
        static void _outInt(List<byte> res, int val)
        {
            if (val <= 0x7F) 
                res.Add((byte)val);
            else if (val <= 0x3FFF) 
            {
                res.Add((byte)(0x80 | (val >> 8)));
                res.Add((byte)(val));
            }
            else if (val <= 0x1FFFFF) 
            {
                res.Add((byte)(0xC0 | (val >> 16)));
                res.Add((byte)(val >> 8));
                res.Add((byte)val);
            }
            else if (val <= 0xFFFFFFF) 
            {
                res.Add((byte)(0xE0 | (val >> 24)));
                res.Add((byte)(val >> 16));
                res.Add((byte)(val >> 8));
                res.Add((byte)val);
            }
            else 
            {
                res.Add(0xF0);
                res.Add((byte)(val >> 24));
                res.Add((byte)(val >> 16));
                res.Add((byte)(val >> 8));
                res.Add((byte)val);
            }
        }

        /// <summary>
        /// Reads one value written by _outInt at ind and advances ind past it; a first byte of 0xF8
        /// or above is consumed and yields 0.
        /// </summary>
        static int _getInt(byte[] data, ref int ind)
        {
            byte b = data[ind++];
            if ((b & 0x80) == 0) 
                return (int)b;
            else if ((b & 0xC0) == 0x80) 
            {
                int v = (b & 0x3F);
                v <<= 8;
                v |= (int)data[ind++];
                return v;
            }
            else if ((b & 0xE0) == 0xC0) 
            {
                int v = (b & 0x1F);
                v <<= 8;
                v |= (int)data[ind++];
                v <<= 8;
                v |= (int)data[ind++];
                return v;
            }
            else if ((b & 0xF0) == 0xE0) 
            {
                int v = (b & 0xF);
                v <<= 8;
                v |= (int)data[ind++];
                v <<= 8;
                v |= (int)data[ind++];
                v <<= 8;
                v |= (int)data[ind++];
                return v;
            }
            else if ((b & 0xF8) == 0xF0) 
            {
                int v = 0;
                v |= (int)data[ind++];
                v <<= 8;
                v |= (int)data[ind++];
                v <<= 8;
                v |= (int)data[ind++];
                v <<= 8;
                v |= (int)data[ind++];
                return v;
            }
            return 0;
        }

        /// <summary>
        /// Десериализовать список логических блоков
        /// </summary>
        /// <param name="zip"></param>
        /// <returns></returns>
        public static List<TextBlock> Deserialize(byte[] zip, WordsContainer words, TerminsContainer termins)
        {
            List<TextBlock> res = new List<TextBlock>();
            byte[] data = Dratalix.Util.ArchiveHelper.DecompressGZip(zip);
            int ind = 0;
            // String table first: a 4-byte count followed by that many strings.
            int len = BitConverter.ToInt32(data, ind);
            ind += 4;
            List<string> dic = new List<string>(len + 1);
            for (int ii = 0; ii < len; ii++) 
            {
                string term = Dratalix.Util.Repository.BaseTable.GetStringForBytes(data, ref ind, false, null);
                dic.Add(term);
            }
            // Blocks follow until the data ends, since no block count is stored.
            while (ind < data.Length) 
            {
                // A deserialized block has no owner and no Begin, Begin1 or End tokens, so
                // ToString shows no text and CreateAnnotation returns false unless an annotation
                // is already set.
                TextBlock bl = new TextBlock(null);
                res.Add(bl);
                Int16 typ = BitConverter.ToInt16(data, ind);
                ind += 2;
                bl.Typ = (TextBlockType)typ;
                // Read only to keep the position aligned with the header layout; its value is not
                // used.
                Int32 resv = BitConverter.ToInt32(data, ind);
                ind += 4;
                // The start page seeds both the stored page and the running page that item offsets
                // are added to.
                int page = (bl.m_Page = BitConverter.ToInt32(data, ind));
                ind += 4;
                bl.Title = Dratalix.Util.Repository.BaseTable.GetStringForBytes(data, ref ind, false, null);
                len = BitConverter.ToInt32(data, ind);
                ind += 4;
                for (; len > 0; len--) 
                {
                    TextItem ti = new TextItem();
                    bl.Items.Add(ti);
                    int val = _getInt(data, ref ind);
                    ti.Before = (WhitespacesBefore)(val & 3);
                    if ((((val & 8))) != 0) 
                        ti.IsCitation = true;
                    if ((((val & 0x10))) != 0) 
                        page += 1 + (val >> 5);
                    ti.Page = page;
                    val = _getInt(data, ref ind);
                    // Indexes are 1-based; 0 or an out-of-range value leaves Term or Normal null.
                    if (val > 0 && val <= dic.Count) 
                        ti.Term = dic[val - 1];
                    val = _getInt(data, ref ind);
                    if (val > 0 && val <= dic.Count) 
                        ti.Normal = dic[val - 1];
                    val = _getInt(data, ref ind);
                    // Ids are resolved through the given containers, which must already hold the
                    // serialized words and termins; the termin container returns the canonical
                    // termin.
                    if (val > 0) 
                        ti.Word = words.Find(val);
                    val = _getInt(data, ref ind);
                    if (val > 0) 
                        ti.Termin = termins.Find(val);
                }
            }
            return res;
        }

        /// <summary>
        /// One processor shared by all blocks, built on the first call and reused with the same
        /// configuration afterwards.
        /// </summary>
        static Dratalix.Ner.Processor m_AnnoProc = null;

        /// <summary>
        /// Создать автоматически аннотацию к этому блоку
        /// </summary>
        /// <param name="maxChars">Максимальная длина аннотации в символах (0 - без ограничения)</param>
        /// <returns>True, если аннотация уже была создана ранее</returns>
        public bool CreateAnnotation(int maxChars = 2000)
        {
            // Returns true without work when an annotation exists, otherwise false whether or not
            // one is made.
            if (AutoAnnotation != null) 
                return true;
            if (Begin1 == null || End == null) 
                return false;
            string txt = GetPlainText();
            if (string.IsNullOrEmpty(txt)) 
                return false;
            // The plain text stays as the annotation if the processor produces no annotation
            // keyword.
            AutoAnnotation = txt;
            AnalysisResult ar;
            if (m_AnnoProc == null) 
            {
                // Every analyzer except the keyword, URI and date ones is switched off, and the
                // keyword analyzer is limited to five annotation sentences through a static
                // member.
                Processor proc = ProcessorService.CreateSpecificProcessor("KEYWORD");
                Dratalix.Ner.Keyword.KeywordAnalyzer.AnnotationMaxSentences = 5;
                foreach (var a in proc.Analyzers)
                {
                    if ((a is Dratalix.Ner.Keyword.KeywordAnalyzer) || (a is Dratalix.Ner.Uri.UriAnalyzer) || (a is Dratalix.Ner.Date.DateAnalyzer))
                        continue;
                    a.IgnoreThisAnalyzer = true;
                }
                m_AnnoProc = proc;
            }
            ar = m_AnnoProc.Process(new SourceOfAnalysis(txt), null, null);
            if (ar != null) 
            {
                foreach (Referent r in ar.Entities)
                {
                    if (r is Dratalix.Ner.Keyword.KeywordReferent) 
                    {
                        if ((r as Dratalix.Ner.Keyword.KeywordReferent).Typ == Dratalix.Ner.Keyword.KeywordType.Annotation) 
                        {
                            Dratalix.Ner.Keyword.KeywordReferent kr = r as Dratalix.Ner.Keyword.KeywordReferent;
                            AutoAnnotation = kr.GetStringValue("VALUE");
                            break;
                        }
                    }
                }
            }
            // With maxChars 2000 and a 2500-character text, the loop scans back from index 2000
            // for the last '.' and keeps the text through it; with no period above index 0 the
            // text is cut to exactly 2000 characters. Index maxChars is in range because the
            // length exceeds it.
            if (maxChars > 0) 
            {
                if (AutoAnnotation.Length > maxChars) 
                {
                    for (int ii = maxChars; ii > 0; ii--) 
                    {
                        if (AutoAnnotation[ii] == '.') 
                        {
                            AutoAnnotation = AutoAnnotation.Substring(0, ii + 1);
                            break;
                        }
                    }
                }
                if (AutoAnnotation.Length > maxChars) 
                    AutoAnnotation = AutoAnnotation.Substring(0, maxChars);
            }
            return false;
        }
        
        /// <summary>
        /// Token span of the block in the analyzed source; Begin1 and End bound the text used by
        /// ToString and are required by CreateAnnotation.
        /// </summary>
        internal Token Begin;
        internal Token Begin1;
        internal Token End;

        public string GetPlainText()
        {
            // Puts a space before a Space item and " \r\n" before a Newline item, nothing for
            // other kinds, and nothing until some text has been appended; items "a" (Space), ","
            // (No) and "b" (Newline) give "a, \r\nb".
            StringBuilder tmp = new StringBuilder();
            foreach (TextItem ti in Items)
            {
                if (tmp.Length > 0) 
                {
                    if (ti.Before == WhitespacesBefore.Space) 
                        tmp.Append(' ');
                    else if (ti.Before == WhitespacesBefore.Newline) 
                        tmp.Append(" \r\n");
                }
                tmp.Append(ti.Term);
            }
            return tmp.ToString();
        }

        public string AutoAnnotation = null;
    }
}
