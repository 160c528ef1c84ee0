namespace Loader
{
    /// <summary>
    /// A task that Context.MakeAction runs; the five action bases implement it.
    /// </summary>
    public interface IAction
    {
    }
}
