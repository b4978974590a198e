using System.Diagnostics;

namespace DaldaDor.Measurement;

/// <summary>
/// Per-phase sampler for <see cref="ThroughputTester"/>.
/// </summary>
internal static class ThroughputSampling
{
    /// <summary>
    /// Sample cadence: at 150 ms the gauge gets about 6–7 updates per second.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Window for the smoothed rate; at 150 ms ticks it covers about 17 samples.
    /// </summary>
    public static readonly TimeSpan SmoothingWindow = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// Cumulative-bytes-and-elapsed sampler loop. Each <see cref="Interval"/> tick emits a
    /// <see cref="ThroughputSample"/> with the Mbps smoothed over the last
    /// <see cref="SmoothingWindow"/> plus <c>Progress</c> = elapsed / <paramref name="progressSpan"/>,
    /// clamped to 1. Samples older than the window are dropped from the history, always keeping
    /// at least one. Ends when <paramref name="stop"/> is cancelled.
    /// </summary>
    public static async Task RunAsync(ByteCounter counter, long startTimestamp, TimeSpan progressSpan,
        Action<ThroughputSample> onSample, CancellationToken stop)
    {
        // Seeded with (0, 0) so the first tick already has a baseline to take a difference from.
        var history = new List<(TimeSpan t, long bytes)> { (TimeSpan.Zero, 0L) };
        while (true)
        {
            try { await Task.Delay(Interval, stop).ConfigureAwait(false); } // ends on stop (post-phase finally)
            catch (OperationCanceledException) { break; }
            // Bytes are read after elapsed, so both values in a history entry come from the same
            // tick.
            TimeSpan elapsed = Stopwatch.GetElapsedTime(startTimestamp);
            long bytes = counter.Bytes;
            history.Add((elapsed, bytes));
            while (history.Count > 1 && elapsed - history[0].t > SmoothingWindow) history.RemoveAt(0);
            // Rate over the window, for example 31.25 MB over the 2.5 s span gives 100 Mbps.
            var (t0, b0) = history[0];

            // Progress with a zero or negative span is reported as 1 to avoid dividing by zero.
            onSample(new ThroughputSample(bytes, elapsed.TotalSeconds,
                Mbps(bytes - b0, elapsed - t0),
                progressSpan > TimeSpan.Zero ? Math.Min(1.0, elapsed / progressSpan) : 1.0));
        }
    }

    /// <summary>
    /// Decimal megabits per second: 12,500,000 bytes in 1 s gives 100 Mbps. Zero or negative
    /// elapsed time gives 0.
    /// </summary>
    public static double Mbps(long bytes, TimeSpan elapsed) =>
        elapsed > TimeSpan.Zero ? bytes * 8.0 / 1_000_000.0 / elapsed.TotalSeconds : 0.0;
}
