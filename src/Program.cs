/*
 * The start of the one executable and its three modes: the Windows service (--windows-service,
 * the binPath that WindowsServiceManager installs), the command line (--cli or a bare command
 * word) and the dashboard. Both the command line and the dashboard run on a WPF Application, so
 * overlay windows can be shown; its shutdown is explicit because closing the dashboard only hides
 * it to the tray.
 */
using System.Windows;

namespace MemoryForgeUltimate;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Any(a => a.Equals("--windows-service", StringComparison.OrdinalIgnoreCase)))
        {
            WindowsServiceHost.Run(args);
            return 0;
        }

        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        if (CliHost.IsCliRequest(args))
        {
            // RunAsync starts on the dispatcher, so its awaits come back to the UI thread that owns
            // the test windows; its exit code becomes Run's.
            app.Startup += async (_, _) => app.Shutdown(await CliHost.RunAsync(args));
            return app.Run();
        }

        // The elevated copy starts the dashboard itself, so this one ends.
        if (ApplicationSettings.Load().AlwaysStartAsAdministrator && !ElevationManager.IsAdministrator && ElevationManager.TryRestartElevated(args))
            return 0;
        return app.Run(new MainWindow());
    }
}
