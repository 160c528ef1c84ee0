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
            throw new NotImplementedException();
        }

        /// <summary>
        /// Прочитать строку, записанную GetBytesForString, сдвигая pos
        /// </summary>
        public static string GetStringForBytes(byte[] dat, ref int pos, bool flag, Encoding enc)
        {
            throw new NotImplementedException();
        }
    }
}
