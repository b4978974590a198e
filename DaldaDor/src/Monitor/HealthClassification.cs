namespace DaldaDor.Monitor;

/// <summary>Result of pinging a target: how many times and how fast.</summary>
public sealed record PingStats(int Sent, int Received, double? MedianMs, double JitterMs)
{
    /// <summary>
    /// Never negative, even if Received were above Sent.
    /// </summary>
    public int Lost => Math.Max(0, Sent - Received);

    /// <summary>
    /// With nothing sent this counts as complete loss.
    /// </summary>
    public double LossPercent => Sent > 0 ? (Sent - Received) * 100.0 / Sent : 100.0;

    public bool IsTotalLoss => Received <= 0;

    /// <summary>Every echo was lost (or the address was unreachable), at <paramref name="sent"/> echoes a go.</summary>
    public static PingStats TotalLoss(int sent) => new(sent, 0, null, 0);
}

/// <summary>One probe: default route state, gateway stats, internet stats.</summary>
public sealed record HealthSample(bool HasDefaultRoute, PingStats? Router, PingStats? Internet);

/// <summary>Pure classifier: same sample in, same <see cref="HealthStatus"/> out. No I/O.</summary>
public static class HealthClassifier
{
    public const double GoodMaxLatencyMs = 60d;
    public const double GoodMaxJitterMs = 15d;
    public const int PoorLostEchoes = 2;
    public const double PoorLatencyMs = 150d;
    public const double PoorJitterMs = 40d;

    public static HealthStatus Classify(HealthSample sample)
    {
        // Without a default route nothing can be reached, whatever the pings said.
        if (!sample.HasDefaultRoute)
            return HealthStatus.Offline;

        bool gatewayReachable = sample.Router is not null && !sample.Router.IsTotalLoss;
        bool internetReachable = sample.Internet is not null && !sample.Internet.IsTotalLoss;

        // The router can be unreachable while the internet answers, as when it ignores pings, so
        // only both failing means offline.
        if (!gatewayReachable && !internetReachable) return HealthStatus.Offline;
        if (!internetReachable) return HealthStatus.InternetDown;

        var net = sample.Internet!;
        // A missing median counts as very slow, so it can only grade Poor.
        double latency = net.MedianMs ?? double.MaxValue;

        // Poor is checked first: any single bad measure is enough.
        if (net.Lost >= PoorLostEchoes || latency > PoorLatencyMs || net.JitterMs > PoorJitterMs)
            return HealthStatus.Poor;

        // Good needs all three measures within bounds and no loss; anything in between is Fair.
        if (net.Lost == 0 && latency <= GoodMaxLatencyMs && net.JitterMs <= GoodMaxJitterMs)
            return HealthStatus.Good;

        return HealthStatus.Fair;
    }

    /// <summary>The reading that the connection is judged by: its worst.</summary>
    public static HealthStatus? Worst(IEnumerable<HealthStatus> statuses)
    {
        HealthStatus? worst = null;
        foreach (var status in statuses)
            if (worst is null || status > worst) worst = status;
        // Null for an empty sequence.
        return worst;
    }
}
