/*
 * Holds one range found by Document.GetMarkups: inclusive character bounds, the start comment's
 * text as its name, the covered text, and the two delimiting comments.
 */
using System;

using Dratalix.Unitext;

namespace MILENEX.Rule
{
    public class MarkupItem
    {
        public int BeginChar;
        public int EndChar;
        public string Name;
        public string Text;
        public UnitextComment StartItem;
        public UnitextComment EndItem;
        public Annotation Anno;
        public Object Tag;

        public override string ToString()
        {
            return string.Format("{0} [{1}..{2}]: {3}", Name, BeginChar, EndChar, Text);
        }
    }
}
