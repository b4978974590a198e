using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinPath = Microsoft.UI.Xaml.Shapes.Path;
using DaldaDor.Presentation;
using Windows.Foundation;

namespace DaldaDor.App.Controls;

/// <summary>
/// Circular progress ring: a filled arc from 12 o'clock growing clockwise
/// by <see cref="Fraction"/>, with the control's content inside. The arc is
/// drawn programmatically inside the template's host region, and animates
/// toward the target.
/// </summary>
[TemplatePart(Name = "Host", Type = typeof(FrameworkElement))]
[TemplatePart(Name = "ArcPath", Type = typeof(WinPath))]
public sealed class Ring : ContentControl
{
    /// <summary>0…1 progress; the arc grows from 12 o'clock clockwise.</summary>
    public static readonly DependencyProperty FractionProperty =
        DependencyProperty.Register(nameof(Fraction), typeof(double), typeof(Ring),
            new PropertyMetadata(0d, OnFractionChanged));

    /// <summary>
    /// Tint is only stored here; applying it is left to the control template.
    /// </summary>
    public static readonly DependencyProperty TintProperty =
        DependencyProperty.Register(nameof(Tint), typeof(Brush), typeof(Ring), new PropertyMetadata(null));

    public static readonly DependencyProperty LineWidthProperty =
        DependencyProperty.Register(nameof(LineWidth), typeof(double), typeof(Ring),
            new PropertyMetadata(10d, OnLineWidthChanged));

    /// <summary>
    /// Template part names must match the x:Name values in the Ring template; if a part is missing,
    /// DrawArc does nothing.
    /// </summary>
    private const string HostPart = "Host";   // drawable square region
    private const string ArcPart = "ArcPath";

    private readonly FractionAnimator _animator;
    private FrameworkElement? _host;
    private WinPath? _arc;

    public Ring()
    {
        _animator = new FractionAnimator(0.4, DrawArc);
        // Stop a running ticker once this control is unloaded —
        // prevents a leaked per-frame callback after unload — and snap to
        // the fraction when it is loaded again.
        Unloaded += (_, _) => _animator.Stop();
        Loaded += (_, _) => _animator.AnimateTo(GaugeMath.Fraction(Fraction, 1), false);
    }

    public double Fraction
    {
        get => (double)GetValue(FractionProperty);
        set => SetValue(FractionProperty, value);
    }

    public Brush? Tint
    {
        get => (Brush?)GetValue(TintProperty);
        set => SetValue(TintProperty, value);
    }

    public double LineWidth
    {
        get => (double)GetValue(LineWidthProperty);
        set => SetValue(LineWidthProperty, value);
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Detaching from the previous host before re-fetching parts prevents duplicate size
        // handlers when the template is re-applied.
        if (_host is not null)
        {
            _host.SizeChanged -= OnHostSizeChanged;
        }
        _host = GetTemplateChild(HostPart) as FrameworkElement;
        _arc = GetTemplateChild(ArcPart) as WinPath;
        if (_host is not null)
        {
            _host.SizeChanged += OnHostSizeChanged;
        }
        // Passing false jumps straight to the current Fraction without animating, so a freshly
        // templated ring draws its arc immediately.
        _animator.AnimateTo(GaugeMath.Fraction(Fraction, 1), false);
    }

    private static void OnFractionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ring = (Ring)d;
        ring._animator.AnimateTo(GaugeMath.Fraction(ring.Fraction, 1), ring.IsLoaded);
    }

    /// <summary>
    /// A stroke width change alters the radius, so the arc is redrawn at the current animated
    /// fraction rather than restarting the animation.
    /// </summary>
    private static void OnLineWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((Ring)d).DrawArc(((Ring)d)._animator.Current);

    private void OnHostSizeChanged(object sender, SizeChangedEventArgs e)
        => DrawArc(_animator.Current);

    private void DrawArc(double fraction)
    {
        if (_arc is null || _host is null)
        {
            return;
        }
        // Half of the shorter side less the stroke, so the
        // stroke stays inside the host. Example: 100x80 with width 10 gives (80-10)/2 = 35.
        var radius = (Math.Min(_host.ActualWidth, _host.ActualHeight) - LineWidth) / 2;
        // Near-zero fractions clear the geometry, so no zero-length arc is left visible as a dot.
        if (radius <= 0 || fraction <= 0.0005)
        {
            _arc.Data = null;
            return;
        }
        // Capped just below 360 because an ArcSegment whose end point equals its start renders
        // nothing; a full ring is drawn as 359.99 degrees.
        var sweepDeg = Math.Min(360 * fraction, 359.99);
        var cx = _host.ActualWidth / 2;
        var cy = _host.ActualHeight / 2;
        // With y pointing down, 270 degrees lands at the top center; increasing angles then move
        // clockwise on screen.
        var startAngle = 270 * Math.PI / 180;  // 12 o'clock
        var endAngle = (270 + sweepDeg) * Math.PI / 180;
        var figure = new PathFigure
        {
            StartPoint = new Point(cx + radius * Math.Cos(startAngle), cy + radius * Math.Sin(startAngle)),
            IsClosed = false,
        };
        figure.Segments.Add(new ArcSegment
        {
            Point = new Point(cx + radius * Math.Cos(endAngle), cy + radius * Math.Sin(endAngle)),
            Size = new Size(radius, radius),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = sweepDeg > 180,
        });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        _arc.Data = geometry;
    }
}
