using System;
using System.Linq;
using System.Threading;
using Castle.MicroKernel.Registration;
using WelteLio.Backup;
using WelteLio.CastleWidsorTypeProvider;
using WelteLio.Email.Relay;
using WelteLio.Messaging;

namespace WelteLio.Worker
{
    /// <summary>
    /// The worker: polls the configured storage queues and hands each message to its handler,
    /// until stopped (Ctrl+C).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Mono's HttpUtility otherwise looks its encoder up in a web configuration, which
            // replaces this program's configuration for the rest of the process.
            System.Web.Util.HttpEncoder.Current = System.Web.Util.HttpEncoder.Default;

            // Mono keeps a performance counter category in the process that creates it.
            PerformanceCountersInstaller.CreateCustomCounters(false);
            DefaultTypeProvider.Default.Container.Register(Component.For<IBus>().ImplementedBy<BusClient>().LifestyleTransient());

            var service = BusService.Service.ConfigureQueuesFromFile();
            EmailRelayConfig.Config.ConfigureQueuesFromFile(service);
            service.RegisterHandlers(typeof(BackupHandlersAssemblyMarker).Assembly).Start();
            WelteLio.Utils.LogHelper.GetCurrentAssemblyLogger().Info("Polling the queues {0}",
                string.Join(", ", service.QueueServices.Select(q => q.QueueName)));

            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                service.TryStop();
                stopped.Set();
            };
            stopped.WaitOne();
        }
    }
}
