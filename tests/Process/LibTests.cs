using System;
using System.Collections.Generic;
using System.Linq;
using LinqToDB;
using MILENEX.Data;
using MILENEX.Process.Core;
using MILENEX.Rule;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Object = MILENEX.Data.Object;

namespace MILENEX.Tests.Process
{
    public class LibTests
    {
        public class ItemsConfig : RuleConfigBase
        {
            public List<RuleConfigItemString> Items = new List<RuleConfigItemString>();
        }

        /// <summary>
        /// A list of objects (the Loader's tests take a list of strings): ConfigurationManager.Load
        /// has Editor.FillSource write each item under the list's source object, and Update reads
        /// the items back through Lib.SetObject.
        /// </summary>
        [Fact]
        public void ObjectItemsWrittenByFillSourceReadBackThroughSetObject()
        {
            var itemType = new MILENEX.Data.Type { ID = Guid.NewGuid(), Name = "Item", FullName = typeof(RuleConfigItemString).FullName };
            itemType.Properties = new List<Property> { new Property { ID = Guid.NewGuid(), TypeID = itemType.ID, Name = "Value", DisplayName = "Value" } };
            var items = new Property { ID = Guid.NewGuid(), TypeID = Guid.NewGuid(), Name = "Items", DisplayName = "Items", IsList = true, PropertyTypeID = itemType.ID };
            var source = new Object { ID = Guid.NewGuid(), TypeID = itemType.ID, Type = itemType };
            var config = new Object { ID = Guid.NewGuid(), TypeID = items.TypeID, Values = new List<ObjectValue>
            {
                new ObjectValue { ID = Guid.NewGuid(), PropertyID = items.ID, Value = JsonConvert.SerializeObject(source.ID) }
            } };

            using (var db = TestSettings.Open())
            {
                db.Insert(itemType.Properties[0]);
                foreach (var value in new[] { "альфа", "бета" })
                {
                    var child = new Object { ID = Guid.NewGuid(), TypeID = itemType.ID, ParentID = source.ID, Values = new List<ObjectValue>() };
                    db.Insert(child);
                    Editor.FillSource(child, JObject.FromObject(new RuleConfigItemString(value) { ItemId = "i" }), source, db, source.ID);
                }

                var read = new ItemsConfig();
                Lib.SetObject(read.GetType(), db, read, config, new List<Property> { items });

                Assert.Equal(new[] { "альфа", "бета" }, read.Items.Select(c => c.Value).OrderBy(c => c));
            }
        }

        [Fact]
        public void UpdateStatementRepointsOnlyTheNodeOfTheOldRuleAndConfig()
        {
            Guid rule = Guid.NewGuid(), config = Guid.NewGuid(), other = Guid.NewGuid(), newRule = Guid.NewGuid(), newConfig = Guid.NewGuid();
            var process = new MILENEX.Data.Process { ID = Guid.NewGuid(), Statement = new JObject(
                new JProperty("next", new JObject(new JProperty("next", new JObject(new JProperty("rule", rule), new JProperty("config", other),
                    new JProperty("next", new JObject(new JProperty("next", new JObject(new JProperty("rule", rule), new JProperty("config", config))))))))))
                .ToString() };

            using (var db = TestSettings.Open())
            {
                db.Insert(process);
                Lib.UpdateStatement(db, process, rule, newRule, config, newConfig);

                var first = JObject.Parse(db.GetTable<MILENEX.Data.Process>().Single(c => c.ID == process.ID).Statement)["next"]["next"];
                Assert.Equal((rule, other), ((Guid)first["rule"], (Guid)first["config"]));
                Assert.Equal((newRule, newConfig), ((Guid)first["next"]["next"]["rule"], (Guid)first["next"]["next"]["config"]));
            }
        }
    }
}
