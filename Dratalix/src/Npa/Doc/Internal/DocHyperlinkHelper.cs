using System;
using System.Collections.Generic;
using Dratalix.Ner;
using Dratalix.Ner.Decree;
using Dratalix.Unitext;

namespace Dratalix.Npa.Doc.Internal
{
    /// <summary>
    /// Внедрение в Unitext гиперссылок на найденные в тексте ссылки на документы и их части
    /// </summary>
    public static class DocHyperlinkHelper
    {
        /// <summary>
        /// Ссылка на часть самого документа (без документа-владельца) становится гиперссылкой на якорь
        /// элемента структуры, найденного по её пути; ссылка внутри самого этого элемента и ссылки на
        /// другие документы (их адреса знает только хранилище) остаются текстом.
        /// </summary>
        public static void ImplantateHyperlinks(UnitextDocument udoc, Token first, DocumentEx doc, DocPart structure)
        {
            if (udoc == null || structure == null || doc.Text == null)
                return;
            for (Token t = first; t != null; t = t.Next)
            {
                DecreePartReferent dpr = t.GetReferent() as DecreePartReferent;
                if (dpr == null || dpr.Owner != null)
                    continue;
                List<DocPartBase> path = DocPartBaseHelper.CreateDocParts(dpr);
                DocPart target = (path == null ? null : structure.Find(path, null, t.BeginChar));
                if (target == null || target.ExtAnchor == null)
                    continue;
                if (t.BeginChar >= target.BeginChar && t.EndChar <= target.EndChar)
                    continue;
                // The reference's items are gathered into a container, which the hyperlink then
                // holds in its place.
                UnitextContainer cnt = new UnitextContainer() { BeginChar = t.BeginChar, EndChar = t.EndChar, IsInline = true };
                if (!udoc.Implantate(cnt, doc.Text, null))
                    continue;
                UnitextContainer par = cnt.Parent as UnitextContainer;
                if (par == null)
                    continue;
                UnitextHyperlink hl = new UnitextHyperlink() { Href = "#" + target.ExtAnchor, BeginChar = cnt.BeginChar, EndChar = cnt.EndChar, Content = cnt, Parent = par };
                par.Children[par.Children.IndexOf(cnt)] = hl;
                cnt.Parent = hl;
            }
        }
    }
}
