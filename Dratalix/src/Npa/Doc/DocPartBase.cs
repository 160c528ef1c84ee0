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
        /// Русское наименование типа элемента (null для документа, субдокумента и типов без наименования)
        /// </summary>
        public static string TypToRusString(DocPartTyp typ, bool shortVariant = false)
        {
            switch (typ)
            {
                case DocPartTyp.Name:
                case DocPartTyp.Name2: return shortVariant ? "наим." : "Наименование";
                case DocPartTyp.Preamble: return shortVariant ? "преамб." : "Преамбула";
                case DocPartTyp.Docpart: return shortVariant ? "ч." : "Часть";
                case DocPartTyp.Part: return shortVariant ? "ч." : "Часть";
                case DocPartTyp.Section: return shortVariant ? "разд." : "Раздел";
                case DocPartTyp.Subsection: return shortVariant ? "подразд." : "Подраздел";
                case DocPartTyp.Chapter: return shortVariant ? "гл." : "Глава";
                case DocPartTyp.Paragraph: return shortVariant ? "§" : "Параграф";
                case DocPartTyp.Subparagraph: return shortVariant ? "подпар." : "Подпараграф";
                case DocPartTyp.Clause: return shortVariant ? "ст." : "Статья";
                case DocPartTyp.Item: return shortVariant ? "п." : "Пункт";
                case DocPartTyp.Subitem: return shortVariant ? "пп." : "Подпункт";
                case DocPartTyp.Indention: return shortVariant ? "абз." : "Абзац";
                case DocPartTyp.Notice: return shortVariant ? "прим." : "Примечание";
                case DocPartTyp.Footnote: return shortVariant ? "сноска" : "Сноска";
                case DocPartTyp.Appendix: return shortVariant ? "прил." : "Приложение";
            }
            return null;
        }

        /// <summary>
        /// Ранг типа в иерархии элементов (отрицательный для типов вне иерархии)
        /// </summary>
        public static int _getRank(DocPartTyp typ)
        {
            // Outer types rank lower: the document 0, then part of a code, subdocument, appendix,
            // preamble, and the levels from section down to footnote.
            switch (typ)
            {
                case DocPartTyp.Document: return 0;
                case DocPartTyp.Docpart: return 1;
                case DocPartTyp.Subdocument: return 2;
                case DocPartTyp.Appendix: return 3;
                case DocPartTyp.Preamble: return 4;
                case DocPartTyp.Section: return 5;
                case DocPartTyp.Subsection: return 6;
                case DocPartTyp.Chapter: return 7;
                case DocPartTyp.Paragraph: return 8;
                case DocPartTyp.Subparagraph: return 9;
                case DocPartTyp.Clause: return 10;
                case DocPartTyp.Part: return 11;
                case DocPartTyp.Item: return 12;
                case DocPartTyp.Subitem: return 13;
                case DocPartTyp.Indention: return 14;
                case DocPartTyp.Notice: return 15;
                case DocPartTyp.Footnote: return 16;
            }
            return -1;
        }

        /// <summary>
        /// Русское представление элемента (тип, номер, наименование); lev - сколько объемлющих
        /// элементов (для DocPart) добавить после него, например "п. 3 ст. 5"
        /// </summary>
        public string ToRusString(bool shortVariant, int lev)
        {
            string typ = TypToRusString(Typ, shortVariant);
            string res;
            if (Number != null)
                res = (typ == null ? Number : string.Format("{0} {1}", typ, Number));
            else if (Name != null)
                res = (typ == null ? string.Format("«{0}»", Name) : string.Format("{0} «{1}»", typ, Name));
            else
                res = typ ?? "";
            DocPart dp = this as DocPart;
            for (DocPart p = (dp == null ? null : dp.Parent); p != null && lev > 0; p = p.Parent)
            {
                if (p.Typ == DocPartTyp.Document || p.Parent == null)
                    break;
                if (p.Number == null)
                    continue;
                res = string.Format("{0} {1}", res, p.ToRusString(shortVariant, 0));
                lev--;
            }
            return res;
        }

        /// <summary>
        /// Может ли элемент задавать тот же элемент структуры, что и другой: тип совпадает, номера
        /// совпадают (если номер есть хотя бы у одного), иначе совпадают наименования (если есть у обоих)
        /// </summary>
        public bool CanBeEqual(DocPartBase other)
        {
            if (other == null || Typ != other.Typ)
                return false;
            if (Number != null || other.Number != null)
                return Number == other.Number;
            if (Name != null && other.Name != null)
                return string.Compare(Name, other.Name, true) == 0;
            return true;
        }

        /// <summary>
        /// Упорядочивание элементов пути от старших к младшим (по рангу типа)
        /// </summary>
        public int CompareTo(DocPartBase other)
        {
            return _getRank(Typ).CompareTo(_getRank(other.Typ));
        }
    }
}
