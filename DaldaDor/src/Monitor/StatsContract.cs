/*
 * Records for range statistics: one input record carries all the data and clock values, and small
 * result records hold per-state durations and peak rates.
 */
namespace DaldaDor.Monitor;

/// <summary>Everything the range computation needs, supplied so tests can be deterministic.</summary>
public sealed record RangeStatsInput(
    DateTimeOffset From,
    DateTimeOffset To,
    DateTimeOffset Now,
    bool Hourly,
    IReadOnlyList<SpeedBucket> MinuteBuckets,
    IReadOnlyList<HealthPoint> Health,
    int ProbeIntervalSeconds,
    IReadOnlyList<HourRow> Hours,
    IReadOnlyList<OutageRecord> Outages,
    IReadOnlyList<ReportSpeedTest> SpeedTests,
    TimeZoneInfo Zone,
    string AppVersion);

/// <summary>
/// Durations in seconds, one field per link state, with NoData kept apart from Offline and
/// InternetDown.
/// </summary>
public sealed record StateSeconds(double Good, double Fair, double Poor, double Offline, double InternetDown, double NoData);

/// <summary>
/// A rate in Mbps and the time it was reached.
/// </summary>
public sealed record RatePeak(double Mbps, DateTimeOffset At);
