using DaldaDor.Api;

namespace DaldaDor.Licensing;

/// <summary>
/// The client half of the trial expiry for a device that cannot reach the server: a trial
/// whose cached validity date lies more than one grace window in the past counts as lapsed.
/// <para>
/// This DEGRADES the paid tools to the free core, it never locks anyone out.</para>
/// </summary>
public static class OfflineLapse
{
    /// <summary>
    /// Margin past the licence's cached validity date before an offline trial counts as lapsed.
    /// </summary>
    public static readonly TimeSpan Grace = TimeSpan.FromDays(3);

    /// <summary>Pure rule — no clock, no record, directly testable.</summary>
    public static bool IsLapsed(
        string? licenseType, DateTimeOffset? validUntil, DateTimeOffset lastHeartbeatAt, DateTimeOffset now, TimeSpan grace)
        => string.Equals(licenseType, "trial", StringComparison.OrdinalIgnoreCase)
           && validUntil is { } until
           && now >= lastHeartbeatAt          // clock moved backwards: trust the doc, a heartbeat will fix it
           && now > until + grace;

    /// <summary>Convenience: evaluate against a cached <see cref="DeviceActivationRecord"/>.</summary>
    public static bool IsLapsed(DeviceActivationRecord? record, DateTimeOffset now)
        => record is not null && IsLapsed(record.LicenseType, record.LicenseValidUntil, record.LastHeartbeatAt, now, Grace);

    /// <summary>
    /// Can't-reach, as opposed to server-said-no: a dropped connection, DNS failure or
    /// timeout — and explicitly not a definite rejection from a reachable server, which
    /// keeps its ordinary expiry. Where the outage then ends is left to each call site.
    /// </summary>
    public static bool IsTransientFailure(Exception e) => e switch
    {
        // Defers to the client's own definition so the boundary has one home.
        ApiException ae => !DaldaDor.Auth.AuthSession.IsDefiniteRejection(ae),
        HttpRequestException or TaskCanceledException => true,
        _ => false
    };
}
