/*
 * Draws a throughput history chart in a WinUI user control and turns pointer and key input on it
 * into time-range selections. Set stores the buckets, health points, hourly rows, outages and
 * reference clock, then Redraw rebuilds the axis, ticks, gap bands, series lines and, when the
 * strip is on, outage markers and health cells from that stored state. SizeChanged reruns Redraw,
 * because every shape is placed in absolute pixels taken from the plot's measured size. Hover and
 * drag handlers read the same stored buckets and plot width to map an x position to a slot or a
 * time range. Overlay shapes are built once in the constructor and only repositioned afterwards,
 * and a committed range kept in _selection is redrawn on each layout change.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using DaldaDor.Monitor;
using DaldaDor.Presentation;
using Windows.Foundation;
using Windows.System;

namespace DaldaDor.App.Controls;

// The graph card: axis gutter, plot, gap bands, outage markers and the
// optional health strip. Pointer hover draws the slot's download/upload
// peak dots, the plot cursor line, and a tooltip with the slot time, peaks,
// the slot's health status string and any outage. Left-drag selects a range
// (committed on release) which is outlined while held and reported through
// RangeSelected; double-click/Esc clears it.
public sealed partial class HistoryChart : UserControl
{
    /// <summary>
    /// Looked up in the application resources on every read rather than cached, so each access goes
    /// back to the resource dictionary.
    /// </summary>
    private static Brush DownloadBrush => (Brush)Application.Current.Resources["SCDownloadBrush"]!;
    private static Brush UploadBrush => (Brush)Application.Current.Resources["SCUploadBrush"]!;
    /// <summary>
    /// A grey at alpha 38 of 255, created once and shared by every gap rectangle the chart draws.
    /// </summary>
    private static readonly Brush GapBrush =
        new SolidColorBrush(Windows.UI.Color.FromArgb(38, 128, 128, 128));

    /// <summary>
    /// Pixels of horizontal travel from the press point before a press becomes a drag; pressing at
    /// x=100 and moving to 103 stays a click, while moving to 104 starts a selection.
    /// </summary>
    private const double DragThreshold = 4d;
    private const double LightOpacity = 0.38;

    private IReadOnlyList<ChartBucket>? _buckets;
    private IReadOnlyList<HealthPoint>? _health;
    /// <summary>
    /// Used until the first Set call supplies the real probe interval.
    /// </summary>
    private int _probeIntervalSeconds = 60;
    private bool _showStrip;
    private DateTimeOffset _now = DateTimeOffset.UtcNow;
    private MonitorHistoryRange _range;
    private IReadOnlyList<HourRow>? _hours;
    private IReadOnlyList<OutageRecord>? _outages;
    /// <summary>
    /// Redraw captures the scale and plot height here so PlaceDot positions hover dots with the
    /// same vertical mapping as the drawn series.
    /// </summary>
    private double _scaleMbps = 1d;
    private double _plotHeight;
    /// <summary>
    /// -1 means no hovered slot; ShowHover skips all work while the pointer stays in the same slot,
    /// and HideHover resets this so the next move rebuilds the tooltip.
    /// </summary>
    private int _hoverSlot = -1;
    private bool _dragging;
    /// <summary>
    /// Latches to true once the drag crosses DragThreshold and stays true until the next press.
    /// </summary>
    private bool _dragMoved;
    /// <summary>
    /// Both drag positions are in Plot coordinates, clamped to the plot width by PlotX.
    /// </summary>
    private double _dragStartX;
    private double _dragX;
    public HistoryChart()
    {
        InitializeComponent();
        SizeChanged += (_, _) => Redraw();
        BuildOverlay();
        Host.PointerMoved += OnHostPointerMoved;
        Host.PointerPressed += OnHostPointerPressed;
        Host.PointerReleased += OnHostPointerReleased;
        // A cancelled pointer reverts to the committed selection without raising any event.
        Host.PointerCanceled += (_, _) => EndDrag(commit: false);
        // Hover is kept while dragging, because the captured pointer keeps the drag running
        // outside the control.
        Host.PointerExited += (_, _) => { if (!_dragging) HideHover(); };
        Host.DoubleTapped += (_, _) => ClearSelection(notify: true);
        // KeyDown needs focus; a press inside the chart calls Focus, so Esc works once the user
        // has clicked the chart.
        KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Escape)
            {
                ClearSelection(notify: true);
            }
        };
    }

    public event EventHandler<ChartRange>? RangeSelected;

    public event EventHandler? SelectionCleared;

    /// <summary>
    /// The public overload clears without raising SelectionCleared.
    /// </summary>
    public void ClearSelection() => ClearSelection(notify: false);

    /// <summary>
    /// Bounds are reordered, so Select(200, 100) stores 100 to 200, and RangeSelected is raised on
    /// every call, even when both bounds are equal.
    /// </summary>
    public void Select(long from, long to)
    {
        _selection = new ChartRange(Math.Min(from, to), Math.Max(from, to));
        DrawSelection();
        RangeSelected?.Invoke(this, _selection.Value);
    }

    private void ClearSelection(bool notify)
    {
        // An in-progress drag counts as a selection, so Esc or a double-tap during a drag also
        // raises SelectionCleared.
        var wasSelected = _selection is not null || _dragging;
        _selection = null;
        _dragging = false;
        DrawSelection();
        if (notify && wasSelected)
        {
            SelectionCleared?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Seven-pixel dots; PlaceDot subtracts half the size so each dot is centred on its value.
    /// </summary>
    private readonly Ellipse _downDot = new() { Width = 7, Height = 7, Visibility = Visibility.Collapsed };
    private readonly Ellipse _upDot = new() { Width = 7, Height = 7, Visibility = Visibility.Collapsed };
    private readonly Rectangle _selectionRect = new() { Visibility = Visibility.Collapsed };
    private readonly Line _cursorLine = new()
    {
        StrokeThickness = 1,
        StrokeDashArray = [3, 3],
        Visibility = Visibility.Collapsed,
    };
    private readonly Border _tip = new()
    {
        Visibility = Visibility.Collapsed,
        Padding = new Thickness(8, 6, 8, 6),
        CornerRadius = new CornerRadius(6),
        BorderThickness = new Thickness(1),
    };
    /// <summary>
    /// Holds the time, download, upload, health and outage lines, in that order; the fifth is
    /// collapsed when the slot has no outage.
    /// </summary>
    private readonly TextBlock[] _tipLines = [new(), new(), new(), new(), new()];

    private void BuildOverlay()
    {
        _cursorLine.Stroke = (Brush)Application.Current.Resources["SCMutedBrush"]!;
        _downDot.Fill = DownloadBrush;
        _upDot.Fill = UploadBrush;
        var navy = (Windows.UI.Color)Application.Current.Resources["SCNavyColor"]!;
        // The selection uses the navy resource colour at alpha 48 for the fill and 128 for the
        // outline.
        _selectionRect.Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(48, navy.R, navy.G, navy.B));
        _selectionRect.Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(128, navy.R, navy.G, navy.B));
        _selectionRect.StrokeThickness = 1;
        // With a fixed tooltip width, the DownOnly Viewbox shrinks long single-line text to fit
        // but never enlarges short text.
        _tip.Width = 280;
        _tip.Background = (Brush)Application.Current.Resources["SCSurfaceBrush"]!;
        _tip.BorderBrush = (Brush)Application.Current.Resources["SCLineBrush"]!;
        var stack = new StackPanel { Spacing = 1 };
        foreach (var line in _tipLines)
        {
            line.FontSize = 11;
            line.TextWrapping = TextWrapping.NoWrap;
            line.TextTrimming = TextTrimming.None;
            line.Foreground = (Brush)Application.Current.Resources["SCInkBrush"]!;
            stack.Children.Add(line);
        }
        _tip.Child = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = stack,
        };
        // The order of insertion sets stacking: the selection rectangle sits behind the cursor,
        // the dots and the tooltip on top.
        Overlay.Children.Add(_selectionRect);
        Overlay.Children.Add(_cursorLine);
        Overlay.Children.Add(_downDot);
        Overlay.Children.Add(_upDot);
        Overlay.Children.Add(_tip);
    }

    /// <summary>
    /// At least two buckets are required before any slot or range mapping is attempted, along with
    /// a measured plot.
    /// </summary>
    private bool HasAxis => _buckets is { Count: >= 2 } && Plot.ActualWidth > 1;

    /// <summary>
    /// Clamps the pointer into the plot; Math.Max(1, ...) keeps the upper bound valid before
    /// layout, and a pointer 20 px left of the plot maps to 0.
    /// </summary>
    private double PlotX(PointerRoutedEventArgs e) =>
        Math.Clamp(e.GetCurrentPoint(Plot).Position.X, 0, Math.Max(1, Plot.ActualWidth));

    /// <summary>
    /// Only the vertical bounds are checked, because PlotX already clamps the horizontal position.
    /// </summary>
    private bool InsideChart(PointerRoutedEventArgs e)
    {
        var y = e.GetCurrentPoint(ChartArea).Position.Y;
        return y >= 0 && y <= ChartArea.ActualHeight;
    }

    private void OnHostPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!HasAxis || !InsideChart(e)
            || !e.GetCurrentPoint(Host).Properties.IsLeftButtonPressed)
        {
            return;
        }
        Focus(FocusState.Pointer);
        // Pointer capture keeps move and release events coming to Host when the pointer leaves it
        // mid-drag.
        Host.CapturePointer(e.Pointer);
        _dragging = true;
        _dragMoved = false;
        // Both ends start at the press point, so a release without movement produces a zero-width
        // drag.
        _dragStartX = _dragX = PlotX(e);
    }

    private void OnHostPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!HasAxis)
        {
            return;
        }
        var x = PlotX(e);
        if (_dragging)
        {
            _dragX = x;
            // The |= latch keeps a drag active even if the pointer later returns within the
            // threshold of its start.
            _dragMoved |= Math.Abs(x - _dragStartX) >= DragThreshold;
            if (_dragMoved)
            {
                // A selection drag replaces hover affordances.
                HideHover();
                DrawSelection();
            }
        }
        else if (!InsideChart(e))
        {
            HideHover();
        }
        else
        {
            ShowHover(x);
        }
    }

    private void OnHostPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }
        // The release position is read again because it can differ from the last move event.
        _dragX = PlotX(e);
        EndDrag(commit: true);
    }

    // Commits an active drag, or reverts it to the committed selection.
    private void EndDrag(bool commit)
    {
        if (!_dragging)
        {
            return;
        }
        _dragging = false;
        Host.ReleasePointerCaptures();
        if (!commit)
        {
            DrawSelection();
            return;
        }
        if (!_dragMoved)
        {
            // A click without travel clears.
            ClearSelection(notify: true);
            return;
        }
        // HistoryHit.Selection maps the two pixel edges to a time range; it is kept only when its
        // end is strictly after its start, and anything else clears the selection with
        // notification.
        if (_buckets is not null
            && HistoryHit.Selection(_dragStartX, _dragX, Plot.ActualWidth, _buckets)
                is { } range && range.Item2 > range.Item1)
        {
            _selection = new ChartRange(range.Item1, range.Item2);
            DrawSelection();
            RangeSelected?.Invoke(this, _selection.Value);
            return;
        }
        ClearSelection(notify: true);
    }

    private void HideHover()
    {
        _hoverSlot = -1;
        _cursorLine.Visibility = Visibility.Collapsed;
        _downDot.Visibility = Visibility.Collapsed;
        _upDot.Visibility = Visibility.Collapsed;
        _tip.Visibility = Visibility.Collapsed;
    }

    private void ShowHover(double x)
    {
        if (_buckets is not { Count: >= 2 })
        {
            return;
        }
        // The slot comes from the plot width and bucket count; an unchanged slot returns early so
        // the tooltip is not rebuilt on every pixel.
        var slot = HistoryHit.SlotAt(x, Plot.ActualWidth, _buckets.Count);
        if (slot == _hoverSlot)
        {
            return;
        }
        // Every piece of stored state plus the local time zone goes to Describe; a null result
        // hides the hover, and _hoverSlot is assigned only after it succeeds, so the next move
        // retries.
        var info = HistoryCursor.Describe(
            new CursorInput(_range, _buckets, _health, _probeIntervalSeconds,
                _hours, _outages, _now, TimeZoneInfo.Local), slot);
        if (info is null)
        {
            HideHover();
            return;
        }
        _hoverSlot = slot;

        var width = Plot.ActualWidth;
        var cursorX = HistoryChartMath.X(slot, _buckets.Count, width);
        _cursorLine.X1 = _cursorLine.X2 = cursorX;
        _cursorLine.Y1 = 0;
        _cursorLine.Y2 = ChartArea.ActualHeight;
        _cursorLine.Visibility = Visibility.Visible;

        PlaceDot(_downDot, cursorX, info.DownPeakMbps);
        PlaceDot(_upDot, cursorX, info.UpPeakMbps);

        _tipLines[0].Text = info.Time;
        _tipLines[1].Text = info.Download;
        _tipLines[2].Text = info.Upload;
        _tipLines[3].Text = "Health: " + info.Health;
        _tipLines[4].Text = info.Outage is { } outage ? "Outage: " + outage : string.Empty;
        _tipLines[4].Visibility = info.Outage is null ? Visibility.Collapsed : Visibility.Visible;
        _tip.Visibility = Visibility.Visible;
        // Measuring with unbounded space gives the tooltip's desired width before it is placed.
        _tip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var tipWidth = _tip.DesiredSize.Width;
        // The tooltip flips left when it would overflow: with width 600, cursorX 400 and tipWidth
        // 280, 400+12+280=692 exceeds 600, so left becomes 400-12-280=108; Math.Max keeps it from
        // going past the left edge.
        var left = cursorX + 12 + tipWidth > width ? cursorX - 12 - tipWidth : cursorX + 12;
        Canvas.SetLeft(_tip, Math.Max(0, left));
        Canvas.SetTop(_tip, 4);
    }

    private void PlaceDot(Ellipse dot, double x, double? mbps)
    {
        // A missing peak value hides that dot instead of placing it.
        if (mbps is not { } value)
        {
            dot.Visibility = Visibility.Collapsed;
            return;
        }
        Canvas.SetLeft(dot, x - dot.Width / 2);
        Canvas.SetTop(dot, HistoryChartMath.Y(value, _scaleMbps, _plotHeight) - dot.Height / 2);
        dot.Visibility = Visibility.Visible;
    }

    private void DrawSelection()
    {
        double? left = null;
        double? right = null;
        // The drag preview uses raw pixel positions, while a committed range is mapped back from
        // its time bounds through HistoryHit.XAt, so it follows resizes and data changes.
        if (_dragging && _dragMoved)
        {
            left = Math.Min(_dragStartX, _dragX);
            right = Math.Max(_dragStartX, _dragX);
        }
        else if (_selection is { } range && _buckets is { Count: >= 2 } && Plot.ActualWidth > 1)
        {
            // Range ends outside the plotted span are clipped to the plot edges.
            left = Math.Clamp(HistoryHit.XAt(range.From, Plot.ActualWidth, _buckets), 0, Plot.ActualWidth);
            right = Math.Clamp(HistoryHit.XAt(range.To, Plot.ActualWidth, _buckets), 0, Plot.ActualWidth);
        }
        // Nothing is shown when there is no range or it is narrower than one pixel.
        if (left is null || right is null || right.Value - left.Value < 1)
        {
            _selectionRect.Visibility = Visibility.Collapsed;
            return;
        }
        Canvas.SetLeft(_selectionRect, left.Value);
        Canvas.SetTop(_selectionRect, 0);
        _selectionRect.Width = right.Value - left.Value;
        _selectionRect.Height = ChartArea.ActualHeight;
        _selectionRect.Visibility = Visibility.Visible;
    }

    // Outage markers over the graph plot: a short status-colored segment near
    // the axis baseline per outage, its left edge at the slot of its start.
    // Clicking a marker selects the outage's exact time range.
    private void DrawMarkers(
        System.Collections.Generic.IReadOnlyList<ChartBucket> buckets,
        double width,
        double height)
    {
        Markers.Children.Clear();
        if (_outages is null || width <= 1)
        {
            return;
        }
        // The baseline is the plot's bottom edge; the 5 px segments sit at height minus 6, one
        // pixel above it.
        var baseline = height;
        foreach (var marker in OutageMarkers.Build(_outages, buckets, _now))
        {
            // An unrecognised outage kind is drawn as Poor.
            var status = HistoryNames.Parse(marker.Outage.Kind) ?? HealthStatus.Poor;
            var segment = new Rectangle
            {
                Width = Math.Max(6, marker.WidthFraction * width),
                Height = 5,
                Fill = BrushFor(status),
                RadiusX = 2, RadiusY = 2,
            };
            Canvas.SetLeft(segment,
                Math.Clamp(marker.Fraction * width, 0, Math.Max(0, width - segment.Width)));
            Canvas.SetTop(segment, baseline - 6);
            // The bounds are copied into locals so each Tapped handler captures its own outage's
            // range.
            var from = marker.Start;
            var to = marker.End;
            // Handling PointerPressed keeps Host's handler from starting a drag when a marker is
            // pressed.
            segment.PointerPressed += (_, e) => e.Handled = true;
            segment.Tapped += (_, e) =>
            {
                e.Handled = true;
                Select(from, to);
            };
            Markers.Children.Add(segment);
        }
    }

    /// <summary>
    /// The committed range, in the same units that HistoryHit.Selection returns and Select
    /// receives; null when nothing is selected.
    /// </summary>
    private ChartRange? _selection;

    public void Set(
        IReadOnlyList<ChartBucket> buckets,
        IReadOnlyList<HealthPoint> health,
        int probeIntervalSeconds,
        bool showStrip,
        // The instant the bucket ages were computed against — the same clock
        // the caller used to build the buckets, so redraws agree with them.
        DateTimeOffset now,
        MonitorHistoryRange range = MonitorHistoryRange.Hour,
        IReadOnlyList<HourRow>? hours = null,
        IReadOnlyList<OutageRecord>? outages = null)
    {
        // Set leaves _selection untouched, so an existing selection is redrawn against the new
        // buckets.
        _range = range;
        _hours = hours;
        _outages = outages;
        _buckets = buckets;
        _health = health;
        _probeIntervalSeconds = probeIntervalSeconds;
        _showStrip = showStrip;
        _now = now;
        Redraw();
    }

    private void Redraw()
    {
        // Only the plot and strip children are rebuilt; the overlay shapes live in Overlay and
        // survive every redraw.
        Plot.Children.Clear();
        Strip.Children.Clear();
        Strip.Visibility = _showStrip ? Visibility.Visible : Visibility.Collapsed;
        var buckets = _buckets;
        var scale = HistoryChartMath.ScaleFor(buckets);
        // Cached for PlaceDot so hover dots match this redraw's scale.
        _scaleMbps = scale;
        _plotHeight = Plot.ActualHeight;
        // Hover is hidden and _hoverSlot reset, so the next pointer move rebuilds the tooltip
        // against the new layout.
        HideHover();
        var zone = TimeZoneInfo.Local;
        StartLabel.Text = buckets is { Count: > 0 }
            ? MonitorHistoryFormatting.RangeStartText(_range, buckets[0].T, _now, zone)
            : string.Empty;
        var plotWidth = Plot.ActualWidth;
        var plotHeight = Plot.ActualHeight;
        // Axis labels and grid lines are rebuilt even when there is no data, so they always
        // reflect the current scale and size.
        AxisDrawing.Rebuild(AxisLabels, GridLines,
            GraphAxis.ScaleFor(scale, 5),
            plotWidth, plotHeight, compact: false);
        DrawTicks(buckets, zone, plotWidth);
        // Cleared here because DrawMarkers runs only when the strip is shown; otherwise markers
        // from an earlier redraw would remain.
        Markers.Children.Clear();
        // The selection is redrawn before the early return so it tracks the new size even when the
        // plot is empty.
        DrawSelection();
        if (buckets is null || buckets.Count == 0 || plotWidth <= 1 || plotHeight <= 1)
        {
            return;
        }

        foreach (var band in HistoryChartMath.GapBands(buckets, plotWidth))
        {
            var rect = new Rectangle
            {
                Width = band.Width,
                Height = plotHeight,
                Fill = GapBrush,
            };
            Canvas.SetLeft(rect, band.X);
            Plot.Children.Add(rect);
        }
        // The two average series are added first, so the peak lines added later render on top of
        // them.
        DrawSeries(buckets, ChartSeries.Download, ChartValue.Average, plotWidth, plotHeight, scale, DownloadBrush);
        DrawSeries(buckets, ChartSeries.Upload, ChartValue.Average, plotWidth, plotHeight, scale, UploadBrush);
        DrawSeries(buckets, ChartSeries.Download, ChartValue.Peak, plotWidth, plotHeight, scale, DownloadBrush);
        DrawSeries(buckets, ChartSeries.Upload, ChartValue.Peak, plotWidth, plotHeight, scale, UploadBrush);
        if (_showStrip)
        {
            DrawMarkers(buckets, plotWidth, plotHeight);
        }
        if (_showStrip)
        {
            DrawStripCells(buckets, plotWidth);
        }
    }

    // Time ticks under the plot, from MonitorHistoryFormatting.TimeTicks;
    // hidden when there are none.
    private void DrawTicks(IReadOnlyList<ChartBucket>? buckets, TimeZoneInfo zone, double width)
    {
        TimeTicks.Children.Clear();
        // No ticks are produced when there are no buckets or the plot has not been measured.
        var ticks = buckets is not null && width > 1
            ? MonitorHistoryFormatting.TimeTicks(_range, buckets, zone)
            : [];
        TimeTicks.Visibility = ticks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var tick in ticks)
        {
            var label = new TextBlock
            {
                Text = tick.Label,
                FontSize = 10,
                Foreground = (Brush)Application.Current.Resources["SCMutedBrush"]!,
            };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Each label is centred on its tick position and clamped at the left edge only.
            Canvas.SetLeft(label, Math.Max(0, tick.Fraction * width - label.DesiredSize.Width / 2));
            TimeTicks.Children.Add(label);
        }
    }

    // Health strip: one status-colored cell per strip slot, spans from the
    // hourly rows or the loaded probes.
    private void DrawStripCells(IReadOnlyList<ChartBucket> buckets, double width)
    {
        if (buckets.Count < 2 || width <= 1)
        {
            return;
        }
        // Hourly ranges build health spans from the hourly rows and outages relative to the stored
        // clock; other ranges use the raw probe points and the probe interval.
        var spans = MonitorHistoryRanges.IsHourly(_range)
            ? HistoryChartMath.HealthSpansFromHours(buckets, _hours, _outages,
                _now.ToUnixTimeSeconds())
            : HistoryChartMath.HealthSpansFromPoints(_health, _probeIntervalSeconds);
        var count = HistoryChartMath.StripCellCount(_range);
        var cells = HistoryChartMath.StripCells(
            spans, buckets[0].T, buckets[^1].T, count);
        // Cells leave 2 px gaps; with width 600 and 60 cells, (600 - 118) / 60 gives about 8.03 px
        // per cell, and the width never drops below 1.
        var cellWidth = Math.Max(1, (width - 2 * (count - 1)) / count);
        var fallback = (Brush)Application.Current.Resources["SCLineBrush"]!;
        for (var i = 0; i < cells.Count; i++)
        {
            var cell = new Rectangle
            {
                Width = cellWidth,
                Height = Strip.Height,
                Fill = cells[i] is { } status ? BrushFor(status) : fallback,
                RadiusX = 2, RadiusY = 2,
            };
            // Each step of cellWidth + 2 matches the gap subtracted when computing the cell width.
            Canvas.SetLeft(cell, i * (cellWidth + 2));
            Strip.Children.Add(cell);
        }
    }

    private void DrawSeries(
        IReadOnlyList<ChartBucket> buckets,
        ChartSeries series,
        ChartValue value,
        double width,
        double height,
        double scale,
        Brush brush)
    {
        // Average lines draw light; peaks strong.
        var light = value == ChartValue.Average;
        foreach (var segment in HistoryChartMath.Segments(buckets, series, width, height, scale, value))
        {
            // A one-point segment is drawn as a 2x2 square, since a polyline needs two points to
            // show a line.
            if (segment.Count == 1)
            {
                var dot = new Rectangle { Width = 2, Height = 2, Fill = brush, Opacity = light ? LightOpacity : 1 };
                Canvas.SetLeft(dot, segment[0].X - dot.Width / 2);
                Canvas.SetTop(dot, segment[0].Y - dot.Height / 2);
                Plot.Children.Add(dot);
                continue;
            }
            var polyline = new Polyline
            {
                Stroke = brush,
                StrokeThickness = light ? 1d : 1.5,
                StrokeLineJoin = PenLineJoin.Round,
                Opacity = light ? LightOpacity : 1,
            };
            foreach (var point in segment)
            {
                polyline.Points.Add(new Point(point.X, point.Y));
            }
            Plot.Children.Add(polyline);
        }
    }

    private static Brush BrushFor(HealthStatus status)
    {
        var resources = Application.Current.Resources;
        // Green and amber map to their brushes; every other colour falls through to the red brush.
        return (Brush)resources[MonitorHistoryFormatting.ColourFor(status) switch
        {
            StatusColour.Green => "SCGreenBrush",
            StatusColour.Amber => "SCOrangeBrush",
            _ => "SCRedBrush",
        }]!;
    }
}
