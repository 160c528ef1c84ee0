using System;
using System.Collections.Generic;
using System.Text;

using Dratalix.Ner;

namespace Dratalix.Compare
{
    /// <summary>
    /// Абстрактное слово - всевозможные его формы (синонимы)
    /// </summary>
    public class Word : IComparable<Word>
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public int Id;

        /// <summary>
        /// Все варианты слова (их может быть много)
        /// </summary>
        public List<string> Normals = new List<string>();

        /// <summary>
        /// Признак того, что слово взято из словаря (иначе образовалось из префикса, постфикса)
        /// </summary>
        public bool IsInDictionary;

        /// <summary>
        /// A redirected word prints as an arrow to its canonical word. A trailing "?" marks a word
        /// not taken from the dictionary.
        /// </summary>
        public override string ToString()
        {
            if (Real != null && LastReal != this) 
                return string.Format(" -> {0}", LastReal.ToString());
            else if (Normals.Count == 0) 
                return "";
            else if (Normals.Count == 1) 
                return (IsInDictionary ? Normals[0] : string.Format("{0}?", Normals[0]));
            else 
            {
                StringBuilder res = new StringBuilder();
                for (int ii = 0; ii < Normals.Count; ii++) 
                {
                    // Lists at most eleven variants. For example, fifteen variants give eleven
                    // plus "и ещё 4 вариантов".
                    if (ii > 10) 
                    {
                        res.AppendFormat(" / и ещё {0} вариантов", Normals.Count - ii);
                        break;
                    }
                    if (res.Length > 0) 
                        res.Append(" / ");
                    res.Append(Normals[ii]);
                }
                if (!IsInDictionary) 
                    res.Append("?");
                return res.ToString();
            }
        }

        /// <summary>
        /// Ссылка на основное среди взаимосвязанных слов (если текущее - дубликат по смыслу)
        /// </summary>
        public Word Real;

        public Word LastReal
        {
            get
            {
                if (Real == null) 
                    return this;
                Word w = this;
                // Follows at most ten Real links. A longer chain returns this word rather than the
                // end of the chain.
                for (int ii = 0; ii < 10; ii++)
                {
                    if (w.Real == null) 
                        return w;
                    w = w.Real;
                }
                return this;
            }
        }

        /// <summary>
        /// Произвольное значения для внутреннего использования
        /// </summary>
        public object Tag;

        public string Spelling
        {
            // This is the first variant, or "" when there are none.
            get { return (Normals.Count > 0 ? Normals[0] : ""); }
        }

        /// <summary>
        /// Ссылка на аналогичный термин по глобальному словарю
        /// </summary>
        public Word Analog;

        /// <summary>
        /// Ordering is by Id only.
        /// </summary>
        public int CompareTo(Word other)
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
