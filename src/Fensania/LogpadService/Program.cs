/*
 * Entry point: forces TLS 1.2 for outbound connections and makes the executable's folder the
 * working directory. It then runs in the console until ENTER is pressed, or under the service
 * control manager.
 */
using System;
using System.Net;
using System.ServiceProcess;
using System.IO;
using System.Reflection;

namespace Fensania.LogpadService
{
    class Program
    {
        static void Main(string[] args)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Relative paths used elsewhere, such as ./Web/ and certificate.cer, resolve against
            // this folder.
            var location = Assembly.GetExecutingAssembly().Location;
            var path = Path.GetDirectoryName(location);
            Environment.CurrentDirectory = path;
            Directory.SetCurrentDirectory(path);

            // UserInteractive is false when the service control manager starts the process.
            if (Environment.UserInteractive)
            {
                //We started by double clicking, run interactive
                var service = new LogpadWindowsService();
                service.StartService();

                Console.WriteLine("Press ENTER to exit");
                Console.ReadLine();

                service.StopService();
            }
            else
            {
                //Just run normal service logic
                ServiceBase.Run(new LogpadWindowsService());
            }
        }
    }
}
