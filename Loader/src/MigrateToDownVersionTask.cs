using System;
using Loader.Jobs;

namespace Loader
{
    /// <summary>
    /// MigrateToDownVersion &lt;oldRuleConfigID&gt; &lt;newRuleConfigID&gt;: moves the configuration back onto an older rule version.
    /// </summary>
    public class MigrateToDownVersionTask : MigrateToDownVersionAction
    {
        public override void MigrateToDownVersion(string[] args)
        {
            if (!MigrationManager.MigrateToDownVersion(Program.ArgId(args, 1), Program.ArgId(args, 2)))
                throw new Exception("Миграция конфигурации не выполнена");
        }
    }
}
