// Stand-in for the part of the Windows service control manager that this machine lacks. Under a
// real service control manager the service runs through ServiceBase.Run; where there is none
// (not Windows, where ServiceBase throws PlatformNotSupportedException, or started from a console)
// the service runs in the console: OnStart with the program's arguments, then OnStop on Ctrl+C or
// SIGTERM.
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    public static class ServiceManager
    {
        public static void Run(WebHostService service, string[] args)
        {
            if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
            {
                ServiceBase.Run(new WindowsService(service));
                return;
            }
            using (var stop = new ManualResetEventSlim())
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
            {
                service.OnStart(args);
                stop.Wait();
                service.OnStop();
            }
        }

        private class WindowsService : ServiceBase
        {
            private readonly WebHostService service;

            public WindowsService(WebHostService service)
            {
                this.service = service;
            }

            protected override void OnStart(string[] args) => service.OnStart(args);

            protected override void OnStop() => service.OnStop();
        }
    }
}
