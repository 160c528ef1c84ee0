using System.Collections.Generic;

namespace Dratalix.Npa.Similar
{
    /// <summary>
    /// Общий для двух текстов термин или ссылка на НПА с его фрагментами в каждом из текстов
    /// </summary>
    public class SimilarHighlighting
    {
        /// <summary>
        /// Это ссылка на НПА (иначе термин)
        /// </summary>
        public bool IsNpa;
        /// <summary>
        /// Значение (нормализованный термин или ссылка)
        /// </summary>
        public string Value;
        /// <summary>
        /// Фрагменты в первом тексте
        /// </summary>
        public List<SimilarHighlightingFragment> Frags1 = new List<SimilarHighlightingFragment>();
        /// <summary>
        /// Фрагменты во втором тексте
        /// </summary>
        public List<SimilarHighlightingFragment> Frags2 = new List<SimilarHighlightingFragment>();
    }
}
