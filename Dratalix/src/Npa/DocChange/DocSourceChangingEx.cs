/*
 * Holds one changing document with the changes it makes and the parts it adds. Instances order by
 * their documents' comparison, which the analyzer uses to skip documents ordered before a new
 * edition.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Dratalix.Npa.DocChange
{
    /// <summary>
    /// Изменяющий документ с его изменениями и новыми элементами
    /// </summary>
    class DocSourceChangingEx : IComparable<DocSourceChangingEx>
    {
        public Dratalix.Npa.Doc.Document SourceDoc;

        public int CompareTo(DocSourceChangingEx other)
        {
            return SourceDoc.CompareTo(other.SourceDoc);
        }

        public override string ToString()
        {
            StringBuilder res = new StringBuilder();
            res.AppendFormat("{0} изменений", Changes.Count);
            if (NewItems.Count > 0)
                res.AppendFormat(" ({0} новых элементов)", NewItems.Count);
            // Documents whose Id is not positive are marked as not found.
            res.AppendFormat(", документ{0} {1}", SourceDoc.Id > 0 ? "" : " (не найден)", SourceDoc.ToString(true));
            return res.ToString();
        }

        public List<DocChangeEx> Changes = new List<DocChangeEx>();
        public List<Dratalix.Npa.Doc.DocPart> NewItems = new List<Dratalix.Npa.Doc.DocPart>();
    }
}
