/*
 * The unattended cleaner behind the monitor command and the Windows service. Every interval it
 * reads RAM load; once the load has stayed at or above the threshold on every reading for the
 * trigger time, and the cooldown has passed since its last clean, it cleans and logs the outcome.
 * This is the dashboard's automatic-cleaning rule with the times taken from the settings.
 * Cancellation ends the loop with OperationCanceledException.
 */
namespace MemoryForgeUltimate.Services;

public sealed class UnattendedCleaner
{
    public async Task RunAsync(MonitorSettings settings, Action<string> log, Action<string>? verbose, CancellationToken token, bool once)
    {
        var monitor = new SystemMonitorService();
        var cleaner = new MemoryCleanerService();
        log($"MONITOR START threshold={settings.Threshold:F0}% interval={settings.IntervalSeconds}s trigger={settings.TriggerSeconds}s cooldown={settings.CooldownSeconds}s cache={settings.IncludeCache}");
        DateTime? pressureStarted = null;
        DateTime lastClean = DateTime.MinValue;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            double ram = monitor.Capture().RamPercent;
            verbose?.Invoke($"SAMPLE ram={ram:F0}% threshold={settings.Threshold:F0}%");
            if (ram < settings.Threshold)
            {
                // One reading below the threshold restarts the wait.
                pressureStarted = null;
            }
            else
            {
                var now = DateTime.UtcNow;
                pressureStarted ??= now;
                // With once there is only this reading, so it cleans at once.
                if (once || (now - pressureStarted.Value >= TimeSpan.FromSeconds(settings.TriggerSeconds) &&
                             now - lastClean >= TimeSpan.FromSeconds(settings.CooldownSeconds)))
                {
                    // As on the dashboard, the cooldown is stamped before cleaning and a fresh run
                    // of high readings is needed afterwards.
                    lastClean = now;
                    pressureStarted = null;
                    var result = await cleaner.ClearRamAsync(settings.IncludeCache, false);
                    log($"{(result.Success ? "CLEANED" : "CLEAN FAILED")} ram={ram:F0}% freed_mb={result.FreedMb} detail={result.Message}");
                }
            }
            if (once) return;
            await Task.Delay(TimeSpan.FromSeconds(settings.IntervalSeconds), token);
        }
    }
}
