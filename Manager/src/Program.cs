/*
 * Builds the settings, points the static license checker at them, and lets Quartz run
 * LicenseCheckJob at once and then every LicenseCheckPeriod. The web host is then handed to
 * ServiceManager.Run, and the scheduler is shut down only after that call returns. Later
 * configuration sources override earlier ones, so a command-line value beats the same key in
 * appsettings.json.
 */
using System;
using System.IO;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using Microsoft.Extensions.Configuration;
using MILENEX.License;
using MILENEX.License.Jobs;
using Quartz;
using Quartz.Impl;

namespace Manager
{
    public class Program
    {
        /// <summary>
        /// appsettings.json beside the program, then the environment, then the command line.
        /// </summary>
        public static IConfiguration Configuration { get; private set; }

        public static void Main(string[] args)
        {
            Configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .AddEnvironmentVariables()
                .AddCommandLine(args)
                .Build();

            // The web host serves nothing yet; it carries the service lifecycle.
            using (var host = WebHost.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .UseConfiguration(Configuration)
                .Configure(app => { })
                .Build())
            {
                // Set before the scheduler starts, since the trigger fires immediately.
                LicenseChecker1.Configuration = Configuration;
                LicenseChecker1.Validator = new LicenseValidator(GetPath("LicensePath"), Configuration);
                var scheduler = StdSchedulerFactory.GetDefaultScheduler().GetAwaiter().GetResult();
                // TimeSpan.Parse turns "01:00:00" into one hour; a missing key gives null, which
                // throws before anything is scheduled.
                scheduler.ScheduleJob(JobBuilder.Create<LicenseCheckJob>().Build(), TriggerBuilder.Create()
                    .StartNow()
                    .WithSimpleSchedule(x => x.WithInterval(TimeSpan.Parse(Configuration["LicenseCheckPeriod"])).RepeatForever())
                    .Build()).GetAwaiter().GetResult();
                scheduler.Start().GetAwaiter().GetResult();

                ServiceManager.Run(new CustomWebHostService(host), args);

                // true waits for running jobs to finish.
                scheduler.Shutdown(true).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// A path from the settings; a relative one is taken from the program's directory.
        /// </summary>
        public static string GetPath(string key)
        {
            // With a base directory of C:\App, "license.lic" gives C:\App\license.lic; an absolute
            // path comes back unchanged.
            return Path.GetFullPath(Configuration[key], AppContext.BaseDirectory);
        }
    }
}
