namespace DaldaDor.Measurement;

/// <summary>
/// Summarises round-trip samples into a <see cref="LatencySummary"/>.
/// </summary>
public static class LatencyStatistics
{
    /// <summary>
    /// Median of the samples, and jitter as the mean absolute change between consecutive samples
    /// (in the order taken). Null when there are no samples.
    /// </summary>
    public static LatencySummary? Summarize(List<double> samplesMs)
    {
        if (samplesMs.Count == 0) return null;
        var sorted = samplesMs.Order().ToArray();
        var mid = sorted.Length / 2;
        // An even count takes the mean of the two middle samples.
        var median = sorted.Length % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
        var jitter = samplesMs.Count < 2 ? 0
            : samplesMs.Zip(samplesMs.Skip(1), (a, b) => Math.Abs(b - a)).Average();
        return new LatencySummary(median, jitter);
    }
}
