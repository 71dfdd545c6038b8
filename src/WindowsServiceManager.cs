/*
 * Installs, removes, starts and stops the background service by running sc.exe with the current
 * executable's path. Before changing anything, ExecuteAsync builds the service command line from
 * the settings. A dry run only describes what would happen. A real run requires administrator
 * rights and dispatches to install, uninstall, or a single sc.exe call. Every path returns an
 * ActionResult, and sc.exe's exit code and text become its success flag and message.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using MemoryForgeUltimate.Services;

namespace MemoryForgeUltimate;

public static class WindowsServiceManager
{
    public static async Task<ActionResult> ExecuteAsync(string command, MonitorSettings settings, bool dryRun)
    {
        string exe = Environment.ProcessPath ?? throw new InvalidOperationException("Executable path is unavailable.");
        // The settings are written as the same flags ServiceArguments.Parse reads, so the
        // installed service starts with them. F0 rounds the threshold, so 82.6 becomes "83".
        string serviceArgs = $"--windows-service --threshold {settings.Threshold:F0} --interval {settings.IntervalSeconds} --trigger-seconds {settings.TriggerSeconds} --cooldown {settings.CooldownSeconds}{(settings.IncludeCache ? " --cache" : "")}";
        // The executable path is quoted so that a path containing spaces stays a single token in
        // the service's binary path.
        string binPath = $"\"{exe}\" {serviceArgs}";

        // The dry-run check comes before the administrator check, so a preview works from a
        // non-elevated terminal.
        if (dryRun)
        {
            string message = command switch
            {
                "install-service" => "Would install MemoryForgeUltimate with: " + binPath,
                "uninstall-service" => "Would stop and delete MemoryForgeUltimate.",
                "start-service" => "Would start MemoryForgeUltimate.",
                "stop-service" => "Would stop MemoryForgeUltimate.",
                _ => "Unknown service command."
            };
            return new ActionResult(true, "Service dry run", message);
        }

        if (!new MemoryCleanerService().IsAdministrator)
        {
            return new ActionResult(false, "Administrator required", "Run the terminal as Administrator for service install, removal, start, or stop.");
        }

        return command switch
        {
            "install-service" => await InstallAsync(binPath),
            "uninstall-service" => await UninstallAsync(),
            "start-service" => await RunScAsync("start", "MemoryForgeUltimate"),
            "stop-service" => await RunScAsync("stop", "MemoryForgeUltimate"),
            _ => new ActionResult(false, "Unknown service command", command)
        };
    }

    private static async Task<ActionResult> InstallAsync(string binPath)
    {
        // sc.exe expects each "name=" option followed by its value as a separate token, which is
        // why "binPath=" and binPath are passed as separate arguments.
        ActionResult create = await RunScAsync("create", "MemoryForgeUltimate", "binPath=", binPath, "start=", "auto", "DisplayName=", "MemoryForge Ultimate Automatic Cleaner");
        if (!create.Success) return create;
        // The description call's result is ignored, so a failure there still reports the install
        // as successful.
        await RunScAsync("description", "MemoryForgeUltimate", "Monitors RAM pressure and runs safe MemoryForge cleaning without a desktop session.");
        return new ActionResult(true, "Service installed", "MemoryForge Ultimate Automatic Cleaner is installed with Automatic startup. Use start-service to begin now.");
    }

    private static async Task<ActionResult> UninstallAsync()
    {
        // The stop result is ignored because the service may already be stopped. The short delay
        // gives it time to settle before deletion.
        await RunScAsync("stop", "MemoryForgeUltimate");
        await Task.Delay(500);
        return await RunScAsync("delete", "MemoryForgeUltimate");
    }

    private static async Task<ActionResult> RunScAsync(params string[] arguments)
    {
        var psi = new ProcessStartInfo("sc.exe") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (string argument in arguments) psi.ArgumentList.Add(argument);
        using var process = Process.Start(psi);
        if (process is null) return new ActionResult(false, "Service command failed", "Could not start sc.exe.");
        string output = await process.StandardOutput.ReadToEndAsync();
        string error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        // Output and error text are merged and line breaks are collapsed into single spaces, so
        // the message fits on one line.
        string message = string.Join(" ", (output + " " + error).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        // Only exit code 0 counts as success. If sc.exe printed nothing, the exit code itself
        // becomes the message.
        return new ActionResult(process.ExitCode == 0, process.ExitCode == 0 ? "Service command complete" : "Service command failed", string.IsNullOrWhiteSpace(message) ? $"Exit code {process.ExitCode}." : message);
    }
}
