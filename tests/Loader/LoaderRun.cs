using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using LinqToDB;
using MILENEX.Data;
using Newtonsoft.Json;
using Xunit;

namespace MILENEX.Tests.Loader
{
    /// <summary>
    /// Runs the built Loader as its own process, as the Manager does, with the test database and
    /// temporary ModulePath and FilePath given through environment variables.
    /// </summary>
    public static class LoaderRun
    {
        public static readonly string ModulePath = System.IO.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "milenex-tests", "modules")).FullName;
        public static readonly string FilePath = System.IO.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "milenex-tests", "files")).FullName;

        public static (int Code, string Output) Run(params string[] args)
        {
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Loader.dll"));
            foreach (var a in args)
                info.ArgumentList.Add(a);
            info.Environment["ConnectionString"] = TestSettings.ConnectionString;
            info.Environment["ModulePath"] = ModulePath;
            info.Environment["FilePath"] = FilePath;
            using (var p = System.Diagnostics.Process.Start(info))
            {
                var error = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd() + error.Result;
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        public static void Ok(params string[] args)
        {
            var (code, output) = Run(args);
            Assert.True(code == 0, output);
        }

        /// <summary>
        /// Uploads one build of the sample rule library as the platform does (a RuleFile row and
        /// ModulePath/&lt;ID&gt;.dll) and runs AddRule on it; returns the registered rule.
        /// </summary>
        public static MILENEX.Data.Rule AddSampleRule(int version)
        {
            var file = new RuleFile { ID = Guid.NewGuid(), FileName = "SampleRules.dll", Create = DateTimeOffset.Now };
            using (var db = TestSettings.Open())
            {
                if (!db.GetTable<EntityType>().Any(c => c.Code == "sample"))
                    db.Insert(new EntityType { ID = Guid.NewGuid(), Code = "sample", Name = "Образец" });
                db.Insert(file);
            }
            System.IO.File.Copy(Path.Combine(AppContext.BaseDirectory, "SampleRules", version.ToString(), "SampleRules.dll"), Path.Combine(ModulePath, file.ID + ".dll"));
            Ok("AddRule", file.ID.ToString());
            using (var db = TestSettings.Open())
                return db.GetTable<MILENEX.Data.Rule>().LoadWith(c => c.ConfigType.Properties).Single(c => c.RuleFileID == file.ID);
        }

        static readonly Lazy<MILENEX.Data.Rule> rule1 = new Lazy<MILENEX.Data.Rule>(() => AddSampleRule(1));
        static readonly Lazy<MILENEX.Data.Rule> rule2 = new Lazy<MILENEX.Data.Rule>(() => AddSampleRule(2));

        public static MILENEX.Data.Rule SampleRule(int version) => version == 1 ? rule1.Value : rule2.Value;

        public static Guid PropertyID(MILENEX.Data.Rule rule, string name) => rule.ConfigType.Properties.Single(c => c.Name == name).ID;

        /// <summary>
        /// A configuration as the platform creates it before LoadConfiguration: its object, the
        /// empty source object of the list field, the uploaded XML and a process whose statement
        /// runs the rule.
        /// </summary>
        public static RuleConfig CreateConfig(MILENEX.Data.Rule rule, string xml, Guid? processID = null)
        {
            var words = rule.ConfigType.Properties.Single(c => c.Name == "Words");
            var config = new RuleConfig
            {
                ID = Guid.NewGuid(),
                RuleID = rule.ID,
                ProcessID = processID ?? Guid.NewGuid(),
                ObjectID = Guid.NewGuid(),
                UserConfigID = Guid.NewGuid(),
                LastMigrationVersion = rule.MigrationVersion,
                RaitingResetDate = DateTimeOffset.Now
            };
            var source = new MILENEX.Data.Object { ID = Guid.NewGuid(), TypeID = words.PropertyTypeID.Value };
            using (var db = TestSettings.Open())
            {
                if (processID == null)
                    db.Insert(new MILENEX.Data.Process { ID = config.ProcessID.Value, Name = "test", Statement = Statement(rule.ID, config.ID) });
                db.Insert(new MILENEX.Data.Object { ID = config.ObjectID.Value, TypeID = rule.ConfigTypeID });
                db.Insert(source);
                db.Insert(new ObjectValue { ID = Guid.NewGuid(), ObjectID = config.ObjectID.Value, PropertyID = words.ID, Value = JsonConvert.SerializeObject(source.ID) });
                db.Insert(new UserConfig { ID = config.UserConfigID.Value, Status = "new", Data = Encoding.UTF8.GetBytes(xml) });
                db.Insert(config);
            }
            return config;
        }

        public static string Statement(Guid ruleID, Guid configID) =>
            "{\"code\":\"start\",\"next\":{\"next\":{\"code\":\"rule-execute\",\"rule\":\"" + ruleID + "\",\"config\":\"" + configID + "\",\"next\":{}}}}";

        public static string Value(Guid objectID, Guid propertyID)
        {
            using (var db = TestSettings.Open())
                return db.GetTable<ObjectValue>().Where(c => c.ObjectID == objectID && c.PropertyID == propertyID).Select(c => c.Value).SingleOrDefault();
        }
    }
}
