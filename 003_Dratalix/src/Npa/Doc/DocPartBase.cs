using System;

namespace Dratalix.Npa.Doc
{
    /// <summary>
    /// Элемент структуры документа без привязки к тексту: тип, номер и наименование
    /// (так задаются ссылки на части документов)
    /// </summary>
    public class DocPartBase : IComparable<DocPartBase>
    {
        /// <summary>
        /// Тип элемента
        /// </summary>
        public DocPartTyp Typ = DocPartTyp.Undefined;
        /// <summary>
        /// Номер (нормализованный)
        /// </summary>
        public string Number;
        /// <summary>
        /// Номер, как он записан в тексте
        /// </summary>
        public string SourceNumber;
        /// <summary>
        /// Наименование
        /// </summary>
        public string Name;
        /// <summary>
        /// Используется произвольным образом (при построении - исходная сущность)
        /// </summary>
        public object Tag;

        /// <summary>
        /// Русское наименование типа элемента
        /// </summary>
        public static string TypToRusString(DocPartTyp typ, bool shortVariant = false)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Ранг типа в иерархии элементов (отрицательный для типов вне иерархии)
        /// </summary>
        public static int _getRank(DocPartTyp typ)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Русское представление элемента (тип, номер, наименование)
        /// </summary>
        public string ToRusString(bool shortVariant, int lev)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Может ли элемент задавать тот же элемент структуры, что и другой
        /// </summary>
        public bool CanBeEqual(DocPartBase other)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Упорядочивание элементов пути от старших к младшим
        /// </summary>
        public int CompareTo(DocPartBase other)
        {
            throw new NotImplementedException();
        }
    }
}
