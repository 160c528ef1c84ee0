using System;

namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Параметры поиска документов
    /// </summary>
    public class SearchParams
    {
        public string Serialize(bool indent)
        {
            throw new NotImplementedException();
        }
    }
}
