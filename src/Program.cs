/*
 * Chooses how the process runs. Interactive runs, runs under a debugger and runs with --console
 * start the service directly and block until Ctrl+C; any other run is handed to the Service
 * Control Manager.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Linq;

namespace ECRService
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (Environment.UserInteractive || System.Diagnostics.Debugger.IsAttached || args.Contains("--console"))
            {
                // Console/debug mode
                var service = new EcrService();
                service.StartAsConsole(args);

                Console.WriteLine("Service running in console mode. Press Ctrl+C to stop...");
                var exitEvent = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) =>
                {
                    // Cancelling the default termination keeps the process alive, so the code
                    // after WaitOne can stop the service cleanly.
                    e.Cancel = true;
                    exitEvent.Set();
                };

                exitEvent.WaitOne();
                service.StopAsConsole();
            }
            else
            {
                // Run as Windows service
                ServiceBase.Run(new EcrService());
            }
        }
    }
}
