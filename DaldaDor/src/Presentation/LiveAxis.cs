/*
 * Keeps a live axis maximum that rises at once when the data needs it, but falls only after a
 * lower target has lasted FallDelay without interruption.
 */
namespace DaldaDor.Presentation;

public sealed class LiveAxis(double minAxisMbps = GraphAxis.MinAxisMbps)
{
    public static readonly TimeSpan FallDelay = TimeSpan.FromSeconds(10);
    private readonly double _minAxisMbps = minAxisMbps;
    /// <summary>
    /// Records when the target first dropped below AxisMax, and is null when no fall is pending.
    /// </summary>
    private DateTimeOffset? _lowerSince;

    public double AxisMax { get; private set; } = minAxisMbps;

    /// <summary>
    /// With the axis at 100, a target of 50 at 0 s starts the timer; at 10 s the axis drops to the
    /// target given in that call.
    /// </summary>
    public double Update(double dataMaxMbps, DateTimeOffset now)
    {
        double target = GraphAxis.NiceMax(dataMaxMbps, _minAxisMbps);
        if (target > AxisMax)
        {
            AxisMax = target;
            _lowerSince = null;
        }
        else if (target < AxisMax)
        {
            _lowerSince ??= now;
            if (now - _lowerSince.Value >= FallDelay)
            {
                AxisMax = target;
                _lowerSince = null;
            }
        }
        else
        {
            // A target equal to the axis cancels a pending fall, so the countdown starts over.
            _lowerSince = null;
        }

        return AxisMax;
    }

    public void Reset()
    {
        AxisMax = _minAxisMbps;
        _lowerSince = null;
    }
}
