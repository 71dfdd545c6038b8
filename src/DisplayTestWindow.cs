/*
 * Builds a borderless, maximised, topmost window whose only content is a static test layout
 * created once in the constructor. BuildPattern stacks four rows in a grid: a title, eight solid
 * colour cells, a black-to-white gradient, and a fixed-height strip of lines with a hint text
 * centred over it. Nothing changes after construction, and Escape, Enter, Space or a left click
 * closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MemoryForgeUltimate;

/// <summary>
/// A fullscreen test pattern for checking the panel: solid colour fields (expose
/// stuck pixels of any colour), a continuous greyscale ramp (reveals banding) and a
/// line grid (aids location of dead/locked pixels). Click or press Esc, Enter or
/// Space to close.
/// </summary>
public sealed class DisplayTestWindow : Window
{
    public DisplayTestWindow()
    {
        // With no chrome and maximised, the pattern fills the monitor, and Topmost keeps other
        // windows from covering pixels under test.
        WindowStyle   = WindowStyle.None;
        WindowState   = WindowState.Maximized;
        ResizeMode    = ResizeMode.NoResize;
        Background    = Brushes.Black;
        Topmost       = true;
        ShowInTaskbar = false;
        Cursor        = Cursors.Cross;
        Content       = BuildPattern();

        // Any other key is ignored, so the window stays open on stray keys.
        KeyDown += (_, e) => { if (e.Key is Key.Escape or Key.Enter or Key.Space) Close(); };
        MouseLeftButtonDown += (_, _) => Close();
    }

    private static UIElement BuildPattern()
    {
        // The 24-unit margin leaves a black frame around all four rows.
        var root = new Grid { Background = Brushes.Black, Margin = new Thickness(24) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });     // title
        // After the two Auto rows take their natural height, the star rows split what is left 2:1,
        // so 900 units left gives 600 to the colours and 300 to the ramp.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) }); // colour fields
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // greyscale
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });     // grid + hint

        // Title
        var title = new TextBlock
        {
            Text = "MEMORYFORGE DISPLAY TEST",
            Foreground = Brushes.White, FontSize = 24, FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 18)
        };
        root.Children.Add(title);

        // Row 1: White, Yellow, Cyan, Lime, Magenta, Red, Blue, Black — each a uniform cell
        var colours = new UniformGrid { Rows = 1, Columns = 8 };
        // Columns is fixed at 8 to match this array, so changing the number of colours means
        // changing Columns too.
        Color[] fields = { Colors.White, Colors.Yellow, Colors.Cyan, Colors.Lime,
                           Colors.Magenta, Colors.Red, Colors.Blue, Colors.Black };
        foreach (var c in fields)
            colours.Children.Add(new Border
            {
                Background = new SolidColorBrush(c), BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(1)
            });
        Grid.SetRow(colours, 1);
        root.Children.Add(colours);

        // Row 2: continuous greyscale ramp — exposes banding / non-linear response
        var grey = new Border
        {
            Margin = new Thickness(0, 18, 0, 18),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(1),
            Background = new LinearGradientBrush(Colors.Black, Colors.White, 0)
        };
        // Angle 0 runs the gradient from black on the left to white on the right across the whole
        // border width.
        Grid.SetRow(grey, 2);
        root.Children.Add(grey);

        // Row 3: line grid for locating dead/locked pixels
        var gridRow = new Grid { Height = 78 };
        // There are 21 vertical lines at x = 0, 100, …, 2000, and even indices are cyan, so cyan
        // repeats every 200 units with dim grey between.
        for (int x = 0; x <= 20; x++)
            gridRow.Children.Add(new Line { X1 = x * 100, X2 = x * 100, Y1 = 0, Y2 = 78,
                Stroke = new SolidColorBrush(x % 2 == 0 ? Colors.Cyan : Colors.DimGray), StrokeThickness = 1 });
        // The five horizontal lines fall at y = 0, 19, 38, 57 and 76, all inside the 78-unit strip
        // height.
        for (int y = 0; y <= 4; y++)
            gridRow.Children.Add(new Line { X1 = 0, X2 = 3000, Y1 = y * 19, Y2 = y * 19,
                Stroke = Brushes.DimGray, StrokeThickness = 1 });

        // The hint is added after the lines, so it draws on top of them, and its 205/255 black
        // backing dims the lines behind it.
        gridRow.Children.Add(new TextBlock
        {
            Text = "Check for dead/stuck pixels, banding and colour imbalance  •  Click or press Esc to close",
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromArgb(205, 0, 0, 0)),
            FontSize = 15, Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });

        Grid.SetRow(gridRow, 3);
        root.Children.Add(gridRow);
        return root;
    }
}
