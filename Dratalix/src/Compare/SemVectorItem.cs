using System;

using Dratalix.Ner;
using Dratalix.Ner.Core;

namespace Dratalix.Compare
{
    /// <summary>
    /// Элемент семантического вектора
    /// </summary>
    public class SemVectorItem : IComparable<SemVectorItem>
    {
        /// <summary>
        /// Термин
        /// </summary>
        public Termin Termin;
        
        /// <summary>
        /// Сколько раз встречается данный термин
        /// </summary>
        public int Count;
        
        /// <summary>
        /// Коэффициент, подсчитанный по формуле Коэффициент = Count * Обратная_Частота_Все_Документы
        /// </summary>
        public double Coef;

        /// <summary>
        /// Пересчитанный в соответствии с критерием TF*IDF
        /// </summary>
        public double TfIdf;

        /// <summary>
        /// Ссылка на такой же элемент в связанном векторе, если встретятся в документах
        /// </summary>
        public SemVectorItem Analog;

        /// <summary>
        /// Если данный элемент присутствует в обоих векторах, но в разных документах
        /// (то есть один из них - это нашёлся аналог через синонимы)
        /// </summary>
        public bool IsAnalogSubst;

        /// <summary>
        /// Произвольное значения для внутреннего использования
        /// </summary>
        public object Tag;

        /// <summary>
        /// Дополнительный привязанный термин ОДФ (словарь шифтов)
        /// </summary>
        public Termin Attached;

        public override string ToString()
        {
            // Termin must be set, or this throws. The coefficient is shown rounded to four
            // decimals.
            return string.Format("{0} ({1}): {2}{3}{4}", Math.Round(Coef, 4), Count, (IsAnalogSubst ? "[ANALOG] " : ""), (Attached != null ? "[attached] " : ""), Termin.ToString());
        }

        /// <summary>
        /// Sorts in descending order of Coef, so the strongest items come first. Equal coefficients
        /// have no defined order under List.Sort. other must not be null.
        /// </summary>
        public int CompareTo(SemVectorItem other)
        {
            if (Coef > other.Coef) return -1;
            else if (Coef < other.Coef) return 1;
            else return 0;
        }
    }
}
