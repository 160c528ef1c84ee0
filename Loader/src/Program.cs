/*
 * Command-line entry point: builds the configuration, starts the rule engine, then chooses one
 * task by the first argument, compared case-insensitively. Five commands run through a Context
 * that wraps a task object, and three call a manager directly. Bad arguments print the usage text
 * and return 1, any other exception is logged and returns 2, and success returns 0. GenerateType
 * writes type descriptions into PostgreSQL through linq2db, using the ConnectionString setting.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.PostgreSQL;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MILENEX.Data;
using MILENEX.Rule;
using Loader.Actions;
using Loader.Jobs;

namespace Loader
{
    /// <summary>
    /// Runs one task given on the command line: the command, its arguments, then optional
    /// "--Key=value" settings.
    /// </summary>
    public class Program
    {
        const string Usage = @"Использование: Loader <команда> <аргументы> [--Ключ=значение ...]
  AddRule <RuleFileID>
  LoadConfiguration <RuleConfigID>
  UpdateConfiguration <RuleConfigID>
  GeneratePlainText <FileID>
  MigrateToVersion <oldRuleConfigID> <newRuleConfigID> <BlockerTaskID>
  MigrateToDownVersion <oldRuleConfigID> <newRuleConfigID>
  LoadSDK <SDKFileID>
  ExecuteSofa <имя файла в FilePath>
Ключи: ConnectionString, ModulePath, FilePath, RabbitUri";

        /// <summary>
        /// appsettings.json beside the program, then environment variables, then the command line.
        /// </summary>
        public static IConfiguration Configuration { get; set; }

        /// <summary>
        /// Main catches this exception apart from other errors, so that it can print Usage and
        /// return 1.
        /// </summary>
        class UsageException : Exception
        {
        }

        public static int Main(string[] args)
        {
            // Later sources override earlier ones, so a --ConnectionString=... on the command line
            // wins over an environment variable or over the JSON file, which may be absent.
            Configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", true)
                .AddEnvironmentVariables()
                .AddCommandLine(args)
                .Build();

            using (var loggerFactory = LoggerFactory.Create(b => b.AddConsole()))
            {
                var logger = loggerFactory.CreateLogger("Loader");
                try
                {
                    // The engine is stored in SdkGlobal before dispatch, so every task below finds
                    // it already initialized; a failure here is logged and gives exit code 2.
                    SdkGlobal.Engine = new MILENEX.Rule.Engine();
                    SdkGlobal.Engine.Initialize();

                    // With no arguments the switch gets null, which falls to default and prints
                    // the usage.
                    switch (args.Length > 0 ? args[0].ToLowerInvariant() : null)
                    {
                        case "addrule": new Context(new RuleAddTask(logger)).MakeAction(args); break;
                        case "updateconfiguration": new Context(new RuleUpdateConfigurationTask(logger)).MakeAction(args); break;
                        case "generateplaintext": new Context(new DocumentTask()).MakeAction(args); break;
                        case "migratetoversion": new Context(new MigrateToVersionTask()).MakeAction(args); break;
                        case "migratetodownversion": new Context(new MigrateToDownVersionTask()).MakeAction(args); break;
                        case "loadconfiguration": new Jobs.ConfigurationManager(logger).Load(ArgId(args, 1)); break;
                        case "loadsdk": SDKManager.Load(ArgId(args, 1), logger); break;
                        case "executesofa":
                            // A second argument starting with '-' is taken as a --Key setting
                            // rather than a file name.
                            if (args.Length < 2 || args[1].StartsWith("-"))
                                throw new UsageException();
                            SofaManager.ExecuteSofa(args[1]);
                            break;
                        default: throw new UsageException();
                    }
                }
                catch (UsageException)
                {
                    Console.Error.WriteLine(Usage);
                    return 1;
                }
                catch (Exception e)
                {
                    logger.LogError(e, e.Message);
                    return 2;
                }
            }
            return 0;
        }

        /// <summary>
        /// The Guid at args[index]; a missing or malformed one ends the program with the usage.
        /// </summary>
        public static Guid ArgId(string[] args, int index)
        {
            Guid id;
            // An args array that is too short and text that is not a Guid both end in the same
            // UsageException.
            if (args.Length <= index || !Guid.TryParse(args[index], out id))
                throw new UsageException();
            return id;
        }

        /// <summary>
        /// Registers a .NET type as a Type row and each of its public fields as a Property row; the
        /// items of a list field are registered through their own type. Returns the Type's ID.
        /// </summary>
        public static Guid GenerateType(System.Type type)
        {
            // Each call inserts a Type row with a fresh ID, so registering the same type twice
            // gives two rows.
            var row = new MILENEX.Data.Type() { ID = Guid.NewGuid(), Name = type.Name, FullName = type.FullName };
            // Every call, recursive ones included, opens its own connection.
            using (var db = new DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), Configuration["ConnectionString"]))
            {
                db.Insert(row);
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    System.Type fieldType = field.FieldType;
                    // Arrays and List<T> both implement IList. The item type comes from the array
                    // element or from the first generic argument.
                    bool isList = typeof(IList).IsAssignableFrom(fieldType);
                    System.Type itemType = fieldType.IsArray ? fieldType.GetElementType() : fieldType.GetGenericArguments().FirstOrDefault();
                    // For a list field the item type is registered first, so a List<Item> field
                    // inserts Item's Type and Property rows before this Property row. For a
                    // generic field that is not a list, the argument found is not used.
                    db.Insert(new Property()
                    {
                        ID = Guid.NewGuid(),
                        Name = field.Name,
                        DisplayName = field.Name,
                        TypeID = row.ID,
                        TypeName = fieldType.ToString(),
                        IsEnum = fieldType.IsEnum,
                        IsList = isList,
                        PropertyTypeID = isList && itemType != null ? GenerateType(itemType) : (Guid?)null
                    });
                }
            }
            return row.ID;
        }
    }
}
