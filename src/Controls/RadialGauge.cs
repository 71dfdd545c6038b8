/*
 * A round gauge for the dashboard: a track with an arc for Value (0 to 100) running clockwise from
 * the top, the value in the middle (ValueText when it is set, else the percentage) and Detail below.
 * It is drawn in OnRender, and each property redraws it when it changes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace MemoryForgeUltimate.Controls;

public sealed class RadialGauge : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double), typeof(RadialGauge), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ValueTextProperty = DependencyProperty.Register(nameof(ValueText), typeof(string), typeof(RadialGauge), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty DetailProperty = DependencyProperty.Register(nameof(Detail), typeof(string), typeof(RadialGauge), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Pen TrackPen = FrozenPen("#D5DCE6");
    private static readonly Pen ArcPen = FrozenPen("#2DE2E6");
    private const double ArcWidth = 12, DetailHeight = 34;

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string ValueText { get => (string)GetValue(ValueTextProperty); set => SetValue(ValueTextProperty, value); }
    public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }

    public RadialGauge()
    {
        Height = 190;
        Margin = new Thickness(6);
    }

    protected override void OnRender(DrawingContext drawing)
    {
        double radius = (Math.Min(ActualWidth, ActualHeight - DetailHeight) - ArcWidth) / 2;
        if (radius <= 0) return;
        var center = new Point(ActualWidth / 2, ArcWidth / 2 + radius);
        drawing.DrawEllipse(null, TrackPen, center, radius, radius);
        double value = Math.Clamp(Value, 0, 100);
        if (value > 0)
        {
            // A full circle can't be one arc segment, so 100 % stops just short of it.
            double angle = Math.Min(value, 99.99) / 100 * 2 * Math.PI;
            var arc = new StreamGeometry();
            using (var context = arc.Open())
            {
                context.BeginFigure(new Point(center.X, center.Y - radius), false, false);
                context.ArcTo(new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle)), new Size(radius, radius), 0, value > 50, SweepDirection.Clockwise, true, false);
            }
            drawing.DrawGeometry(null, ArcPen, arc);
        }
        var text = Text(string.IsNullOrEmpty(ValueText) ? $"{value:F0}%" : ValueText, 26, FontWeights.Bold);
        drawing.DrawText(text, new Point(0, center.Y - text.Height / 2));
        drawing.DrawText(Text(Detail, 12, FontWeights.Normal), new Point(0, ActualHeight - DetailHeight + 4));
    }

    /// <summary>
    /// Centred across the gauge's width, at most two lines.
    /// </summary>
    private FormattedText Text(string text, double size, FontWeight weight) => new(text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal), size, SystemColors.ControlTextBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
    {
        MaxTextWidth = ActualWidth,
        MaxLineCount = 2,
        TextAlignment = TextAlignment.Center,
        Trimming = TextTrimming.CharacterEllipsis
    };

    private static Pen FrozenPen(string color)
    {
        var pen = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)), ArcWidth) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();
        return pen;
    }
}
