/*
 * An abstract action kind; Context.MakeAction passes its arguments to GenaratePlaintext.
 */
namespace Loader
{
    public abstract class DocumentAction : IAction
    {
        public abstract void GenaratePlaintext(string[] args);
    }
}
