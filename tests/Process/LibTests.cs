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
        public class SampleConfig : RuleConfigBase
        {
            public int Threshold = 1;
            public List<string> Words = new List<string>();
            public List<RuleConfigItemString> Items = new List<RuleConfigItemString>();
        }

        static Property Prop(MILENEX.Data.Type owner, string name, MILENEX.Data.Type list = null) =>
            new Property { ID = Guid.NewGuid(), TypeID = owner.ID, Name = name, DisplayName = name, IsList = list != null, PropertyTypeID = list?.ID };

        /// <summary>
        /// The rows ConfigurationManager.Load writes (a JSON scalar; a list as the id of a source whose
        /// children Editor.FillSource fills) read back into a config by Lib.SetObject.
        /// </summary>
        [Fact]
        public void FillSourceRowsReadBackThroughSetObject()
        {
            var configType = new MILENEX.Data.Type { ID = Guid.NewGuid(), Name = "SampleConfig", FullName = "SampleConfig" };
            var stringType = new MILENEX.Data.Type { ID = Guid.NewGuid(), Name = "String", FullName = "System.String", Properties = new List<Property>() };
            var itemType = new MILENEX.Data.Type { ID = Guid.NewGuid(), Name = "Item", FullName = typeof(RuleConfigItemString).FullName };
            itemType.Properties = new List<Property> { Prop(itemType, "Value") };
            var properties = new List<Property> { Prop(configType, "Threshold"), Prop(configType, "Words", stringType), Prop(configType, "Items", itemType) };
            var config = new Object { ID = Guid.NewGuid(), TypeID = configType.ID, Values = new List<ObjectValue>() };

            using (var db = TestSettings.Open())
            {
                db.Insert(itemType.Properties[0]);
                foreach (var property in properties)
                    db.Insert(property);
                void Store(Property property, object value)
                {
                    var v = new ObjectValue { ID = Guid.NewGuid(), ObjectID = config.ID, PropertyID = property.ID, Value = JsonConvert.SerializeObject(value) };
                    db.Insert(v);
                    config.Values.Add(v);
                }
                void StoreList(Property property, MILENEX.Data.Type type, params JObject[] items)
                {
                    var source = new Object { ID = Guid.NewGuid(), TypeID = type.ID, Type = type };
                    db.Insert(source);
                    Store(property, source.ID);
                    foreach (var item in items)
                    {
                        var child = new Object { ID = Guid.NewGuid(), TypeID = type.ID, ParentID = source.ID, Values = new List<ObjectValue>() };
                        db.Insert(child);
                        Editor.FillSource(child, item, source, db, source.ID);
                    }
                }
                Store(properties[0], 7);
                stringType.Properties.Add(new Property { Name = "Value", TypeName = "System.String", DisplayName = "Значение" });
                StoreList(properties[1], stringType, new JObject(new JProperty("Value", "альфа")), new JObject(new JProperty("Value", "бета")));
                StoreList(properties[2], itemType, JObject.FromObject(new RuleConfigItemString("гамма") { ItemId = "i1" }));

                var read = new SampleConfig();
                Lib.SetObject(read.GetType(), db, read, config, properties);

                Assert.Equal(7, read.Threshold);
                Assert.Equal(new[] { "альфа", "бета" }, read.Words);
                Assert.Equal("гамма", read.Items.Single().Value);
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
