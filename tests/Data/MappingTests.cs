/*
 * Builds one linked set of loader rows, inserts them through the connection that TestSettings.Open
 * gives, then reads the rule config back with LinqToDB's LoadWith and checks a value reached
 * through each association. The rule config is the entry point because every other row is
 * reachable from it: through its rule to the rule file and both types, through its object to the
 * values, and directly to the user config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LinqToDB;
using MILENEX.Data;
using Xunit;

namespace MILENEX.Tests.Data
{
    public class MappingTests
    {
        [Fact]
        public void LoaderTablesRoundTripWithTheirAssociations()
        {
            // fileId is both the rule file's key and a suffix of both type names, so the type
            // names differ from run to run.
            var fileId = Guid.NewGuid();
            var configType = new MILENEX.Data.Type { ID = Guid.NewGuid(), Name = "Config", FullName = "Sample.Config" + fileId };
            var ruleType = new MILENEX.Data.Type { ID = Guid.NewGuid(), Name = "Rule", FullName = "Sample.Rule" + fileId };
            var property = new Property { ID = Guid.NewGuid(), Name = "Words", DisplayName = "Words", TypeID = configType.ID, TypeName = "System.String", IsList = true };
            var obj = new MILENEX.Data.Object { ID = Guid.NewGuid(), TypeID = configType.ID };
            var value = new ObjectValue { ID = Guid.NewGuid(), ObjectID = obj.ID, PropertyID = property.ID, Value = "\"x\"" };
            var userConfig = new UserConfig { ID = Guid.NewGuid(), Code = "c", Status = "new", Data = Encoding.UTF8.GetBytes("<rule/>") };
            // The rule's MigrationVersion (2) differs from the config's LastMigrationVersion (1),
            // so the last assertion shows the config's own column was read and not the rule's.
            var rule = new MILENEX.Data.Rule { ID = Guid.NewGuid(), Name = "Sample", RuleTypeID = ruleType.ID, ConfigTypeID = configType.ID, RuleFileID = fileId, Status = RuleStatus.Active, MigrationVersion = 2 };
            var ruleConfig = new RuleConfig { ID = Guid.NewGuid(), RuleID = rule.ID, ProcessID = Guid.NewGuid(), ObjectID = obj.ID, UserConfigID = userConfig.ID, LastMigrationVersion = 1, RaitingResetDate = DateTimeOffset.UtcNow };

            using (var db = TestSettings.Open())
            {
                // Rows go in so that each row's referenced ids are already inserted: the file and
                // the types come before the property and the rule, the object before its value,
                // and every referenced row before the rule config.
                db.Insert(new RuleFile { ID = fileId, FileName = "sample.dll", Create = DateTimeOffset.UtcNow });
                db.Insert(configType);
                db.Insert(ruleType);
                db.Insert(property);
                db.Insert(obj);
                db.Insert(value);
                db.Insert(userConfig);
                db.Insert(rule);
                db.Insert(ruleConfig);

                // Each LoadWith path also loads the associations along the way, so Rule and
                // ConfigType are filled as well as the leaves.
                var read = db.GetTable<RuleConfig>()
                    .LoadWith(c => c.Rule.RuleFile)
                    .LoadWith(c => c.Rule.RuleType)
                    .LoadWith(c => c.Rule.ConfigType.Properties)
                    .LoadWith(c => c.Object.Values)
                    .LoadWith(c => c.UserConfig)
                    .First(c => c.ID == ruleConfig.ID);

                Assert.Equal("sample.dll", read.Rule.RuleFile.FileName);
                Assert.Equal(RuleStatus.Active, read.Rule.Status);
                Assert.Equal(ruleType.FullName, read.Rule.RuleType.FullName);
                // configType is new in this run and has only the one property added above, so
                // Single holds.
                Assert.True(read.Rule.ConfigType.Properties.Single().IsList);
                Assert.Equal("\"x\"", read.Object.Values.Single().Value);
                Assert.Equal("<rule/>", Encoding.UTF8.GetString(read.UserConfig.Data));
                Assert.Equal(1, read.LastMigrationVersion);
            }
        }
    }
}
