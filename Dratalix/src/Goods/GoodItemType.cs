namespace Dratalix.Goods
{
    /// <summary>
    /// Тип элемента (столбца) описания товарной позиции
    /// </summary>
    public enum GoodItemType
    {
        Undefined,
        /// <summary>
        /// Номер позиции
        /// </summary>
        Number,
        /// <summary>
        /// Наименование
        /// </summary>
        Name,
        /// <summary>
        /// Характеристики
        /// </summary>
        Chars,
        /// <summary>
        /// Группа
        /// </summary>
        Group,
        /// <summary>
        /// Модель
        /// </summary>
        Model,
        /// <summary>
        /// Производитель
        /// </summary>
        Manufactor,
        /// <summary>
        /// Код ОКПД
        /// </summary>
        Okpd,
        /// <summary>
        /// ГОСТ
        /// </summary>
        Gost,
        /// <summary>
        /// ТУ
        /// </summary>
        Tu,
        /// <summary>
        /// Упаковка
        /// </summary>
        Packing,
        /// <summary>
        /// Количество
        /// </summary>
        Count,
        /// <summary>
        /// Единица измерения
        /// </summary>
        Unit,
        /// <summary>
        /// Цена (без уточнения)
        /// </summary>
        Price,
        /// <summary>
        /// Цена за единицу
        /// </summary>
        Unitprice,
        /// <summary>
        /// Средняя цена
        /// </summary>
        MiddlePrice,
        /// <summary>
        /// Общая стоимость
        /// </summary>
        Totalprice,
        /// <summary>
        /// НДС
        /// </summary>
        Nds,
    }
}
