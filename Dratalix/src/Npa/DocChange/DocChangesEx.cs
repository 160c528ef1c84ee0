using System;
using System.Collections.Generic;
using Dratalix.Npa.Doc;

namespace Dratalix.Npa.DocChange
{
    /// <summary>
    /// Изменения, отнесённые к загруженному целевому документу, с изменявшими его документами
    /// </summary>
    class DocChangesEx
    {
        /// <summary>
        /// Изменяемый документ
        /// </summary>
        public Document TargetDoc;
        /// <summary>
        /// Изменения
        /// </summary>
        public List<DocChangeEx> Changes = new List<DocChangeEx>();
        /// <summary>
        /// Все документы, изменявшие целевой
        /// </summary>
        public List<DocSourceChangingEx> AllChangeDocs = new List<DocSourceChangingEx>();
        /// <summary>
        /// Сообщение об ошибке
        /// </summary>
        public string ErrMessage;

        /// <summary>
        /// Изменявший документ, опубликованный в источнике, или null
        /// </summary>
        public Document FindDocument(PublicSource ps)
        {
            foreach (DocSourceChangingEx d in AllChangeDocs)
            {
                if (d.SourceDoc == null)
                    continue;
                foreach (PublicSource p in d.SourceDoc.PubSources)
                {
                    if (p.CanBeEquals(ps))
                        return d.SourceDoc;
                }
            }
            return null;
        }
    }
}
