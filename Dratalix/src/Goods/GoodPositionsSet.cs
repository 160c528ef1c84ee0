using System;
using System.Collections.Generic;

namespace Dratalix.Goods
{
    /// <summary>
    /// Набор товарных позиций (из одной таблицы или объединённый)
    /// </summary>
    public class GoodPositionsSet
    {
        /// <summary>
        /// Позиции
        /// </summary>
        public List<GoodPosition> Positions = new List<GoodPosition>();
        /// <summary>
        /// Общая стоимость позиций
        /// </summary>
        public double TotalPrice;
        /// <summary>
        /// Набор может содержать ошибки (таблица распознана неуверенно)
        /// </summary>
        public bool MayBeError;

        /// <summary>
        /// Присоединить позиции других наборов
        /// </summary>
        public void MergeWith(List<GoodPositionsSet> sets)
        {
            foreach (GoodPositionsSet s in sets)
            {
                if (s == this)
                    continue;
                Positions.AddRange(s.Positions);
                TotalPrice += s.TotalPrice;
                if (s.MayBeError)
                    MayBeError = true;
            }
        }
    }
}
