/*
 * Draws a 12-unit health indicator: either a coloured dot or a small warning triangle. The Tone
 * setter switches which of the two children is visible. For non-warning tones, it also looks up
 * the dot's fill brush by resource key. The constructor builds the triangle, its bar and its point
 * once inside a canvas. All brushes are read from the application's resources when they are first
 * needed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using DaldaDor.Presentation;

namespace DaldaDor.App.Controls;

public sealed class HealthMark : Grid
{
    private const double Box = 12;
    private readonly Ellipse _dot = new() { Width = 10, Height = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly Canvas _warning = new() { Width = Box, Height = Box, Visibility = Visibility.Collapsed };
    private HealthDotTone _tone = HealthDotTone.Grey;

    public HealthDotTone Tone
    {
        get => _tone;
        set
        {
            _tone = value;
            // Only the Warning tone shows the triangle, and the dot's previous Fill is left
            // unchanged while it is hidden.
            var warning = value == HealthDotTone.Warning;
            _warning.Visibility = warning ? Visibility.Visible : Visibility.Collapsed;
            _dot.Visibility = warning ? Visibility.Collapsed : Visibility.Visible;
            if (!warning)
            {
                // Any tone other than Green, Amber or Red falls back to the muted brush.
                _dot.Fill = Brush(value switch
                {
                    HealthDotTone.Green => "SCGreenBrush",
                    HealthDotTone.Amber => "SCAmberBrush",
                    HealthDotTone.Red => "SCHealthPoorBrush",
                    _ => "SCMutedBrush"
                });
            }
        }
    }

    public HealthMark()
    {
        Width = Box; Height = Box;
        VerticalAlignment = VerticalAlignment.Center;
        // The triangle's points sit 0.9 inside the 12-unit box, which leaves room for the 0.9-wide
        // stroke, and its apex is at x = 6.
        var polygon = new Polygon { Points = [new(6, .9), new(.9, 10.7), new(11.1, 10.7)], Fill = Brush("SCWarningBrush"), Stroke = Brush("SCWarningOutlineBrush"), StrokeThickness = .9, StrokeLineJoin = PenLineJoin.Round };
        var mark = new Rectangle { Width = 1.5, Height = 3.6, RadiusX = .7, RadiusY = .7, Fill = Brush("SCWarningMarkBrush") };
        // The bar is centred under the apex: 5.25 + 1.5 / 2 = 6.
        Canvas.SetLeft(mark, 5.25); Canvas.SetTop(mark, 3.9);
        var dot = new Ellipse { Width = 1.6, Height = 1.6, Fill = Brush("SCWarningMarkBrush") };
        // The point is also centred under the apex: 5.2 + 1.6 / 2 = 6. It sits below the bar,
        // which ends at 3.9 + 3.6 = 7.5.
        Canvas.SetLeft(dot, 5.2); Canvas.SetTop(dot, 8);
        _warning.Children.Add(polygon); _warning.Children.Add(mark); _warning.Children.Add(dot);
        Children.Add(_dot); Children.Add(_warning);
        // Applying Grey here sets the initial dot fill, which the field initializer alone does
        // not.
        Tone = HealthDotTone.Grey;
    }

    /// <summary>
    /// The cast requires each key to resolve to a Brush in the application's resource dictionary.
    /// </summary>
    private static Brush Brush(string key) => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
