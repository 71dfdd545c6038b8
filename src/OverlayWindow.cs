/*
 * The common frame of the overlays: a borderless, transparent, topmost window outside the taskbar
 * that takes no focus, sizes to its content and keeps itself at a named place in the primary work
 * area. A place names a vertical and a horizontal side, such as "Top Left", "Top Center" or
 * "Bottom Right"; a side it doesn't name is centred, so "Center" is the middle of the screen.
 */
using System.Windows;
using System.Windows.Media;

namespace MemoryForgeUltimate;

public abstract class OverlayWindow : Window
{
    private const double EdgeMargin = 16;
    private string _position = "Top Center";

    protected OverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        // The size is only known after layout and changes with the text, so the place is applied
        // again whenever it changes.
        SizeChanged += (_, _) => Place();
    }

    public void SetPosition(string position)
    {
        _position = position;
        Place();
    }

    private void Place()
    {
        var area = SystemParameters.WorkArea;
        Left = _position.EndsWith("Left") ? area.Left + EdgeMargin
            : _position.EndsWith("Right") ? area.Right - ActualWidth - EdgeMargin
            : area.Left + (area.Width - ActualWidth) / 2;
        Top = _position.StartsWith("Top") ? area.Top + EdgeMargin
            : _position.StartsWith("Bottom") ? area.Bottom - ActualHeight - EdgeMargin
            : area.Top + (area.Height - ActualHeight) / 2;
    }

    /// <summary>
    /// The dark rounded panel every overlay draws its content on.
    /// </summary>
    protected static UIElement Backdrop(UIElement content) => new System.Windows.Controls.Border
    {
        Background = new SolidColorBrush(Color.FromArgb(215, 12, 18, 28)),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(14, 8, 14, 8),
        Child = content
    };
}
