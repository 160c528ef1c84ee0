namespace Dratalix.Compare
{
    /// <summary>
    /// Тип блока текста. Значение записывается в двоичном виде (Int16, TextBlock.Serialize),
    /// поэтому числовые значения менять нельзя.
    /// </summary>
    public enum TextBlockType : short
    {
        /// <summary>
        /// Неопределённый
        /// </summary>
        Undefined = 0,
        /// <summary>
        /// Титульный лист
        /// </summary>
        Titlepage = 1,
        /// <summary>
        /// Оглавление
        /// </summary>
        Index = 2,
        /// <summary>
        /// Введение
        /// </summary>
        Introduction = 3,
        /// <summary>
        /// Глава (основная часть)
        /// </summary>
        Chapter = 4,
        /// <summary>
        /// Заключение
        /// </summary>
        Conclusion = 5,
        /// <summary>
        /// Список литературы
        /// </summary>
        Literature = 6,
        /// <summary>
        /// Приложение
        /// </summary>
        Appendix = 7,
    }
}
