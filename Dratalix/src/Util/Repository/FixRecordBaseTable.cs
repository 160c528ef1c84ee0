using System;
using System.Collections.Generic;
using System.IO;

namespace Dratalix.Util.Repository
{
    /// <summary>
    /// Таблица записей фиксированной длины с нулевой (служебной) записью индекса.
    /// Файл Name.dat в каталоге хранилища: записи по RecordSize байт, запись 0 - служебная
    /// (Int32 длина, затем данные); каждая операция открывает и закрывает файл.
    /// </summary>
    public class FixRecordBaseTable : BaseTable
    {
        public FixRecordBaseTable(IRepository index, string name) : base(index, name)
        {
        }

        const int RecordSize = 16;

        string FileName
        {
            get { return Path.Combine(Index.BaseDir, Name + ".dat"); }
        }

        /// <summary>
        /// Записи пишутся в файл сразу, накопленных изменений нет
        /// </summary>
        public void Flush()
        {
        }

        /// <summary>
        /// Служебная запись (null, если её нет)
        /// </summary>
        protected byte[] _readIndex0()
        {
            if (!File.Exists(FileName))
                return null;
            byte[] rec = FileHelper.LoadDataFromFile(FileName, RecordSize);
            if (rec.Length < RecordSize)
                return null;
            int len = BitConverter.ToInt32(rec, 0);
            if (len <= 0)
                return null;
            byte[] res = new byte[len];
            Array.Copy(rec, 4, res, 0, len);
            return res;
        }

        protected void _writeIndex0(byte[] dat)
        {
            if (dat.Length > RecordSize - 4)
                throw new ArgumentException(string.Format("Service record of table {0} is longer than {1} bytes", Name, RecordSize - 4));
            byte[] rec = new byte[RecordSize];
            BitConverter.GetBytes(dat.Length).CopyTo(rec, 0);
            dat.CopyTo(rec, 4);
            using (FileStream fs = new FileStream(FileName, FileMode.OpenOrCreate, FileAccess.Write))
                fs.Write(rec, 0, rec.Length);
        }

        /// <summary>
        /// Сдвинуть все записи (кроме служебной) на delta позиций: при delta > 0 в начало
        /// вставляются пустые записи, при delta &lt; 0 первые записи пропадают
        /// </summary>
        protected void _shiftIndex(int delta)
        {
            if (delta == 0 || !File.Exists(FileName))
                return;
            byte[] all = FileHelper.LoadDataFromFile(FileName, 0);
            if (all.Length <= RecordSize)
                return;
            int recs = (all.Length - RecordSize) / RecordSize;
            int newRecs = Math.Max(recs + delta, 0);
            byte[] res = new byte[RecordSize * (newRecs + 1)];
            Array.Copy(all, 0, res, 0, RecordSize);
            for (int i = 0; i < recs; i++)
            {
                if (i + delta >= 0)
                    Array.Copy(all, RecordSize * (i + 1), res, RecordSize * (i + delta + 1), RecordSize);
            }
            File.WriteAllBytes(FileName, res);
        }

        /// <summary>
        /// Добавить дату (Int16 год, байт месяц, байт день)
        /// </summary>
        protected void GetBytesForDate(List<byte> res, DateTime dt)
        {
            res.AddRange(BitConverter.GetBytes((short)dt.Year));
            res.Add((byte)dt.Month);
            res.Add((byte)dt.Day);
        }

        /// <summary>
        /// Прочитать дату, записанную GetBytesForDate, сдвигая pos (null при нулевом годе)
        /// </summary>
        protected DateTime? ToDate(byte[] dat, ref int pos)
        {
            if (pos + 4 > dat.Length)
                return null;
            int year = BitConverter.ToInt16(dat, pos);
            int month = dat[pos + 2];
            int day = dat[pos + 3];
            pos += 4;
            if (year <= 0)
                return null;
            return new DateTime(year, month, day);
        }
    }
}
