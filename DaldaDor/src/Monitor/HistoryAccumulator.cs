namespace DaldaDor.Monitor;

/// <summary>
/// Turns short speed readings into one averaged reading per second for the history.
/// Reset when counting must start over, such as when a new day begins.
/// </summary>
public sealed class HistoryAccumulator
{
    private double _downMbpsSeconds;
    private double _upMbpsSeconds;
    private DateTimeOffset? _from;
    private DateTimeOffset? _to;

    /// <summary>Starts again with nothing counted.</summary>
    public void Reset()
    {
        _downMbpsSeconds = 0;
        _upMbpsSeconds = 0;
        _from = null;
        _to = null;
    }

    /// <summary>
    /// Counts another reading in, and returns the average once the readings cross into
    /// a new second — or null until then. A reading that cannot count, takes no time at
    /// all, or does not follow on from the previous one starts counting again.
    /// </summary>
    public RawInterval? Add(RawInterval? interval)
    {
        // A reading without both speeds breaks the run.
        if (interval is not { DownMbps: { } down, UpMbps: { } up })
        {
            // Nothing counted does not count: what came before and what comes after
            // do not make a second between them.
            Reset();
            return null;
        }

        double seconds = (interval.Value.To - interval.Value.From).TotalSeconds;
        if (seconds <= 0)
        {
            Reset();
            return null;
        }

        // A gap or overlap with the previous reading starts the count again instead of bridging
        // it.
        if (_to is { } to && to != interval.Value.From)
            Reset();

        _from ??= interval.Value.From;
        _to = interval.Value.To;
        // Weighted by time: 10 Mbps for 0.5 s and 20 Mbps for 0.5 s give 15 Mbps over the second.
        _downMbpsSeconds += down * seconds;
        _upMbpsSeconds += up * seconds;

        // Still within the same whole Unix second as the start: keep adding.
        if (_to.Value.ToUnixTimeSeconds() <= _from.Value.ToUnixTimeSeconds())
            return null;

        // Several readings that happened to share one second add up to one reading
        // measured over that time, not several readings each counting for the same second.
        double total = (_to.Value - _from.Value).TotalSeconds;
        // Divided by the true span, which can be longer than one second if the last reading ran
        // past the boundary.
        var averaged = new RawInterval(_downMbpsSeconds / total, _upMbpsSeconds / total, _from.Value, _to.Value);

        // The next average starts where this one ended, so averages follow on without gaps.
        _from = _to;
        _downMbpsSeconds = 0;
        _upMbpsSeconds = 0;
        return averaged;
    }
}
