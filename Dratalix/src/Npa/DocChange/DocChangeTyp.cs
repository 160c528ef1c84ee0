namespace Dratalix.Npa.DocChange
{
    /// <summary>
    /// Тип изменения документа
    /// </summary>
    public enum DocChangeTyp
    {
        Undefined,
        /// <summary>
        /// Изменение (без уточнения)
        /// </summary>
        Modify,
        /// <summary>
        /// Изменение внутри элемента
        /// </summary>
        ModifyInternal,
        /// <summary>
        /// Новая редакция
        /// </summary>
        Newedit,
        /// <summary>
        /// Дополнение новым элементом
        /// </summary>
        Append,
        /// <summary>
        /// Исключение
        /// </summary>
        Remove,
        /// <summary>
        /// Утрата силы
        /// </summary>
        Expire,
        /// <summary>
        /// Изменение наименования
        /// </summary>
        Rename,
        /// <summary>
        /// Изменяемый элемент не найден
        /// </summary>
        Error,
    }
}
