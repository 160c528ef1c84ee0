using System;
using System.Collections.Generic;
using System.Xml;
using Dratalix.Ner.Decree;
using Dratalix.Npa.Doc;

namespace Dratalix.Npa.DocChange
{
    /// <summary>
    /// Изменения, вносимые в один целевой документ
    /// </summary>
    public class DocChanges
    {
        /// <summary>
        /// Изменяемый документ
        /// </summary>
        public Document TargetDoc;
        /// <summary>
        /// Изменения
        /// </summary>
        public List<DocChange> Changes = new List<DocChange>();
        /// <summary>
        /// Источники опубликования, указанные в тексте
        /// </summary>
        public List<PublicSource> PubSources = new List<PublicSource>();
        /// <summary>
        /// Сообщение об ошибке (null, если изменения выделены)
        /// </summary>
        public string ErrMessage;
        /// <summary>
        /// Позиция начала в изменяющем тексте
        /// </summary>
        public int BeginChar;
        /// <summary>
        /// Позиция конца в изменяющем тексте
        /// </summary>
        public int EndChar;
        /// <summary>
        /// Выделено по первой ссылке текста, а не по сущности изменения
        /// </summary>
        public bool FirstRef;

        /// <summary>
        /// Изменения по сущности изменения (см. DocChangesHelper.Create)
        /// </summary>
        public static DocChanges Create(DecreeChangeReferent dcr)
        {
            return DocChangesHelper.Create(dcr);
        }

        /// <summary>
        /// Часть документа (Docpart), общая для всех изменений, или null
        /// </summary>
        public string GetDocPart()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Согласовать пути изменений с частью целевого документа
        /// </summary>
        public void CorrectDocPart()
        {
            throw new NotImplementedException();
        }

        public void Serialize(XmlWriter xml, string tag)
        {
            throw new NotImplementedException();
        }

        public void Deserialize(XmlNode node)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Восстановить список, записанный сервером документов
        /// </summary>
        public static List<DocChanges> DeserializeList(string xml)
        {
            throw new NotImplementedException();
        }
    }
}
