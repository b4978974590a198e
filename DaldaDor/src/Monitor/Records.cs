/*
 * These records are stored as JSON under short property names such as "t", "n" and "s". They hold
 * per-bucket speed figures, timed health readings and outage spans, and the attribute names fix
 * the stored keys.
 */
using System.Text.Json.Serialization;

namespace DaldaDor.Monitor;

/// <summary>
/// N is the sample count behind the bucket, with average and maximum down and up values.
/// </summary>
public sealed record SpeedBucket
{
    [JsonPropertyName("t")] public long T { get; init; }
    [JsonPropertyName("n")] public int N { get; init; }
    [JsonPropertyName("dAvg")] public long DAvg { get; init; }
    [JsonPropertyName("uAvg")] public long UAvg { get; init; }
    [JsonPropertyName("dMax")] public long DMax { get; init; }
    [JsonPropertyName("uMax")] public long UMax { get; init; }
}

public sealed record HealthPoint
{
    [JsonPropertyName("t")] public long T { get; init; }
    /// <summary>
    /// Holds the status name as text, and Status decodes it; it defaults to empty rather than null.
    /// </summary>
    [JsonPropertyName("s")] public string S { get; init; } = "";
    [JsonPropertyName("rtt")] public int? Rtt { get; init; }
    [JsonPropertyName("lost")] public int Lost { get; init; }
    [JsonPropertyName("sent")] public int Sent { get; init; }

    /// <summary>
    /// The status this point carries, decoded from its stored name.
    /// </summary>
    [JsonIgnore]
    public HealthStatus? Status => HistoryNames.Parse(S);
}

public sealed record OutageRecord
{
    public const string Recovered = "recovered";
    public const string Stopped = "stopped";

    [JsonPropertyName("start")] public long Start { get; init; }
    /// <summary>
    /// Null end means the outage has no recorded end.
    /// </summary>
    [JsonPropertyName("end")] public long? End { get; init; }
    [JsonPropertyName("kind")] public string Kind { get; init; } = "";
    [JsonPropertyName("end_reason")] public string? EndReason { get; init; }
}
