/*
 * Draws a half-circle speed gauge whose filled arc, readout text, tick labels and tint follow five
 * settable properties. Every property setter stores its value and calls Redraw, which rewrites all
 * text and brushes and hands the new fill fraction to a FractionAnimator. On each rendered frame
 * the animator eases its current fraction toward that target and calls DrawFill, which turns the
 * fraction into an arc path over the same track that the constructor builds once. The arc only
 * animates while the control is loaded: unloading stops it, and loading snaps the arc to the
 * current value.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using DaldaDor.Presentation;
using Windows.Foundation;
using Windows.UI;

namespace DaldaDor.App.Controls
{
    public sealed partial class SpeedometerGauge : UserControl
    {
        // Geometry (260x260 canvas, center 130): 180° of clearance at the bottom.
        private const double CanvasWidth = 260;
        private const double StrokeWidth = 16;
        private const double Inset = 8;
        /// <summary>
        /// With the center at 130, a radius of 122 puts the arc's ends at x 8 and x 252 and its top
        /// at y 8.
        /// </summary>
        private const double Radius = 122;
        private const double SweepDeg = 180;
        private static readonly Point Center = new(130, 130);

        /// <summary>
        /// Holds the fill fraction that is on screen. Redraw and the Loaded and Unloaded handlers
        /// all drive this one instance.
        /// </summary>
        private readonly FractionAnimator _arc;
        private double _valueMbps;
        private double _maxMbps = 100;
        private string _phaseLabel = "";
        private Color _tintColor = Microsoft.UI.Colors.Gray;
        private Color? _valueColor;

        public SpeedometerGauge()
        {
            InitializeComponent();
            // The animator must exist before Redraw runs below, because Redraw calls AnimateTo.
            // The 0.4 is the easing duration in seconds.
            _arc = new FractionAnimator(0.4, DrawFill);

            // The track always covers the full sweep and is never rebuilt; only FillPath changes
            // with the value.
            TrackPath.Data = BuildArcGeometry(SweepDeg);

            // Stop animating if we leave the tree mid-animation, and snap to the value on return.
            Unloaded += (_, _) => _arc.Stop();
            Loaded += (_, _) => _arc.AnimateTo(GaugeMath.Fraction(ValueMbps, MaxMbps), false);

            // This runs before the control is loaded, so IsLoaded is false and the arc is set at
            // once without animation.
            Redraw();
        }

        /// <summary>Current value; the arc animates towards it.</summary>
        public double ValueMbps { get => _valueMbps; set { _valueMbps = value; Redraw(); } }

        public double MaxMbps { get => _maxMbps; set { _maxMbps = value; Redraw(); } }

        /// <summary>Optional phase tag above the readout (hidden when empty).</summary>
        public string PhaseLabel { get => _phaseLabel; set { _phaseLabel = value; Redraw(); } }

        /// <summary>Arc + phase-label accent; the value glyphs keep the text color.</summary>
        public Color TintColor { get => _tintColor; set { _tintColor = value; Redraw(); } }

        /// <summary>
        /// Explicit color for the readout glyphs (integer, point, fraction); null
        /// keeps the theme text color.
        /// </summary>
        public Color? ValueColor { get => _valueColor; set { _valueColor = value; Redraw(); } }

        /// <summary>
        /// Every call refreshes all visuals from all five properties, so a single setter creates
        /// new brushes and retargets the arc.
        /// </summary>
        private void Redraw()
        {
            var (integer, fraction) = GaugeMath.SplitFixed(ValueMbps);
            IntegerText.Text = integer;
            FractionText.Text = fraction;

            PhaseLabelText.Text = PhaseLabel;
            PhaseLabelText.Visibility = string.IsNullOrEmpty(PhaseLabel)
                ? Visibility.Collapsed
                : Visibility.Visible;

            // The result is read at indexes 0 to 2, so it must hold at least three entries for the
            // min, middle and max labels.
            var ticks = GaugeMath.TickLabels(MaxMbps);
            MinLabelText.Text = ticks[0];
            MidLabelText.Text = ticks[1];
            MaxLabelText.Text = ticks[2];

            var brush = new SolidColorBrush(TintColor);
            FillPath.Stroke = brush;
            PhaseLabelText.Foreground = brush;

            if (ValueColor is { } color)
            {
                var valueBrush = new SolidColorBrush(color);
                IntegerText.Foreground = valueBrush;
                PointText.Foreground = valueBrush;
                FractionText.Foreground = valueBrush;
            }
            else
            {
                // ClearValue, unlike assigning a brush, lets the glyphs take the theme text color
                // again after a ValueColor has been removed.
                IntegerText.ClearValue(TextBlock.ForegroundProperty);
                PointText.ClearValue(TextBlock.ForegroundProperty);
                FractionText.ClearValue(TextBlock.ForegroundProperty);
            }

            // IsLoaded chooses the path. Before loading, the arc jumps straight to the value.
            // After loading, it eases over 0.4 s from wherever it currently stands.
            _arc.AnimateTo(GaugeMath.Fraction(ValueMbps, MaxMbps), IsLoaded);
        }

        private void DrawFill(double fraction)
        {
            var sweep = SweepDeg * fraction;
            // A sweep of 0.5° or less draws nothing. For example, fraction 0.002 gives 0.36°, so
            // FillPath is emptied rather than showing a sliver.
            FillPath.Data = sweep > 0.5 ? BuildArcGeometry(sweep) : null;
        }

        private static PathGeometry BuildArcGeometry(double sweepAngleDeg)
        {
            const double startRad = Math.PI; // math angle 180° = screen left
            // Maps the sweep to an end angle beyond 180°. Sweep 90 gives 270° (3π/2), so the end
            // is (130, 130 − 122) = (130, 8), the top of the dial. Sweep 180 gives 360°, the right
            // end at (252, 130).
            var endRad = (SweepDeg + sweepAngleDeg) * Math.PI / SweepDeg;

            var start = new Point(
                Center.X + Radius * Math.Cos(startRad),
                Center.Y + Radius * Math.Sin(startRad));
            var end = new Point(
                Center.X + Radius * Math.Cos(endRad),
                Center.Y + Radius * Math.Sin(endRad));

            var figure = new PathFigure
            {
                StartPoint = start,
                IsClosed = false,
                Segments =
                {
                    new ArcSegment
                    {
                        Point = end,
                        Size = new Size(Radius, Radius),
                        // Clockwise in screen coordinates (y down) walks up over the top.
                        SweepDirection = SweepDirection.Clockwise,
                        IsLargeArc = false,
                    },
                },
            };

            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            return geometry;
        }
    }

    /// <summary>
    /// Cubic ease-out interpolation over a fixed duration, driven by
    /// CompositionTarget.Rendering. Jumps straight to the target when animation
    /// is suppressed or there is no visible change.
    /// </summary>
    internal sealed class FractionAnimator
    {
        private readonly double _seconds;
        private readonly Action<double> _apply;
        private double _from;
        private double _to;
        private DateTime _startUtc;
        private bool _running;

        public FractionAnimator(double seconds, Action<double> apply)
        {
            _seconds = seconds;
            _apply = apply;
        }

        public double Current { get; private set; }

        /// <summary>
        /// When the target changes mid-animation, the clock restarts from the current eased value,
        /// so the arc carries on without a jump.
        /// </summary>
        public void AnimateTo(double target, bool animate)
        {
            // A change below 1e-6 is applied instantly, so no Rendering subscription is made for a
            // step too small to see.
            if (!animate || Math.Abs(target - Current) < 1e-6)
            {
                Stop();
                Current = _to = target;
                _apply(Current);
                return;
            }

            _from = Current;
            _to = target;
            _startUtc = DateTime.UtcNow;
            // This guard keeps a single Rendering subscription, however often the target changes.
            if (!_running)
            {
                _running = true;
                CompositionTarget.Rendering += OnRendering;
            }
        }

        public void Stop()
        {
            // The early return stops repeated calls from unsubscribing a handler that is no longer
            // attached.
            if (!_running) return;
            _running = false;
            CompositionTarget.Rendering -= OnRendering;
        }

        private void OnRendering(object? sender, object e)
        {
            // raw is the elapsed time as a share of the duration. A late frame can push it past 1,
            // and that ends the run on the target.
            var raw = (DateTime.UtcNow - _startUtc).TotalSeconds / _seconds;
            if (raw >= 1)
            {
                Stop();
                Current = _to;
            }
            else
            {
                var u = 1 - raw;
                // This is a cubic ease-out. At raw 0.5, u is 0.5 and 1 − u³ is 0.875, so a move
                // from 0 to 1 already reads 0.875 halfway through.
                Current = _from + (_to - _from) * (1 - u * u * u);
            }

            _apply(Current);
        }
    }
}
