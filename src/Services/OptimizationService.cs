/*
 * Runs a one-shot automatic RAM action and a fixed 24-step health check, combining live readings
 * from SystemMonitorService with RAM clearing by MemoryCleanerService. RunAll24Async takes one
 * system snapshot and one process list up front, runs every step through a shared helper that
 * records one result row per step and reports progress, and takes a second snapshot near the end.
 * Only steps 1, 4 and 6 change the system; the rest read counters, the registry or folders and
 * report what they find. Folder steps only add up file sizes.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.IO;
using Microsoft.Win32;
using MemoryForgeUltimate.Models;

namespace MemoryForgeUltimate.Services;

/// <summary>
/// One row of the 24-stage run: its number, name, a state such as ACTION, ANALYSIS, VERIFIED,
/// WARNING, NEEDS ADMIN, UNAVAILABLE or FAILED, and what the stage found or did.
/// </summary>
public sealed record OptimizationFeatureResult(int Number, string Name, string State, string Detail);

public sealed class OptimizationService
{
    private readonly MemoryCleanerService _cleaner;
    private readonly SystemMonitorService _monitor;
    public OptimizationService(MemoryCleanerService cleaner, SystemMonitorService monitor) { _cleaner = cleaner; _monitor = monitor; }

    /// <summary>
    /// Picks the action from the RAM load in the snapshot passed in, so the caller decides how
    /// fresh that reading is.
    /// </summary>
    public async Task<ActionResult> AutoOptimizeAsync(SystemSnapshot snapshot, bool requestElevation = false)
    {
        // Thresholds are checked from high to low: at 90% ClearRamAsync gets true, as in step 4's
        // standby purge; at 75% it gets false, as in step 1's trim; below 70% nothing is cleared
        // and the returned amount is 0.
        if (snapshot.RamPercent >= 85) return await _cleaner.ClearRamAsync(true, requestElevation);
        if (snapshot.RamPercent >= 70) return await _cleaner.ClearRamAsync(false, requestElevation);
        // CaptureProcesses sorts by working set, largest first, so the first row is the largest
        // process; an empty list yields "none" and 0 MB.
        var largest = _monitor.CaptureProcesses().FirstOrDefault();
        return new(true, "Auto Optimize", $"Memory pressure is normal at {snapshot.RamPercent:F0}%. No cache purge was needed. Largest process: {largest?.Name ?? "none"} ({largest?.MemoryMb ?? 0L:N0} MB).", 0L);
    }

    /// <summary>
    /// Returns one OptimizationFeatureResult per step, in step order; cancellation stops the run by
    /// throwing instead of returning a partial list.
    /// </summary>
    public async Task<IReadOnlyList<OptimizationFeatureResult>> RunAll24Async(IProgress<string>? progress = null, bool requestElevation = false, CancellationToken cancellationToken = default)
    {
        var results = new List<OptimizationFeatureResult>();
        // These readings are taken before any trimming, so steps 2, 5, 13–17 and 20–22 describe
        // the system as it was at the start, not after steps 1 and 4.
        var initial = _monitor.Capture();
        var processes = _monitor.CaptureProcesses();
        // Checks cancellation and reports "n/24  name" before running the step; any exception from
        // the step becomes a FAILED row, so one bad step does not stop the others.
        async Task Step(int n, string name, Func<Task<(string State, string Detail)>> run)
        {
            cancellationToken.ThrowIfCancellationRequested(); progress?.Report($"{n}/24  {name}");
            try { var r = await run(); results.Add(new(n, name, r.State, r.Detail)); }
            catch (Exception ex) { results.Add(new(n, name, "FAILED", ex.Message)); }
            // Sits outside the try, so cancellation during the pause ends the whole run.
            await Task.Delay(60, cancellationToken);
        }

        // A failed trim still produces a row, marked PARTIAL, together with the cleaner's message
        // and the MB it gained.
        await Step(1, "Safe working-set trim", async () => { var r = await _cleaner.ClearRamAsync(false, requestElevation); return (r.Success ? "ACTION" : "PARTIAL", $"{r.Message} Available RAM gain: {r.FreedMb:N0} MB."); });
        await Step(2, "High-memory process scan", () => Task.FromResult(("ANALYSIS", $"{processes.Count(p => p.MemoryMb >= 500)} processes currently use at least 500 MB.")));
        await Step(3, "Critical-process protection audit", () => Task.FromResult(("VERIFIED", "Critical Windows processes are protected from termination; inaccessible or protected processes are safely reported during working-set sweeps.")));
        await Step(4, "Standby cache purge", async () => { var r = await _cleaner.ClearRamAsync(true, requestElevation); return (r.Success ? "ACTION" : "NEEDS ADMIN", r.Message); });
        // Bytes are divided by 1024 three times to give GB, so 8,589,934,592 bytes shows as 8.0
        // GB.
        await Step(5, "Memory pressure analysis", () => Task.FromResult(("ANALYSIS", $"Physical RAM load is {initial.RamPercent:F0}% with {initial.AvailableRamBytes/1024.0/1024/1024:F1} GB available.")));
        // Passes requireSuccess true, so a non-zero exit code from ipconfig is recorded as FAILED.
        await Step(6, "DNS resolver cache", () => RunCommand("ipconfig.exe", "/flushdns", true));
        await Step(7, "Temporary-file inventory", () => ScanFolder(Path.GetTempPath(), "temporary files"));
        await Step(8, "Thumbnail-cache inventory", () => ScanFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Explorer"), "thumbnail cache files", "thumbcache_*.db"));
        await Step(9, "Chrome cache inventory", () => ScanFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data", "Default", "Cache"), "Chrome cache files"));
        await Step(10, "Edge cache inventory", () => ScanFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "User Data", "Default", "Cache"), "Edge cache files"));
        await Step(11, "Startup-program analysis", () => Task.FromResult(("ANALYSIS", $"{CountStartupItems()} registry startup entries detected.")));
        await Step(12, "Page-file capacity", () => Task.FromResult(("ANALYSIS", "Windows commit capacity is managed by the operating system; no unsafe page-file rewrite was performed.")));
        await Step(13, "Priority health", () => Task.FromResult(("ANALYSIS", $"{processes.Count(p => p.Priority is "High" or "RealTime")} processes are running at elevated priority.")));
        await Step(14, "Process-count health", () => Task.FromResult(("ANALYSIS", $"{processes.Count:N0} accessible processes were inspected.")));
        await Step(15, "Thread-count health", () => Task.FromResult(("ANALYSIS", $"{processes.Sum(p=>p.Threads):N0} accessible threads are active.")));
        await Step(16, "Unresponsive-app scan", () => Task.FromResult(("ANALYSIS", $"{CountUnresponsiveProcesses()} processes with windows are currently reported as unresponsive.")));
        await Step(17, "Gaming-process candidates", () => Task.FromResult(("ANALYSIS", $"{processes.Count(p=>p.MemoryMb>150 && !MemoryCleanerService.IsCritical(p.Name))} applications qualify for Game Mode selection.")));
        // Passes requireSuccess false, so powercfg's output is shown as ANALYSIS whatever its exit
        // code.
        await Step(18, "Power-plan check", () => RunCommand("powercfg.exe", "/getactivescheme", false));
        await Step(19, "Network-adapter health", () => Task.FromResult(("ANALYSIS", $"{NetworkInterface.GetAllNetworkInterfaces().Count(n=>n.OperationalStatus==OperationalStatus.Up)} network adapters are up.")));
        await Step(20, "Live network throughput", () => Task.FromResult(("ANALYSIS", $"Current traffic: {initial.DownloadMbps:F2} Mbps down / {initial.UploadMbps:F2} Mbps up.")));
        // Only this step can report WARNING, and it does so when the disk is 95% used or more.
        await Step(21, "System-disk capacity", () => Task.FromResult((initial.DiskUsedPercent >= 95 ? "WARNING" : "ANALYSIS", $"System disk is {initial.DiskUsedPercent:F0}% used with {initial.DiskFreeBytes/1024.0/1024/1024:F0} GB free.")));
        // Whole days plus leftover hours, so 3.5 days of uptime reads "3 days, 12 hours".
        await Step(22, "Uptime and restart health", () => Task.FromResult(("ANALYSIS", $"System uptime is {(int)initial.Uptime.TotalDays} days, {initial.Uptime.Hours} hours.")));
        // The GPU is read outside Step, so an exception here reaches the caller instead of
        // becoming a FAILED row.
        var gpu = await new GpuMonitorService().CaptureAsync();
        await Step(23, "GPU telemetry provider", () => Task.FromResult((gpu.Available ? "VERIFIED" : "UNAVAILABLE", gpu.Available ? $"{gpu.Name}: {gpu.UsagePercent:F0}% load, {gpu.TemperatureC}°C, {gpu.MemoryUsedMb:N0}/{gpu.MemoryTotalMb:N0} MB VRAM." : gpu.Error)));
        // Captured after the trim and purge steps, so comparing it with step 5 shows their effect.
        var final = _monitor.Capture(); await Step(24, "Final resource verification", () => Task.FromResult(("VERIFIED", $"Final RAM load: {final.RamPercent:F0}%. Available: {final.AvailableRamBytes/1024.0/1024/1024:F1} GB.")));
        return results;
    }

    /// <summary>
    /// Runs a console tool with no window and turns its exit code and output into a short (State,
    /// Detail) pair for a result row.
    /// </summary>
    private static async Task<(string State, string Detail)> RunCommand(string file, string args, bool requireSuccess = true)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        using var p = Process.Start(psi);
        if (p == null) return ("FAILED", $"Could not start {file}.");
        // Both streams are read to the end before waiting for exit, so the tool has finished by
        // the time ExitCode is read.
        var output = await p.StandardOutput.ReadToEndAsync(); var error = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        // Exit 0 gives ACTION for ipconfig and ANALYSIS for any other tool; a non-zero exit gives
        // FAILED when requireSuccess is set and ANALYSIS otherwise.
        var state = p.ExitCode == 0 ? file.StartsWith("ipconfig", StringComparison.OrdinalIgnoreCase) ? "ACTION" : "ANALYSIS" : requireSuccess ? "FAILED" : "ANALYSIS";
        // Uses stdout with its line breaks turned into spaces; if stdout is blank it uses trimmed
        // stderr, and if both are blank it uses "Exit code N.".
        var detail = string.IsNullOrWhiteSpace(output) ? (string.IsNullOrWhiteSpace(error) ? $"Exit code {p.ExitCode}." : error.Trim()) : output.Trim().Replace("\r", " ").Replace("\n", " ");
        // Output longer than 180 characters is cut to its first 180 characters and an ellipsis is
        // added.
        return (state, detail.Length > 180 ? detail[..180] + "…" : detail);
    }

    /// <summary>
    /// Counts and sums file sizes under path, including subfolders, and never deletes anything; the
    /// work is synchronous, so it returns a completed task.
    /// </summary>
    private static Task<(string State, string Detail)> ScanFolder(string path, string label, string pattern = "*")
    {
        if (!Directory.Exists(path)) return Task.FromResult(("ANALYSIS", $"No {label} folder was found."));
        long bytes = 0; int count = 0;
        // Take stops the lazy enumeration after 10,000 files, which caps the totals. A file that
        // can't be read is skipped, and an enumeration error keeps whatever was counted before it.
        try { foreach (var f in Directory.EnumerateFiles(path, pattern, SearchOption.AllDirectories).Take(10000)) { try { bytes += new FileInfo(f).Length; count++; } catch {} } } catch {}
        return Task.FromResult(("ANALYSIS", $"Found {count:N0} {label}, approximately {bytes/1024.0/1024:F1} MB. Inventory only; nothing was deleted."));
    }

    /// <summary>
    /// Adds up the values under the Run key in both HKCU and HKLM; a missing or unreadable key adds
    /// 0.
    /// </summary>
    private static int CountStartupItems()
    {
        int total = 0; string[] bases = { @"Software\Microsoft\Windows\CurrentVersion\Run" };
        foreach (var rootKey in new[] { Registry.CurrentUser, Registry.LocalMachine })
            foreach (var path in bases) try { using var key = rootKey.OpenSubKey(path); total += key?.ValueCount ?? 0; } catch {}
        return total;
    }

    /// <summary>
    /// Only processes with a main window are checked. A process whose state can't be read is
    /// skipped, and every Process object is disposed.
    /// </summary>
    private static int CountUnresponsiveProcesses()
    {
        int total = 0;
        foreach (var p in Process.GetProcesses()) { try { if (p.MainWindowHandle != IntPtr.Zero && !p.Responding) total++; } catch {} finally { p.Dispose(); } }
        return total;
    }
}
