using System;
using System.ServiceProcess;

namespace Selravo.Starter
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // Run from a console, the first key stops the child and a second key closes the
            // window, so the final output stays readable. The Windows service wrapper is not
            // needed (nor available off Windows) there: the Starter is hosted directly.
            if (Environment.UserInteractive)
            {
                var starter = new StarterHost();
                Console.WriteLine("Bootstrap service starting");
                starter.Start(args);
                Console.WriteLine("Bootstrap service started");

                Console.ReadKey();

                Console.WriteLine("Bootstrap service stopping");
                starter.Stop();
                Console.WriteLine("Bootstrap service stopped");

                Console.ReadKey();

                return;
            }

            // Blocks until the service control manager stops the service.
            ServiceBase.Run(new Bootstrap());
        }
    }
}
