using Loader.Jobs;
using Microsoft.Extensions.Logging;

namespace Loader
{
    /// <summary>
    /// AddRule &lt;RuleFileID&gt;: registers the rules, post-processings and migrations of ModulePath/&lt;RuleFileID&gt;.dll.
    /// </summary>
    public class RuleAddTask : RuleAddAction
    {
        private readonly ILogger _logger;

        public RuleAddTask(ILogger logger)
        {
            _logger = logger;
        }

        public override void AddRule(string[] args)
        {
            RuleManager.AddRule(Program.ArgId(args, 1), _logger);
        }
    }
}
