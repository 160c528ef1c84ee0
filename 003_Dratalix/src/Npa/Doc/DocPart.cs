using System;
using System.Collections.Generic;
using Dratalix.Unitext;

namespace Dratalix.Npa.Doc
{
    /// <summary>
    /// Элемент структуры документа, привязанный к его тексту
    /// </summary>
    public class DocPart : DocPartBase, IComparable<DocPart>
    {
        /// <summary>
        /// Идентификатор внутри документа (больше 0)
        /// </summary>
        public int Id;
        /// <summary>
        /// Позиция начала в тексте документа
        /// </summary>
        public int BeginChar;
        /// <summary>
        /// Позиция конца в тексте документа (включительно)
        /// </summary>
        public int EndChar;
        /// <summary>
        /// Фрагменты текста, относящиеся непосредственно к элементу
        /// </summary>
        public List<TextPeace> TextPeaces = new List<TextPeace>();
        /// <summary>
        /// Дочерние элементы
        /// </summary>
        public List<DocPart> Children = new List<DocPart>();
        /// <summary>
        /// Вышестоящий элемент
        /// </summary>
        public DocPart Parent;
        /// <summary>
        /// Номер присвоен автоматически (в тексте его нет)
        /// </summary>
        public bool IsNumberAuto;
        /// <summary>
        /// Утратил силу
        /// </summary>
        public bool IsExpired;
        /// <summary>
        /// Наименование, как оно записано в тексте
        /// </summary>
        public string SourceName;
        /// <summary>
        /// Документы, изменявшие элемент
        /// </summary>
        public List<Document> EditDocs = new List<Document>();
        /// <summary>
        /// Идентификаторы изменений (DocChange.Id), относящихся к элементу
        /// </summary>
        public List<int> ChangesIds = new List<int>();
        /// <summary>
        /// Отредактированный текст элемента (конструктор изменений)
        /// </summary>
        public string EditedText;
        /// <summary>
        /// Соответствующий элемент Unitext
        /// </summary>
        public UnitextItem UniItem;
        /// <summary>
        /// Идентификатор соответствующего элемента Unitext (якорь)
        /// </summary>
        public string ExtAnchor;

        /// <summary>
        /// Длина собственного текста элемента (сумма длин фрагментов TextPeaces)
        /// </summary>
        public int TextLength
        {
            get
            {
                int res = 0;
                foreach (TextPeace p in TextPeaces)
                    res += (p.EndChar - p.BeginChar) + 1;
                return res;
            }
        }

        /// <summary>
        /// Извлечь текст элемента из текста документа, фрагменты разделяются separator
        /// </summary>
        public string ExtractText(string text, string separator)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Найти элемент по идентификатору (в том числе этот)
        /// </summary>
        public DocPart Find(int id)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Найти элемент по пути
        /// </summary>
        public DocPart Find(List<DocPartBase> path, string localTyp, int textPos)
        {
            return Internal.DocPartSearchHelper.Find(this, path, localTyp, textPos);
        }

        /// <summary>
        /// Найти самый вложенный элемент, содержащий позицию текста
        /// </summary>
        public DocPart FindByPos(int pos)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Найти элемент по якорю
        /// </summary>
        public DocPart FindByExtAnchor(string extAnchor)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Найти элемент, в который входит элемент, заданный part
        /// </summary>
        public DocPart FindParent(DocPartBase part)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Сериализация всего поддерева
        /// </summary>
        public string Serialize()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Восстановление поддерева из результата Serialize
        /// </summary>
        public void Deserialize(string str)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Упорядочивание по положению в тексте
        /// </summary>
        public int CompareTo(DocPart other)
        {
            throw new NotImplementedException();
        }
    }
}
