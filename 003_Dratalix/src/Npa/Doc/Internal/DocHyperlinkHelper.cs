using System;
using Dratalix.Ner;
using Dratalix.Unitext;

namespace Dratalix.Npa.Doc.Internal
{
    /// <summary>
    /// Внедрение в Unitext гиперссылок на найденные в тексте ссылки на документы и их части
    /// </summary>
    public static class DocHyperlinkHelper
    {
        public static void ImplantateHyperlinks(UnitextDocument udoc, Token first, DocumentEx doc, DocPart structure)
        {
            throw new NotImplementedException();
        }
    }
}
