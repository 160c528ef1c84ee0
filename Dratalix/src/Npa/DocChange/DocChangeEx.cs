using System;
using System.Text;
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

        /// <summary>
        /// Изменяемый элемент и тип изменения; full - также изменяющий документ и комментарий
        /// </summary>
        public string ToString(bool full)
        {
            StringBuilder res = new StringBuilder();
            res.Append(TargetItem == null ? "документ" : TargetItem.ToRusString(true, 10));
            res.AppendFormat(": {0}", _typToRusString(Typ));
            if (full && Source != null && Source.SourceDoc != null)
                res.AppendFormat(" ({0})", Source.SourceDoc.ToString(true));
            if (full && Comment != null)
                res.AppendFormat(" - {0}", Comment);
            return res.ToString();
        }

        static string _typToRusString(DocChangeTyp typ)
        {
            switch (typ)
            {
                case DocChangeTyp.Modify: return "изменение";
                case DocChangeTyp.ModifyInternal: return "изменение внутри элемента";
                case DocChangeTyp.Newedit: return "новая редакция";
                case DocChangeTyp.Append: return "дополнение новым элементом";
                case DocChangeTyp.Remove: return "исключение";
                case DocChangeTyp.Expire: return "утрата силы";
                case DocChangeTyp.Rename: return "изменение наименования";
                case DocChangeTyp.Error: return "элемент не найден";
            }
            return "?";
        }

        /// <summary>
        /// По изменяющему документу, затем по положению изменяемого элемента в тексте, типу и комментарию
        /// </summary>
        public int CompareTo(DocChangeEx other)
        {
            int res = 0;
            if (Source != null && other.Source != null)
                res = Source.CompareTo(other.Source);
            if (res == 0 && TargetItem != other.TargetItem)
            {
                if (TargetItem == null)
                    return -1;
                if (other.TargetItem == null)
                    return 1;
                res = TargetItem.CompareTo(other.TargetItem);
            }
            if (res == 0)
                res = Typ.CompareTo(other.Typ);
            if (res == 0)
                res = string.CompareOrdinal(Comment, other.Comment);
            return res;
        }
    }
}
