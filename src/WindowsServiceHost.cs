/*
 * Runs the memory-cleaning monitor as a Windows service. Run parses the service's command-line
 * arguments into settings and hands the service object to ServiceBase.Run, which blocks until the
 * service stops. OnStart starts the cleaner on a thread-pool task and returns at once. OnStop
 * cancels that task through a shared token source and waits a bounded time for it to finish.
 * Lifecycle events and errors go to ServiceLog rather than the event log.
 */
using System.ServiceProcess;
using System.Threading;
using MemoryForgeUltimate.Services;

namespace MemoryForgeUltimate;

public static class WindowsServiceHost
{
    public const string ServiceNameValue = "MemoryForgeUltimate";

    public static void Run(string[] args)
    {
        ServiceBase.Run(new MemoryForgeService(ServiceArguments.Parse(args)));
    }

    /// <summary>
    /// The settings are fixed at construction, so changing them requires reinstalling the service
    /// with new arguments.
    /// </summary>
    private sealed class MemoryForgeService : ServiceBase
    {
        private readonly MonitorSettings _settings;
        private CancellationTokenSource? _stop;
        private Task? _worker;

        public MemoryForgeService(MonitorSettings settings)
        {
            _settings = settings;
            ServiceName = ServiceNameValue;
            CanStop = true;
            CanShutdown = true;
            // Turning off AutoLog stops ServiceBase from writing its own event-log entries,
            // leaving ServiceLog as the only record.
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            // The token source is created before Task.Run, so the lambda never sees a null _stop.
            _stop = new CancellationTokenSource();
            ServiceLog.Write("SERVICE START");
            // OnStart must return quickly, so the long-running cleaner runs on a background task
            // instead of this thread.
            _worker = Task.Run(async () =>
            {
                var cleaner = new UnattendedCleaner();
                try
                {
                    await cleaner.RunAsync(_settings, ServiceLog.Write, null, _stop.Token, false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    ServiceLog.Write("SERVICE ERROR " + ex);
                }
            });
        }

        protected override void OnStop()
        {
            _stop?.Cancel();
            // The wait is capped at 15 seconds so a stuck cleaner cannot hold up the stop request
            // indefinitely; any exception from Wait is discarded.
            try { _worker?.Wait(TimeSpan.FromSeconds(15)); } catch { }
            ServiceLog.Write("SERVICE STOP");
        }

        /// <summary>
        /// Shutdown uses the same cancel-and-wait path as a normal stop.
        /// </summary>
        protected override void OnShutdown() => OnStop();
    }
}
