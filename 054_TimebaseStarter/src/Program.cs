using System;
using System.ServiceProcess;

namespace Selravo.Starter
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            var manager = new Bootstrap();

            // Run from a console, the first key stops the child and a second key closes the
            // window, so the final output stays readable.
            if (Environment.UserInteractive)
            {
                Console.WriteLine("Bootstrap service starting");
                manager.StartService(args);
                Console.WriteLine("Bootstrap service started");

                Console.ReadKey();

                Console.WriteLine("Bootstrap service stopping");
                manager.StopService();
                Console.WriteLine("Bootstrap service stopped");

                Console.ReadKey();

                return;
            }

            // Blocks until the service control manager stops the service.
            ServiceBase.Run(manager);
        }
    }
}
