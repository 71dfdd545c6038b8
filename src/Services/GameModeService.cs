/*
 * Turns on a game mode by switching the active power plan and optionally raising one process to
 * High priority, then undoes both on request. Activate records the current scheme in memory and in
 * a state file under local application data. Deactivate uses the in-memory values first and falls
 * back to that file, so a later instance can still restore the plan and the process priority.
 * Powercfg is run as a child process with bounded waits.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace MemoryForgeUltimate.Services;

public sealed class GameModeService
{
    /// <summary>
    /// Holds the scheme that was active before Activate; Deactivate restores it.
    /// </summary>
    private string? _previousPowerScheme;
    private static readonly string StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MemoryForgeUltimate", "game-mode.state");
    public bool IsActive { get; private set; }
    public int? BoostedPid { get; private set; }

    public ActionResult Activate(int? selectedPid)
    {
        try
        {
            // A saved state means game mode is already on, so the plan it recorded is kept rather
            // than the high-performance plan that is active now.
            _previousPowerScheme = ReadPersistedState().scheme ?? ReadActiveScheme();

            if (selectedPid is int pid)
            {
                using var process = Process.GetProcessById(pid);
                // Critical processes are refused before their priority is touched, and before the
                // power plan is switched.
                if (MemoryCleanerService.IsCritical(process.ProcessName))
                {
                    return new ActionResult(false, "Protected process", "Game Mode cannot boost a critical Windows process.");
                }

                process.PriorityClass = ProcessPriorityClass.High;
                BoostedPid = pid;
            }
            RunPowerCfg("/setactive SCHEME_MIN");

            // The state is saved before IsActive is set, so a failure here leaves the mode marked
            // inactive and is reported through the catch.
            PersistState(_previousPowerScheme, BoostedPid);
            IsActive = true;
            return new ActionResult(true, "Game Mode active", selectedPid is null ? "High-performance power mode enabled." : "High-performance power mode enabled and the selected game was boosted.");
        }
        catch (Exception ex) { return new ActionResult(false, "Game Mode failed", ex.Message); }
    }

    public ActionResult Deactivate()
    {
        try
        {
            var persisted = ReadPersistedState();
            // In-memory values win. The persisted file covers the case of a fresh service instance
            // with empty fields.
            int? pid = BoostedPid ?? persisted.pid;
            string? scheme = _previousPowerScheme ?? persisted.scheme;
            if (pid is int game)
            {
                // Priority reset errors, such as the game having already exited, are ignored so
                // the power plan is still restored.
                try { using var process = Process.GetProcessById(game); process.PriorityClass = ProcessPriorityClass.Normal; }
                catch { }
            }
            // A blank scheme, such as an empty first line in the file or no GUID found earlier,
            // skips the power-plan restore.
            if (!string.IsNullOrWhiteSpace(scheme)) RunPowerCfg("/setactive " + scheme);
            IsActive = false;
            BoostedPid = null;
            TryDeleteState();
            return new ActionResult(true, "Game Mode disabled", "The previous power plan and normal process priority were restored where possible.");
        }
        catch (Exception ex) { return new ActionResult(false, "Restore failed", ex.Message); }
    }

    private static string? ReadActiveScheme()
    {
        var psi = new ProcessStartInfo("powercfg.exe", "/getactivescheme") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
        using var p = Process.Start(psi);
        // Reading the output to the end before waiting keeps the child from blocking on a full
        // output pipe.
        string output = p?.StandardOutput.ReadToEnd() ?? "";
        p?.WaitForExit(2000);
        // Takes the first 36-character run of hex digits and dashes, which is the length of a
        // GUID. If nothing matches, Value is an empty string.
        return Regex.Match(output, @"[0-9a-fA-F-]{36}").Value;
    }

    private static void RunPowerCfg(string args)
    {
        var psi = new ProcessStartInfo("powercfg.exe", args) { UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi); p?.WaitForExit(3000);
    }

    private static void PersistState(string? scheme, int? pid)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
        // Writes two lines, the scheme and then the PID, with empty strings for null values.
        // ReadPersistedState reads them back in the same order.
        File.WriteAllLines(StateFile, [scheme ?? "", pid?.ToString() ?? ""]);
    }

    private static (string? scheme, int? pid) ReadPersistedState()
    {
        try
        {
            string[] lines = File.ReadAllLines(StateFile);
            // A missing or non-numeric second line yields a null PID.
            int? pid = lines.Length > 1 && int.TryParse(lines[1], out int value) ? value : null;
            return (lines.FirstOrDefault(), pid);
        }
        catch { return (null, null); }
    }

    private static void TryDeleteState()
    {
        try { if (File.Exists(StateFile)) File.Delete(StateFile); } catch { }
    }
}
