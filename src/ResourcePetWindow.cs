/*
 * The resource pet: a character's artwork with a short line that reacts to the latest readings. A
 * left drag moves it and a right click hides it. The artwork is embedded in the program as
 * "Pets.<character>.png".
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MemoryForgeUltimate.Services;

namespace MemoryForgeUltimate;

public sealed class ResourcePetWindow : OverlayWindow
{
    private readonly Image _image = new() { Width = 96, Height = 96 };
    // A fixed size keeps the window from snapping back to its corner after a drag when the text changes.
    private readonly TextBlock _mood = new() { Foreground = Brushes.White, FontSize = 12, Width = 150, Height = 34, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly ScaleTransform _scale = new(1, 1);

    /// <summary>
    /// The character whose artwork is shown; empty until one has loaded.
    /// </summary>
    public string Character { get; private set; } = "";

    public ResourcePetWindow()
    {
        Content = new StackPanel { LayoutTransform = _scale, Children = { _image, Backdrop(_mood) } };
        SetPosition("Bottom Right");
        MouseLeftButtonDown += (_, _) => DragMove();
        MouseRightButtonUp += (_, _) => Hide();
    }

    /// <summary>
    /// An unknown character leaves the current artwork and Character unchanged.
    /// </summary>
    public void SetCharacter(string name)
    {
        using var stream = typeof(ResourcePetWindow).Assembly.GetManifestResourceStream($"Pets.{name}.png");
        if (stream is null) return;
        _image.Source = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        Character = name;
    }

    public void SetScale(double scale)
    {
        _scale.ScaleX = _scale.ScaleY = scale;
    }

    public void Update(SystemSnapshot snapshot, GpuSnapshot gpu)
    {
        _mood.Text = snapshot.RamPercent >= 85 ? $"RAM is at {snapshot.RamPercent:F0}%! Time for a clean?"
            : snapshot.CpuPercent >= 85 ? $"CPU is busy at {snapshot.CpuPercent:F0}%…"
            : gpu is { Available: true, TemperatureC: >= 80 } ? $"The GPU is hot: {gpu.TemperatureC}°C"
            : $"All calm • RAM {snapshot.RamPercent:F0}% • CPU {snapshot.CpuPercent:F0}%";
    }
}
