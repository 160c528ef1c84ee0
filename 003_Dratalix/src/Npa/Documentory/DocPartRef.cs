using System;
using System.Xml;

namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Ссылка на элемент структуры документа хранилища
    /// </summary>
    public class DocPartRef
    {
        /// <summary>
        /// Идентификатор документа
        /// </summary>
        public int DocId;
        /// <summary>
        /// Идентификатор хранилища
        /// </summary>
        public string RepId;
        /// <summary>
        /// Идентификатор элемента
        /// </summary>
        public int PartId;
        /// <summary>
        /// Якорь элемента
        /// </summary>
        public string PartExtAnchor;
        /// <summary>
        /// Путь к элементу (текстом)
        /// </summary>
        public string Parts;
        /// <summary>
        /// Текст элемента
        /// </summary>
        public string Content;
        /// <summary>
        /// Элемент утратил силу
        /// </summary>
        public bool IsExpired;
        /// <summary>
        /// Ссылка на элемент
        /// </summary>
        public string Uri;

        public void Serialize(XmlWriter xml, string tag)
        {
            throw new NotImplementedException();
        }

        public void Deserialize(XmlNode node)
        {
            throw new NotImplementedException();
        }
    }
}
