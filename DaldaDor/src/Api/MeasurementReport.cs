using System.Text.Json.Nodes;

namespace DaldaDor.Api;

/// <summary>
/// Client-supplied telemetry.
/// </summary>
public sealed record MeasurementReport
{
    /// <summary>
    /// Identifies the reporting device; the signed payload carries a device ID of its own.
    /// </summary>
    public required string DeviceId { get; init; }

    public required string Os { get; init; }

    public required MeasurementMetrics Metrics { get; init; }

    /// <summary>
    /// Optional fields stay null when the client does not send them, unlike the required ones
    /// above.
    /// </summary>
    public string? OsVersion { get; init; }

    public string? AppVersion { get; init; }

    /// <summary>Primary-adapter link speed in Mbps, when known. Optional.</summary>
    public double? NicSpeedMbps { get; init; }

    /// <summary>
    /// Null means no adapter list was sent; primary speed may still arrive in NicSpeedMbps.
    /// </summary>
    public IReadOnlyList<AdapterInfo>? Adapters { get; init; }
}

/// <summary>Nested measurement values.</summary>
public sealed record MeasurementMetrics
{
    /// <summary>Mbps.</summary>
    public required double DownloadMbps { get; init; }

    /// <summary>Mbps.</summary>
    public required double UploadMbps { get; init; }

    public required double IdleRttMs { get; init; }

    /// <summary>
    /// Latency under load; compared with IdleRttMs it shows how much delay grows when the link is
    /// busy.
    /// </summary>
    public required double LoadedRttMs { get; init; }

    public double? Rpm { get; init; }

    public double? PacketLossPct { get; init; }

    public double? JitterMs { get; init; }

    /// <remarks>
    /// Key is resolver name, value is milliseconds.
    /// </remarks>
    public IReadOnlyDictionary<string, double>? DnsResolverLatenciesMs { get; init; }

    /// <summary>
    /// Null on wired links.
    /// </summary>
    public WifiInfo? Wifi { get; init; }

    /// <summary>
    /// Client-reported current adapter/TCP settings. The nested shape is free-form.
    /// </summary>
    public JsonObject? CurrentSettings { get; init; }
}

/// <summary>One network interface. Link speed is optional because some adapters do not report it.</summary>
public sealed record AdapterInfo
{
    public string? Name { get; init; }

    public string? Type { get; init; }

    public double? LinkSpeedMbps { get; init; }

    public int? Mtu { get; init; }
}

/// <summary>Set only for Wi-Fi links.</summary>
public sealed record WifiInfo
{
    public double? RssiDbm { get; init; }

    /// <summary>
    /// Each Wi-Fi field is nullable on its own, so a partial reading still fits.
    /// </summary>
    public int? Channel { get; init; }

    public double? BandGhz { get; init; }
}
