/*
 * Code-behind for a row showing a label, a value and a tagged pill. Label, Value, TagText and
 * TagTone are dependency properties so they can be bound; the two helpers treat null, empty and
 * whitespace values as missing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace DaldaDor.App.Controls;

public sealed partial class ValueRow
{
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(ValueRow), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Unlike Label and TagText, Value defaults to null, which the helpers below treat as no value.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(string), typeof(ValueRow), new PropertyMetadata(null));

    public static readonly DependencyProperty TagTextProperty = DependencyProperty.Register(
        nameof(TagText), typeof(string), typeof(ValueRow), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty TagToneProperty = DependencyProperty.Register(
        nameof(TagTone), typeof(PillTone), typeof(ValueRow), new PropertyMetadata(PillTone.Neutral));

    public ValueRow() => InitializeComponent();

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string TagText
    {
        get => (string)GetValue(TagTextProperty);
        set => SetValue(TagTextProperty, value);
    }

    public PillTone TagTone
    {
        get => (PillTone)GetValue(TagToneProperty);
        set => SetValue(TagToneProperty, value);
    }

    /// <summary>
    /// Example: null, empty or "  " all show a dash; any other text passes through unchanged.
    /// </summary>
    public string DisplayValue(string value)
        => string.IsNullOrWhiteSpace(value) ? "—" : value;

    /// <summary>
    /// Picks the muted brush for missing values and the ink brush otherwise, using the same
    /// whitespace test as DisplayValue, so a dash always renders muted.
    /// </summary>
    public Brush ValueBrush(string value)
        => (Brush)Application.Current.Resources[string.IsNullOrWhiteSpace(value) ? "SCMutedBrush" : "SCInkBrush"];
}
