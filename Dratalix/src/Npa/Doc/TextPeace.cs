/*
 * Marks a character range from BeginChar to EndChar. Ordering uses only BeginChar, so two ranges
 * that start at the same position compare as equal whatever their ends.
 */
using System;

namespace Dratalix.Npa.Doc
{
    /// <summary>
    /// Проекция неоднородного текстового объекта на однородный
    /// </summary>
    public class TextPeace : IComparable<TextPeace>
    {
        public int BeginChar;
        public int EndChar;

        public override string ToString()
        {
            return string.Format("[{0}..{1}]", this.BeginChar, this.EndChar);
        }

        public int CompareTo(TextPeace other)
        {
            if (this.BeginChar < other.BeginChar) return -1;
            if (this.BeginChar > other.BeginChar) return 1;
            return 0;
        }
    }
}
