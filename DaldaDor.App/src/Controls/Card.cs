/*
 * A content container whose template supplies a header area that collapses when it would be empty.
 * A header counts as empty when Title and Subtitle are null or whitespace and HeaderRight is null.
 * All three header properties share one change callback that recomputes visibility.
 * OnApplyTemplate recomputes it once more after finding the header element, which covers values
 * set before the template existed.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;

namespace DaldaDor.App.Controls;

/// <summary>
/// If the template has no element named HeaderHost, or it is not a FrameworkElement, the lookup
/// yields null and header visibility is never changed.
/// </summary>
[TemplatePart(Name = HeaderHostPart, Type = typeof(FrameworkElement))]
public sealed class Card : ContentControl
{
    private const string HeaderHostPart = "HeaderHost";

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title),
        typeof(string),
        typeof(Card),
        new PropertyMetadata(null, OnHeaderInputChanged));

    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle),
        typeof(string),
        typeof(Card),
        new PropertyMetadata(null, OnHeaderInputChanged));

    public static readonly DependencyProperty HeaderRightProperty = DependencyProperty.Register(
        nameof(HeaderRight),
        typeof(object),
        typeof(Card),
        new PropertyMetadata(null, OnHeaderInputChanged));

    /// <summary>
    /// Null until OnApplyTemplate runs, so property changes made before then are ignored by
    /// UpdateHeaderVisibility and picked up by the call in OnApplyTemplate.
    /// </summary>
    private FrameworkElement? _headerHost;

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Subtitle
    {
        get => (string?)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public object? HeaderRight
    {
        get => GetValue(HeaderRightProperty);
        set => SetValue(HeaderRightProperty, value);
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _headerHost = GetTemplateChild(HeaderHostPart) as FrameworkElement;
        UpdateHeaderVisibility();
    }

    private static void OnHeaderInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((Card)d).UpdateHeaderVisibility();
    }

    private void UpdateHeaderVisibility()
    {
        if (_headerHost is null)
        {
            return;
        }

        // Whitespace counts as empty, so Title " " with no Subtitle and a null HeaderRight
        // collapses the header, but HeaderRight set to any object, even an empty string, keeps it
        // visible.
        var hasHeaderContent = !string.IsNullOrWhiteSpace(Title)
            || !string.IsNullOrWhiteSpace(Subtitle)
            || HeaderRight is not null;
        _headerHost.Visibility = hasHeaderContent ? Visibility.Visible : Visibility.Collapsed;
    }
}
