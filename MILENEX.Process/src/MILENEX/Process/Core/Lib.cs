using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LinqToDB;
using LinqToDB.Data;
using MILENEX.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Type = System.Type;

namespace MILENEX.Process.Core
{
    /// <summary>
    /// Loading of rule libraries and the storage of rule configurations in Object / ObjectValue
    /// rows (the format ConfigurationManager.Load writes).
    /// </summary>
    public static class Lib
    {
        /// <summary>
        /// Library files already loaded into the domain; a file is named by its RuleFile id, so a
        /// loaded one is not loaded again.
        /// </summary>
        private static readonly HashSet<string> loaded = new HashSet<string>();

        /// <summary>
        /// The type of that full name from the assemblies loaded in the domain, or null.
        /// </summary>
        public static Type GetTypeFromAssembly(string fullName)
        {
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
        }

        public static void CopyStream(Stream input, Stream output)
        {
            input.CopyTo(output);
        }

        /// <summary>
        /// Loads each rule library from &lt;modulePath&gt;/&lt;RuleFile.ID&gt;.dll.
        /// </summary>
        public static void LoadAll(string modulePath, List<RuleFile> files)
        {
            foreach (var file in files)
            {
                var path = Path.Combine(modulePath, file.ID + ".dll");
                if (loaded.Add(path))
                    AppDomain.CurrentDomain.Load(System.IO.File.ReadAllBytes(path));
            }
        }

        /// <summary>
        /// Fills the fields of config from the values of obj. A scalar is stored as JSON; a list
        /// stores the id (a JSON string) of a source object whose child objects hold the items, one
        /// value per item property (a string item has a single value). Fields without a stored value
        /// keep their defaults.
        /// </summary>
        public static void SetObject(Type type, DataConnection d, object config, MILENEX.Data.Object obj, List<Property> properties)
        {
            foreach (var property in properties)
            {
                var field = type.GetField(property.Name);
                var value = obj.Values.FirstOrDefault(c => c.PropertyID == property.ID);
                if (field == null || value == null)
                    continue;
                if (property.IsList != true)
                {
                    field.SetValue(config, JsonConvert.DeserializeObject(value.Value, field.FieldType));
                    continue;
                }
                Guid sourceId = Guid.Parse((string)JsonConvert.DeserializeObject(value.Value));
                var list = (IList)Activator.CreateInstance(field.FieldType);
                var itemType = field.FieldType.GetGenericArguments()[0];
                foreach (var child in d.GetTable<MILENEX.Data.Object>().LoadWith(c => c.Values[0].Property).Where(c => c.ParentID == sourceId).ToList())
                {
                    if (itemType == typeof(string))
                    {
                        list.Add(JsonConvert.DeserializeObject<string>(child.Values.First().Value));
                        continue;
                    }
                    var item = Activator.CreateInstance(itemType);
                    foreach (var v in child.Values.Where(c => c.Property != null))
                    {
                        var f = itemType.GetField(v.Property.Name);
                        f?.SetValue(item, JsonConvert.DeserializeObject(v.Value, f.FieldType));
                    }
                    list.Add(item);
                }
                field.SetValue(config, list);
            }
        }

        /// <summary>
        /// Points the statement nodes of the process that run oldRule with oldConfig at newRule with
        /// newConfig, and saves the statement.
        /// </summary>
        public static void UpdateStatement(DataConnection d, MILENEX.Data.Process process, Guid oldRule, Guid newRule, Guid oldConfig, Guid newConfig)
        {
            var statement = JObject.Parse(process.Statement);
            foreach (var node in statement.DescendantsAndSelf().OfType<JObject>().ToList())
            {
                if (Guid.TryParse((string)node["rule"], out var rule) && rule == oldRule && Guid.TryParse((string)node["config"], out var config) && config == oldConfig)
                {
                    node["rule"] = newRule.ToString();
                    node["config"] = newConfig.ToString();
                }
            }
            process.Statement = statement.ToString(Formatting.None);
            d.GetTable<MILENEX.Data.Process>().Where(c => c.ID == process.ID).Set(c => c.Statement, process.Statement).Update();
        }
    }
}
