/*
 * Tells whether this process runs as Administrator, and starts this executable again through the
 * shell's runas verb, which shows the Windows approval prompt.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace MemoryForgeUltimate;

public static class ElevationManager
{
    public static bool IsAdministrator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// True when the elevated copy started, so the caller can shut down; false when the prompt was
    /// cancelled or the start failed, so the caller keeps running.
    /// </summary>
    public static bool TryRestartElevated(IEnumerable<string> args)
    {
        try
        {
            using var process = StartElevated(args);
            return process is not null;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Starts this executable as Administrator with the given arguments. A declined prompt throws
    /// Win32Exception with error 1223 (ERROR_CANCELLED).
    /// </summary>
    internal static Process? StartElevated(IEnumerable<string> args)
    {
        var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("Executable path is unavailable.")) { UseShellExecute = true, Verb = "runas" };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        return Process.Start(start);
    }
}
