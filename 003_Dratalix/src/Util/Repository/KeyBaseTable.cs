using System;
using System.Collections.Generic;

namespace Dratalix.Util.Repository
{
    /// <summary>
    /// Таблица записей переменной длины по целочисленным ключам (с 1)
    /// </summary>
    public class KeyBaseTable : BaseTable
    {
        public KeyBaseTable(IRepository index, string name, object options) : base(index, name)
        {
        }

        public void Open(bool readOnly, int flags = 0)
        {
            throw new NotImplementedException();
        }

        public void _Close()
        {
            throw new NotImplementedException();
        }

        public void Flush()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Максимальный записанный ключ (0, если записей нет)
        /// </summary>
        public int GetMaxKey()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Данные по ключу (null, если записи нет)
        /// </summary>
        public byte[] ReadKeyData(int key, int maxLen = 0)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Данные по ключам из диапазона [key1, key2)
        /// </summary>
        public Dictionary<int, byte[]> ReadKeysData(int key1, int key2)
        {
            throw new NotImplementedException();
        }

        public void WriteKeyData(int key, byte[] data)
        {
            throw new NotImplementedException();
        }

        public void RemoveKeyData(int key)
        {
            throw new NotImplementedException();
        }
    }
}
