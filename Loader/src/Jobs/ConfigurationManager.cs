/*
 * Moves a rule's configuration between two stored forms: an XML blob on the user configuration
 * row, and per-property values on a data object. Load reads the blob and deserializes it into a
 * fresh config instance of the rule type, loaded from the rule's DLL in the module path. It then
 * checks the rule class attribute and writes each declared property back, either as a serialized
 * value or, for list properties, as rebuilt child objects. Update goes the other way: it fills a
 * config instance from the stored object through SetObject and serializes it into the blob. Both
 * take the connection string and module path from Program.Configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MILENEX.Rule;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.Data;
using MILENEX.Data;
using System.IO;
using System.Collections;
using static MILENEX.Process.Core.Lib; 
using LinqToDB;
using LinqToDB.Common;
using LinqToDB.DataProvider.PostgreSQL;
using Microsoft.Extensions.Logging;

namespace Loader.Jobs
{
    /// <summary>
    /// Holds only the logger; each call opens its own database connections, so an instance carries
    /// no state between calls.
    /// </summary>
    public class ConfigurationManager
    {
        private readonly ILogger _logger;

        public ConfigurationManager(ILogger logger) {
            _logger = logger;
        }

        /// <summary>
        /// Needs a RuleConfig row with this ID. Its rule, rule file, rule type, config properties,
        /// object values and user config are all eagerly loaded in one query, because that
        /// connection is disposed before any of them are read.
        /// </summary>
        public void Load(Guid ruleConfigID) {
            _logger.LogInformation("ConfigurationManager>Load>Start");
            RuleConfig ruleConfig = null;
            UserConfig config = null;
            var cs = Program.Configuration["ConnectionString"];
            var path = Program.Configuration["ModulePath"];
            _logger.LogDebug("cs " + (string.IsNullOrEmpty(cs) ? "is empty" : "is set"));
            _logger.LogDebug("path " + path);
            using (var db = new LinqToDB.Data.DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), cs))
            {
                ruleConfig = db.GetTable<RuleConfig>().LoadWith(x => x.Rule.RuleFile).LoadWith(x => x.Rule.RuleType).LoadWith(x => x.Rule.ConfigType.Properties).LoadWith(x => x.Object.Values).LoadWith(x => x.UserConfig).Where(c => c.ID == ruleConfigID).FirstOrDefault();
                _logger.LogDebug("ruleConfig " + JsonConvert.SerializeObject(ruleConfig));
            }
            config = ruleConfig.UserConfig;
            _logger.LogDebug("config " + JsonConvert.SerializeObject(config));
            // Without a Rule the method returns quietly and the user configuration status is left
            // as it was.
            if (ruleConfig.Rule != null)
            {
                _logger.LogInformation("ruleConfig.Rule is not null");
                // The DLL is named after the rule file ID and matched by an ordinal,
                // case-sensitive comparison against the directory listing; for example, path
                // "mods" and ID X give "mods/X.dll".
                string[] _files = System.IO.Directory.GetFiles(path);
                _logger.LogDebug("_files " + JsonConvert.SerializeObject(_files));
                string fileRule = System.IO.Path.Combine(path, ruleConfig.Rule.RuleFile.ID + ".dll");
                _logger.LogDebug("fileRule " + fileRule);
                string _file = _files.Where(x => x.Equals(fileRule)).FirstOrDefault();
                _logger.LogDebug("_file " + _file);
                if (_file == null)
                {
                    _logger.LogInformation("_file is null");
                    // The exception carries the rule name and the expected path, and no status is
                    // written to the user configuration on this path.
                    throw new Exception("Файл правила не найден " + ruleConfig.Rule.Name + " " + fileRule);
                }
                if (_file != null)
                {
                    _logger.LogInformation("_file is not null");
                    // This second connection serves all the writes below; each write commits on
                    // its own, and no transaction wraps them.
                    using (var db = new LinqToDB.Data.DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), cs))
                    {
                        // Loading from a byte array keeps the DLL file unlocked, and every call
                        // loads a fresh copy of the assembly into the current domain.
                        System.Reflection.Assembly assembly = AppDomain.CurrentDomain.Load(System.IO.File.ReadAllBytes(_file));
                        System.Type ruleType = assembly.GetType(ruleConfig.Rule.RuleType.FullName);
                        // The rule type named in the database must exist in that assembly, derive
                        // from RuleBase and have a parameterless constructor.
                        RuleBase r = (RuleBase)Activator.CreateInstance(ruleType);
                        XmlDocument xmlfile = new XmlDocument();
                        // With no resolver, DTDs or external entities referenced by the stored XML
                        // are not fetched.
                        xmlfile.XmlResolver = null;
                        MemoryStream ms = new MemoryStream(config.Data);
                        _logger.LogInformation("ms is MemoryStream by config.Data");
                        xmlfile.Load(ms);
                        _logger.LogInformation("xmlfile is XmlDocument by ms");
                        // The blob must be XML whose root element is named rule; Update writes
                        // exactly this shape.
                        XmlNode xmlContent = xmlfile.SelectSingleNode("rule");
                        XmlAttribute ruleClass = xmlContent.Attributes["class"];

                        // The config is deserialized before the class check, so a mismatched blob
                        // is still parsed even though its values are never stored.
                        r.Config.Deserialize(xmlContent);
                        _logger.LogInformation("r.Config.Deserialize(xmlContent);");

                        // The two checks below both record a message and mark the user
                        // configuration finished; either one blocks all property writes.
                        bool success = true;
                        if (ruleClass == null)
                        {
                            _logger.LogInformation("ruleClass is null");
                            db.GetTable<UserConfig>()
                                .Where(x => x.ID == config.ID)
                                .Set(x => x.InfoMessage, "Не найден атрибут class узла rule")
                                .Set(x => x.Status, "finish")
                            .Update();
                            _logger.LogInformation("update database UserConfig with " + config.ID.ToString() + "; x.InfoMessage Не найден атрибут class узла rule; x.Status finish");
                            success = false;
                        }
                        // The class attribute must equal the factory's RuleClassId, the same value
                        // Update writes as the attribute.
                        if (ruleClass != null && !r.Factory.RuleClassId.Equals(ruleClass.Value))
                        {
                            _logger.LogInformation("r.Factory.RuleClassId not equal ruleClass.Value");
                            db.GetTable<UserConfig>()
                                .Where(x => x.ID == config.ID)
                                .Set(x => x.InfoMessage, "Загружаемая конфигурация не соответствует правилу")
                                .Set(x => x.Status, "finish")
                            .Update();
                            _logger.LogInformation("update database UserConfig with " + config.ID.ToString() + "; x.InfoMessage Загружаемая конфигурация не соответствует правилу; x.Status finish");
                            success = false;
                        }
                        if (success)
                        {
                            _logger.LogInformation("success is true");

                            _logger.LogInformation("foreach in ruleConfig.Rule.ConfigType.Properties");
                            // Each declared property is matched to a public instance field of the
                            // same name on the config, read after deserialization.
                            foreach (Property field in ruleConfig.Rule.ConfigType.Properties)
                            {
                                System.Type type = r.Config.GetType();
                                System.Reflection.FieldInfo f = type.GetField(field.Name);
                                object value = f.GetValue(r.Config);

                                // This is the value already stored for this property on the rule
                                // config's object, or null if there is none.
                                var v = ruleConfig.Object.Values.Where(c => c.PropertyID == field.ID).FirstOrDefault();

                                if (field.IsList == true)
                                {
                                    _logger.LogInformation("field.IsList is true");
                                    if (v == null)
                                    {
                                        _logger.LogInformation("v is null, list property skipped");
                                        continue;
                                    }
                                    // A list property's stored value is a JSON string holding the
                                    // parent object's GUID, so it is deserialized to a string
                                    // first and then parsed.
                                    Guid parentId = Guid.Parse((string)JsonConvert.DeserializeObject(v.Value));
                                    MILENEX.Data.Object source = db.GetTable<MILENEX.Data.Object>()
                                        .LoadWith(x => x.Values)
                                        .LoadWith(x => x.Type.Properties)
                                        .Where(c => c.ID == parentId).FirstOrDefault();
                                    _logger.LogDebug("source is MILENEX.Data.Object with parentId " + parentId.ToString());
                                    // For string-typed sources, the loaded property list is
                                    // replaced in memory by a single Value property, so each
                                    // string item can be mapped through FillSource.
                                    if (source.Type.FullName == "System.String")
                                    {
                                        _logger.LogInformation("source.Type.FullName = System.String");
                                        source.Type.Properties = new List<Property>()
                                        {
                                            new Property()
                                            {
                                                DisplayName="Значение",
                                                TypeName = "System.String",
                                                Name = "Value"
                                            }
                                        };
                                        _logger.LogDebug("source.Type.Properties is new new List of Property");
                                    }
                                    //удаляем все дочерние объекты и их значения свойств
                                    source.Childs = db.GetTable<MILENEX.Data.Object>()
                                        .LoadWith(c => c.Values)
                                        .LoadWith(c => c.Type.Properties)
                                        .LoadWith(c => c.Childs)
                                        .Where(c => c.ParentID == source.ID).ToList();
                                    // Every existing child is removed, with its values deleted
                                    // before the child row itself, so the list is always rebuilt
                                    // from scratch.
                                    source.Childs.ForEach(x =>
                                    {
                                        x.Values.ForEach(y =>
                                        {
                                            db.Delete(y);
                                        });
                                        db.Delete(x);
                                    });

                                    // If the field value is not a list (for example null), the old
                                    // children are gone and none are recreated.
                                    if (value is IList)
                                    {
                                        _logger.LogInformation("value is IList");
                                        _logger.LogInformation("for from 0 to ((IList)value).Count");
                                        // For example, a string list ["a","b"] yields two new
                                        // children, filled from {"Value":"a"} and {"Value":"b"}.
                                        for (int i = 0; i < (value as IList).Count; i++)
                                        {
                                            MILENEX.Data.Object childObj = new MILENEX.Data.Object
                                            {
                                                ID = Guid.NewGuid(),
                                                TypeID = source.TypeID,
                                                ParentID = source.ID,
                                                Values = new List<ObjectValue>()
                                            };
                                            // The child row is inserted before FillSource runs,
                                            // with the source's type and the source as parent.
                                            db.Insert(childObj);
                                            var item = (value as IList)[i];
                                            Newtonsoft.Json.Linq.JObject jItem = null;
                                            if (source.Type.FullName == "System.String")
                                            {
                                                _logger.LogInformation("source.Type.FullName = System.String");
                                                jItem = new Newtonsoft.Json.Linq.JObject(new JProperty("Value", item.ToString()));
                                                _logger.LogDebug("item " + jItem);
                                            }
                                            else
                                            {
                                                _logger.LogInformation("source.Type.FullName != System.String");
                                                // For other types, the item's public members become
                                                // the JSON object's properties.
                                                jItem = Newtonsoft.Json.Linq.JObject.FromObject(item);
                                                _logger.LogDebug("item " + jItem);
                                            }
                                            // FillSource receives the new child, the item JSON,
                                            // the source as template, the connection and the
                                            // source ID.
                                            MILENEX.Process.Core.Editor.FillSource(childObj, jItem, source,db,source.ID);
                                            _logger.LogInformation("Editor.FillSource(childObj, item, source, d, source.ID);");
                                        }
                                    }

                                }
                                else
                                {
                                    _logger.LogInformation("field.IsList is false");
                                    // For a scalar property with no stored value, a new value row
                                    // is created; this requires ruleConfig.ObjectID to have a
                                    // value, since .Value is read.
                                    if (v == null)
                                    {
                                        _logger.LogInformation("v is null");
                                        v = new ObjectValue
                                        {
                                            ID = Guid.NewGuid(),
                                            ObjectID = ruleConfig.ObjectID.Value,
                                            PropertyID = field.ID
                                        };
                                        // The field is stored as JSON; for example, 5 becomes 5
                                        // and the text abc becomes "abc" with quotes.
                                        v.Value = JsonConvert.SerializeObject(value);
                                        _logger.LogInformation("set values to v");
                                        _logger.LogInformation("add v to database");
                                        db.Insert(v);
                                    }
                                    else
                                    {
                                        _logger.LogInformation("v is not null");
                                        // An existing value is overwritten in place by its ID with
                                        // the newly serialized field.
                                        db.GetTable<ObjectValue>()
                                            .Where(c => c.ID == v.ID)
                                            .Set(c => c.Value, JsonConvert.SerializeObject(value))
                                            .Update();
                                        _logger.LogInformation("update database ObjectValue with id " + v.ID.ToString());
                                    }
                                }
                            }

                            // The status is set to finish only after every property has been
                            // written.
                            db.GetTable<UserConfig>()
                                .Where(x => x.ID == config.ID)
                                .Set(x=>x.Status,"finish")
                            .Update();
                            _logger.LogInformation("update database UserConfig with id " + config.ID.ToString() + "; Status: finish");
                            _logger.LogInformation("ConfigurationManager>Load>End");
                        }

                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds the XML blob from the object's stored property values, the reverse of Load.
        /// </summary>
        public void Update( Guid ruleConfigID )
        {
            _logger.LogInformation("ConfigurationManager>Update>Start");
            _logger.LogInformation("ruleConfigID: " + ruleConfigID);
            JObject config=null;
            List<RuleFile> files = new List<RuleFile>();
            var cs = Program.Configuration["ConnectionString"];
            var path = Program.Configuration["ModulePath"];
            using (var db = new LinqToDB.Data.DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), cs))
            {
                // Process is loaded as well because its Statement is parsed as JSON right after
                // this query.
                RuleConfig ruleConfig = db.GetTable<RuleConfig>()
                    .LoadWith(c=>c.Process)
                    .LoadWith(c => c.Rule.RuleFile)
                    .LoadWith(c => c.Object.Values)
                    .LoadWith(c => c.Rule.ConfigType.Properties)
                    .LoadWith(c => c.Rule.RuleType)
                    .LoadWith(c => c.UserConfig)
                    .Where(c => c.ID == ruleConfigID).FirstOrDefault();
                _logger.LogDebug("get ruleConfig object with id: " + ruleConfig?.ToString());
                config = JsonConvert.DeserializeObject<JObject>(ruleConfig.Process.Statement);
                files.Add(ruleConfig.Rule.RuleFile);
                _logger.LogInformation("Add ruleConfig.Rule.RuleFile to files");
                _logger.LogInformation("load dll");
                // The rule's single file is loaded from the module path, and the type is then
                // looked up by its full name.
                MILENEX.Process.Core.Lib.LoadAll(path, files);
                _logger.LogInformation("loaded dll");
                System.Type ruleType = MILENEX.Process.Core.Lib.GetTypeFromAssembly(ruleConfig.Rule.RuleType.FullName);
                _logger.LogDebug("ruleType " + JsonConvert.SerializeObject( ruleType));
                if(ruleType == null)
                {
                    _logger.LogInformation("ruleType is null");
                    // The message tells the user to restart the process instance, or to upload the
                    // rule again and re-add it to the process.
                    throw new Exception(ruleConfig.Rule.RuleType.FullName+ " не найден, попробуйте 1. отключить и включить instance процесса 2. заново загрузить правило в платформу и добавить его в процесс");
                }
                RuleBase r = (RuleBase)Activator.CreateInstance(ruleType);
                _logger.LogDebug("create Rule is RuleBase by ruleType");
                _logger.LogInformation("Initialization");
                // The config instance is filled from the stored object and its declared
                // properties; this has to happen before serialization.
                SetObject(r.Config.GetType(), db, r.Config, ruleConfig.Object, ruleConfig.Rule.ConfigType.Properties);
                _logger.LogInformation("Serialization of Configuration");

                using (MemoryStream ms = new MemoryStream())
                using (XmlWriter writer = XmlWriter.Create(ms))
                {
                    // The root rule element and its class attribute form the shape that Load
                    // checks, and the config writes its own content inside it.
                    writer.WriteStartElement("rule");
                    writer.WriteAttributeString("class", r.Factory.RuleClassId);
                    r.Config.Serialize(writer);
                    writer.WriteEndElement();
                    // The writer buffers, so it must be flushed before the stream's bytes are
                    // copied.
                    writer.Flush();

                    ms.Position = 0;

                    byte[] bb = ms.ToArray();
                    _logger.LogInformation("bb is sw array");
                    // The data and the finish status are written in one update to the user
                    // configuration attached to this rule config.
                    db.GetTable<UserConfig>()
                        .Where(c => c.ID == ruleConfig.UserConfig.ID)
                        .Set(c => c.Data, bb)
                        .Set(c => c.Status, "finish")
                        .Update();
                    _logger.LogInformation("update database UserConfig with id " + ruleConfig.UserConfig.ID.ToString() + "Data: bb; Status: finish");
                    _logger.LogInformation("ConfigurationManager>Update>End");
                }
                

            }
        }
    }   
}
