/*
 * Turns byte-rate history buckets and health records into chart geometry: Mbps values, an axis
 * scale, polyline segments, shaded gap bands, colored health strips and fixed-count strip cells.
 * Buckets are spread evenly across the width, with the first at x = 0 and the last at x = width,
 * and Segments and GapBands both use that spread so lines and bands line up. Health comes either
 * from per-probe points or from hourly rows combined with outage records through HourlySlotStatus.
 * Either source can become HealthSpan lists, which StripCells folds into the cell count from
 * StripCellCount.
 */
namespace DaldaDor.Presentation;
/// <summary>
/// A position in pixel space, with Y growing downward as produced by Y.
/// </summary>
public readonly record struct ChartPoint(double X, double Y);
/// <summary>
/// A horizontal pixel range, starting at X and spanning Width, used for shading gap runs.
/// </summary>
public readonly record struct ChartBand(double X, double Width);
public readonly record struct HealthSegment(
    double X,
    double Width,
    DaldaDor.Monitor.HealthStatus Status);

/// <summary>
/// A status over the half-open time range [Start, End), in the same seconds units as bucket T.
/// </summary>
public readonly record struct HealthSpan(long Start, long End, DaldaDor.Monitor.HealthStatus Status);

public static class HistoryChartMath
{
    /// <summary>
    /// Converts bytes per second to megabits per second by multiplying by 8 bits and dividing by
    /// 1e6, so 1,250,000 B/s gives 10 Mbps.
    /// </summary>
    public static double ToMbps(long bytesPerSecond)
    {
        return bytesPerSecond * 8d / 1e6;
    }

    /// <summary>
    /// Returns the largest download or upload average among non-gap buckets, or 0 for null, empty
    /// or all-gap input.
    /// </summary>
    public static double DataMaxMbps(
        IReadOnlyList<DaldaDor.Monitor.ChartBucket>? buckets)
    {
        double max = 0;
        if (buckets is not null)
            foreach (var bk in buckets)
                if (!bk.IsGap)
                    max = Math.Max(max, Math.Max(ToMbps(bk.DAvg),
                        ToMbps(bk.UAvg)));
        return max;
    }

    /// <summary>
    /// Same as DataMaxMbps but over the per-bucket maxima, so the result is never below DataMaxMbps
    /// for the same buckets.
    /// </summary>
    public static double PeakMaxMbps(
        IReadOnlyList<DaldaDor.Monitor.ChartBucket>? buckets)
    {
        double max = 0;
        if (buckets is not null)
            foreach (var bk in buckets)
                if (!bk.IsGap)
                    max = Math.Max(max, Math.Max(ToMbps(bk.DMax),
                        ToMbps(bk.UMax)));
        return max;
    }

    /// <summary>
    /// Sizes the axis from peaks rather than averages, so the peak lines also fit under it.
    /// </summary>
    public static double ScaleFor(
        IReadOnlyList<DaldaDor.Monitor.ChartBucket>? buckets)
    {
        return GraphAxis.NiceMax(PeakMaxMbps(buckets), minAxisMbps: GraphAxis.MinAxisMbps);
    }

    /// <summary>
    /// Spreads indices linearly, so index 2 of 5 over width 400 gives 2 / 4 * 400 = 200; a single
    /// bucket is centered.
    /// </summary>
    public static double X(int index, int count, double width)
    {
        return count > 1
            ? (double) index / (count - 1) * width
            : width / 2;
    }

    /// <summary>
    /// Maps the value as a fraction of scale, clamped to 0..1, into height - 2 pixels with a
    /// 1-pixel margin at each end; with height 100, 0 gives 99, half scale gives 50, and anything
    /// at or above scale gives 1.
    /// </summary>
    public static double Y(double valueMbps, double scaleMbps, double height)
    {
        return height
            - Math.Clamp(valueMbps / scaleMbps, 0, 1) * (height - 2)
            - 1;
    }

    /// <summary>
    /// Builds one polyline per run of consecutive non-gap buckets, so no line is drawn across
    /// missing data.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<ChartPoint>> Segments(
        IReadOnlyList<DaldaDor.Monitor.ChartBucket> buckets,
        ChartSeries series, double width, double height, double scaleMbps,
        ChartValue value = ChartValue.Average)
    {
        List<IReadOnlyList<ChartPoint>> segments = [];

        // The scaleMbps check keeps Y from dividing by zero or flipping the chart.
        if (buckets is null
            || buckets.Count == 0
            || width <= 0
            || height <= 0
            || scaleMbps <= 0)
            return segments;

        List<ChartPoint>? current = null;

        for (int i = 0; i < buckets.Count; i++)
        {
            var bk = buckets[i];

            // Dropping the current run makes the next non-gap bucket start a new polyline.
            if (bk.IsGap)
            {
                current = null;
                continue;
            }

            long raw = series == ChartSeries.Download
                ? (value == ChartValue.Peak ? bk.DMax : bk.DAvg)
                : (value == ChartValue.Peak ? bk.UMax : bk.UAvg);

            double valueMbps = ToMbps(raw);

            if (current is null)
            {
                // The list is added before any point is appended, and later points reach it
                // through the shared reference.
                current = [];
                segments.Add(current);
            }

            current.Add(new ChartPoint(
                X(i, buckets.Count, width),
                Y(valueMbps, scaleMbps, height)));
        }

        return segments;
    }

    /// <summary>
    /// Produces one shaded band for each run of consecutive gap buckets.
    /// </summary>
    public static IReadOnlyList<ChartBand> GapBands(
        IReadOnlyList<DaldaDor.Monitor.ChartBucket> buckets, double width)
    {
        List<ChartBand> bands = [];

        if (buckets is null || buckets.Count == 0 || width <= 0)
            return bands;

        int n = buckets.Count;
        // Slot width is the distance between adjacent bucket positions, so n = 5 over 400 gives
        // 100.
        double slotWidth = n <= 1 ? width : width / (n - 1);

        int i = 0;
        while (i < n)
        {
            if (!buckets[i].IsGap)
            {
                i++;
                continue;
            }

            int start = i;
            while (i < n && buckets[i].IsGap)
                i++;

            // A band starts at its first gap's x and extends one slot per gap bucket, clipped to
            // width; with n = 5 and width 400, gaps at indices 3 and 4 give left 300 and right
            // min(400, 500), a band 100 wide.
            double left = n <= 1 ? 0 : X(start, n, width);
            double right = Math.Min(width, left
                + (i - start) * slotWidth);

            // A lone gap at the last index sits at x = width and clips to zero width, so it
            // produces no band.
            if (right > left)
                bands.Add(new ChartBand(left, right - left));
        }

        return bands;
    }

    /// <summary>
    /// Returns the status of the hour [slotStart, slotStart + 3600), or null when there is no row
    /// or its Hm is not positive, which leaves the slot uncolored; otherwise it starts from Good.
    /// </summary>
    public static DaldaDor.Monitor.HealthStatus? HourlySlotStatus(long slotStart,
        DaldaDor.Monitor.HourRow? row,
        IReadOnlyList<DaldaDor.Monitor.OutageRecord>? outages, long nowSeconds)
    {
        if (row is null || row.Hm <= 0) return null;

        var status = DaldaDor.Monitor.HealthStatus.Good;
        long slotEnd = slotStart + 3600;

        foreach (var o in outages ?? [])
        {
            // An outage with no End is treated as still running at nowSeconds.
            var end = o.End ?? nowSeconds;
            // Skips outages outside the half-open slot, so one that ends exactly at slotStart does
            // not count, and also skips those that end before they start.
            if (o.Start >= slotEnd || end <= slotStart || end < o.Start)
                continue;
            var parsed = DaldaDor.Monitor.HistoryNames
                .Parse(o.Kind);
            // Only Poor, InternetDown or Offline outages can raise the status, and only to a worse
            // value, relying on enum order.
            if (parsed is DaldaDor.Monitor.HealthStatus.Poor
                or DaldaDor.Monitor.HealthStatus.InternetDown
                or DaldaDor.Monitor.HealthStatus.Offline
                && parsed > status)
                status = parsed.Value;
        }

        return status;
    }

    /// <summary>
    /// Slot i spans from bucket i to bucket i + 1, so the last bucket only closes the final slot
    /// and count - 1 slots of equal width fill the strip.
    /// </summary>
    public static IReadOnlyList<HealthSegment> HourlyStrip(
        IReadOnlyList<DaldaDor.Monitor.ChartBucket>? buckets,
        IReadOnlyList<DaldaDor.Monitor.HourRow>? hours,
        IReadOnlyList<DaldaDor.Monitor.OutageRecord>? outages,
        long nowSeconds, double width)
    {
        List<HealthSegment> segments = [];

        if (buckets is null
            || buckets.Count < 2
            || hours is null
            || width <= 0)
            return segments;

        var byT = new Dictionary<long, DaldaDor.Monitor.HourRow>();
        // A later row with the same T replaces an earlier one.
        foreach (var h in hours)
            byT[h.T] = h;

        double slot = width / (buckets.Count - 1);

        for (int i = 0; i < buckets.Count - 1; i++)
        {
            byT.TryGetValue(buckets[i].T, out var row);

            // A slot with no status is skipped, and the hole it leaves stops the next slot from
            // merging across it.
            if (HourlySlotStatus(buckets[i].T, row, outages, nowSeconds) is not { } status)
                continue;

            double x = i * slot;
            // Merges into the previous segment only when the status matches and its right edge
            // meets x within 0.001, which absorbs floating-point drift.
            if (segments.Count > 0
                && segments[^1].Status == status
                && Math.Abs(segments[^1].X + segments[^1].Width - x) < 0.001)
            {
                var prev = segments[^1];
                segments[^1] = prev with
                {
                    Width = prev.Width + slot
                };
            }
            else
            {
                segments.Add(new HealthSegment(x, slot, status));
            }
        }

        return segments;
    }

    /// <summary>
    /// Draws per-probe health points as time-proportional segments between the first and last
    /// bucket times.
    /// </summary>
    public static IReadOnlyList<HealthSegment> HealthStrip(
        IReadOnlyList<DaldaDor.Monitor.HealthPoint>? points,
        IReadOnlyList<DaldaDor.Monitor.ChartBucket>? buckets,
        int probeIntervalSeconds, double width)
    {
        List<HealthSegment> segments = [];

        if (points is null || points.Count == 0
            || buckets is null || buckets.Count < 2
            || width <= 0 || probeIntervalSeconds <= 0)
            return segments;

        long startT = buckets[0].T;
        long lastT = buckets[^1].T;
        // The bucket interval comes from the first two buckets, and stops are clipped one interval
        // past the last bucket; ToX then clamps anything after the last bucket to width.
        long interval = buckets[1].T - buckets[0].T;
        long end = lastT + interval;

        double spanSeconds = lastT - startT;

        // This is only called after the spanSeconds check below, so it never divides by zero.
        double ToX(long t) => Math.Clamp(
            (t - startT) / spanSeconds * width, 0, width);

        if (spanSeconds <= 0)
            return segments;

        var sorted = points.OrderBy(p => p.T).ToList();

        for (int i = 0; i < sorted.Count; i++)
        {
            var point = sorted[i];

            if (point.Status is not { } status)
                continue;

            // Each point lasts one probe interval, cut short by the next point; with an interval
            // of 30, points at 100 and 120 cover 100..120 and 120..150.
            long start = point.T;
            long stop = start + probeIntervalSeconds;

            if (i + 1 < sorted.Count)
                stop = Math.Min(stop, sorted[i + 1].T);

            start = Math.Max(start, startT);
            stop = Math.Min(stop, end);

            if (stop <= start) continue;

            double left = ToX(start);
            double right = ToX(stop);
            double w = right - left;

            if (w <= 0) continue;

            if (segments.Count > 0
                && segments[^1].Status == status
                && Math.Abs(segments[^1].X + segments[^1].Width - left) < 0.001)
            {
                var prev = segments[^1];
                segments[^1] = prev with { Width = prev.Width + w };
            }
            else
            {
                segments.Add(new HealthSegment(left, w, status));
            }
        }

        return segments;
    }

    /// <summary>
    /// Gives the number of cells per range: 60 for Hour, 48 for Day, 56 for Week and 60 for any
    /// other value.
    /// </summary>
    public static int StripCellCount(DaldaDor.Monitor.MonitorHistoryRange range)
    {
        return range switch
        {
            DaldaDor.Monitor.MonitorHistoryRange.Hour => 60,
            DaldaDor.Monitor.MonitorHistoryRange.Day => 48,
            DaldaDor.Monitor.MonitorHistoryRange.Week => 56,
            _ => 60
        };
    }

    /// <summary>
    /// Uses the same duration rule as HealthStrip, but in seconds and without clipping to any
    /// window.
    /// </summary>
    public static IReadOnlyList<HealthSpan> HealthSpansFromPoints(
        IReadOnlyList<DaldaDor.Monitor.HealthPoint>? points, int probeIntervalSeconds)
    {
        List<HealthSpan> spans = [];

        if (points is null || probeIntervalSeconds <= 0)
            return spans;

        var sorted = points.OrderBy(p => p.T).ToList();

        for (int i = 0; i < sorted.Count; i++)
        {
            var point = sorted[i];

            if (point.Status is not { } status)
                continue;

            long start = point.T;
            long stop = start + probeIntervalSeconds;

            if (i + 1 < sorted.Count)
                stop = Math.Min(stop, sorted[i + 1].T);

            // When several points share a T, each earlier one gets a zero-length span and is
            // dropped, so only the last of them is kept.
            if (stop <= start)
                continue;

            spans.Add(new HealthSpan(start, stop, status));
        }

        return spans;
    }

    /// <summary>
    /// Turns hourly rows and outages into one-hour spans, one per bucket except the last, matching
    /// the slots in HourlyStrip.
    /// </summary>
    public static IReadOnlyList<HealthSpan> HealthSpansFromHours(
        IReadOnlyList<DaldaDor.Monitor.ChartBucket>? buckets,
        IReadOnlyList<DaldaDor.Monitor.HourRow>? hours,
        IReadOnlyList<DaldaDor.Monitor.OutageRecord>? outages,
        long nowSeconds)
    {
        List<HealthSpan> spans = [];

        if (buckets is null || buckets.Count < 2 || hours is null)
            return spans;

        var byT = new Dictionary<long, DaldaDor.Monitor.HourRow>();
        foreach (var h in hours)
            byT[h.T] = h;

        for (int i = 0; i < buckets.Count - 1; i++)
        {
            byT.TryGetValue(buckets[i].T, out var row);

            if (HourlySlotStatus(buckets[i].T, row, outages, nowSeconds) is not { } status)
                continue;

            spans.Add(new HealthSpan(
                buckets[i].T,
                buckets[i].T + 3600,
                status));
        }

        return spans;
    }

    /// <summary>
    /// Splits [rangeStart, rangeEnd) into cellCount equal cells, and each cell takes the worst
    /// status among spans that cover at least half of the shorter of the span and the cell; cells
    /// with no such span stay null.
    /// </summary>
    public static IReadOnlyList<DaldaDor.Monitor.HealthStatus?> StripCells(
        IReadOnlyList<HealthSpan>? spans,
        long rangeStart,
        long rangeEnd,
        int cellCount)
    {
        // A negative count gives an empty array instead of throwing.
        var cells = new DaldaDor.Monitor.HealthStatus?[Math.Max(0, cellCount)];

        if (spans is null || spans.Count == 0
            || cells.Length == 0 || rangeEnd <= rangeStart)
            return cells;

        double cellSpan = (rangeEnd - rangeStart) / (double) cells.Length;

        for (int c = 0; c < cells.Length; c++)
        {
            double a = rangeStart + c * cellSpan;
            double b = a + cellSpan;

            foreach (var span in spans)
            {
                long spanLen = span.End - span.Start;
                if (spanLen <= 0) continue;

                double overlapStart = Math.Max(span.Start, a);
                double overlapEnd = Math.Min(span.End, b);
                double overlap = overlapEnd - overlapStart;

                if (overlap <= 0)
                    continue;

                // With 60-second cells, a span 50..80 overlaps cell 0 by only 10, which is below
                // min(30, 60) / 2 = 15, so it counts only for cell 1, where the overlap is 20.
                if (overlap < Math.Min(spanLen, cellSpan) / 2)
                    continue;

                // Among qualifying spans, a later one replaces the cell's status only if it ranks
                // higher in enum order.
                if (cells[c] is { } existing && span.Status <= existing)
                    continue;

                cells[c] = span.Status;
            }
        }

        return cells;
    }
}
