using System;
using System.Collections.Generic;
using Dratalix.Unitext;

namespace Dratalix.Goods
{
    /// <summary>
    /// Сервис выделения товарных позиций
    /// </summary>
    public static class GoodService
    {
        /// <summary>
        /// Наборы позиций из таблиц документа
        /// </summary>
        public static List<GoodPositionsSet> CreatePositions(UnitextDocument doc, AtomsCash cash, AtomsCash globalCash, bool flag1, bool flag2, bool ignoreAtomsInChars)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Согласовать наборы позиций (номера, итоговые суммы)
        /// </summary>
        public static void CorrectPositions(List<GoodPositionsSet> sets)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Процент НДС, при котором одна сумма получается из другой (0, если такого нет)
        /// </summary>
        public static double CalcNdsPercent(double val1, double val2)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Разобрать текст элемента позиции в атомы
        /// </summary>
        public static void ProcessRecord(GoodItem rec, AtomsCash cash, AtomsCash globalCash, string baseNoun)
        {
            Internal.RecordHelper.Process(rec, cash, globalCash, baseNoun);
        }
    }
}
