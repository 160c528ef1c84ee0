using System;
using System.Collections.Generic;

namespace Dratalix.Util.Repository
{
    public class DateIndexTable : FixRecordBaseTable
    {
        public DateIndexTable(IRepository index, String name) : base(index, name)
        {
        }
        protected int CalcKey(DateTime dt, bool readOnly)
        {
            if(!s_MinDate.HasValue)
            {
                byte[] res = _readIndex0();
                if(res!=null)
                {
                    int pos = 0;
                    s_MinDate = ToDate(res, ref pos);
                    if(!s_MinDate.HasValue)
                        s_MinDate = new DateTime(2010, 1, 1).AddDays(-1);
                }
            }
            if(!s_MinDate.HasValue)
            {
                // Read-only callers get -1 and never set or move the minimum.
                if(readOnly)
                    return -1;
                s_MinDate = dt.Date;
                List<byte> li = new List<byte>();
                GetBytesForDate(li, s_MinDate.Value);
                _writeIndex0(li.ToArray());
            }
            else if(s_MinDate.Value>dt.Date)
            {
                if(readOnly)
                    return -1;
                Flush();
                TimeSpan t = s_MinDate.Value - dt.Date;
                // Stored keys move up by the day gap so they stay relative to the new, earlier
                // minimum.
                _shiftIndex((int)t.TotalDays);
                s_MinDate = dt.Date;
                List<byte> li = new List<byte>();
                GetBytesForDate(li, s_MinDate.Value);
                _writeIndex0(li.ToArray());
            }
            TimeSpan ii = dt.Date - s_MinDate.Value;
            // Keys are 1-based, so the minimum date maps to 1. With a minimum of Jan 1 and a date
            // of Jan 5, the key is 5.
            return ((int)ii.TotalDays) + 1;
        }
        public DateTime? GetDateById(int id)
        {
            if (!s_MinDate.HasValue)
                CalcKey(DateTime.Now, true);
            if (!s_MinDate.HasValue)
                return null;
            return s_MinDate.Value.AddDays(id - 1);
        }
        /// <summary>
        /// Per table instance, so each table keeps its own stored minimum date.
        /// </summary>
        DateTime? s_MinDate = null;
    }
}
