/*
 * Holds a file name and its raw bytes, detects the format from the extension and content, and
 * packs both into a length-prefixed binary record with GZip-compressed content; Deserialize reads
 * back what Serialize writes.
 */
using System;
using System.IO;
using System.Text;
using Dratalix.Util;
using Dratalix.Unitext;

namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Файл документа
    /// </summary>
    public class DocumentFile : IBinarySerialized
    {
        /// <summary>
        /// Имя файла
        /// </summary>
        public string FileName;
        /// <summary>
        /// Непосредственно содержимое (UTF8-текст)
        /// </summary>
        public byte[] Content;
        /// <summary>
        /// Текущий формат исходного файла
        /// </summary>
        public FileFormat Format
        {
            get
            {
                // Without a file name the format is Unknown; otherwise both the extension and the
                // bytes go to AnalizeFormat.
                if (this.FileName == null)
                    return FileFormat.Unknown;
                return Dratalix.Util.FileFormatsHelper.AnalizeFormat(Path.GetExtension(this.FileName), this.Content);
            }
        }
        public override string ToString()
        {
            return this.FileName;
        }
        /// <summary>
        /// Сериализация
        /// </summary>
        /// <returns></returns>
        public virtual byte[] Serialize()
        {
            // Layout: a 4-byte name length, the UTF-8 name, a 4-byte compressed length, then the
            // compressed bytes. BitConverter writes the lengths in machine byte order, and a null
            // FileName is stored as an empty name.
            byte[] name = Encoding.UTF8.GetBytes(this.FileName ?? "");
            byte[] res = null;
            using (MemoryStream m = new MemoryStream(this.Content.Length + 8 + name.Length))
            {
                m.Write(BitConverter.GetBytes(name.Length), 0, 4);
                m.Write(name, 0, name.Length);
                byte[] cont = ArchiveHelper.CompressGZip(this.Content);
                m.Write(BitConverter.GetBytes(cont.Length), 0, 4);
                m.Write(cont, 0, cont.Length);
                res = m.ToArray();
            }
            return res;
        }
        /// <summary>
        /// Десериализация
        /// </summary>
        /// <param name="dat"></param>
        public virtual void Deserialize(byte[] dat)
        {
            // Malformed input leaves both fields unchanged. That covers fewer than 10 bytes, a
            // name length that is negative or leaves no room for the second length field, and a
            // content length beyond the remaining bytes. Example: a 5-byte name puts the content
            // length at offset 9 and the data from offset 13.
            if (dat == null || dat.Length < 10)
                return;
            int namelen = BitConverter.ToInt32(dat, 0);
            if (namelen < 0 || namelen > dat.Length - 8)
                return;
            int rawLen = BitConverter.ToInt32(dat, 4 + namelen);
            if (rawLen < 0 || rawLen > dat.Length - 8 - namelen)
                return;
            this.FileName = Encoding.UTF8.GetString(dat, 4, namelen);
            byte[] raw = new byte[rawLen];
            for (int i = 0, j = 8 + namelen; i < raw.Length; i++, j++)
            {
                raw[i] = dat[j];
            }
            this.Content = ArchiveHelper.DecompressGZip(raw);
        }
    }
}
