using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using DaldaDor.Monitor;
using DaldaDor.Presentation;

namespace DaldaDor.App.Controls;

/// <summary>
/// A zero-baseline line graph of download and upload throughput, fed by the tick
/// samples. <see cref="LiveAxis"/> decides the scale; this control turns samples into
/// polylines on the plot canvas and rebuilds the axis only when it has to.
/// </summary>
public sealed partial class LiveThroughputGraph : UserControl
{
    /// <summary>Ring capacity; also the x-scale the samples are laid out on.</summary>
    public const int Capacity = 240;

    /// <summary>
    /// The scale, size, tick count and layout the axis was last built for; the axis
    /// labels and grid lines are rebuilt only when one of them changes.
    /// </summary>
    private (double Scale, double Width, double Height, int Ticks, bool Compact)? _axisBuiltFor;

    /// <summary>
    /// Looked up in the app resources on every use; the key has to exist or the cast fails.
    /// </summary>
    private static Brush DownloadBrush => (Brush)Application.Current.Resources["SCDownloadBrush"];
    private static Brush UploadBrush => (Brush)Application.Current.Resources["SCUploadBrush"];

    /// <summary>
    /// Polyline pools, one polyline per unbroken run of samples. Grown, never
    /// shrunk: the surplus just sits hidden until the next one is needed.
    /// </summary>
    private readonly List<Polyline> _downloadRuns = [];
    private readonly List<Polyline> _uploadRuns = [];

    /// <summary>The axis state, held for as long as the graph that draws it.</summary>
    private readonly LiveAxis _axis = new(1d);

    public LiveThroughputGraph()
    {
        InitializeComponent();
        SizeChanged += (_, _) => Redraw();
    }

    /// <summary>The oldest-to-newest window, as given. See <see cref="Samples"/>.</summary>
    public static readonly DependencyProperty SamplesProperty =
        DependencyProperty.Register(nameof(Samples), typeof(IReadOnlyList<RateSample>),
            typeof(LiveThroughputGraph), new PropertyMetadata(null, (d, _) => ((LiveThroughputGraph)d).Redraw()));

    /// <summary>
    /// The oldest-to-newest window to draw. Samples without a value break the drawing
    /// into separate segments; fewer than <see cref="Capacity"/> — including none at
    /// all — draws from the right, leaving the earlier slots empty.
    /// </summary>
    public IReadOnlyList<RateSample> Samples
    {
        get => (IReadOnlyList<RateSample>)GetValue(SamplesProperty);
        set => SetValue(SamplesProperty, value);
    }

    /// <summary>
    /// Compact layout for narrow sparklines: a 30 px axis gutter instead of the
    /// regular 64 px one.
    /// </summary>
    public static readonly DependencyProperty CompactAxisProperty =
        DependencyProperty.Register(nameof(CompactAxis), typeof(bool),
            typeof(LiveThroughputGraph), new PropertyMetadata(false,
            (d, _) => ((LiveThroughputGraph)d).OnCompactAxisChanged()));

    /// <inheritdoc cref="CompactAxisProperty"/>
    public bool CompactAxis
    {
        get => (bool)GetValue(CompactAxisProperty);
        set => SetValue(CompactAxisProperty, value);
    }

    private void OnCompactAxisChanged()
    {
        GutterColumn.Width = new GridLength(CompactAxis ? AxisDrawing.CompactGutterWidth : AxisDrawing.GutterWidth);
        Redraw();
    }

    /// <summary>
    /// The configured axis tick count. Changing it rebuilds the axis labels and grid
    /// lines on the redraw it triggers.
    /// </summary>
    public static readonly DependencyProperty AxisTickCountProperty =
        DependencyProperty.Register(nameof(AxisTickCount), typeof(int),
            typeof(LiveThroughputGraph), new PropertyMetadata(3,
            (d, _) => ((LiveThroughputGraph)d).Redraw()));

    /// <inheritdoc cref="AxisTickCountProperty"/>
    public int AxisTickCount
    {
        get => (int)GetValue(AxisTickCountProperty);
        set => SetValue(AxisTickCountProperty, value);
    }

    private static double HighestOf(IReadOnlyList<RateSample>? samples)
    {
        var highest = 0d;
        if (samples is not null)
        {
            foreach (var sample in samples)
            {
                // A missing value counts as 0, so a window of nothing but gaps yields 0.
                highest = Math.Max(highest, Math.Max(sample.DownMbps ?? 0, sample.UpMbps ?? 0));
            }
        }
        return highest;
    }

    private void Redraw()
    {
        var w = Plot.ActualWidth;
        var h = Plot.ActualHeight;
        var samples = Samples;
        // The axis is updated before the size check, so its state still follows the samples while
        // the plot has no usable size.
        var scale = _axis.Update(HighestOf(samples), DateTimeOffset.UtcNow);

        // A zero-sized first measure is normal; the next size change draws again.
        if (w <= 1 || h <= 1)
        {
            return;
        }

        // At least two ticks are asked for whatever the property holds, so zero or a negative
        // count still draws an axis.
        var ticks = Math.Max(2, AxisTickCount);
        // The axis labels and grid lines are rebuilt only when scale, size, tick count or layout
        // differ from the last build.
        if (_axisBuiltFor != (scale, w, h, ticks, CompactAxis))
        {
            AxisDrawing.Rebuild(AxisLabels, GridLines, GraphAxis.ScaleFor(scale, ticks), w, h, CompactAxis);
            _axisBuiltFor = (scale, w, h, ticks, CompactAxis);
        }

        var count = samples?.Count ?? 0;
        // Offset is zero for a full window and 240 for an empty or null one, in which case no
        // points are drawn.
        var offset = Capacity - count;
        UpdateSeries(_downloadRuns, DownloadBrush, samples, offset, w, h, scale, s => s.DownMbps);
        UpdateSeries(_uploadRuns, UploadBrush, samples, offset, w, h, scale, s => s.UpMbps);
    }

    /// <summary>
    /// Lays one series out as polylines from the pool, starting a new run after every
    /// sample without a value, and hides the runs left over.
    /// </summary>
    private void UpdateSeries(List<Polyline> pool, Brush brush, IReadOnlyList<RateSample>? samples,
        int offset, double width, double height, double scale, Func<RateSample, double?> select)
    {
        var used = 0;
        Polyline? current = null;
        for (var i = 0; samples is not null && i < samples.Count; i++)
        {
            // A missing value ends the current run, so the next valued sample starts a fresh
            // polyline instead of joining across the gap.
            if (select(samples[i]) is not { } value)
            {
                current = null;
                continue;
            }

            // Slot i of a full window lands at i / 239 of the width: slot 0 at the left edge, slot
            // 239 at the right edge. A shorter window is shifted right by offset, so with 100
            // samples the first one sits in slot 140.
            var x = (offset + i) / (Capacity - 1d) * width;
            // Values are clamped to the scale and mapped into height minus 2, leaving a pixel
            // inside the top and bottom. With height 101 and value equal to scale, y is 1; with
            // value 0, y is 100.
            var y = height - Math.Clamp(value / scale, 0, 1) * (height - 2) - 1;
            if (current is null)
            {
                // The pool grows only when every existing polyline is already used this pass; a
                // new one is added to the plot canvas once and reused on later redraws.
                if (used == pool.Count)
                {
                    var polyline = new Polyline
                    {
                        Stroke = brush,
                        StrokeThickness = 1.5,
                        StrokeLineJoin = PenLineJoin.Round,
                    };
                    pool.Add(polyline);
                    Plot.Children.Add(polyline);
                }
                current = pool[used++];
                current.Visibility = Visibility.Visible;
                // Points are cleared here because a reused polyline still holds last redraw's
                // points.
                current.Points.Clear();
            }
            current.Points.Add(new Windows.Foundation.Point(x, y));
        }

        // Runs beyond the ones used this pass are hidden rather than removed, so a later redraw
        // with more gaps can show them again.
        for (var i = used; i < pool.Count; i++)
        {
            pool[i].Visibility = Visibility.Collapsed;
        }
    }
}
