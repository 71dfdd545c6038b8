/*
 * The overlay shown while RAM is cleaned: what is being cleaned with a running progress bar, then,
 * when results are wanted, OK or FAILED with the outcome for a few seconds before it closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MemoryForgeUltimate;

public sealed class CleaningProgressOsdWindow : OverlayWindow
{
    private readonly TextBlock _title = new() { Foreground = Brushes.White, FontSize = 18, FontWeight = FontWeights.Bold };
    private readonly TextBlock _detail = new() { Foreground = Brushes.Gainsboro, FontSize = 13, Margin = new Thickness(0, 4, 0, 8) };
    private readonly ProgressBar _progress = new() { Width = 320, Height = 6, IsIndeterminate = true };

    public CleaningProgressOsdWindow()
    {
        Content = Backdrop(new StackPanel { Children = { _title, _detail, _progress } });
        SetPosition("Center");
    }

    public async Task StartAsync(bool cache)
    {
        _title.Text = cache ? "CLEANING RAM + CACHE" : "CLEANING RAM";
        _detail.Text = cache ? "Trimming working sets and purging the standby cache…" : "Trimming process working sets…";
        Show();
        // Yielding at render priority lets the overlay paint before the caller starts the clean.
        await Dispatcher.Yield(DispatcherPriority.Render);
    }

    public async Task CompleteAsync(bool success, string text, bool showResults)
    {
        if (showResults)
        {
            _progress.IsIndeterminate = false;
            _progress.Value = _progress.Maximum;
            _title.Text = success ? "OK" : "FAILED";
            _title.Foreground = success ? Brushes.MediumSeaGreen : Brushes.IndianRed;
            _detail.Text = text;
            await Task.Delay(2500);
        }
        Close();
    }
}
