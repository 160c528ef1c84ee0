namespace Dratalix.Npa.Constructor
{
    /// <summary>
    /// Тип изменения конструктора (по одному на каждый класс Change*)
    /// </summary>
    public enum ChangeTyp
    {
        Undefined,
        /// <summary>
        /// Исключение слов (ChangeRemoveWords)
        /// </summary>
        RemoveWords,
        /// <summary>
        /// Признание фрагмента утратившим силу (ChangeRemoveFragment)
        /// </summary>
        RemoveFragment,
        /// <summary>
        /// Новая редакция фрагмента (ChangeNewEditionFragment)
        /// </summary>
        NewEditionFragment,
        /// <summary>
        /// Замена слов (ChangeNewEditionWords)
        /// </summary>
        NewEditionWords,
        /// <summary>
        /// Дополнение фрагментами (ChangeAppendFragments)
        /// </summary>
        AppendFragments,
        /// <summary>
        /// Дополнение словами (ChangeAppendWords)
        /// </summary>
        AppendWords,
        /// <summary>
        /// Замена одних слов другими по тексту (ChangeReplaceWords)
        /// </summary>
        ReplaceWords,
        /// <summary>
        /// Вставка сноски (ChangeInsertFootnote)
        /// </summary>
        InsertFootnote,
    }
}
