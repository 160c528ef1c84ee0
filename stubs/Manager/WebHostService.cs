// Stand-in for Microsoft.AspNetCore.Hosting.WindowsServices.WebHostService (package
// Microsoft.AspNetCore.Hosting.WindowsServices, not served here). The real class is a ServiceBase;
// ServiceBase cannot even be constructed off Windows, so this one is a plain class that
// ServiceManager (beside it) starts and stops.
using System;

namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    public class WebHostService
    {
        private readonly IWebHost _host;

        public WebHostService(IWebHost host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        internal void OnStart(string[] args)
        {
            OnStarting(args);
            _host.Start();
            OnStarted();
        }

        internal void OnStop()
        {
            OnStopping();
            _host.StopAsync().GetAwaiter().GetResult();
            OnStopped();
        }

        protected virtual void OnStarting(string[] args)
        {
        }

        protected virtual void OnStarted()
        {
        }

        protected virtual void OnStopping()
        {
        }

        protected virtual void OnStopped()
        {
        }
    }
}
