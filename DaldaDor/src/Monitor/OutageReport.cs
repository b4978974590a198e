using System;
using System.Collections.Generic;

namespace DaldaDor.Monitor;

/// <summary>Min, average and max of one value.</summary>
public sealed record ReportMinMaxAvg(double Min, double Avg, double Max);

/// <summary>Speed tests: the count, and min/avg/max of download, upload and latency.</summary>
public sealed record ReportSpeedTests(
    int Count,
    ReportMinMaxAvg Down,
    ReportMinMaxAvg Up,
    ReportMinMaxAvg Latency);

/// <summary>Traffic: average and peak per direction, in Mbps.</summary>
public sealed record ReportTraffic(
    double DownAvgMbps,
    double UpAvgMbps,
    double DownPeakMbps,
    double UpPeakMbps);

/// <summary>The built report.</summary>
public sealed record OutageReport(
    DateTimeOffset PeriodStart,
    DateTimeOffset PeriodEnd,
    DateTimeOffset Now,
    TimeZoneInfo Zone,
    string AppVersion,
    double PeriodSeconds,
    double MonitoredSeconds,
    double? Coverage,
    double? Availability,
    double UnavailableSeconds,
    int UnavailableCount,
    double PoorSeconds,
    int PoorCount,
    bool AnyAtLeast,
    IReadOnlyList<ReportOutage> Outages,
    ReportTraffic Traffic,
    ReportSpeedTests SpeedTests,
    IReadOnlyList<HourRow> HoursInPeriod);
