/*
 * Reads GPU telemetry by running nvidia-smi once and parsing its CSV output into a GpuSnapshot.
 * When the tool is missing, fails to start, returns no matching adapter, returns malformed output
 * or throws, CaptureAsync returns a snapshot with Available false, zero readings and an
 * explanatory error. It never throws to the caller.
 */
using System.Diagnostics;
using System.IO;

namespace MemoryForgeUltimate.Services;

/// <summary>
/// The numeric fields are zero whenever Available is false. Error is empty only on success.
/// </summary>
public sealed record GpuSnapshot(
    bool Available,
    string Name,
    double UsagePercent,
    int MemoryUsedMb,
    int MemoryTotalMb,
    int TemperatureC,
    string Error = "");

public sealed class GpuMonitorService
{
    public async Task<GpuSnapshot> CaptureAsync()
    {
        try
        {
            string? nvidiaSmi = FindNvidiaSmi();
            if (nvidiaSmi is null)
            {
                return new GpuSnapshot(false, "NVIDIA GPU", 0, 0, 0, 0, "nvidia-smi was not found.");
            }

            // The field order here fixes the parse indexes below: index, name, usage, memory used,
            // memory total, temperature. "nounits" and "noheader" leave bare numbers with no
            // header row.
            var psi = new ProcessStartInfo(nvidiaSmi, "--query-gpu=index,name,utilization.gpu,memory.used,memory.total,temperature.gpu --format=csv,noheader,nounits")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);
            if (process is null)
            {
                return new GpuSnapshot(false, "NVIDIA GPU", 0, 0, 0, 0, "Unable to start NVIDIA telemetry.");
            }

            string output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            // Only the first line whose text contains "NVIDIA" is used, so on a system with
            // several adapters only one is reported.
            string? line = output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(l => l.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase));
            if (line is null)
            {
                return new GpuSnapshot(false, "NVIDIA GPU", 0, 0, 0, 0, "No physical NVIDIA adapter was returned.");
            }

            // For a line such as "0, NVIDIA X, 37, 2048, 8192, 55", the trimmed parts give usage
            // 37, used 2048 MB, total 8192 MB and temperature 55 °C.
            string[] parts = line.Split(',').Select(v => v.Trim()).ToArray();
            if (parts.Length < 6)
            {
                return new GpuSnapshot(false, "NVIDIA GPU", 0, 0, 0, 0, "Unexpected NVIDIA telemetry format.");
            }

            // parts[0], the adapter index, is not used.
            return new GpuSnapshot(true, parts[1], ParseDouble(parts[2]), ParseInt(parts[3]), ParseInt(parts[4]), ParseInt(parts[5]));
        }
        catch (Exception ex)
        {
            return new GpuSnapshot(false, "NVIDIA GPU", 0, 0, 0, 0, ex.Message);
        }
    }

    private static string? FindNvidiaSmi()
    {
        // The system folder is checked first, then the NVSMI folder under Program Files. If
        // neither exists, the result is null.
        string windows = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvidia-smi.exe");
        if (File.Exists(windows)) return windows;
        string programFiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe");
        return File.Exists(programFiles) ? programFiles : null;
    }

    private static int ParseInt(string value) => int.TryParse(value, out int result) ? result : 0;
    /// <summary>
    /// The invariant culture keeps "37.5" parsed with a dot as the decimal point under any locale.
    /// Any field that fails to parse becomes 0.
    /// </summary>
    private static double ParseDouble(string value) => double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var result) ? result : 0;
}
