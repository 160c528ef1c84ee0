using Dratalix.Npa.Doc;

namespace Dratalix.Npa.DocChange
{
    /// <summary>
    /// Одно изменение, вносимое в целевой документ
    /// </summary>
    public class DocChange
    {
        public DocChange(Document targetDoc)
        {
            TargetDoc = targetDoc;
        }
        /// <summary>
        /// Изменяемый документ
        /// </summary>
        public Document TargetDoc;
        /// <summary>
        /// Номер изменения (с 1 по всем спискам изменений текста)
        /// </summary>
        public int Id;
        /// <summary>
        /// Тип изменения
        /// </summary>
        public DocChangeTyp Typ = DocChangeTyp.Undefined;
        /// <summary>
        /// Изменяемый элемент (null - документ целиком)
        /// </summary>
        public DocStructItem TargetItem;
        /// <summary>
        /// Комментарий (текст изменения или сообщение об ошибке)
        /// </summary>
        public string Comment;
        /// <summary>
        /// Позиция начала в изменяющем тексте
        /// </summary>
        public int BeginChar;
        /// <summary>
        /// Позиция конца в изменяющем тексте
        /// </summary>
        public int EndChar;
        /// <summary>
        /// Идентификатор элемента изменяющего документа, в котором изменение записано
        /// </summary>
        public int SourcePartId;
        /// <summary>
        /// Используется произвольным образом (при построении - исходная сущность)
        /// </summary>
        public object Tag;
    }
}
