using System;
using System.Collections.Generic;
using System.Text;

using Dratalix.Ner;
using Dratalix.Ner.Core;

namespace Dratalix.Compare
{
    /// <summary>
    /// Терм (совокупность слвоформ). Для словаря A,B,B C: A+B - это 1 термин, B - это другой термин
    /// </summary>
    public class Termin : IComparable<Termin>
    {
        /// <summary>
        /// Включение слов в данный контейнер
        /// </summary>
        public List<Word> Words = new List<Word>();

        public int Id = 0;

        /// <summary>
        /// Флаг о том, что словосочетание изменилось (после, например добавления слов в архив)
        /// </summary>
        public bool Changed;

        /// <summary>
        /// Ссылка на основной термин, если данный только контейнер с вариантом написания
        /// </summary>
        public Termin Real;

        /// <summary>
        /// Последний в цепочке
        /// </summary>
        public Termin LastReal
        {
            get
            {
                Termin t = this;
                // Follows at most ten Real links. If the end of the chain is not reached within
                // that, the termin itself is returned rather than the last link visited.
                for (int ii = 0; ii < 10; ii++)
                {
                    if (t.Real == null) 
                        return t;
                    t = t.Real;
                }
                return this;
            }
        }

        /// <summary>
        /// Произвольное значения для внутреннего использования
        /// </summary>
        public object Tag;

        public int TotalCount = 0;

        public int DocsCount = 0;

        public bool IsAllInDictionary
        {
            get
            {
                foreach (Word w in Words)
                {
                    if (!w.IsInDictionary) 
                        return false;
                }
                return true;
            }
        }

        public override string ToString()
        {
            // A termin with no words yields an empty string.
            if (Words.Count == 1) 
                return Words[0].Spelling;
            StringBuilder tmp = new StringBuilder();
            for (int i = 0; i < Words.Count; i++)
            {
                if (i > 0) 
                    tmp.Append(' ');
                tmp.Append(Words[i].Spelling);
            }
            return tmp.ToString();
        }

        /// <summary>
        /// The match ignores word order. The counts must be equal and every own word must occur in
        /// words by reference. Repeats are not balanced, so [A, A] matches [A, B].
        /// </summary>
        internal bool CanBeEquals(List<Word> words)
        {
            if (words.Count != Words.Count) 
                return false;
            foreach (Word w in Words)
            {
                if (!words.Contains(w)) 
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Counts own words, repeats included, that also occur in term. It equals Words.Count when
        /// every word is shared.
        /// </summary>
        public int EqualCoef(Termin term)
        {
            int cou = 0;
            foreach (Word w in Words)
            {
                if (term.Words.Contains(w)) 
                    cou++;
            }
            return cou;
        }

        public int CompareTo(Termin other)
        {
            if (Id < other.Id) 
                return -1;
            else if (Id > other.Id) 
                return 1;
            else 
                return 0;
        }
    }
}
