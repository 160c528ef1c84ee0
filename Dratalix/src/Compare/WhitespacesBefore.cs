namespace Dratalix.Compare
{
    /// <summary>
    /// Пробельные символы перед элементом текста. Хранится в двух младших битах
    /// (TextBlock.Serialize), поэтому значений не больше четырёх.
    /// </summary>
    public enum WhitespacesBefore
    {
        /// <summary>
        /// Нет пробелов (значение по умолчанию TextItem.Before)
        /// </summary>
        No = 0,
        /// <summary>
        /// То же, что No
        /// </summary>
        None = No,
        /// <summary>
        /// Пробел
        /// </summary>
        Space = 1,
        /// <summary>
        /// Перевод строки
        /// </summary>
        Newline = 2,
    }
}
