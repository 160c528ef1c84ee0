/*
 * Stores byte records under positive integer keys in two files that Open keeps open until _Close.
 * The index file has a fixed 12-byte slot per key, giving an Int64 offset and an Int32 length into
 * the data file. A write always appends its data to the end of the data file and then overwrites
 * the key's slot, so rewritten or removed records leave their old bytes behind. WriteKeyData needs
 * Open; with no open files, reads give null and removal does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Dratalix.Util.Repository
{
    /// <summary>
    /// Таблица записей переменной длины по целочисленным ключам (с 1).
    /// Два файла в каталоге хранилища: Name.ind - по 12 байт на ключ (Int64 позиция данных, Int32 длина,
    /// нулевая длина - записи нет), Name.dat - данные записей, новые данные дописываются в конец.
    /// </summary>
    public class KeyBaseTable : BaseTable
    {
        public KeyBaseTable(IRepository index, string name, object options) : base(index, name)
        {
        }

        const int IndexRecordSize = 12;
        FileStream m_Index;
        FileStream m_Data;

        public void Open(bool readOnly, int flags = 0)
        {
            // Closing first lets Open be called again, for example to switch from read-only to
            // writable, without leaving the earlier streams open.
            _Close();
            // Read-only mode needs both files to exist; writable mode creates any that are
            // missing.
            FileMode mode = (readOnly ? FileMode.Open : FileMode.OpenOrCreate);
            FileAccess acc = (readOnly ? FileAccess.Read : FileAccess.ReadWrite);
            // FileShare.Read lets other readers open the files meanwhile, but no second writer.
            m_Index = new FileStream(Path.Combine(Index.BaseDir, Name + ".ind"), mode, acc, FileShare.Read);
            m_Data = new FileStream(Path.Combine(Index.BaseDir, Name + ".dat"), mode, acc, FileShare.Read);
        }

        public void _Close()
        {
            if (m_Index != null)
                m_Index.Dispose();
            if (m_Data != null)
                m_Data.Dispose();
            m_Index = null;
            m_Data = null;
        }

        public void Flush()
        {
            // Flush(true) pushes buffered bytes through to disk; read-only streams are skipped.
            if (m_Index != null && m_Index.CanWrite)
                m_Index.Flush(true);
            if (m_Data != null && m_Data.CanWrite)
                m_Data.Flush(true);
        }

        /// <summary>
        /// Максимальный записанный ключ (0, если записей нет)
        /// </summary>
        public int GetMaxKey()
        {
            if (m_Index == null)
                return 0;
            // This counts slots, including empty ones; integer division drops a trailing partial
            // slot, so a 40-byte index gives 3.
            return (int)(m_Index.Length / IndexRecordSize);
        }

        /// <summary>
        /// Данные по ключу (null, если записи нет); maxLen > 0 - не более maxLen байт
        /// </summary>
        public byte[] ReadKeyData(int key, int maxLen = 0)
        {
            if (key < 1 || key > GetMaxKey())
                return null;
            byte[] rec = new byte[IndexRecordSize];
            m_Index.Position = (long)(key - 1) * IndexRecordSize;
            _read(m_Index, rec);
            long pos = BitConverter.ToInt64(rec, 0);
            int len = BitConverter.ToInt32(rec, 8);
            // Zero length marks a removed key, or one that was skipped over when a higher key was
            // written.
            if (len <= 0)
                return null;
            // maxLen keeps only a prefix: a 100-byte record read with maxLen 16 gives its first 16
            // bytes.
            if (maxLen > 0 && len > maxLen)
                len = maxLen;
            byte[] res = new byte[len];
            m_Data.Position = pos;
            _read(m_Data, res);
            return res;
        }

        static void _read(FileStream fs, byte[] buf)
        {
            // The loop is needed because FileStream.Read may return fewer bytes than asked; a file
            // that ends too soon raises IOException instead of giving partial data.
            for (int pos = 0; pos < buf.Length; )
            {
                int n = fs.Read(buf, pos, buf.Length - pos);
                if (n <= 0)
                    throw new IOException("Unexpected end of file " + fs.Name);
                pos += n;
            }
        }

        /// <summary>
        /// Данные по ключам из диапазона [key1, key2), по возрастанию ключей
        /// </summary>
        public Dictionary<int, byte[]> ReadKeysData(int key1, int key2)
        {
            Dictionary<int, byte[]> res = new Dictionary<int, byte[]>();
            int max = GetMaxKey();
            // Keys below 1 are skipped and the range stops at the largest key, so (0, 5) with max
            // key 3 reads keys 1, 2 and 3.
            for (int k = Math.Max(key1, 1); k < key2 && k <= max; k++)
            {
                byte[] dat = ReadKeyData(k);
                if (dat != null)
                    res.Add(k, dat);
            }
            return res;
        }

        public void WriteKeyData(int key, byte[] data)
        {
            if (key < 1)
                throw new ArgumentException("Key must be positive");
            // Data always goes to the end, even when the key already had data. Null or empty data
            // still writes a slot of length 0, which reads as no record.
            long pos = m_Data.Length;
            if (data != null && data.Length > 0)
            {
                m_Data.Position = pos;
                m_Data.Write(data, 0, data.Length);
            }
            _writeIndex(key, pos, data == null ? 0 : data.Length);
        }

        void _writeIndex(int key, long pos, int len)
        {
            // Keys skipped over stay zero records (no data)
            long offs = (long)(key - 1) * IndexRecordSize;
            // SetLength fills the gap with zero bytes, so skipped keys read as empty: writing key
            // 5 into a 2-slot index grows it to 48 bytes, then writes the slot at offset 48.
            if (m_Index.Length < offs)
                m_Index.SetLength(offs);
            m_Index.Position = offs;
            m_Index.Write(BitConverter.GetBytes(pos), 0, 8);
            m_Index.Write(BitConverter.GetBytes(len), 0, 4);
        }

        public void RemoveKeyData(int key)
        {
            // Only the slot is cleared. The data bytes stay, and GetMaxKey is unchanged even when
            // the last key is removed.
            if (key >= 1 && key <= GetMaxKey())
                _writeIndex(key, 0, 0);
        }
    }
}
