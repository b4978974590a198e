namespace DaldaDor.Measurement;

/// <summary>
/// Responsiveness figures from idle and loaded round-trip times.
/// </summary>
public static class ResponsivenessCalculator
{
    /// <summary>
    /// Round trips per minute under load: 60,000 ms / loaded RTT, e.g. 50 ms gives 1200 RPM.
    /// A non-positive RTT gives 0.
    /// </summary>
    public static double Rpm(double loadedRttMs) => loadedRttMs > 0 ? 60_000 / loadedRttMs : 0;

    /// <summary>
    /// Bufferbloat grade "A" to "D" or "F" from the latency added under load: under 30 ms is A,
    /// under 60 ms B, under 200 ms C, under 400 ms D, anything more F.
    /// </summary>
    public static string BufferbloatGrade(double idleRttMs, double loadedRttMs) => (loadedRttMs - idleRttMs) switch
    {
        < 30 => "A",
        < 60 => "B",
        < 200 => "C",
        < 400 => "D",
        _ => "F",
    };
}
