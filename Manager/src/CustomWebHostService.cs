/*
 * Runs an ASP.NET Core web host as a Windows service and ties a Logic instance to its lifecycle.
 * The constructor gives Logic a Serilog-backed logger, and the start and stop callbacks log
 * progress and call into Logic around the base service handlers.
 */
using System.IO;
using System.ServiceProcess;
using Serilog;
using Serilog.Extensions.Logging;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using System;
using System.Diagnostics;
using RabbitMQ.Client.Exceptions;

namespace Manager
{
    public class CustomWebHostService : WebHostService
    {
        private readonly Logic logic;

        public CustomWebHostService(IWebHost host) : base(host)
        {
            logic = new Logic();
            // The logger records Debug and above to the console and to a log file that rolls
            // daily, under the category "Program".
            logic._logger = new SerilogLoggerProvider(new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .WriteTo.Console()
                    .WriteTo.File("logfile.log", rollingInterval: RollingInterval.Day)
                    .CreateLogger())
                    .CreateLogger("Program");
            
        }


        protected override void OnStarting(string[] args)
        {
            logic._logger.LogInformation("starting");
            base.OnStarting(args);
        }

        protected override void OnStarted()
        {
            logic._logger.LogInformation("started");
            // Logic.Starting is called before base.OnStarted returns.
            logic.Starting();
            base.OnStarted();
        }

        protected override void OnStopping()
        {
            // Logic.stoped is called before the base stopping handler runs.
            logic.stoped();
            base.OnStopping();
        }
    }
}
