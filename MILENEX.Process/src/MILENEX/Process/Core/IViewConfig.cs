/*
 * Declares a class with no members beyond an empty parameterless constructor.
 */
namespace MILENEX.Process.Core
{
    public class IViewConfig
    {
        public IViewConfig()
        {
        }
    }
}
