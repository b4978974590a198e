using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DaldaDor.Monitor
{
    /// <summary>
    /// On-disk history envelope (monitor-history.json). Versioned so a future schema
    /// change can migrate instead of silently dropping everyone's data.
    /// </summary>
    public sealed record MonitorHistoryDocument
    {
        /// <summary>
        /// Bump this only together with a migration path for documents written with the older
        /// value.
        /// </summary>
        public const int CurrentVersion = 1;

        /// <summary>
        /// Property names are kept to one or a few letters to keep monitor-history.json small, and renaming
        /// any of them orphans data already on disk.
        /// </summary>
        [JsonPropertyName("v")]
        public int V { get; init; } = CurrentVersion;

        [JsonPropertyName("speed")]
        public List<SpeedBucket> Speed { get; init; } = new List<SpeedBucket>();

        [JsonPropertyName("health")]
        public List<HealthPoint> Health { get; init; } = new List<HealthPoint>();

        [JsonPropertyName("outages")]
        public List<OutageRecord> Outages { get; init; } = new List<OutageRecord>();

        [JsonPropertyName("hours")]
        public List<HourRow> Hours { get; init; } = new List<HourRow>();
    }

    /// <summary>Compact hourly rollup.</summary>
    public sealed record HourRow
    {
        /// <summary>
        /// T is the start of the hour this row summarizes, in the same units as the other T fields.
        /// </summary>
        [JsonPropertyName("t")]
        public long T { get; init; }

        /// <summary>Seconds of this hour covered by health probes.</summary>
        [JsonPropertyName("hm")]
        public int Hm { get; init; }

        /// <summary>
        /// N counts the samples behind this hour's averages; rows where it is zero carry no speed
        /// data.
        /// </summary>
        [JsonPropertyName("n")]
        public int N { get; init; }

        [JsonPropertyName("dAvg")]
        public long DAvg { get; init; }
        [JsonPropertyName("uAvg")]
        public long UAvg { get; init; }
        [JsonPropertyName("dMax")]
        public long DMax { get; init; }
        [JsonPropertyName("uMax")]
        public long UMax { get; init; }
    }

    /// <summary>
    /// Stable names written into monitor-history.json. Looked up explicitly
    /// rather than keyed off enum ordinals so inserting or reordering a new
    /// HealthStatus value (e.g. InternetDown) cannot silently reinterpret data
    /// a build is in the middle of migrating. Parse returns null for anything
    /// it doesn't recognize, so a value written by a *future* build is read as
    /// "no data" (gap marker) rather than being misparsed as a valid status.
    /// </summary>
    public static class HistoryNames
    {
        /// <summary>
        /// Any status without its own arm, including values added later, is written as "offline",
        /// so a new HealthStatus needs a name here before it is saved.
        /// </summary>
        public static string Name(HealthStatus status) => status switch
        {
            HealthStatus.Good => "good",
            HealthStatus.Fair => "fair",
            HealthStatus.Poor => "poor",
            HealthStatus.InternetDown => "internetDown",
            _ => "offline",
        };

        /// <summary>
        /// Matching is exact and case-sensitive, so "Good" or any unknown string returns null and
        /// is read as a gap.
        /// </summary>
        public static HealthStatus? Parse(string name) => name switch
        {
            "good" => HealthStatus.Good,
            "fair" => HealthStatus.Fair,
            "poor" => HealthStatus.Poor,
            "internetDown" => HealthStatus.InternetDown,
            "offline" => HealthStatus.Offline,
            _ => null,
        };
    }

    /// <summary>
    /// Each range must keep SlotSeconds * SlotCount equal to its span: Hour 60 * 60 = 3600 s, Day
    /// 300 * 288 = 86400 s, Week 3600 * 168 = 7 days, and any other range 3600 * 720 = 30 days.
    /// </summary>
    public static class MonitorHistoryRanges
    {
        /// <summary>Width of one chart bucket in seconds.</summary>
        public static int SlotSeconds(this MonitorHistoryRange range) => range switch
        {
            MonitorHistoryRange.Hour => 60,
            MonitorHistoryRange.Day => 300,
            _ => 3600, // all longer ranges use hour buckets
        };

        /// <summary>How many buckets the range spans.</summary>
        public static int SlotCount(this MonitorHistoryRange range) => range switch
        {
            MonitorHistoryRange.Hour => 60,
            MonitorHistoryRange.Day => 288,
            MonitorHistoryRange.Week => 168,
            _ => 720, // 30 days * 24 hours
        };

        /// <summary>Whether this range draws from hourly rollups rather than raw samples.</summary>
        public static bool IsHourly(this MonitorHistoryRange range) =>
            range is MonitorHistoryRange.Week or MonitorHistoryRange.Month;
    }

    /// <summary>
    /// One chart bucket's own-category averages and extremes — the shape both the
    /// raw and hourly series resolve to before chart-rendering code is handed it.
    /// </summary>
    public sealed record ChartBucket(
        long T,
        bool IsGap,
        long DAvg = 0,
        long UAvg = 0,
        long DMax = 0,
        long UMax = 0);
}
