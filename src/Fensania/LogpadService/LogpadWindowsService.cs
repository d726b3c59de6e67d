/*
 * Windows service shell: starting brings up the Logpad server before the web listener, and
 * stopping halts the listener before disposing the server. Program calls the same two methods
 * directly in console mode.
 */
using System.ServiceProcess;

namespace Fensania.LogpadService
{
    public class LogpadWindowsService : ServiceBase
    {
        private SimpleWebServer WebServer = new SimpleWebServer();

        public LogpadWindowsService()
        {
            this.ServiceName = "Fensania Logpad Server";
        }

        protected override void OnStart(string[] args)
        {
            StartService();
        }

        protected override void OnStop()
        {
            StopService();
        }

        public void StartService()
        {
            LogpadServerStarter.LogpadStart();
            WebServer.Start();
        }

        public void StopService()
        {
            WebServer.Stop();
            LogpadServerStarter.LogpadShutdown();
        }
    }
}
