using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DaldaDor.Presentation;

namespace DaldaDor.App.Controls;

/// <summary>
/// Label gutter beside a plot. Labels live in their own canvas (not in the
/// plot's canvas), and their positions are clamped into the frame.
/// </summary>
internal static class AxisDrawing
{
    public const double GutterWidth = 64;
    public const double CompactGutterWidth = 30;
    private const double LabelInset = 5;
    private const double CompactLabelInset = 4;
    private const double CompactLineHeight = 11;
    private const double LabelFontSize = 10;
    private const double LabelHeight = 13;

    private static readonly Brush GridBrush =
        new SolidColorBrush(Windows.UI.Color.FromArgb(31, 128, 128, 128));

    public static void Rebuild(
        Canvas labels,
        Canvas lines,
        AxisScale scale,
        double plotWidth,
        double plotHeight,
        bool compact = false)
    {
        labels.Children.Clear();
        lines.Children.Clear();
        if (plotWidth <= 1 || plotHeight <= 1)
        {
            return;
        }

        var labelBrush = (Brush)Application.Current.Resources["SCMutedBrush"];
        var inset = compact ? CompactLabelInset : LabelInset;
        var labelWidth = (compact ? CompactGutterWidth : GutterWidth) - inset;

        for (var index = 0; index < scale.Ticks.Count; index++)
        {
            var tick = scale.Ticks[index];
            // Grid line and label share this y, so each label stays level with its own line.
            var y = HistoryChartMath.Y(tick.Value, scale.AxisMax, plotHeight);

            lines.Children.Add(new Microsoft.UI.Xaml.Shapes.Line
            {
                X1 = 0,
                X2 = plotWidth,
                Y1 = y,
                Y2 = y,
                Stroke = GridBrush,
                StrokeThickness = 1,
            });

            // The last tick is taken as the top of the axis and shows the scale's top label
            // instead of its own.
            var isTop = index == scale.Ticks.Count - 1;
            var text = isTop ? scale.TopLabel : tick.Label;
            // In the narrow gutter a top label with a space is split onto two lines, hung just
            // below its grid line, and exempt from the clamp below.
            var twoLine = compact && isTop && text.Contains(' ');
            var label = new TextBlock
            {
                Text = twoLine ? text.Replace(' ', '\n') : text,
                FontSize = LabelFontSize,
                // Gutter is 64 dp wide and right-aligned; width lets the text wrap
                // to a second line instead of clipping when a value runs long.
                Width = compact ? double.NaN : labelWidth,
                LineHeight = twoLine ? CompactLineHeight : 0,
                TextAlignment = TextAlignment.Right,
                TextWrapping = TextWrapping.Wrap,
                Foreground = labelBrush,
                IsHitTestVisible = false,
            };
            // Tabular digits so 0 and 100 line up into a clean right edge.
            Microsoft.UI.Xaml.Documents.Typography.SetNumeralAlignment(
                label,
                FontNumeralAlignment.Tabular);
            // Labels start at the inset, so the text width is gutter minus inset, for example 64 -
            // 5 = 59 or 30 - 4 = 26.
            Canvas.SetLeft(label, inset);
            // Centres a 13-high label on its line, clamped so it stays inside the plot; a plot
            // shorter than the label pins it to 0.
            var labelTop = twoLine
                ? y + 1
                : Math.Clamp(y - LabelHeight / 2, 0, Math.Max(0, plotHeight - LabelHeight));
            Canvas.SetTop(label, labelTop);
            labels.Children.Add(label);
        }
    }
}
