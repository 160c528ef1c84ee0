/*
 * An abstract action kind; Context.MakeAction passes its arguments to MigrateToDownVersion.
 */
namespace Loader
{
    public abstract class MigrateToDownVersionAction : IAction
    {
        public abstract void MigrateToDownVersion(string[] args);
    }
}
