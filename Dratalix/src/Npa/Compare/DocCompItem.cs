/*
 * Holds one difference between two texts: the character range and text on each side, plus the ids
 * of the inline containers that mark it.
 */
namespace Dratalix.Npa.Compare
{
    public class DocCompItem
    {
        public int BeginChar1;

        public int EndChar1;

        public int BeginChar2;

        public int EndChar2;

        public string Text1;

        public string Text2;

        public string UnitextId1;

         public string UnitextId2;

        public override string ToString()
        {
            return string.Format("\"{0}\" != \"{1}\"", Text1 ?? "", Text2 ?? "");
        }
     }
}
