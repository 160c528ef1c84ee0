using System;
using Dratalix.Npa.Doc;

namespace Dratalix.Npa.DocChange
{
    /// <summary>
    /// Изменение, отнесённое к элементу структуры загруженного документа
    /// </summary>
    class DocChangeEx : IComparable<DocChangeEx>
    {
        /// <summary>
        /// Изменяющий документ
        /// </summary>
        public DocSourceChangingEx Source;
        /// <summary>
        /// Тип изменения
        /// </summary>
        public DocChangeTyp Typ = DocChangeTyp.Undefined;
        /// <summary>
        /// Изменяемый элемент (null - документ целиком)
        /// </summary>
        public DocPart TargetItem;
        /// <summary>
        /// Идентификатор элемента изменяющего документа, в котором изменение записано
        /// </summary>
        public int SourcePartId;
        /// <summary>
        /// Комментарий
        /// </summary>
        public string Comment;

        public string ToString(bool full)
        {
            throw new NotImplementedException();
        }

        public int CompareTo(DocChangeEx other)
        {
            throw new NotImplementedException();
        }
    }
}
