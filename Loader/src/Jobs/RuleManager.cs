/*
 * Registers the rule module stored as "{fileID}.dll" in the configured module path. The assembly
 * is loaded into the current domain and scanned by reflection for rule classes and post-processing
 * classes. One row per class found is written to PostgreSQL, linked to the RuleFile row with the
 * given ID, with post-processing rows inserted before rule rows. Each rule also gets
 * RuleEntityType rows for its config's Aspects, and its metadata is passed to
 * MigrationManager.SaveMeta.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.PostgreSQL;
using Microsoft.Extensions.Logging;
using MILENEX.Data;
using MILENEX.Process.Core;

namespace Loader.Jobs
{
    public class RuleManager
    {
        /// <summary>
        /// fileID names both the DLL on disk and the RuleFile row looked up later.
        /// </summary>
        public static void AddRule(Guid fileID, ILogger logger)
        {
            var connectionString = Program.Configuration["ConnectionString"];
            var modulePath = Program.Configuration["ModulePath"];

            // Подгружаем файл с библиотекой в домен
            var path = Path.Combine(modulePath, $"{fileID}.dll");
            RuleFile file = null;

            // The assembly is loaded from a byte array read from the file, not from the path
            // itself.
            var assembly = AppDomain.CurrentDomain.Load(System.IO.File.ReadAllBytes(path));

            // Получим все используемые типы в файле
            var types = new List<System.Type>();
            try
            {
                // Matches classes whose base class or grandparent class is RuleBase, and nothing
                // deeper. For example, A : RuleBase and B : A match, but C : B does not.
                types = assembly.GetTypes().Where(c => c.BaseType == typeof(MILENEX.Rule.RuleBase) || 
                                                       (c.BaseType != null && c.BaseType.BaseType == typeof(MILENEX.Rule.RuleBase))).ToList();
            }
            catch (Exception e)
            {
                logger.LogError(e.Message);
                logger.LogError(e.StackTrace);

                // On a type-load failure, the message of the first loader exception is rethrown as
                // a plain Exception. Any other exception is only logged, and types stays empty.
                var exception = e as System.Reflection.ReflectionTypeLoadException;
                if (exception != null)
                {
                    var exceptions = exception.LoaderExceptions;
                    throw new Exception(exceptions.FirstOrDefault().Message);
                }
            }

            // Пост процессинги
            var types1 = assembly.GetTypes().Where(c => (c.BaseType != null && c.BaseType.GetInterfaces().Where(k => k.IsGenericType).Where(g => g.GetGenericTypeDefinition() == typeof(IPostProcessing<>)).Count() > 0) ||
                                                        (c.BaseType != null && c.BaseType.BaseType !=null && c.BaseType.BaseType.GetInterfaces().Where(k => k.IsGenericType).Where(g => g.GetGenericTypeDefinition() == typeof(IPostProcessing<>)).Count() > 0)).ToList();
            // Inserts are made one at a time on this single connection, with no explicit
            // transaction.
            using (var db = new DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), connectionString))
            {
                file = db.GetTable<RuleFile>().Where(x => x.ID == fileID).FirstOrDefault();

                // types1 holds classes whose base class or grandparent class implements a closed
                // form of IPostProcessing<>. The class's own interfaces are not checked.
                foreach (var type in types1)
                {
                    logger.LogInformation("post");
                    logger.LogInformation(type.Name);
                    // TypeID is the value Program.GenerateType returns for the post-processing
                    // class.
                    var proc = new PostProcessing()
                    {
                        ID = Guid.NewGuid(),
                        Name = type.FullName,
                        RuleFileID = file.ID,
                        TypeID = Program.GenerateType(type)
                    };
                    db.Insert(proc);
                }


                // Правил может быть много в дллке
                foreach (var type in types)
                {
                    logger.LogInformation("ruleType");
                    logger.LogInformation(type.Name);
                    // This requires a public parameterless constructor. The instance is then read
                    // for Config, Version, SDKVersion and Factory.Title.
                    var obj = Activator.CreateInstance(type);

                    var configProperty = type.GetProperty("Config");
                    var configObj = configProperty.GetValue(obj);

                    var configType = configObj.GetType();
                    

                    
                    string version = null;
                    string sdkVersion = null;
                    // Version and SDKVersion are optional. If reading either one fails, the error
                    // is logged and any value not yet read stays null in the stored rule.
                    try
                    {
                        version = (string)type.GetProperty("Version").GetValue(obj);
                        sdkVersion = (string)type.GetProperty("SDKVersion").GetValue(obj);
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e.Message);
                        logger.LogError(e.StackTrace);
                    }

                    try
                    {
                        var rule = new Rule()
                        {
                            ID = Guid.NewGuid(),
                            Name = ((MILENEX.Rule.RuleBase)(obj)).Factory.Title,
                            RuleFileID = file.ID,
                            ConfigTypeID = Program.GenerateType(configType),
                            RuleTypeID = Program.GenerateType(type),
                            Version = version,
                            SDKVersion = sdkVersion
                        };

                        List<string> aspects = new List<string>();
                        var aspectsProperty = configType.GetProperty("Aspects");
                        if (aspectsProperty != null)
                        {
                            // Aspects is cast to List<string>, and a null value becomes an empty
                            // list, so no relation rows are written.
                            aspects = (List<string>)aspectsProperty.GetValue(configObj) ?? new List<string>();
                        }
                        // The rule row is inserted before its relation rows, which carry rule.ID.
                        db.Insert(rule);
                        foreach (var aspect in aspects)
                        {
                            // Each aspect code is looked up in EntityType. When no match is found,
                            // the relation row is still stored with only the aspect name, and
                            // EntityTypeID is left unset.
                            var aspectType = db.GetTable<EntityType>().Where(c => c.Code == aspect).FirstOrDefault();
                            var rel = new RuleEntityType()
                            {
                                ID = Guid.NewGuid(),
                                EntityTypeName = aspect,
                                RuleID = rule.ID
                            };
                            if (aspectType != null)
                                rel.EntityTypeID = aspectType.ID;
                            db.Insert(rel);
                        }

                        // Сохраняем данные о правиле в БД
                        MigrationManager.SaveMeta(file.FileName, type.ToString(), rule.ID);
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e.Message);
                        logger.LogError(e.StackTrace);
                    }
                }
            }
        }
    }
}
