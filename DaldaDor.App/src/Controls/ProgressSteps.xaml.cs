/*
 * Draws a row of step badges with titles and an animated progress bar under a header that shows
 * text and a percent. Changes to the titles, the current index or completion rebuild every step
 * element from scratch. Changes to the fraction refresh the header and hand the fraction to a
 * FractionAnimator. The animator calls UpdateBarWidth on each value, and host resizes reuse the
 * animator's current value. Header text and ShowPercent only touch the header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DaldaDor.Presentation;

namespace DaldaDor.App.Controls;

/// <summary>
/// One animated track across evenly spaced steps, a numbered/check
/// node per step, and a header above with the percent. Notably: no
/// step-to-step connecting segments — there is a single track only.
/// </summary>
public sealed partial class ProgressSteps : UserControl
{
    /// <summary>Step titles (an <c>IList&lt;string&gt;</c>).</summary>
    public static readonly DependencyProperty TitlesProperty =
        DependencyProperty.Register(nameof(Titles), typeof(IList<string>), typeof(ProgressSteps),
            new PropertyMetadata(null, OnStepsChanged));

    /// <summary>
    /// Zero-based index of the active step; a value outside the title range leaves no step marked
    /// current.
    /// </summary>
    public static readonly DependencyProperty CurrentIndexProperty =
        DependencyProperty.Register(nameof(CurrentIndex), typeof(int), typeof(ProgressSteps),
            new PropertyMetadata(0, OnStepsChanged));

    /// <summary>
    /// When true, every step is drawn as done, whatever CurrentIndex holds.
    /// </summary>
    public static readonly DependencyProperty IsCompleteProperty =
        DependencyProperty.Register(nameof(IsComplete), typeof(bool), typeof(ProgressSteps),
            new PropertyMetadata(false, OnStepsChanged));

    /// <summary>
    /// Drives both the percent text and the bar, each passing the value through GaugeMath.Fraction
    /// with a total of 1.
    /// </summary>
    public static readonly DependencyProperty ProgressFractionProperty =
        DependencyProperty.Register(nameof(ProgressFraction), typeof(double), typeof(ProgressSteps),
            new PropertyMetadata(0d, OnFractionChanged));

    /// <summary>Header text above the track.</summary>
    public static readonly DependencyProperty HeaderTextProperty =
        DependencyProperty.Register(nameof(HeaderText), typeof(string), typeof(ProgressSteps),
            new PropertyMetadata(string.Empty, OnHeaderChanged));

    public static readonly DependencyProperty ShowPercentProperty =
        DependencyProperty.Register(nameof(ShowPercent), typeof(bool), typeof(ProgressSteps),
            new PropertyMetadata(true, OnHeaderChanged));

    /// <summary>
    /// Owns the bar's animated value; UpdateBarWidth receives each value it produces.
    /// </summary>
    private readonly FractionAnimator _bar;

    public ProgressSteps()
    {
        // Must run first, because Rebuild and UpdateHeader use the named elements the markup
        // creates.
        this.InitializeComponent();
        _bar = new FractionAnimator(0.3, UpdateBarWidth);
        // Stop a running bar ticker when this stepper is unloaded —
        // prevents a leaked per-frame callback after unload.
        Unloaded += (_, _) => _bar.Stop();
        // Property-changed callbacks do not fire for default values, so the initial steps and
        // header are built here explicitly.
        Rebuild();
        UpdateHeader();
    }

    public IList<string>? Titles { get => (IList<string>?)GetValue(TitlesProperty); set => SetValue(TitlesProperty, value); }
    public int CurrentIndex { get => (int)GetValue(CurrentIndexProperty); set => SetValue(CurrentIndexProperty, value); }
    public bool IsComplete { get => (bool)GetValue(IsCompleteProperty); set => SetValue(IsCompleteProperty, value); }
    public double ProgressFraction { get => (double)GetValue(ProgressFractionProperty); set => SetValue(ProgressFractionProperty, value); }
    public string HeaderText { get => (string)GetValue(HeaderTextProperty); set => SetValue(HeaderTextProperty, value); }
    public bool ShowPercent { get => (bool)GetValue(ShowPercentProperty); set => SetValue(ShowPercentProperty, value); }

    private static void OnStepsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ProgressSteps)d).Rebuild();
    }

    private static void OnHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ProgressSteps)d).UpdateHeader();
    }

    private static void OnFractionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var steps = (ProgressSteps)d;
        steps.UpdateHeader();
        // IsLoaded is passed along, so the animator is told whether the control is loaded.
        steps._bar.AnimateTo(GaugeMath.Fraction(steps.ProgressFraction, 1), steps.IsLoaded);
    }

    /// <summary>
    /// The bar width is in pixels, so a host resize must recompute it from the current animated
    /// value rather than wait for the next fraction change.
    /// </summary>
    private void OnBarSizeChanged(object sender, SizeChangedEventArgs e) => UpdateBarWidth(_bar.Current);

    private void UpdateBarWidth(double fraction)
        => BarFill.Width = BarHost.ActualWidth * fraction;

    private void UpdateHeader()
    {
        var hasText = !string.IsNullOrWhiteSpace(HeaderText);
        HeaderLabel.Text = HeaderText ?? string.Empty;
        // Example: if GaugeMath.Fraction yields 0.456, this shows 46 after rounding, followed by a
        // percent sign.
        PercentLabel.Text = ShowPercent
            ? $"{(int)Math.Round(GaugeMath.Fraction(ProgressFraction, 1) * 100)}%"
            : string.Empty;
        // The header collapses only when the text is blank and the percent is hidden.
        HeaderGrid.Visibility = hasText || ShowPercent ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Rebuild()
    {
        // Both children and columns are cleared, so a rebuild never leaves stale columns; null
        // titles leave the grid empty.
        StepsGrid.Children.Clear();
        StepsGrid.ColumnDefinitions.Clear();
        var titles = Titles;
        if (titles is null) return;
        for (var i = 0; i < titles.Count; i++)
        {
            // Each step gets an equal star column, so steps spread evenly across the width.
            StepsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var item = BuildItem(i, titles[i]);
            Grid.SetColumn(item, i);
            StepsGrid.Children.Add(item);
        }
    }

    private StackPanel BuildItem(int index, string title)
    {
        // Example: with three titles and CurrentIndex 1, step 0 is done, step 1 is current and
        // step 2 is upcoming.
        var done = IsComplete || index < CurrentIndex;
        var current = !IsComplete && index == CurrentIndex;
        // Done steps are green, the current step is blue, and later steps use the line brush.
        var stroke = done ? "SCGreenBrush" : (current ? "SCBlueBrush" : "SCLineBrush");
        // A 22 px square with corner radius 11 makes the badge a circle.
        var badge = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(2),
            BorderBrush = Res(stroke),
            Background = Res(done ? "SCGreenBrush" : "SCSurfaceBrush"),
        };
        FrameworkElement content;
        // Unfinished steps show their one-based number and done steps show a check glyph.
        if (!done)
        {
            content = new TextBlock
            {
                Text = (index + 1).ToString(CultureInfo.InvariantCulture),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = Res(current ? "SCBlueBrush" : "SCMutedBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        else
        {
            content = new FontIcon
            {
                Glyph = "\uE73E",  // check mark
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 11,
                Foreground = Res("SCWhiteBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        badge.Child = content;

        // Long titles are trimmed with an ellipsis instead of wrapping.
        var label = new TextBlock
        {
            Text = title,
            FontSize = 12.5,
            FontWeight = (current ? FontWeights.SemiBold : FontWeights.Medium),
            Foreground = Res(current || done ? "SCInkBrush" : "SCMutedBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { badge, label },
        };
    }

    /// <summary>
    /// Looks the key up in the application-wide resources and casts the result to Brush.
    /// </summary>
    private static Brush Res(string key)
        => (Brush)Application.Current.Resources[key];
}
