/*
 * Frees physical memory and controls processes. ClearRamAsync trims the working set of every
 * process it can open and, with cache, also reduces the system file cache and purges the standby
 * list. That cache part needs Administrator rights: a caller that is not elevated may ask for them,
 * and an elevated copy of this program then does the whole clean. The gain is the change in
 * available physical RAM measured before and after. EndProcess and SetPriority refuse the critical
 * Windows processes that IsCritical names.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MemoryForgeUltimate.Services;

public sealed class MemoryCleanerService
{
    /// <summary>
    /// One LUID_AND_ATTRIBUTES entry; Pack = 4 keeps the 64-bit LUID at offset 4 as in the native
    /// TOKEN_PRIVILEGES record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)] private struct TokenPrivilege { public int Count; public long Luid; public int Attributes; }
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("psapi.dll")] private static extern bool EmptyWorkingSet(IntPtr process);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetSystemFileCacheSize(IntPtr minimum, IntPtr maximum, int flags);
    [DllImport("ntdll.dll")] private static extern int NtSetSystemInformation(int systemInformationClass, ref int systemInformation, int length);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool LookupPrivilegeValue(string? systemName, string name, out long luid);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivilege state, int length, IntPtr previous, IntPtr returnLength);

    /// <summary>
    /// Named as Process.ProcessName gives them. Ending, boosting or re-prioritising any of these
    /// can crash or destabilise Windows.
    /// </summary>
    private static readonly HashSet<string> CriticalProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "Secure System", "Memory Compression", "smss", "csrss", "wininit", "winlogon",
        "services", "lsass", "LsaIso", "svchost", "dwm", "fontdrvhost"
    };

    public bool IsAdministrator => ElevationManager.IsAdministrator;

    public static bool IsCritical(string processName) => CriticalProcesses.Contains(processName);

    public Task<ActionResult> ClearRamAsync(bool cache, bool requestElevation) => Task.Run(() =>
    {
        // Runs on the thread pool, so overlays on the calling UI thread keep moving.
        ulong before = SystemMonitorService.ReadAvailableRamBytes();
        bool administrator = IsAdministrator;
        bool success;
        string message;
        if (cache && requestElevation && !administrator)
        {
            (success, message) = RunElevatedClean();
        }
        else
        {
            var (trimmed, skipped) = TrimWorkingSets();
            message = $"Trimmed {trimmed:N0} processes; {skipped:N0} protected or inaccessible processes were skipped.";
            string? cacheError = !cache ? null : administrator ? PurgeCache() : "Administrator rights are needed to purge the standby cache: run as Administrator or add --elevate.";
            success = cacheError is null;
            if (cache) message += " " + (cacheError ?? "The system file cache was reduced and the standby list purged.");
        }
        ulong after = SystemMonitorService.ReadAvailableRamBytes();
        // Other programs may allocate during the clean, so a drop counts as no gain.
        long freedMb = after > before ? (long)((after - before) / 1048576) : 0;
        return new ActionResult(success, cache ? "RAM and cache clean" : "RAM clean", message, freedMb);
    });

    public ActionResult EndProcess(int pid, bool force = false, bool tree = false)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            string name = process.ProcessName;
            if (IsCritical(name) || pid == Environment.ProcessId)
                return new ActionResult(false, "Protected process", $"{name} (PID {pid}) is protected and was not ended.");
            // A normal close lets the program save and exit on its own; it is terminated only if
            // it has no window or is still running after five seconds.
            if (!force && process.CloseMainWindow() && process.WaitForExit(5000))
                return new ActionResult(true, "Process closed", $"{name} (PID {pid}) closed normally.");
            process.Kill(tree);
            process.WaitForExit(5000);
            return new ActionResult(true, tree ? "Process tree ended" : "Process ended", $"{name} (PID {pid}){(tree ? " and its child processes were" : " was")} terminated.");
        }
        catch (ArgumentException) { return new ActionResult(false, "Process not found", $"No process with PID {pid} is running."); }
        catch (Exception ex) { return new ActionResult(false, "End process failed", ex.Message); }
    }

    public ActionResult SetPriority(int pid, ProcessPriorityClass priority)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            if (IsCritical(process.ProcessName))
                return new ActionResult(false, "Protected process", $"{process.ProcessName} (PID {pid}) is a critical Windows process; its priority was not changed.");
            process.PriorityClass = priority;
            return new ActionResult(true, "Priority changed", $"{process.ProcessName} (PID {pid}) now runs at {priority} priority.");
        }
        catch (ArgumentException) { return new ActionResult(false, "Process not found", $"No process with PID {pid} is running."); }
        catch (Exception ex) { return new ActionResult(false, "Priority change failed", ex.Message); }
    }

    /// <summary>
    /// Empties the working set of every process that can be opened with query and set-quota
    /// access; the others, protected or owned by another user, are counted as skipped.
    /// </summary>
    private static (int Trimmed, int Skipped) TrimWorkingSets()
    {
        int trimmed = 0, skipped = 0;
        foreach (var process in Process.GetProcesses())
        {
            // PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_SET_QUOTA, the rights EmptyWorkingSet needs.
            IntPtr handle = OpenProcess(0x1000 | 0x0100, false, process.Id);
            if (handle != IntPtr.Zero && EmptyWorkingSet(handle)) trimmed++; else skipped++;
            if (handle != IntPtr.Zero) CloseHandle(handle);
            process.Dispose();
        }
        return (trimmed, skipped);
    }

    /// <summary>
    /// Returns null on success, else what failed.
    /// </summary>
    private static string? PurgeCache()
    {
        if (!EnablePrivilege("SeIncreaseQuotaPrivilege") || !EnablePrivilege("SeProfileSingleProcessPrivilege"))
            return "The privileges for the cache purge could not be enabled.";
        // (SIZE_T)-1 for both limits asks Windows to flush the system file cache.
        if (!SetSystemFileCacheSize(new IntPtr(-1), new IntPtr(-1), 0))
            return $"The system file cache could not be reduced (error {Marshal.GetLastWin32Error()}).";
        // Class 80 is SystemMemoryListInformation; command 4 is MemoryPurgeStandbyList.
        int command = 4;
        int status = NtSetSystemInformation(80, ref command, sizeof(int));
        return status < 0 ? $"The standby list could not be purged (status 0x{status:X8})." : null;
    }

    private static bool EnablePrivilege(string name)
    {
        // TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY.
        if (!OpenProcessToken(GetCurrentProcess(), 0x0020 | 0x0008, out IntPtr token)) return false;
        try
        {
            // Attributes 2 is SE_PRIVILEGE_ENABLED. AdjustTokenPrivileges also succeeds when the
            // privilege is not held, so the last error (ERROR_NOT_ALL_ASSIGNED) decides.
            var state = new TokenPrivilege { Count = 1, Attributes = 2 };
            return LookupPrivilegeValue(null, name, out state.Luid)
                && AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero)
                && Marshal.GetLastWin32Error() == 0;
        }
        finally { CloseHandle(token); }
    }

    /// <summary>
    /// Asks for Administrator approval and runs "--cli clean-ram-cache" in an elevated copy of this
    /// program, whose exit code decides success; its one-line result is read back from a temporary
    /// file.
    /// </summary>
    private static (bool Success, string Message) RunElevatedClean()
    {
        string output = Path.Combine(Path.GetTempPath(), $"memoryforge-clean-{Guid.NewGuid():N}.txt");
        try
        {
            using var process = ElevationManager.StartElevated(["--cli", "clean-ram-cache", "--quiet", "--output", output]);
            if (process is null) return (false, "The elevated cache clean could not be started.");
            process.WaitForExit();
            string text = File.Exists(output) ? File.ReadAllText(output).Trim() : "";
            return (process.ExitCode == 0, $"Elevated cache clean exited with code {process.ExitCode}. {text}".Trim());
        }
        // 1223 is ERROR_CANCELLED: the approval prompt was declined.
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return (false, "Administrator approval was cancelled; the standby cache was not purged."); }
        catch (Exception ex) { return (false, "The elevated cache clean failed: " + ex.Message); }
        finally { try { File.Delete(output); } catch { } }
    }
}
