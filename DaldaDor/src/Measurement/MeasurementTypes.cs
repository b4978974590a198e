using DaldaDor.Api;

namespace DaldaDor.Measurement;

/// <summary>Round-trip samples summarised: the median and the jitter (mean change between samples).</summary>
public sealed record LatencySummary(double MedianMs, double JitterMs);

/// <summary>One finished speed test as kept in the local history.</summary>
public sealed record MeasurementHistoryEntry(DateTimeOffset Timestamp, MeasurementReport Report);

/// <summary>The M-Lab NDT7 backend could not be located or used.</summary>
public sealed class Ndt7Exception(string message) : Exception(message);

/// <summary>An Ookla server could not be used; <see cref="Code"/> says why.</summary>
public sealed class OoklaException(OoklaErrorCode code, string message) : Exception(message)
{
    public OoklaErrorCode Code { get; } = code;
}
