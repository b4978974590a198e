namespace DaldaDor.Monitor;

/// <summary>
/// The rolling rate-over-time series the chart draws.
///
/// The monitor publishes one snapshot every 250 ms, but the counters it reads
/// only move while an interface reports changed data, so a steady transfer
/// interleaves one real sample with three copies of the same rate. Drawn raw,
/// that is a flat line broken by vertical needle spikes - the "bar-looking lines".
///
/// A point is therefore the rate averaged over 750 ms of observed data, which is
/// always three sample periods. Steady transfers draw as a continuous line, and a
/// bursty function (a game downloading in bursts) still shows its bursts as peaks
/// instead of over-smoothing them away. This visual belongs in
/// DaldaDor.Monitor rather than in MonitorFormatting, which is pure and owns
/// the figures shown as text.
/// </summary>
public sealed class LiveRateSeries
{
    /// <summary>
    /// 240 points at one per 250 ms is 60 seconds of trace.
    /// </summary>
    public const int Capacity = 240;

    public static readonly TimeSpan PointWindow = TimeSpan.FromMilliseconds(750);
    public static readonly TimeSpan NumberWindow = TimeSpan.FromSeconds(1);

    private readonly List<RateSample> _points = [];

    // The covered intervals the current trace is averaged over, oldest first.
    private readonly List<(double DownMbps, double UpMbps, double Seconds, DateTimeOffset To)> _recent = [];

    public int Count => _points.Count;

    /// <summary>
    /// <paramref name="interval"/> is null when a counter could not be read, which
    /// is an outage sample, not reading zero.
    /// </summary>
    public RateSample Add(RawInterval? interval)
    {
        RateSample averaged;
        if (interval is { } covered
            && covered.DownMbps is { } down
            && covered.UpMbps is { } up
            && (covered.To - covered.From).TotalSeconds > 0)
        {
            _recent.Add((down, up, (covered.To - covered.From).TotalSeconds, covered.To));

            // Keep one interval past the window's edge, otherwise the average is
            // missing the slice it actually straddles and reads low right after a
            // rate change.
            while (_recent.Count > 1 && _recent[0].To <= covered.To - NumberWindow)
            {
                _recent.RemoveAt(0);
            }

            averaged = MeanOver(PointWindow);
        }
        else
        {
            // Any outage also drops the averaging history, so after it the line restarts from
            // fresh data and never blends across the gap.
            _recent.Clear();
            averaged = new RateSample(null, null);
        }

        _points.Add(averaged);
        if (_points.Count > Capacity)
        {
            // Trims from the front so that only the newest Capacity points remain.
            _points.RemoveRange(0, _points.Count - Capacity);
        }

        return averaged;
    }

    /// <summary>
    /// Joined span, weighted by how long each interval was observed. A null-rate
    /// interval (a dead counter) simply does not contribute.
    ///
    /// Empty when nothing was observed in the window. An outage must read as "no
    /// data", not "0 Mbps", or it would render as a real drop to idle.
    /// </summary>
    public RateSample MeanOver(TimeSpan window)
    {
        if (_recent.Count == 0)
        {
            return new RateSample(null, null);
        }

        var newest = _recent[^1].To;
        double down = 0, up = 0, seconds = 0;
        foreach (var interval in _recent)
        {
            // An interval is included if it ends inside the window, even when it starts before the
            // window's edge.
            if (interval.To <= newest - window) continue;
            down += interval.DownMbps * interval.Seconds;
            up += interval.UpMbps * interval.Seconds;
            seconds += interval.Seconds;
        }

        // Time-weighted mean: 10 Mbps for 0.5 s and 40 Mbps for 0.25 s gives (5 + 10) / 0.75 = 20
        // Mbps.
        return seconds > 0 ? new RateSample(down / seconds, up / seconds) : new RateSample(null, null);
    }

    /// <summary>
    /// Inserts <paramref name="seconds"/> of points, one per 250 ms slot and at
    /// least one, that glide from the previous rate to <paramref name="sample"/>.
    ///
    /// The Monitor stamps its synthetic outage points on the 250 ms tick, so
    /// the seam in front of an outage is synthesised at the same rate.
    /// </summary>
    public void AppendSlots(RateSample sample, double seconds)
    {
        var last = _points.Count > 0 ? _points[^1] : new RateSample(null, null);
        // Four slots per second; e.g. 1.1 s gives 4.4, which rounds to 4 points, and 0 s still
        // gives 1.
        var steps = Math.Max(1, (int)Math.Round(seconds * 4, MidpointRounding.AwayFromZero));

        for (var step = 1; step <= steps; step++)
        {
            _points.Add(new RateSample(
                Ramp(last.DownMbps, sample.DownMbps, step, steps),
                Ramp(last.UpMbps, sample.UpMbps, step, steps)));
        }

        if (_points.Count > Capacity)
        {
            _points.RemoveRange(0, _points.Count - Capacity);
        }
    }

    private static double? Ramp(double? from, double? to, int step, int steps)
    {
        if (to is not { } target) return null;
        // The last step always lands exactly on the target; without a previous value there is
        // nothing to glide from, so every step uses the target.
        return from is { } start && step < steps ? start + (target - start) * step / steps : target;
    }

    public void ReplaceWith(IReadOnlyList<RateSample> points)
    {
        _points.Clear();
        // Keeps only the newest Capacity points; the cleared averaging history means the next Add
        // starts a fresh average.
        for (var i = Math.Max(0, points.Count - Capacity); i < points.Count; i++)
        {
            _points.Add(points[i]);
        }

        _recent.Clear();
    }

    public bool EndsWithBreak
    {
        get
        {
            if (_points.Count == 0) return false;
            var last = _points[^1];
            // A break is a point with both rates null, as written by an outage sample.
            return last.DownMbps is null && last.UpMbps is null;
        }
    }

    /// <summary>
    /// Average over the last second of measurement, taken from the same intervals
    /// the trace uses so the number and the line agree.
    /// </summary>
    public RateSample OneSecondMean() => MeanOver(NumberWindow);

    public IReadOnlyList<RateSample> Snapshot() => _points.ToArray();

    public void Clear()
    {
        _points.Clear();
        _recent.Clear();
    }
}
