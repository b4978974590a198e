using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace DaldaDor.App.Controls;

/// <summary>
/// A sidebar entry: a glyph and a label, highlighted through the Active and Inactive visual states,
/// with a dot shown through DotShown and DotHidden. A click does not make it active; the host sets
/// IsActive.
/// </summary>
public sealed class SidebarNavItem : Button
{
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(SidebarNavItem),
        new PropertyMetadata(string.Empty, (d, e) => AutomationProperties.SetName(d, e.NewValue as string ?? string.Empty)));

    public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(
        nameof(Glyph), typeof(string), typeof(SidebarNavItem), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive), typeof(bool), typeof(SidebarNavItem), new PropertyMetadata(false, OnStateChanged));

    public static readonly DependencyProperty ShowDotProperty = DependencyProperty.Register(
        nameof(ShowDot), typeof(bool), typeof(SidebarNavItem), new PropertyMetadata(false, OnStateChanged));

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Glyph
    {
        get => (string)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public bool ShowDot
    {
        get => (bool)GetValue(ShowDotProperty);
        set => SetValue(ShowDotProperty, value);
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        UpdateStates(useTransitions: false);
    }

    private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((SidebarNavItem)d).UpdateStates(useTransitions: true);

    private void UpdateStates(bool useTransitions)
    {
        VisualStateManager.GoToState(this, IsActive ? "Active" : "Inactive", useTransitions);
        VisualStateManager.GoToState(this, ShowDot ? "DotShown" : "DotHidden", useTransitions);
    }
}
