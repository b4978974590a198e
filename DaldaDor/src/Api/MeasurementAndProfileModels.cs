using System.Text.Json.Nodes;

namespace DaldaDor.Api;

/// <summary>A speed-test server as returned by the server list.</summary>
public sealed record OoklaServer
{
    public required string Id { get; init; }
    public required string Host { get; init; }
    public required string Url { get; init; }
    public required string Name { get; init; }
    public required string Sponsor { get; init; }
    public required string Country { get; init; }
    public required double Lat { get; init; }
    public required double Lon { get; init; }
}

/// <summary>The measurement endpoints configuration.</summary>
public sealed record MeasurementEndpointsConfig
{
    public required string Provider { get; init; }
    public required string DownloadUrl { get; init; }
    public required string UploadUrl { get; init; }
    public required string LatencyUrl { get; init; }
    /// <summary>
    /// The size of each transfer in bytes.
    /// </summary>
    public required int ChunkBytes { get; init; }
    public required int ParallelStreams { get; init; }
    public required string Ndt7LocateUrl { get; init; }
}

/// <summary>One resolved profile setting; Params/Verify/Rollback stay raw JSON.</summary>
public sealed record ProfileSetting
{
    public required string Id { get; init; }
    public required string Mechanism { get; init; }
    public required string Target { get; init; }
    public required bool RequiresElevation { get; init; }
    public required bool RebootRequired { get; init; }
    /// <summary>
    /// These stay as untyped JSON, and each one may be null.
    /// </summary>
    public JsonObject? Params { get; init; }
    public JsonObject? Verify { get; init; }
    public JsonObject? Rollback { get; init; }
}
