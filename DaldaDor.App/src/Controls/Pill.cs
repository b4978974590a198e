using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DaldaDor.App.Controls;

/// <summary>
/// A small rounded tag. Tone picks the text and background brushes, which the template shows.
/// </summary>
public sealed class Pill : Control
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(Pill), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ToneProperty = DependencyProperty.Register(
        nameof(Tone), typeof(PillTone), typeof(Pill), new PropertyMetadata(PillTone.Neutral, (d, _) => ((Pill)d).ApplyTone()));

    public Pill() => ApplyTone();

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public PillTone Tone
    {
        get => (PillTone)GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    /// <summary>
    /// Blue has no tinted background key, so it sits on the third surface; Neutral is muted.
    /// </summary>
    private void ApplyTone()
    {
        var (foreground, background) = Tone switch
        {
            PillTone.Green => ("SCGreenBrush", "SCGreenBgBrush"),
            PillTone.Amber => ("SCAmberBrush", "SCAmberBgBrush"),
            PillTone.Red => ("SCRedBrush", "SCRedBgBrush"),
            PillTone.Blue => ("SCBlueBrush", "SCSurface3Brush"),
            _ => ("SCInk2Brush", "SCSurface2Brush"),
        };
        Foreground = (Brush)Application.Current.Resources[foreground];
        Background = (Brush)Application.Current.Resources[background];
    }
}
