using System;
using System.Collections.Generic;
using System.Xml;

namespace Dratalix.Goods
{
    /// <summary>
    /// Товарная позиция
    /// </summary>
    public class GoodPosition
    {
        /// <summary>
        /// Номер позиции
        /// </summary>
        public string Number;
        /// <summary>
        /// Элементы описания позиции
        /// </summary>
        public List<GoodItem> Items = new List<GoodItem>();

        /// <summary>
        /// Количество (0, если не задано)
        /// </summary>
        public double GetCount()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Цена за единицу (0, если не задана)
        /// </summary>
        public double GetPrice()
        {
            throw new NotImplementedException();
        }

        public void WriteXml(XmlWriter xml)
        {
            throw new NotImplementedException();
        }
    }
}
