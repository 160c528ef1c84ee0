using System;
using System.Linq;
using LinqToDB;
using MILENEX.Data;
using Xunit;
using static MILENEX.Tests.Loader.LoaderRun;

namespace MILENEX.Tests.Loader
{
    /// <summary>
    /// The Loader's start: command line, settings and exit codes.
    /// </summary>
    [Collection("Loader")]
    public class CommandTests
    {
        [Theory]
        [InlineData("Unknown")]
        [InlineData("AddRule")]
        [InlineData("LoadSDK", "not-a-guid")]
        [InlineData("ExecuteSofa")]
        public void AnUnknownCommandOrABadArgumentPrintsTheUsage(params string[] args)
        {
            var (code, output) = Run(args);

            Assert.Equal(1, code);
            Assert.Contains("Использование: Loader <команда>", output);
        }

        [Fact]
        public void ACommandLineSettingOverridesTheEnvironmentAndAFailedJobExitsWithTwo()
        {
            var config = CreateConfig(SampleRule(1), "<rule class=\"SampleRules.SampleRule\"/>");

            var (code, output) = Run("LoadConfiguration", config.ID.ToString(), "--ModulePath=" + ModulePath + "-missing");

            Assert.Equal(2, code);
            Assert.Contains(ModulePath + "-missing", output);
        }

        [Fact]
        public void AFailedMigrationRecordsItsErrorOnTheBlockerTask()
        {
            var old = CreateConfig(SampleRule(1), "<rule class=\"SampleRules.SampleRule\"/>");
            var blocker = new BlockerTask { ID = Guid.NewGuid(), BlockingItemID = old.ID, State = BlockerTaskState.Created };
            using (var db = TestSettings.Open())
                db.Insert(blocker);

            var (code, _) = Run("MigrateToVersion", old.ID.ToString(), Guid.NewGuid().ToString(), blocker.ID.ToString());

            Assert.Equal(2, code);
            using (var db = TestSettings.Open())
            {
                var task = db.GetTable<BlockerTask>().Single(c => c.ID == blocker.ID);
                Assert.Equal(BlockerTaskState.Error, task.State);
                Assert.NotNull(task.Error);
            }
        }
    }
}
