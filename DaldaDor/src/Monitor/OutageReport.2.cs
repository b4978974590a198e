using System;
using System.Collections.Generic;

namespace DaldaDor.Monitor;

/// <summary>Min/Avg/Max zusammengefasst für einen Wert.</summary>
public sealed record ReportMinMaxAvg(double Min, double Avg, double Max);

/// <summary>Speed-Tests: Anzahl + Min/Avg/Max für Down/Upload/Latency.</summary>
public sealed record ReportSpeedTests(
    int Count,
    ReportMinMaxAvg Down,
    ReportMinMaxAvg Up,
    ReportMinMaxAvg Latency);

/// <summary>Verkehr: avg/peak pro Richtung in Mbps.</summary>
public sealed record ReportTraffic(
    double DownAvgMbps,
    double UpAvgMbps,
    double DownPeakMbps,
    double UpPeakMbps);

/// <summary>Report-Ergebnis.</summary>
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
