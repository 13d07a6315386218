using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using LLEAPSimulatorUpdateService.Framework;

namespace LLEAPSimulatorUpdateService
{
    static class Program
    {
        /// <summary>
        /// Under the Windows service manager the service runs as a service. Started from a shell
        /// it runs in the console: OnStart with the arguments, then OnStop at Ctrl-C.
        /// "-firstinstall" clears the service's state once after installation, and exits.
        /// </summary>
        static void Main(string[] args)
        {
            if (Array.IndexOf(args, "-firstinstall") >= 0)
            {
                UpdateService.Log.Info("Performing first install");
                RegistryAccess.SetServiceStatus(ServiceStatusEnum.idle);
                Directory.CreateDirectory(FolderManager.GetDownloadArea());
                File.WriteAllText(Path.Combine(FolderManager.GetDownloadArea(), "first-install.done"), DateTime.Now.ToString("o"));
                return;
            }

            bool onMono = Type.GetType("Mono.Runtime") != null;
            using (var service = new ServiceImplementation())
            {
                if (!Environment.UserInteractive && !onMono)
                {
                    ServiceBase.Run(new WindowsServiceHarness(service));
                    return;
                }

                var stop = new ManualResetEvent(false);
                if (onMono)
                    StopOnSignal(stop);
                else
                    Console.CancelKeyPress += (sender, e) =>
                    {
                        e.Cancel = true;
                        stop.Set();
                    };
                service.OnStart(args);
                Console.WriteLine("Running; press Ctrl-C to stop.");
                stop.WaitOne();
                service.OnStop();
            }
        }

        /// <summary>
        /// Under Mono, Ctrl-C (SIGINT) or SIGTERM sets stop.
        /// </summary>
        static void StopOnSignal(ManualResetEvent stop)
        {
            var signals = new[] { new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGINT), new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGTERM) };
            new Thread(() =>
            {
                Mono.Unix.UnixSignal.WaitAny(signals);
                stop.Set();
            }) { IsBackground = true }.Start();
        }
    }
}
