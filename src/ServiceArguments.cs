/*
 * Rebuilds monitor settings from the service's command-line flags, clamping each number to a range
 * and falling back to a default when a flag is missing or unparsable.
 */
namespace MemoryForgeUltimate;

/// <summary>
/// Settings of the unattended cleaner: clean when RAM stays at or above Threshold percent for
/// TriggerSeconds, sampling every IntervalSeconds, at most once per CooldownSeconds.
/// </summary>
public sealed record MonitorSettings(double Threshold, int IntervalSeconds, int TriggerSeconds, int CooldownSeconds, bool IncludeCache);

internal static class ServiceArguments
{
    public static MonitorSettings Parse(string[] args)
    {
        string? Get(string key)
        {
            int index = Array.FindIndex(args, value => value.Equals(key, StringComparison.OrdinalIgnoreCase));
            // Returns the token after the flag, or null when the flag is absent or is the last
            // argument. TryParse then fails on null, so the default is used.
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }

        // For example, "--threshold 120" is clamped to 99, and a missing threshold becomes 82.
        double threshold = double.TryParse(Get("--threshold"), out var value) ? Math.Clamp(value, 50, 99) : 82;
        // The interval has a minimum of 1 second, so "--interval 0" becomes 1.
        int interval = int.TryParse(Get("--interval"), out var seconds) ? Math.Clamp(seconds, 1, 3600) : 5;
        int trigger = int.TryParse(Get("--trigger-seconds"), out var duration) ? Math.Clamp(duration, 0, 3600) : 15;
        int cooldown = int.TryParse(Get("--cooldown"), out var rest) ? Math.Clamp(rest, 0, 86_400) : 300;
        bool cache = args.Any(value => value.Equals("--cache", StringComparison.OrdinalIgnoreCase));
        return new MonitorSettings(threshold, interval, trigger, cooldown, cache);
    }
}
