using System;
using System.Linq;
using System.Text;
using System.Xml;
using LinqToDB;
using MILENEX.Data;
using Newtonsoft.Json;
using Xunit;
using static MILENEX.Tests.Loader.LoaderRun;

namespace MILENEX.Tests.Loader
{
    /// <summary>
    /// The rule jobs on the sample rule library: AddRule, LoadConfiguration, UpdateConfiguration,
    /// MigrateToVersion and MigrateToDownVersion.
    /// </summary>
    [Collection("Loader")]
    public class RuleJobTests
    {
        const string ConfigXml = "<rule class=\"SampleRules.SampleRule\"><title>Аренда</title><word>аренда</word><item>склад</item><item>офис</item></rule>";

        /// <summary>
        /// The items of the list Words: the child objects of the source object that its value names.
        /// </summary>
        static MILENEX.Data.Object[] Items(Guid objectID)
        {
            using (var db = TestSettings.Open())
            {
                var source = Guid.Parse(JsonConvert.DeserializeObject<string>(db.GetTable<ObjectValue>()
                    .Where(c => c.ObjectID == objectID && c.Property.Name == "Words").Select(c => c.Value).Single()));
                return db.GetTable<MILENEX.Data.Object>().LoadWith(c => c.Values).Where(c => c.ParentID == source).ToArray();
            }
        }

        static UserConfig UserConfig(RuleConfig config)
        {
            using (var db = TestSettings.Open())
                return db.GetTable<UserConfig>().Single(c => c.ID == config.UserConfigID);
        }

        [Fact]
        public void AddRuleRegistersRuleTypesAspectsPostProcessingAndMigrations()
        {
            AddSampleRule(1);
            var rule = AddSampleRule(1);

            using (var db = TestSettings.Open())
            {
                Assert.Equal("Образец", rule.Name);
                Assert.Equal(1, rule.MigrationVersion);
                Assert.Equal("SampleRules.SampleRule", db.GetTable<MILENEX.Data.Type>().Single(c => c.ID == rule.RuleTypeID).FullName);
                var words = rule.ConfigType.Properties.Single(c => c.Name == "Words");
                Assert.True(words.IsList);
                Assert.Equal("System.String", db.GetTable<MILENEX.Data.Type>().Single(c => c.ID == words.PropertyTypeID).FullName);
                Assert.Contains(rule.ConfigType.Properties, c => c.Name == "Word" && c.TypeName == "System.String" && c.IsList == false);
                Assert.Contains(rule.ConfigType.Properties, c => c.Name == "Title");

                var aspect = db.GetTable<RuleEntityType>().LoadWith(c => c.EntityType).Single(c => c.RuleID == rule.ID);
                Assert.Equal("sample", aspect.EntityType.Code);

                var post = db.GetTable<PostProcessing>().LoadWith(c => c.Type).Single(c => c.RuleFileID == rule.RuleFileID);
                Assert.Equal("SampleRules.SamplePostProcessing", post.Type.FullName);

                // Version 1 adds Word and the source Words, and reverts by deleting both; a
                // library uploaded again records them no more.
                Assert.Equal(4, db.GetTable<MigrationMetaHistory>().Count(c => c.RuleFullName == "SampleRules.SampleRule" && c.Version == 1));
            }
        }

        [Fact]
        public void LoadConfigurationWritesTheXmlIntoRows()
        {
            var rule = SampleRule(1);
            var config = CreateConfig(rule, ConfigXml);

            Ok("LoadConfiguration", config.ID.ToString());

            Assert.Equal("\"аренда\"", Value(config.ObjectID.Value, PropertyID(rule, "Word")));
            Assert.Equal("\"Аренда\"", Value(config.ObjectID.Value, PropertyID(rule, "Title")));
            Assert.Equal(new[] { "\"офис\"", "\"склад\"" }, Items(config.ObjectID.Value).Select(c => c.Values.Single().Value).OrderBy(c => c));
            Assert.Equal("finish", UserConfig(config).Status);
            Assert.Null(UserConfig(config).InfoMessage);
        }

        [Fact]
        public void LoadConfigurationWithoutARowOfTheListStillFinishes()
        {
            var rule = SampleRule(1);
            var config = CreateConfig(rule, ConfigXml);
            var words = PropertyID(rule, "Words");
            using (var db = TestSettings.Open())
                db.GetTable<ObjectValue>().Where(c => c.ObjectID == config.ObjectID && c.PropertyID == words).Delete();

            Ok("LoadConfiguration", config.ID.ToString());

            Assert.Equal("\"аренда\"", Value(config.ObjectID.Value, PropertyID(rule, "Word")));
            Assert.Equal("finish", UserConfig(config).Status);
        }

        [Theory]
        [InlineData("<rule class=\"Other.Rule\"><word>x</word></rule>", "Загружаемая конфигурация не соответствует правилу")]
        [InlineData("<rule><word>x</word></rule>", "Не найден атрибут class узла rule")]
        public void LoadConfigurationOfAnotherRuleOnlyWritesTheMessage(string xml, string message)
        {
            var rule = SampleRule(1);
            var config = CreateConfig(rule, xml);

            Ok("LoadConfiguration", config.ID.ToString());

            Assert.Equal(message, UserConfig(config).InfoMessage);
            Assert.Equal("finish", UserConfig(config).Status);
            Assert.Null(Value(config.ObjectID.Value, PropertyID(rule, "Word")));
        }

        [Fact]
        public void UpdateConfigurationWritesEditedRowsBackAsXmlThatLoadReads()
        {
            var rule = SampleRule(1);
            var config = CreateConfig(rule, ConfigXml);
            Ok("LoadConfiguration", config.ID.ToString());
            using (var db = TestSettings.Open())
                db.GetTable<ObjectValue>().Where(c => c.ObjectID == config.ObjectID && c.PropertyID == PropertyID(rule, "Word"))
                    .Set(c => c.Value, "\"купля\"").Update();

            Ok("UpdateConfiguration", config.ID.ToString());

            var xml = new XmlDocument();
            xml.LoadXml(Encoding.UTF8.GetString(UserConfig(config).Data).TrimStart('\uFEFF'));
            Assert.Equal("SampleRules.SampleRule", xml.DocumentElement.GetAttribute("class"));
            Assert.Equal("купля", xml.SelectSingleNode("rule/word").InnerText);
            Assert.Equal(new[] { "офис", "склад" }, xml.SelectNodes("rule/item").Cast<XmlNode>().Select(c => c.InnerText).OrderBy(c => c));

            Ok("LoadConfiguration", config.ID.ToString());
            Assert.Equal("\"купля\"", Value(config.ObjectID.Value, PropertyID(rule, "Word")));
            Assert.Equal(2, Items(config.ObjectID.Value).Length);
            Assert.Null(UserConfig(config).InfoMessage);
        }

        [Fact]
        public void MigrateToVersionMovesTheConfigurationOntoTheNewRule()
        {
            var rule1 = SampleRule(1);
            var rule2 = SampleRule(2);
            var old = CreateConfig(rule1, ConfigXml);
            Ok("LoadConfiguration", old.ID.ToString());
            var @new = CreateConfig(rule2, "<rule class=\"SampleRules.SampleRule\"/>", old.ProcessID);
            var blocker = new BlockerTask { ID = Guid.NewGuid(), BlockingItemID = old.ID, State = BlockerTaskState.Created };
            using (var db = TestSettings.Open())
                db.Insert(blocker);

            Ok("MigrateToVersion", old.ID.ToString(), @new.ID.ToString(), blocker.ID.ToString());

            using (var db = TestSettings.Open())
            {
                var migrated = db.GetTable<RuleConfig>().LoadWith(c => c.Object).LoadWith(c => c.Process).Single(c => c.ID == @new.ID);
                Assert.Equal(old.ObjectID, migrated.ObjectID);
                Assert.Equal(rule2.ConfigTypeID, migrated.Object.TypeID);
                Assert.Equal(2, migrated.LastMigrationVersion);
                Assert.Equal(Statement(rule2.ID, @new.ID), migrated.Process.Statement);
                Assert.Equal(BlockerTaskState.Success, db.GetTable<BlockerTask>().Single(c => c.ID == blocker.ID).State);
            }
            // Title and Words follow their names; the migration renames Word to Caption and adds Limit.
            Assert.Equal("\"Аренда\"", Value(old.ObjectID.Value, PropertyID(rule2, "Title")));
            Assert.Equal(2, Items(old.ObjectID.Value).Length);
            Assert.Equal("\"аренда\"", Value(old.ObjectID.Value, PropertyID(rule2, "Caption")));
            Assert.Equal("\"5\"", Value(old.ObjectID.Value, PropertyID(rule2, "Limit")));
        }

        [Fact]
        public void MigrateToDownVersionRevertsTheConfigurationOntoTheOlderRule()
        {
            var rule1 = SampleRule(1);
            var rule2 = SampleRule(2);
            var old = CreateConfig(rule2, "<rule class=\"SampleRules.SampleRule\"><title>Аренда</title><caption>аренда</caption><limit>3</limit><item>склад</item></rule>");
            Ok("LoadConfiguration", old.ID.ToString());
            var @new = CreateConfig(rule1, "<rule class=\"SampleRules.SampleRule\"/>", old.ProcessID);

            Ok("MigrateToDownVersion", old.ID.ToString(), @new.ID.ToString());
            Ok("UpdateConfiguration", @new.ID.ToString());

            using (var db = TestSettings.Open())
            {
                var migrated = db.GetTable<RuleConfig>().LoadWith(c => c.Process).Single(c => c.ID == @new.ID);
                Assert.Equal(1, migrated.LastMigrationVersion);
                Assert.Equal(Statement(rule1.ID, @new.ID), migrated.Process.Statement);
            }
            // Version 2 reverts by renaming Caption back to Word and deleting Limit.
            var xml = new XmlDocument();
            xml.LoadXml(Encoding.UTF8.GetString(UserConfig(@new).Data).TrimStart('\uFEFF'));
            Assert.Equal("аренда", xml.SelectSingleNode("rule/word").InnerText);
            Assert.Equal("Аренда", xml.SelectSingleNode("rule/title").InnerText);
            Assert.Equal("склад", xml.SelectSingleNode("rule/item").InnerText);
            Assert.Null(Value(old.ObjectID.Value, PropertyID(rule2, "Limit")));
        }
    }
}
