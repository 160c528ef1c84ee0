using System;
using System.Collections.Generic;

namespace Dratalix.Util.Repository
{
    /// <summary>
    /// Таблица записей фиксированной длины с нулевой (служебной) записью индекса
    /// </summary>
    public class FixRecordBaseTable : BaseTable
    {
        public FixRecordBaseTable(IRepository index, string name) : base(index, name)
        {
        }

        public void Flush()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Служебная запись (null, если её нет)
        /// </summary>
        protected byte[] _readIndex0()
        {
            throw new NotImplementedException();
        }

        protected void _writeIndex0(byte[] dat)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Сдвинуть все записи на delta позиций
        /// </summary>
        protected void _shiftIndex(int delta)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Добавить дату (записываемую GetBytesForDate)
        /// </summary>
        protected void GetBytesForDate(List<byte> res, DateTime dt)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Прочитать дату, записанную GetBytesForDate, сдвигая pos
        /// </summary>
        protected DateTime? ToDate(byte[] dat, ref int pos)
        {
            throw new NotImplementedException();
        }
    }
}
