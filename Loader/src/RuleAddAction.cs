/*
 * An abstract action kind; Context.MakeAction passes its arguments to AddRule.
 */
namespace Loader
{
    public abstract class RuleAddAction : IAction
    {
        public abstract void AddRule(string[] args);
    }
}
