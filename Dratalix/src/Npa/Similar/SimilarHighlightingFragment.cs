/*
 * Holds a fragment's start and end character positions and its text; ToString gives only the text.
 */
namespace Dratalix.Npa.Similar
{
    // Фрагмент подсветки сравнения
    public class SimilarHighlightingFragment 
    {
        public int BeginChar;
        
        public int EndChar;
        
        public string Text;
        
        public override string ToString()
        {
            // Returns null if Text was never set.
            return Text;
        }
    }
}
