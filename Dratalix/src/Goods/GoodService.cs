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
        /// Наборы позиций из таблиц документа (вложенные в другие таблицы не смотрятся): по набору на
        /// каждую таблицу товаров (GoodTable, flag2 - только с опознанными столбцами), элементы позиций
        /// разобраны в атомы (кроме характеристик при ignoreAtomsInChars)
        /// </summary>
        public static List<GoodPositionsSet> CreatePositions(UnitextDocument doc, AtomsCash cash, AtomsCash globalCash, bool flag1, bool flag2, bool ignoreAtomsInChars)
        {
            List<GoodPositionsSet> res = new List<GoodPositionsSet>();
            List<UnitextItem> all = new List<UnitextItem>();
            doc.GetAllItems(all, 0);
            foreach (UnitextItem it in all)
            {
                UnitextTable tab = it as UnitextTable;
                if (tab == null)
                    continue;
                bool inTab = false;
                for (UnitextItem p = tab.Parent; p != null; p = p.Parent)
                {
                    if (p is UnitextTable)
                        inTab = true;
                }
                if (inTab)
                    continue;
                GoodTable gt = GoodTable.Create(tab, flag2);
                GoodPositionsSet set = (gt == null ? null : gt.CreateSet());
                if (set == null)
                    continue;
                foreach (GoodPosition pos in set.Positions)
                {
                    foreach (GoodItem gi in pos.Items)
                    {
                        if (ignoreAtomsInChars && gi.Typ == GoodItemType.Chars)
                            continue;
                        ProcessRecord(gi, cash, globalCash, null);
                    }
                }
                set.TotalPrice = _calcTotal(set);
                res.Add(set);
            }
            return res;
        }

        /// <summary>
        /// Сумма цена * количество по позициям, округлённая до копеек
        /// </summary>
        static double _calcTotal(GoodPositionsSet set)
        {
            double tot = 0;
            foreach (GoodPosition p in set.Positions)
            {
                double pr = p.GetPrice();
                double cnt = p.GetCount();
                if (pr > 0 && cnt > 0)
                    tot += pr * cnt;
            }
            return Math.Round(tot, 2);
        }

        /// <summary>
        /// Согласовать наборы позиций: позициям без номера - номер по порядку в наборе, набору без
        /// общей стоимости - сумма по позициям
        /// </summary>
        public static void CorrectPositions(List<GoodPositionsSet> sets)
        {
            foreach (GoodPositionsSet set in sets)
            {
                for (int i = 0; i < set.Positions.Count; i++)
                {
                    if (string.IsNullOrEmpty(set.Positions[i].Number))
                        set.Positions[i].Number = (i + 1).ToString();
                }
                if (set.TotalPrice <= 0)
                    set.TotalPrice = _calcTotal(set);
            }
        }

        /// <summary>
        /// Процент НДС, при котором сумма val2 получается из суммы val1 (0, если val2 не больше val1):
        /// 100 и 120 - 20
        /// </summary>
        public static double CalcNdsPercent(double val1, double val2)
        {
            if (val1 <= 0 || val2 <= val1)
                return 0;
            return Math.Round(((val2 - val1) * 100) / val1, 2);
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
