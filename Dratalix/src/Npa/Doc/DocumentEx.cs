/*
 * Extends Document with the search pseudotext, the Unitext structure, the original body, the
 * DocPart structure and the change groups, and packs them into one binary blob. SerializeToBin
 * writes length-prefixed blocks in a fixed order, and DeseralizeBin reads them back in that same
 * order, so the two methods must change together. After reading, each DocPart whose ExtAnchor
 * matches a Unitext item Id is linked to that item in both directions. Fields of a DocCreateResult
 * are appended only when a result object is passed, and they are read back only if bytes remain
 * after the structure block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dratalix.Unitext;
using Dratalix.Util;

namespace Dratalix.Npa.Doc
{
    /// <summary>
    /// Расширенный вариант документа, полученного обработкой DocumentEx (содержит дополнительные сериализации)
    /// </summary>
    public class DocumentEx : Document
    {
        public DocumentEx() : base(null)
        {
        }

        /// <summary>
        /// Это псевдотекст для поиска, полученный из UnitextDocument - с его помощью определяется диапазон для выделения DocPart в тексте
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Unitexr-структура документа
        /// </summary>
        public UnitextDocument UDoc { get; set; }

        /// <summary>
        /// Оригинальное тело документа, если есть
        /// </summary>
        public byte[] Body { get; set; }

        /// <summary>
        /// Результат разметки блоков из Texts в компоннованную структуру с DocPart и DocChanges
        /// </summary>
        public DocPart Structure  { get; set; }

        /// <summary>
        /// Created once and exposed through a getter-only property, so Changes is never null,
        /// though callers can still add to or clear it.
        /// </summary>
        List<Dratalix.Npa.DocChange.DocChanges> m_Changes = new List<Dratalix.Npa.DocChange.DocChanges>();
        /// <summary>
        /// Изменения
        /// </summary>
        public List<Dratalix.Npa.DocChange.DocChanges> Changes { get { return m_Changes;  } }

        public string EngineVersion;

        /// <summary>
        /// Найти изменение по идентификатору
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Dratalix.Npa.DocChange.DocChange FindDocChange(int id)
        {
            // Linear search over every group and every change in it; returns the first change with
            // a matching Id, or null when none matches or the list is empty.
            foreach (Dratalix.Npa.DocChange.DocChanges ch in this.m_Changes)
            {
                foreach (Dratalix.Npa.DocChange.DocChange c in ch.Changes)
                {
                    if (c.Id == id) 
                        return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks the DocPart tree depth-first and sets both links: the part gets the item, and the
        /// item's ExtData points back to the part. Parts with a null ExtAnchor, or with an anchor
        /// not in the dictionary, are left unchanged, but their children are still visited.
        /// </summary>
        void _loadExtAncs(DocPart dp, Dictionary<string, UnitextItem> dic)
        {
            if (dp.ExtAnchor != null && dic.ContainsKey(dp.ExtAnchor))
            {
                dp.UniItem = dic[dp.ExtAnchor];
                dp.UniItem.ExtData = dp;
            }
            foreach (DocPart ch in dp.Children)
                this._loadExtAncs(ch, dic);
        }

        /// <summary>
        /// Сериализовать в бинарный формат
        /// </summary>
        /// <param name="re"></param>
        public byte[] SerializeToBin(DocCreateResult re = null, bool outHtml = true)
        {
            // Block order: Document XML, Text, Body, UDoc bytes, Structure XML, then the optional
            // result fields. Each block is a 4-byte length from BitConverter, in machine byte
            // order, followed by the payload. A length of zero stands for null.
            List<byte> res = new List<byte>();
            _writeString(this.Serialize(), res);
            _writeString(this.Text, res);
            _writeDat(this.Body, res, true);
            // Runs only when both UDoc and Structure exist, and before either of them is
            // serialized.
            if (this.UDoc != null && this.Structure != null)
                Dratalix.Npa.Doc.Internal.DocPartHelper.SetExtAncs(this.Structure);
            // A null UDoc still writes a zero length, so the reader's position stays aligned for
            // the blocks after it.
            if (this.UDoc == null)
                _writeDat(null, res, false);
            else
            {
                // The UDoc block is stored uncompressed; the reader uses zip false for this block
                // to match.
                _writeDat(this.UDoc.Serialize(), res, false);
            }
            if (this.Structure != null)
                _writeString(this.Structure.Serialize(), res);
            else
                _writeString(null, res);
            if (re != null)
            {
                // The flag takes a single byte from BitConverter and has no length prefix; the
                // reader advances by one byte for it.
                res.AddRange(BitConverter.GetBytes(re.IsConsultantPlus));
                _writeString(re.FileName, res);
                // The numbers are stored as decimal text, so 0 is written as "0" and not as an
                // empty block.
                _writeString(re.DocumentNumber.ToString(), res);
                _writeString(re.MaxDocumentNumber.ToString(), res);
                _writeString(re.ErrTag, res);
                _writeString(re.ErrDescription, res);
                _writeString(re.ConsultantName, res);
            }
            return res.ToArray();
        }
        /// <summary>
        /// With zip true, the length written is the length of the compressed data. Strings always
        /// take the default zip true.
        /// </summary>
        void _writeDat(byte[] dat, List<byte> res, bool zip = true)
        {
            if (dat == null)
                res.AddRange(BitConverter.GetBytes(0));
            else
            {
                if (zip) dat = ArchiveHelper.CompressGZip(dat);
                res.AddRange(BitConverter.GetBytes(dat.Length));
                res.AddRange(dat);
            }
        }
        void _writeString(string str, List<byte> res)
        {
            // Null and "" both become a zero-length block, so after a round trip an empty string
            // comes back as null.
            if (string.IsNullOrEmpty(str)) _writeDat(null, res);
            else  _writeDat(Encoding.UTF8.GetBytes(str), res);
        }

        /// <summary>
        /// Десериализовать из бинарного формата
        /// </summary>
        /// <param name="dat"></param>
        /// <param name="re"></param>
        public void DeseralizeBin(byte[] dat, DocCreateResult re=null)
        {
            // The read position is threaded through every helper by ref, so each block starts
            // where the previous one ended.
            int pos = 0;
            string tmp;
            // The base document is filled in only when its block is non-empty.
            if ((tmp = _readStr(dat, ref pos)) != null) 
                this.Deserialize(tmp, false);
            this.Text = _readStr(dat, ref pos);
            this.Body = _readDat(dat, ref pos, true);
            byte[] ur = _readDat(dat, ref pos, false);
            if (ur != null)
            {
                this.UDoc = new UnitextDocument();
                this.UDoc.Deserialize(ur);
            }
            if ((tmp = _readStr(dat, ref pos)) != null)
            {
                this.Structure = new DocPart();
                this.Structure.Deserialize(tmp);
                if (UDoc != null)
                {
                    // The lookup is keyed by item Id. Items with an empty Id are skipped, and when
                    // an Id repeats, the first item in GetAllItems order wins.
                    Dictionary<string, UnitextItem> dic = new Dictionary<string, UnitextItem>();
                    List<UnitextItem> items = new List<UnitextItem>();
                    this.UDoc.GetAllItems(items, 0);
                    foreach (UnitextItem it in items)
                    {
                        if (!string.IsNullOrEmpty(it.Id) && !dic.ContainsKey(it.Id))
                            dic.Add(it.Id, it);
                    }
                    this._loadExtAncs(this.Structure, dic);
                }
            }
            // A blob written without a result ends right after the Structure block, so pos equals
            // dat.Length and re is left untouched.
            if (re != null && pos < dat.Length)
            {
                re.IsConsultantPlus = BitConverter.ToBoolean(dat, pos);
                pos++;
                re.FileName = _readStr(dat, ref pos);
                int dd;
                // A missing string becomes "", which fails TryParse, so DocumentNumber keeps its
                // previous value.
                if (int.TryParse(_readStr(dat, ref pos) ?? "", out dd))
                    re.DocumentNumber = dd;
                if (int.TryParse(_readStr(dat, ref pos) ?? "", out dd))
                    re.MaxDocumentNumber = dd;
                re.ErrTag = _readStr(dat, ref pos);
                re.ErrDescription = _readStr(dat, ref pos);
                re.ConsultantName = _readStr(dat, ref pos);
            }
        }
        /// <summary>
        /// A length of zero or below returns null and consumes only the 4 length bytes. Otherwise
        /// it copies len bytes, advances ind past them and decompresses them when zip is true.
        /// </summary>
        byte[] _readDat(byte[] dat, ref int ind, bool zip = true)
        {
            int len = BitConverter.ToInt32(dat, ind);
            ind += 4;
            if (!(len > 0)) return null;
            byte[] tmp = new byte[len];
            for (int i = 0; i < len; i++, ind++)
            {
                tmp[i] = dat[ind];
            }
            if (zip) tmp = ArchiveHelper.DecompressGZip(tmp);
            return tmp;
        }
        
        /// <summary>
        /// Always uses the default zip true, which matches _writeString.
        /// </summary>
        string _readStr(byte[] dat, ref int ind)
        {
            byte[] tmp = _readDat(dat, ref ind);
            if (tmp == null) return null;
            return Encoding.UTF8.GetString(tmp);
        }
    }
}
