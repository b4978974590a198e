namespace DaldaDor.Monitor;

/// <summary>
/// How often the live figures are sampled: finer while observed, slower while idle.
/// </summary>
public static class SamplingPolicy
{
    /// <summary>The interval used while observed: 4 samples a second.</summary>
    public static readonly TimeSpan ObservedInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>The interval used while not observed.</summary>
    public static readonly TimeSpan IdleInterval = TimeSpan.FromSeconds(1);

    /// <summary>One second per sample, within the tolerance below.</summary>
    public static readonly TimeSpan SecondInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// A measured interval counts as one second if it lands within 50 ms of it, for example
    /// anywhere from 950 to 1050 ms.
    /// </summary>
    public static readonly TimeSpan SecondTolerance = TimeSpan.FromMilliseconds(50);

    /// <summary>The largest gap between two ticks.</summary>
    public static readonly TimeSpan MaxTickGap = TimeSpan.FromSeconds(15);

    /// <summary>The cadence for the current state: finer while observed.</summary>
    public static TimeSpan Interval(bool observed) => observed ? ObservedInterval : IdleInterval;
}

/// <summary>
/// One sample of the current rates: download and upload, Mbps. Null before the
/// first measurement.
/// </summary>
public readonly record struct RateSample(double? DownMbps, double? UpMbps);

/// <summary>
/// One measured interval between two passes with the same adapter set: its rates
/// (null for a direction whose counters stepped back) and its start and end.
/// </summary>
public readonly record struct RawInterval(double? DownMbps, double? UpMbps, DateTimeOffset From, DateTimeOffset To);

/// <summary>Interval arithmetic: bytes over seconds over a million, Mbps.</summary>
public static class ThroughputRateMath
{
    /// <summary>bytes · 8 → bits, / seconds → bit/s, / 1e6 → Mbps.</summary>
    public static double Mbps(long deltaBytes, double seconds) => (deltaBytes * 8d) / seconds / 1_000_000d;
}

/// <summary>
/// Turns successive adapter counter passes into rates: the per-adapter deltas,
/// the raw interval, the mean of the last two intervals per direction, and a
/// bounded history of the samples.
/// </summary>
public sealed class ThroughputRateTracker
{
    /// <summary>The bounded history length.</summary>
    public const int HistoryCapacity = 60;

    private readonly Direction _down = new();
    private readonly Direction _up = new();
    private readonly List<RateSample> _history = [];
    private Dictionary<string, Pair>? _previous;
    private DateTimeOffset _previousAt;

    /// <summary>The current means of the last two intervals.</summary>
    public RateSample Current { get; private set; }

    /// <summary>The last measured interval (null before the first one or right after a reset).</summary>
    public RawInterval? LastInterval { get; private set; }

    /// <summary>The last <see cref="HistoryCapacity"/> samples, oldest first.</summary>
    public IReadOnlyList<RateSample> History => _history.ToArray();

    /// <summary>Forget the session: the next <see cref="Update"/> is the first of a fresh one.</summary>
    public void Reset()
    {
        _previous = null;
        _down.Clear();
        _up.Clear();
        Current = default;
        LastInterval = null;
    }

    /// <summary>
    /// Apply one pass of counters sampled at <paramref name="now"/> and return the
    /// new means. An adapter whose counters step back makes that direction
    /// unmeasured this step; a changed or empty adapter set, or the first pass
    /// after a reset, starts a fresh session with an empty sample. A non-positive
    /// interval changes nothing and returns the current means.
    /// </summary>
    public RateSample Update(IReadOnlyList<AdapterCounters> counters, DateTimeOffset now)
    {
        var current = new Dictionary<string, Pair>();
        foreach (var counter in counters)
        {
            // TryAdd keeps the first reading when an adapter id repeats, so a duplicate cannot
            // throw or be counted twice.
            current.TryAdd(counter.AdapterId, new Pair(counter.BytesReceived, counter.BytesSent));
        }
        // Deltas are only meaningful against the same adapters; an added or removed adapter would
        // make the sums jump, so the session restarts with an empty sample.
        if (current.Count == 0 || _previous is null || !SameAdapters(_previous, current))
        {
            _previous = current;
            _previousAt = now;
            _down.Clear();
            _up.Clear();
            LastInterval = null;
            return Push(default);
        }

        var seconds = (now - _previousAt).TotalSeconds;
        // A zero or backward clock step would divide by zero or give a negative rate, so the pass
        // is ignored and _previous stays as it was.
        if (seconds <= 0)
        {
            LastInterval = null;
            return Current;
        }

        var from = _previousAt;
        long downDelta = 0, upDelta = 0;
        var downReset = false;
        var upReset = false;
        foreach (var (adapterId, after) in current)
        {
            // Indexing cannot miss here, because SameAdapters has just confirmed that both sets
            // have the same keys.
            var before = _previous[adapterId];
            // A counter that went backwards, for example after an adapter reset, makes the whole
            // direction null for this step instead of adding a negative delta.
            if (after.Received < before.Received)
            {
                downReset = true;
            }
            else
            {
                downDelta += after.Received - before.Received;
            }
            if (after.Sent < before.Sent)
            {
                upReset = true;
            }
            else
            {
                upDelta += after.Sent - before.Sent;
            }
        }
        // The baseline moves forward even when a direction was reset, so the next step measures
        // from the new counter values.
        _previous = current;
        _previousAt = now;

        double? downNow = downReset ? null : ThroughputRateMath.Mbps(downDelta, seconds);
        double? upNow = upReset ? null : ThroughputRateMath.Mbps(upDelta, seconds);
        LastInterval = new RawInterval(downNow, upNow, from, now);
        // A null direction adds nothing, so its mean keeps the last good values rather than
        // dropping to zero.
        if (downNow is double down)
        {
            _down.Add(down);
        }
        if (upNow is double up)
        {
            _up.Add(up);
        }
        return Push(new RateSample(_down.Mean, _up.Mean));
    }

    private RateSample Push(RateSample sample)
    {
        _history.Add(sample);
        if (_history.Count > HistoryCapacity)
        {
            // Trims from the oldest end so that at most 60 samples are kept, the newest last.
            _history.RemoveRange(0, _history.Count - HistoryCapacity);
        }
        Current = sample;
        return sample;
    }

    /// <summary>
    /// Equal counts plus every key of a found in b means the two key sets are identical.
    /// </summary>
    private static bool SameAdapters(Dictionary<string, Pair> a, Dictionary<string, Pair> b) =>
        a.Count == b.Count && a.Keys.All(b.ContainsKey);

    private readonly record struct Pair(long Received, long Sent);

    /// <summary>One direction's last two rates; null until the first measured interval of the session.</summary>
    private sealed class Direction
    {
        private readonly Queue<double> _lastTwo = new();

        /// <summary>
        /// This averages at most two rates, for example 8 and 12 give 10, which smooths
        /// single-interval spikes.
        /// </summary>
        public double? Mean => _lastTwo.Count == 0 ? null : _lastTwo.Average();

        public void Add(double mbps)
        {
            _lastTwo.Enqueue(mbps);
            while (_lastTwo.Count > 2)
            {
                _lastTwo.Dequeue();
            }
        }

        public void Clear() => _lastTwo.Clear();
    }
}
