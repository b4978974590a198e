/*
 * Bundles the inputs HistoryCursor.Describe reads: the range, buckets, health samples, optional
 * hourly rows and outages, the current time and the display zone.
 */
using DaldaDor.Monitor;

namespace DaldaDor.Presentation;

public sealed record CursorInput(
    DaldaDor.Monitor.MonitorHistoryRange Range,
    IReadOnlyList<ChartBucket> Buckets,
    IReadOnlyList<HealthPoint> Health,
    int ProbeIntervalSeconds,
    IReadOnlyList<HourRow>? Hours,
    IReadOnlyList<OutageRecord>? Outages,
    DateTimeOffset Now,
    TimeZoneInfo Zone);
