/*
 * Maps dates to integer keys counted in days from a minimum date that is stored at index 0 of the
 * base table. CalcKey loads that minimum on first use, and outside read-only mode it creates or
 * lowers the minimum. GetDateById reverses the mapping.
 */
using System;
using System.Collections.Generic;

namespace Dratalix.Util.Repository
{
    public class DateIndexTable : FixRecordBaseTable
    {
        public DateIndexTable(IRepository index, String name) : base(index, name)
        {
        }
        /// <summary>
        /// The key is the day offset plus one, so the minimum date maps to 1: with a minimum of
        /// March 1, a dt of March 4 at 15:00 gives 4. In read-only mode it returns -1 when no
        /// minimum exists or dt is earlier.
        /// </summary>
        protected int CalcKey(DateTime dt, bool readOnly)
        {
            if(!m_MinDate.HasValue)
            {
                byte[] res = _readIndex0();
                if(res!=null)
                {
                    int pos = 0;
                    m_MinDate = ToDate(res, ref pos);
                    if(!m_MinDate.HasValue)
                        m_MinDate = new DateTime(2010, 1, 1).AddDays(-1);
                }
            }
            if(!m_MinDate.HasValue)
            {
                if(readOnly)
                    return -1;
                m_MinDate = dt.Date;
                List<byte> li = new List<byte>();
                GetBytesForDate(li, m_MinDate.Value);
                _writeIndex0(li.ToArray());
            }
            else if(m_MinDate.Value>dt.Date)
            {
                if(readOnly)
                    return -1;
                // Pending data is flushed before the gap in days goes to _shiftIndex, because
                // lowering the minimum raises every existing key by that gap.
                Flush();
                TimeSpan t = m_MinDate.Value - dt.Date;
                _shiftIndex((int)t.TotalDays);
                m_MinDate = dt.Date;
                List<byte> li = new List<byte>();
                GetBytesForDate(li, m_MinDate.Value);
                _writeIndex0(li.ToArray());
            }
            TimeSpan ii = dt.Date - m_MinDate.Value;
            return ((int)ii.TotalDays) + 1;
        }
        public DateTime? GetDateById(int id)
        {
            // The read-only call loads a stored minimum without creating one, so an empty table
            // yields null.
            if (!m_MinDate.HasValue)
                CalcKey(DateTime.Now, true);
            if (!m_MinDate.HasValue)
                return null;
            return m_MinDate.Value.AddDays(id - 1);
        }
        /// <summary>
        /// Per table instance, so each table keeps its own stored minimum date.
        /// </summary>
        DateTime? m_MinDate = null;
    }
}
