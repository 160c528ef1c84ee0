using System;
using Loader.Jobs;

namespace Loader
{
    /// <summary>
    /// MigrateToVersion &lt;oldRuleConfigID&gt; &lt;newRuleConfigID&gt; &lt;BlockerTaskID&gt;: moves the old configuration onto the new rule version.
    /// </summary>
    public class MigrateToVersionTask : MigrateToVersionAction
    {
        public override void MigrateToVersion(string[] args)
        {
            if (!MigrationManager.MigrateToVersion(Program.ArgId(args, 1), Program.ArgId(args, 2), Program.ArgId(args, 3)))
                throw new Exception("Миграция конфигурации не выполнена");
        }
    }
}
