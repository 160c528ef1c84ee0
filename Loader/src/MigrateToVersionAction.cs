/*
 * An abstract action kind; Context.MakeAction passes its arguments to MigrateToVersion.
 */
namespace Loader
{
    public abstract class MigrateToVersionAction : IAction
    {
        public abstract void MigrateToVersion(string[] args);
    }
}
