/*
 * Option flags for building a document set; both are off by default.
 */
namespace Dratalix.Goods
{
    public class CreateParams
    {
        public bool ProcessStruct = false;

        public bool IgnoreAtomsInChars = false;
    }
}
