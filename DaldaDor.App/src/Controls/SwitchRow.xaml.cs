using Microsoft.UI.Xaml;

namespace DaldaDor.App.Controls;

/// <summary>
/// A labelled on/off row. IsOn follows the switch both ways, so hosts watch IsOnProperty.
/// </summary>
public sealed partial class SwitchRow
{
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(SwitchRow), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register(
        nameof(IsOn), typeof(bool), typeof(SwitchRow), new PropertyMetadata(false));

    public SwitchRow() => InitializeComponent();

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }
}
