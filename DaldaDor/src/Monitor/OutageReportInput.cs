namespace DaldaDor.Monitor;

/// Raw inputs for a report: the period, the current time, outage rows, hour rows and speed tests.
public sealed record OutageReportInput(
    DateTimeOffset PeriodStart,
    DateTimeOffset PeriodEnd,
    DateTimeOffset Now,
    IReadOnlyList<OutageRecord> Outages,
    IReadOnlyList<HourRow> Hours,
    IReadOnlyList<ReportSpeedTest> SpeedTests,
    TimeZoneInfo Zone,
    string AppVersion);

public sealed record ReportSpeedTest(DateTimeOffset Time, double DownMbps, double UpMbps, double LatencyMs);

public sealed record ReportOutage(
    DateTimeOffset Start,
    DateTimeOffset? End,
    string Kind,
    bool Ongoing,
    bool AtLeast,
    double SecondsInPeriod);
