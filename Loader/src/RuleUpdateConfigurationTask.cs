using Loader.Jobs;
using Microsoft.Extensions.Logging;

namespace Loader
{
    /// <summary>
    /// UpdateConfiguration &lt;RuleConfigID&gt;: writes the edited rows of the configuration back into its XML.
    /// </summary>
    public class RuleUpdateConfigurationTask : RuleUpdateConfigurationAction
    {
        private readonly ILogger _logger;

        public RuleUpdateConfigurationTask(ILogger logger)
        {
            _logger = logger;
        }

        public override void UpdateConfiguration(string[] args)
        {
            new ConfigurationManager(_logger).Update(Program.ArgId(args, 1));
        }
    }
}
