using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LinqToDB;
using LicenseCheckInfo = MILENEX.Data.LicenseCheckInfo;
using RabbitMQ.Client;
using Xunit;

namespace MILENEX.Tests.Manager
{
    /// <summary>
    /// Runs the built Manager program as the service runs in a console: started in a temporary
    /// working directory with settings on its command line, stopped with SIGTERM.
    /// </summary>
    [Collection("LicenseCheckInfo")]
    public class ManagerTests
    {
        const string Url = "http://127.0.0.1:5089";

        static readonly string Program = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("Manager", "bin")), "Manager");

        [DllImport("libc")]
        static extern int kill(int pid, int signal);

        /// <summary>
        /// Waits until Logic consumes its queue and the web host answers, runs whileRunning with a
        /// reader of the output so far, stops the program; returns its console output and its log file.
        /// </summary>
        static (string Output, string Log) Run(Action<Func<string>> whileRunning, params string[] settings)
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var info = new ProcessStartInfo(Program) { WorkingDirectory = dir, RedirectStandardOutput = true };
            info.ArgumentList.Add("--urls=" + Url);
            info.ArgumentList.Add("--Logging:LogLevel:Microsoft.AspNetCore.Hosting.Diagnostics=Debug");
            foreach (var setting in settings)
                info.ArgumentList.Add(setting);
            var output = new StringBuilder();
            var consuming = new ManualResetEventSlim();
            using (var process = new System.Diagnostics.Process { StartInfo = info })
            {
                process.OutputDataReceived += (s, e) =>
                {
                    lock (output)
                        output.AppendLine(e.Data);
                    if (e.Data != null && e.Data.Contains("Consuming LoaderTasks"))
                        consuming.Set();
                };
                process.Start();
                process.BeginOutputReadLine();
                try
                {
                    Assert.True(consuming.Wait(TimeSpan.FromSeconds(60)), "Logic does not consume its queue:\n" + output);
                    using (var http = new HttpClient())
                        Assert.Equal(404, (int)http.GetAsync(Url).Result.StatusCode);
                    whileRunning?.Invoke(() => { lock (output) return output.ToString(); });
                    kill(process.Id, 15);
                    Assert.True(process.WaitForExit(30000), "SIGTERM does not stop the program");
                    process.WaitForExit();
                    Assert.Equal(0, process.ExitCode);
                }
                finally
                {
                    if (!process.HasExited)
                        process.Kill();
                }
            }
            var log = File.ReadAllText(Directory.GetFiles(dir, "logfile*.log").Single());
            Directory.Delete(dir, true);
            return (output.ToString(), log);
        }

        static void AssertInOrder(string text, params string[] parts)
        {
            var position = 0;
            foreach (var part in parts)
            {
                position = text.IndexOf(part, position, StringComparison.Ordinal);
                Assert.True(position >= 0, "'" + part + "' missing or out of order in:\n" + text);
            }
        }

        [Fact]
        public void StartsLogicAfterTheHostAndStopsItBefore()
        {
            var (output, log) = Run(null);

            AssertInOrder(output, "starting", "started", "Logic started", "Consuming LoaderTasks", "Logic stopped", "Hosting shutdown");
            AssertInOrder(log, "starting", "started", "Logic started", "Consuming LoaderTasks", "Logic stopped");
        }

        [Fact]
        public void LicenceCheckAtStartRecordsNoLicenceWithoutTheFile()
        {
            var before = DateTime.Now;
            using var db = TestSettings.Open();
            var checks = db.GetTable<LicenseCheckInfo>().Where(x => x.LastCheckDate >= before);

            Run(_ => SpinWait.SpinUntil(() => checks.Any(), TimeSpan.FromSeconds(30)),
                "--LicensePath=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"));

            Assert.False(checks.Single().HasLicense);
        }

        [Fact]
        public void RunsAQueuedTaskWithTheLoader()
        {
            var filePath = Directory.CreateTempSubdirectory().FullName;
            var file = new MILENEX.Data.File { ID = Guid.NewGuid(), FileName = "task.txt", OriginalFileName = "task.txt", Status = "new" };
            File.WriteAllText(Path.Combine(filePath, file.FileName), "Поручение на загрузку.");
            using var db = TestSettings.Open();
            db.Insert(file);
            var task = $"GeneratePlainText {file.ID} --ConnectionString={TestSettings.ConnectionString} --FilePath={filePath}";

            var (output, _) = Run(read =>
            {
                using (var connection = new ConnectionFactory { Uri = new Uri("amqp://guest:guest@localhost:5672/") }.CreateConnection())
                using (var channel = connection.CreateModel())
                {
                    var props = channel.CreateBasicProperties();
                    props.DeliveryMode = 2;
                    channel.BasicPublish("", "LoaderTasks", props, Encoding.UTF8.GetBytes(task));
                }
                SpinWait.SpinUntil(() => read().Contains("Loader exited"), TimeSpan.FromSeconds(60));
            });

            AssertInOrder(output, "Loader GeneratePlainText", "Loader exited with code 0");
            Assert.Contains("Поручение на загрузку.", db.GetTable<MILENEX.Data.File>().Single(c => c.ID == file.ID).Data);
        }
    }
}
