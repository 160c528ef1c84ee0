using System;
using System.Collections.Generic;
using System.Text;

namespace Dratalix.Util.Repository
{
    /// <summary>
    /// Таблица хранилища: файл в каталоге хранилища с заданным именем
    /// </summary>
    public class BaseTable
    {
        public BaseTable(IRepository index, string name)
        {
            Index = index;
            Name = name;
        }
        /// <summary>
        /// Хранилище
        /// </summary>
        public IRepository Index;
        /// <summary>
        /// Имя таблицы (имя её файлов)
        /// </summary>
        public string Name;

        /// <summary>
        /// Добавить строку (длина и байты в кодировке enc, по умолчанию UTF-8)
        /// </summary>
        public static void GetBytesForString(List<byte> res, string str, Encoding enc)
        {
            // Int32 length in bytes (-1 for null), then the bytes
            if (str == null)
            {
                res.AddRange(BitConverter.GetBytes(-1));
                return;
            }
            byte[] dat = (enc ?? Encoding.UTF8).GetBytes(str);
            res.AddRange(BitConverter.GetBytes(dat.Length));
            res.AddRange(dat);
        }

        /// <summary>
        /// Прочитать строку, записанную GetBytesForString, сдвигая pos
        /// </summary>
        public static string GetStringForBytes(byte[] dat, ref int pos, bool flag, Encoding enc)
        {
            int len = BitConverter.ToInt32(dat, pos);
            pos += 4;
            if (len < 0)
                return null;
            string res = (enc ?? Encoding.UTF8).GetString(dat, pos, len);
            pos += len;
            return res;
        }
    }
}
