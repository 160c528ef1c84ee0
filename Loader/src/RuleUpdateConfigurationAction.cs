/*
 * An abstract action kind; Context.MakeAction passes its arguments to UpdateConfiguration.
 */
namespace Loader
{
    public abstract class RuleUpdateConfigurationAction : IAction
    {
        public abstract void UpdateConfiguration(string[] args);
    }
}
