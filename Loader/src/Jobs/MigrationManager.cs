/*
 * Moves a rule configuration's stored data from one rule version to another by running migrations
 * found in a rule library assembly. The two migrate methods load the old and new RuleConfig with
 * their objects, values, properties and rules. They load the library from ModulePath into the app
 * domain and collect the versioned migrations for the rule. They then repoint the old config's
 * values onto the new rule's same-named properties, hand the old config's object to the new
 * config, and pass each apply or revert meta to the Add, Delete, Rename or AddSource helpers.
 * SaveMeta separately records each migration's metas as history rows and sets the rule's migration
 * version.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using LinqToDB.Data;
using LinqToDB;
using LinqToDB.Common;
using LinqToDB.DataProvider.PostgreSQL;

using MILENEX.Data;
using MILENEX.Process.Core;
using MILENEX.Rule;
using MILENEX.Rule.Migration;

using Object = MILENEX.Data.Object;

namespace Loader.Jobs
{
    /// <summary>
    /// Every member is static apart from CopyRuleData, and each public method opens its own
    /// database connection.
    /// </summary>
    public class MigrationManager
	{
        /// <summary>
        /// Pairs a property found by name with the object's value for it. Value is null when the
        /// object holds no value for that property, which the helpers read as not yet stored.
        /// </summary>
        class PropertyValue{
            public Property Property{get; set;}
            public ObjectValue Value{get; set;}
        }
        /// <summary>
        /// Reverts data from the old config, whose rule is the newer one, down to the new config's
        /// rule version. Returns true when every step ran and false on any exception.
        /// </summary>
        public static bool MigrateToDownVersion(Guid oldRuleConfigId, Guid newRuleConfigId)
        {
            try
            {
                // Opens a PostgreSQL connection from the configured connection string; the using
                // block disposes it whether the migration ends normally or throws.
                using (var conn = new DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), Program.Configuration["ConnectionString"]))
                {
                    // Eager loads the object, its values and the rule's config-type properties,
                    // because the later lookups search obj.Values and property lists in memory
                    // rather than querying again.
                    var oldRuleConfig = conn.GetTable<RuleConfig>()
                                        .LoadWith(c => c.Process)
                                        .LoadWith(c => c.EntityTypes[0].RuleEntityType.EntityType)
                                        .LoadWith(c => c.Object.Type)
                                        .LoadWith(c => c.Object.Values)
                                        .LoadWith(c => c.UserConfig)
                                        .LoadWith(x => x.Rule.RuleFile)
                                        .LoadWith(x => x.Rule.RuleType)
                                        .LoadWith(c => c.Rule.ConfigType.Properties[0].PropertyType)
                                        .LoadWith(c => c.Rule.EntityTypes[0].EntityType)
                                        .FirstOrDefault(x=>x.ID == oldRuleConfigId);
                    // Loaded with the same shape. FirstOrDefault yields null for an unknown ID,
                    // and the member accesses that follow then throw, which lands in the catch and
                    // returns false.
                    var newRuleConfig = conn.GetTable<RuleConfig>()
                                        .LoadWith(c => c.Process)
                                        .LoadWith(c => c.EntityTypes[0].RuleEntityType.EntityType)
                                        .LoadWith(c => c.Object.Type)
                                        .LoadWith(c => c.Object.Values)
                                        .LoadWith(c => c.UserConfig)
                                        .LoadWith(x => x.Rule.RuleFile)
                                        .LoadWith(x => x.Rule.RuleType)
                                        .LoadWith(c => c.Rule.ConfigType.Properties[0].PropertyType)
                                        .LoadWith(c => c.Rule.EntityTypes[0].EntityType)
                                        .FirstOrDefault(x=>x.ID == newRuleConfigId);
                    
                    // Going down, the migrations to revert are in the newer library: the old config's.
                    var modulePath = System.IO.Path.Combine(Program.Configuration["ModulePath"], oldRuleConfig.Rule.RuleFile.ID.ToString() + ".dll");
                    // Loads the library bytes into the current app domain so GetMigrations can
                    // find the assembly by name among the loaded ones.
                    System.AppDomain.CurrentDomain.Load(System.IO.File.ReadAllBytes(modulePath));

                    // GetMigrations compares this file name, without its extension, against the
                    // names of loaded assemblies.
                    var moduleId = oldRuleConfig.Rule.RuleFile.FileName;
                    var ruleName = newRuleConfig.Rule.RuleType.FullName;
        			
                    // Selects migrations above the new config's last version up to the old
                    // config's last version, then reverses them so the newest is undone first; new
                    // at 2 and old at 5 gives 5, 4, 3.
                    var migrations = GetMigrations(moduleId, ruleName, newRuleConfig.LastMigrationVersion, oldRuleConfig.LastMigrationVersion)
                        .OrderByDescending(x=>x.GetVersion());

                    // Repoints the old object's values to the new rule's same-named properties
                    // before any meta runs, so the metas see those values under the new property
                    // IDs.
                    FlipDataLinks(conn, newRuleConfig.Rule.ConfigType.Properties, oldRuleConfig.Object, oldRuleConfig.Rule.ConfigType.Properties);
                    // From here the new config owns the old config's object, retyped to the new
                    // config's object type; both configs now reference the same Object instance.
                    newRuleConfig.ObjectID = oldRuleConfig.ObjectID;
                    oldRuleConfig.Object.TypeID = newRuleConfig.Object.TypeID;
                    newRuleConfig.Object = oldRuleConfig.Object;

                    foreach(var migration in migrations)
                    {
                        var metas = migration.GetRevertMeta();
                        foreach (var meta in metas)
                        {
                            // Add and AddSource look names up in the new rule's properties. Delete
                            // uses the old rule's properties, so after the flip it finds only
                            // values of old properties that had no same-named new property.
                            // ChangeType does nothing.
                            switch(meta.Type)
                            {
                                case MigrationMetaType.Add : AddConfig(conn, meta, newRuleConfig.Object, newRuleConfig.Rule.ConfigType.Properties); break;
                                case MigrationMetaType.Delete : DeleteConfig(conn, meta, newRuleConfig.Object, oldRuleConfig.Rule.ConfigType.Properties); break;
                                case MigrationMetaType.ChangeType : break;
                                case MigrationMetaType.Rename : RenameConfig(conn, meta, oldRuleConfig.Object, newRuleConfig.Object, oldRuleConfig.Rule.ConfigType.Properties, newRuleConfig.Rule.ConfigType.Properties); break;
                                case MigrationMetaType.AddSource : AddSource(conn, meta, newRuleConfig.Object, newRuleConfig.Rule.ConfigType.Properties); break;
                            };
                        }
                    }

                    // The config is stamped with its rule's migration version, not with the last
                    // migration that ran, so the next migration starts counting from the rule's
                    // version.
                    newRuleConfig.LastMigrationVersion = newRuleConfig.Rule.MigrationVersion;
                    // The object is saved to persist its new TypeID; the config is saved for its
                    // new ObjectID and version.
                    conn.Update(oldRuleConfig.Object);
                    conn.Update(newRuleConfig);

                    // Configs with no Process skip the statement update.
                    if(newRuleConfig.Process != null)
                    {
                        Lib.UpdateStatement(conn, newRuleConfig.Process, oldRuleConfig.RuleID, newRuleConfig.RuleID, oldRuleConfig.ID, newRuleConfig.ID);
                    }
                }
            }
            catch(Exception e)
            {
                // Any exception, including a missing config, module file or property type, ends
                // the run with false and returns no error detail.
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Applies the new rule's migrations to the old config's data and moves that data onto the
        /// new config, recording the outcome on a blocker task. Returns true on success. On any
        /// exception it marks the task Error with the exception message and returns false.
        /// </summary>
        public static bool MigrateToVersion(Guid oldRuleConfigId, Guid newRuleConfigId, Guid blockerTaskID)
        {
            // Declared outside the try so the catch block can still record the error on it.
            BlockerTask blockerTask = null;
            try
            {
                using (var conn = new DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), Program.Configuration["ConnectionString"]))
                {
                    // A missing blocker task is allowed; all of its status updates are then
                    // skipped.
                    blockerTask = conn.GetTable<BlockerTask>().FirstOrDefault(x => x.ID == blockerTaskID);
                    if(blockerTask != null)
                    {
                        // The task is set to Success here and again after the migration finishes;
                        // a later exception overwrites this with Error.
                        blockerTask.State = BlockerTaskState.Success;
                        conn.Update(blockerTask);
                    }

                    var oldRuleConfig = conn.GetTable<RuleConfig>()
                                        .LoadWith(c => c.Process)
                                        .LoadWith(c => c.EntityTypes[0].RuleEntityType.EntityType)
                                        .LoadWith(c => c.Object.Type)
                                        .LoadWith(c => c.Object.Values)
                                        .LoadWith(c => c.UserConfig)
                                        .LoadWith(x => x.Rule.RuleFile)
                                        .LoadWith(x => x.Rule.RuleType)
                                        .LoadWith(c => c.Rule.ConfigType.Properties[0].PropertyType)
                                        .LoadWith(c => c.Rule.EntityTypes[0].EntityType)
                                        .FirstOrDefault(x=>x.ID == oldRuleConfigId);
                    var newRuleConfig = conn.GetTable<RuleConfig>()
                                        .LoadWith(c => c.Process)
                                        .LoadWith(c => c.EntityTypes[0].RuleEntityType.EntityType)
                                        .LoadWith(c => c.Object.Type)
                                        .LoadWith(c => c.Object.Values)
                                        .LoadWith(c => c.UserConfig)
                                        .LoadWith(x => x.Rule.RuleFile)
                                        .LoadWith(x => x.Rule.RuleType)
                                        .LoadWith(c => c.Rule.ConfigType.Properties[0].PropertyType)
                                        .LoadWith(c => c.Rule.EntityTypes[0].EntityType)
                                        .FirstOrDefault(x=>x.ID == newRuleConfigId);

                    var sqlModulesPath = Program.Configuration["ModulePath"];
                    var modulePath = System.IO.Path.Combine(sqlModulesPath, newRuleConfig.Rule.RuleFile.ID.ToString() + ".dll");
                    // Loads the new rule's library into the app domain so GetMigrations can find
                    // it by name.
                    var updatedModule = System.AppDomain.CurrentDomain.Load(System.IO.File.ReadAllBytes(modulePath));
                    
                    var moduleId = newRuleConfig.Rule.RuleFile.FileName;
                    var ruleName = newRuleConfig.Rule.RuleType.FullName;
                    
                    // Selects migrations above the old config's last applied version up to the new
                    // rule's version, in ascending order; old at 2 and rule version 5 runs 3, then
                    // 4, then 5.
                    var migrations = GetMigrations(moduleId, ruleName, oldRuleConfig.LastMigrationVersion, newRuleConfig.Rule.MigrationVersion);

                    // Aspect links are moved first and data links second, both while oldRuleConfig
                    // still owns its object.
                    FlipAspectLinks(conn, oldRuleConfig, newRuleConfig);
                    FlipDataLinks(conn, newRuleConfig.Rule.ConfigType.Properties, oldRuleConfig.Object, oldRuleConfig.Rule.ConfigType.Properties);
                    newRuleConfig.ObjectID = oldRuleConfig.ObjectID;
                    oldRuleConfig.Object.TypeID = newRuleConfig.Object.TypeID;
                    newRuleConfig.Object = oldRuleConfig.Object;

                    // Each migration's apply metas run in the order it lists them, before the next
                    // version's metas.
                    foreach(var migration in migrations)
                    {
                        var metas = migration.GetApplyMeta();
                        foreach (var meta in metas)
                        {
                            switch(meta.Type)
                            {
                                case MigrationMetaType.Add : AddConfig(conn, meta, newRuleConfig.Object, newRuleConfig.Rule.ConfigType.Properties); break;
                                case MigrationMetaType.Delete : DeleteConfig(conn, meta, newRuleConfig.Object, oldRuleConfig.Rule.ConfigType.Properties); break;
                                case MigrationMetaType.ChangeType : break;
                                case MigrationMetaType.Rename : RenameConfig(conn, meta, oldRuleConfig.Object, newRuleConfig.Object, oldRuleConfig.Rule.ConfigType.Properties, newRuleConfig.Rule.ConfigType.Properties); break;
                                case MigrationMetaType.AddSource : AddSource(conn, meta, newRuleConfig.Object, newRuleConfig.Rule.ConfigType.Properties); break;
                            };
                        }
                    }

                    newRuleConfig.LastMigrationVersion = newRuleConfig.Rule.MigrationVersion;
                    conn.Update(oldRuleConfig.Object);
                    conn.Update(newRuleConfig);

                    if(newRuleConfig.Process != null)
                    {
                        Lib.UpdateStatement(conn, newRuleConfig.Process, oldRuleConfig.RuleID, newRuleConfig.RuleID, oldRuleConfig.ID, newRuleConfig.ID);
                    }

                    if(blockerTask != null)
                    {
                        blockerTask.State = BlockerTaskState.Success;
                        conn.Update(blockerTask);
                    }
                }
            }
            catch(Exception e)
            {
                // The connection from the try block is already disposed here, so a fresh one
                // records the Error state and the exception message.
                if(blockerTask != null)
                {
                    using (var conn = new DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), Program.Configuration["ConnectionString"]))
                    {
                        blockerTask.State = BlockerTaskState.Error;
                        blockerTask.Error = e.Message;
                        conn.Update(blockerTask);
                    }
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stores the apply and revert metas of a rule's migrations as MigrationMetaHistory and updates the rule's migration version
        /// </summary>
        public static void SaveMeta(string moduleId, string ruleName, Guid ruleId)
        {
            using (var conn = new DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), Program.Configuration["ConnectionString"]))
            {
                // Highest version already in the history for this rule, or 0 when none exists.
                long maxVersion = conn.GetTable<MigrationMetaHistory>()
                    .Where(x => x.RuleFullName == ruleName)
                    .Select(x => x.Version)
                    .OrderByDescending(x => x)
                    .FirstOrDefault();

                // Only the migrations above maxVersion are recorded; those at or below it are
                // in the history already.
                var migrations = MigrationManager.GetMigrations(moduleId, ruleName);

                // With history up to 3 and module versions 1 to 5, only versions 4 and 5 are
                // recorded.
                foreach (var migration in migrations.Where(x => x.GetVersion() > maxVersion))
                {
                    var metasApply = migration.GetApplyMeta();
                    metasApply.ForEach(x =>
                    {
                        // Each apply meta becomes one history row keyed by the meta's own ID. The
                        // meta type is cast to MetaType by its numeric value, so both enums have
                        // to keep matching values.
                        var historyProp = new MigrationMetaHistory
                        {
                            ID = x.ID,
                            Type = (MetaType)x.Type,
                            ActionType = ActionType.Apply,
                            RuleFullName = ruleName,
                            SourceName = x.SourceName,
                            Version = migration.GetVersion(),
                            ColumnName = x.ColumnName,
                            DbType = x.DbType,
                            DefaultValue = x.DefaultValue,
                            OldColumnName = x.OldColumnName
                        };
                        conn.Insert(historyProp);
                    });

                    var metasRevert = migration.GetRevertMeta();
                    metasRevert.ForEach(x =>
                    {
                        // Revert metas are stored the same way, marked Revert, under the same
                        // version.
                        var historyProp = new MigrationMetaHistory
                        {
                            ID = x.ID,
                            Type = (MetaType)x.Type,
                            ActionType = ActionType.Revert,
                            RuleFullName = ruleName,
                            SourceName = x.SourceName,
                            Version = migration.GetVersion(),
                            ColumnName = x.ColumnName,
                            DbType = x.DbType,
                            DefaultValue = x.DefaultValue,
                            OldColumnName = x.OldColumnName
                        };
                        conn.Insert(historyProp);
                    });
                }

                // GetMigrations returns ascending versions, so the last is the highest. With no
                // migrations newMax is 0 and the rule keeps maxVersion, so an unloaded module
                // leaves the version at the history's maximum.
                long newMax = migrations.Select(x => x.GetVersion()).LastOrDefault();
                conn.GetTable<Rule>()
                   .Where(x => x.ID == ruleId)
                   .Set(x => x.MigrationVersion, newMax>0 ? newMax : maxVersion)
                   .Update();
            }
        }

        /// <summary>
        /// Copies each value of the old config's object into the new config's value for the
        /// property of the same name. The rule library has to be loaded already, since the rule
        /// type is resolved from loaded assemblies. Lib.SetObject is called for both objects with a
        /// fresh rule instance before the copy.
        /// </summary>
        void CopyRuleData(DataConnection conn, RuleConfig oldRuleConfig, RuleConfig newRuleConfig)
        {
            var moduleId = newRuleConfig.Rule.RuleFile.FileName;
            var ruleName = newRuleConfig.Rule.RuleType.FullName;

            var module = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x=>x.GetName().Name == Path.GetFileNameWithoutExtension(moduleId));
            var tp = module.GetType(ruleName);
            var rule = (RuleBase)Activator.CreateInstance(tp);

            var oldRule = conn.GetTable<Rule>()
                                .LoadWith(c => c.ConfigType.Properties[0].PropertyType)
                                .LoadWith(c => c.RuleType)
                                .LoadWith(c => c.EntityTypes[0].EntityType)
                                .Where(c => c.ID == oldRuleConfig.RuleID)
                                .FirstOrDefault();

            var newRule = conn.GetTable<Rule>()
                                .LoadWith(c => c.ConfigType.Properties[0].PropertyType)
                                .LoadWith(c => c.RuleType)
                                .LoadWith(c => c.EntityTypes[0].EntityType)
                                .Where(c => c.ID == newRuleConfig.RuleID)
                                .FirstOrDefault();

            Lib.SetObject(tp, conn, rule.Config, oldRuleConfig.Object, oldRule.ConfigType.Properties);
            Lib.SetObject(tp, conn, rule.Config, newRuleConfig.Object, newRule.ConfigType.Properties);

            foreach(var oldProperty in oldRule.ConfigType.Properties)
            {
                var newProperty = newRule.ConfigType.Properties.FirstOrDefault(x=>x.Name == oldProperty.Name);
                if(newProperty != null)
                {
                    // The copied value is the old object's first value for that property, or null
                    // if it has none.
                    var newPropValue = newRuleConfig.Object.Values.FirstOrDefault(x => x.PropertyID == newProperty.ID);
                    newPropValue.Value = oldRuleConfig.Object.Values.Where(x => x.PropertyID == oldProperty.ID)
                                                                        .Select(x => x.Value)
                                                                        .FirstOrDefault();
                    conn.Update(newPropValue);
                }
            }
        }

        /// <summary>
        /// For each old property with a same-named new property, moves every value of oldObj to the
        /// new property ID and saves it. A list property's value holds a JSON-quoted child object
        /// ID. That object, and each object whose ParentID is that ID, is retyped to the new
        /// property's type, and each child's own values are flipped recursively using the two
        /// types' property sets. Old properties with no new counterpart keep their values under the
        /// old ID.
        /// </summary>
        static void FlipDataLinks(DataConnection conn, List<Property> newProperties, Object oldObj, List<Property> oldProperties)
        {
            foreach(var oldProperty in oldProperties)
            {
                var newProperty = newProperties.FirstOrDefault(x=>x.Name == oldProperty.Name);
                if(newProperty != null)
                {
                    // The values are changed in place, so these same instances inside
                    // oldObj.Values carry the new IDs for any later lookups on the object.
                    var relatedOldValues = oldObj.Values.Where(x => x.PropertyID == oldProperty.ID).ToList();
                    foreach(var value in relatedOldValues)
                    {
                        value.PropertyID = newProperty.ID;
                        conn.Update(value);

                        if(oldProperty.IsList.HasValue && oldProperty.IsList.Value)
                        {
                            Guid objID = Guid.Empty;
                            // AddSource stores IDs through JsonConvert.SerializeObject, which
                            // wraps the GUID in quotes, and Trim removes them. Text that does not
                            // parse leaves objID empty, and that value is skipped.
                            Guid.TryParse(value.Value.ToString().Trim('"'), out objID);
                            if(objID == Guid.Empty)
                                continue;
                            
                            var obj = conn.GetTable<Object>().LoadWith(x=>x.Values).Where(x=>x.ID == objID).FirstOrDefault();
                            var objValues = conn.GetTable<Object>().LoadWith(x=>x.Values).Where(x=>x.ParentID == objID).ToList();
                            var propertiesForNew = conn.GetTable<Property>().Where(x=>x.TypeID == newProperty.PropertyTypeID).ToList();
                            var propertiesForOld = conn.GetTable<Property>().Where(x=>x.TypeID == oldProperty.PropertyTypeID).ToList();
                            
                            // Retypes the list object to the new property's type.
                            obj.TypeID = newProperty.PropertyTypeID.Value;
                            conn.Update(obj);
                            foreach(var objValue in objValues)
                            {
                                objValue.TypeID = newProperty.PropertyTypeID.Value;
                                conn.Update(objValue);
                                // Recurses into each child with the property sets of the new and
                                // old types, matched by name as above.
                                FlipDataLinks(conn, propertiesForNew, objValue, propertiesForOld);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves the old config's entity-type links onto the new config, matching entity types by
        /// name. Each new-rule entity type whose name the old config also links gets that link row
        /// repointed at the new config and at the new rule's entity type, then saved. Names found
        /// on only one side are left alone.
        /// </summary>
        static void FlipAspectLinks(DataConnection conn, RuleConfig oldConfig, RuleConfig newConfig)
        {
            var eTypesForOld = conn.GetTable<RuleConfigEntityType>()
                                    .LoadWith(x=>x.RuleEntityType)
                                    .Where(x=>x.RuleConfigID == oldConfig.ID)
                                    .AsEnumerable()
                                    .GroupBy(x=>x.RuleEntityType.EntityTypeName)
                                    .ToDictionary(x=>x.Key, y=>y.First());

            var eTypesForNew = conn.GetTable<RuleEntityType>().Where(x=>x.RuleID == newConfig.RuleID).ToList();

            foreach(var eTypeForNew in eTypesForNew)
            {
                if(eTypesForOld.ContainsKey(eTypeForNew.EntityTypeName))
                {
                    var relationOld = eTypesForOld[eTypeForNew.EntityTypeName];
                    relationOld.RuleConfigID = newConfig.ID;
                    relationOld.RuleEntityTypeID = eTypeForNew.ID;
                    conn.Update(relationOld);
                }
            }
        }

        /// <summary>
        /// Finds the rule library among the assemblies already loaded in the app domain and
        /// instantiates every type directly derived from BaseMigration through its parameterless
        /// constructor. It keeps those for ruleName whose version is above fromVersion and at most
        /// toVersion, sorted ascending. With the defaults every version above 0 is included, and an
        /// unloaded library yields an empty array.
        /// </summary>
        static IMigration[] GetMigrations(string moduleId, string ruleName, long fromVersion = 0, long toVersion = Int64.MaxValue)
        {
            var module = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x=>x.GetName().Name == Path.GetFileNameWithoutExtension(moduleId));

            if(module != null)
            {
                // The base type is compared by full name rather than by type identity, so a
                // migration type still matches when the same base class is loaded through a
                // separate assembly load. An interface has no base type.
                var migrations = module.GetTypes()
                                    .Where(p => p.BaseType?.FullName == typeof(BaseMigration).FullName)
                                    .Select(x => (IMigration)Activator.CreateInstance(x))
                                    .Where(x => x.GetRuleName() == ruleName)
                                    .Where(x => x.GetVersion() > fromVersion && x.GetVersion() <= toVersion)
                                    .OrderBy(x => x.GetVersion()).ToArray();
                return migrations;
            }
            else
            {
                return new IMigration[0];
            }
        }

        /// <summary>
        /// Inserts a value holding the meta's DefaultValue, serialized as JSON, when the named
        /// property exists and the object has no value for it. An existing value is left unchanged,
        /// and an unknown name does nothing.
        /// </summary>
        static void AddConfig(DataConnection conn, MigrationMeta meta, Object obj, List<Property> properties)
        {
            var propertyValue = GetPropertyValue(conn, meta, obj, properties);
            if(propertyValue == null)
            {
                //no property found.
                return;
            }
            if(propertyValue.Value == null)
            {
                propertyValue.Value = new ObjectValue()
                {
                    ID = Guid.NewGuid(),
                    ObjectID = obj.ID,
                    PropertyID = propertyValue.Property.ID,
                    Value = JsonConvert.SerializeObject(meta.DefaultValue)
                };
                conn.Insert(propertyValue.Value);
            }
        }

        /// <summary>
        /// Deletes the object's value for the named property when one exists. Callers pass the old
        /// rule's properties, so the value is found only under an old property ID; after
        /// FlipDataLinks that holds only for old properties that had no same-named new one.
        /// </summary>
        static void DeleteConfig(DataConnection conn, MigrationMeta meta, Object newRuleConfigObject, List<Property> oldProps)
        {
            var propertyValue = GetPropertyValue(conn, meta, newRuleConfigObject, oldProps);
            if(propertyValue == null)
            {
                //no property found.
                return;
            }
            if(propertyValue.Value != null)
            {
                conn.Delete(propertyValue.Value);
            }
        }

        /// <summary>
        /// Copies the value stored under the meta's OldColumnName in oldObj to the property named
        /// ColumnName in newObj, inserting a new value or overwriting the existing one. Nothing
        /// happens when either name is unknown or when the old property has no value. The old value
        /// itself is kept.
        /// </summary>
        static void RenameConfig(DataConnection conn, MigrationMeta meta, Object oldObj, Object newObj, List<Property> oldProps, List<Property> newProps)
        {
            // A copy of the meta with ColumnName set to OldColumnName lets GetPropertyValue look
            // up the old name without changing its own logic.
            var tempMeta = new MigrationMeta()
            {
                ID = meta.ID,
                ColumnName = meta.OldColumnName,
                Type = meta.Type,
                DbType = meta.DbType,
                DefaultValue = meta.DefaultValue,
                SourceName = meta.SourceName
            };
            var oldPropertyValue = GetPropertyValue(conn, tempMeta, oldObj, oldProps);
            var propertyValue = GetPropertyValue(conn, meta, newObj, newProps);

            if(oldPropertyValue == null)
            {
                //no property found in oldRuleConfig & no value passed.
                return;
            }
            
            if(propertyValue == null)
            {
                //no property found for new object, old wont be given error but wont be added as new config
                return;
            }
            
            if(oldPropertyValue.Value != null)
            {
                if(propertyValue.Value == null)
                {
                    var newObjValue = new ObjectValue()
                    {
                        ID = Guid.NewGuid(),
                        ObjectID = newObj.ID,
                        PropertyID = propertyValue.Property.ID,
                        Value = oldPropertyValue.Value.Value
                    };
                    conn.Insert(newObjValue);
                }
                else
                {
                    propertyValue.Value.Value = oldPropertyValue.Value.Value;
                    conn.Update(propertyValue.Value);
                }
            }
        }

        /// <summary>
        /// Gives the named property a new, empty object of its property type when the object has no
        /// value for it. The new Object is inserted first, then a value linking to it by its
        /// JSON-serialized ID, the same quoted form that FlipDataLinks parses.
        /// </summary>
        static void AddSource(DataConnection conn, MigrationMeta meta, Object obj, List<Property> properties)
        {
            var propertyValue = GetPropertyValue(conn, meta, obj, properties);
            if(propertyValue == null)
            {
                //no property found.
                return;
            }
            if(propertyValue.Property != null && propertyValue.Value == null)
            {
                // PropertyTypeID has to have a value here; otherwise .Value throws and the
                // migration fails.
                var sObj = new Object(){ID = Guid.NewGuid(), TypeID = propertyValue.Property.PropertyTypeID.Value};
                conn.Insert(sObj);
                var newObjValue = new ObjectValue()
                {
                    ID = Guid.NewGuid(),
                    ObjectID = obj.ID,
                    Value = JsonConvert.SerializeObject(sObj.ID),
                    PropertyID = propertyValue.Property.ID
                };
                conn.Insert(newObjValue);
            }
        }

        /// <summary>
        /// Looks up the property named by meta.ColumnName in the given list and pairs it with obj's
        /// first value for that property ID. Returns null when no property has that name.
        /// </summary>
        static PropertyValue GetPropertyValue(DataConnection conn, MigrationMeta meta, Object obj, List<Property> properties)
        {
            if(meta.SourceName != null && meta.SourceName != string.Empty)
            {
                // metas with SourceName are for listed objects. Aspects list changed.
                // Find property with Name == SourceName and List true, Get Properties by PropertyTypeID == Property.PropertyTypeID and try finding property again with column Name
                var sourceProp = properties.FirstOrDefault(x=> x.Name == meta.SourceName && x.IsList.HasValue && x.IsList.Value);
                if(sourceProp != null)
                {
                    var sourceProperties = conn.GetTable<Property>().LoadWith(x=>x.PropertyType).Where(x=>x.TypeID == sourceProp.PropertyTypeID).ToList();
                    // Clearing SourceName on the shared meta makes the nested call take the plain
                    // name lookup below.
                    meta.SourceName = null;
                    GetPropertyValue(conn, meta, obj, sourceProperties);

                }
                else
                {
                    // When no list property carries the source name, the item type of every list
                    // property is searched the same way.
                    foreach(var property in properties.Where(c=>c.IsList.HasValue && c.IsList.Value))
                    {
                        var properties2 = conn.GetTable<Property>().LoadWith(x=>x.PropertyType).Where(x=>x.TypeID == property.PropertyTypeID).ToList();
                        GetPropertyValue(conn, meta, obj, properties2);
                    }
                }
                return null;
            }
            else
            {
                var property = properties.FirstOrDefault(x=>x.Name == meta.ColumnName);
                if(property != null)
                {
                    // Values are read from obj.Values as they were loaded with the object; nothing
                    // is queried here.
                    var oldValue = obj.Values.Where(c=>c.PropertyID == property.ID).FirstOrDefault();
                    return new PropertyValue(){Property = property, Value = oldValue};
                }
                else
                {
                    return null;
                }
            }
        }
	}
}
