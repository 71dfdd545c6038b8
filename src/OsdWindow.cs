/*
 * The performance on-screen display: one line with CPU load, RAM load with available memory, and
 * GPU load and temperature, or N/A when GPU telemetry is unavailable.
 */
using System.Windows.Controls;
using System.Windows.Media;
using MemoryForgeUltimate.Services;

namespace MemoryForgeUltimate;

public sealed class OsdWindow : OverlayWindow
{
    private readonly TextBlock _text = new() { Foreground = Brushes.White, FontFamily = new FontFamily("Consolas"), FontSize = 14, Text = "CPU --   RAM --   GPU --" };

    public OsdWindow()
    {
        Content = Backdrop(_text);
    }

    public void Update(SystemSnapshot snapshot, GpuSnapshot gpu)
    {
        // The dashboard may pass its GPU reading before the first one has been taken.
        string gpuText = gpu is { Available: true } ? $"GPU {gpu.UsagePercent:F0}% {gpu.TemperatureC}°C" : "GPU N/A";
        _text.Text = $"CPU {snapshot.CpuPercent:F0}%   RAM {snapshot.RamPercent:F0}% ({snapshot.AvailableRamBytes / 1073741824d:F1} GB free)   {gpuText}";
    }
}
