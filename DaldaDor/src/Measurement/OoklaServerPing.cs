using System.Diagnostics;
using System.Net.Http;
using DaldaDor.Api;

namespace DaldaDor.Measurement;

/// <summary>
/// Latency probe for an Ookla <b>speedtest</b> server (distinct from
/// <see cref="IThroughputMeasuring.MeasureServerLatencyAsync"/>, which probes the Cloudflare host):
/// one <c>GET &lt;baseUrl&gt;latency.txt</c> under a 3 s wall-clock bound, returning the time to first
/// response (≈1 RTT), or <see langword="null"/> when no URL can be derived or the request fails or times out.
/// </summary>
public static class OoklaServerPing
{
    public static async Task<double?> LatencyMsAsync(OoklaServer server, HttpClient? http = null,
        CancellationToken ct = default)
    {
        // A server URL from which no latency.txt address can be derived yields null rather than an
        // exception.
        var url = OoklaThroughputTester.DerivedUrl(server.Url, "latency.txt");
        if (url is null) return null;
        // With no client passed in, a new HttpClient is built for this probe alone and disposed
        // after it.
        using var owned = http is null ? new HttpClient() : null;
        var client = http ?? owned!;
        // Linked to the caller's token so that outside cancellation still reaches the request,
        // while the 3 s bound stays local to this probe.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(3));
        // Timing starts before the send, so connection setup is inside the measured figure along
        // with the round trip.
        var start = Stopwatch.GetTimestamp();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            OoklaThroughputTester.SetUserAgent(request);
            // Only the response headers matter here, and any status counts, because the figure is
            // the time until the server first answers.
            using var response = await client.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
            return Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            return null;
        }
    }
}

/// <summary>
/// Live throughput sample emitted by <see cref="ThroughputTester.MeasureDownloadMbpsAsync"/>/
/// <see cref="ThroughputTester.MeasureUploadMbpsAsync"/> into the optional onSample callback —
/// drives the animated speedometer during DOWNLOAD and UPLOAD.
///
/// <see cref="Progress"/> is live phase completion in [0,1] (time-based, against the phase's
/// minimum duration).
/// </summary>
public readonly record struct ThroughputSample(long BytesTransferred, double ElapsedSeconds, double InstantMbps, double Progress);

/// <summary>
/// Provider-neutral throughput backend: download and upload phases, each with an optional
/// per-sample callback and a <see cref="CancellationToken"/>, a server description and an optional
/// latency probe.
/// </summary>
public interface IThroughputMeasuring
{
    /// <summary>Download phase with per-sample callback.</summary>
    Task<double> MeasureDownloadMbpsAsync(Action<ThroughputSample>? onSample = null, CancellationToken ct = default);

    /// <summary>Upload phase — same shape as download.</summary>
    Task<double> MeasureUploadMbpsAsync(Action<ThroughputSample>? onSample = null, CancellationToken ct = default);

    /// <summary>
    /// Provider-prefixed server label for the UI/report (e.g. <c>"Cloudflare · speed.cloudflare.com"</c>).
    /// </summary>
    Task<string> DescribeServerAsync();

    /// <summary>
    /// Pre-test latency samples against the backend's server. The default implementation has no
    /// probe and returns null.
    /// </summary>
    Task<LatencySummary?> MeasureServerLatencyAsync(int samples = 5, CancellationToken ct = default) =>
        Task.FromResult<LatencySummary?>(null);
}

/// <summary>
/// Thrown when the server's HTTP response status isn't a success code. Distinct type
/// (vs. reusing <see cref="HttpRequestException"/>) so the request-failure path can recognize "the
/// server actively rejected the request" — e.g. <c>429 Too Many Requests</c> from Cloudflare's
/// per-IP rate limit on its anonymous speed-test endpoint
/// (<see href="https://developers.cloudflare.com/support/speed-test/"/>) — and
/// surface it as a rate-limit message instead of a misleading raw transport error.
/// </summary>
public sealed class ThroughputHttpException(int statusCode)
    : Exception(Describe(statusCode))
{
    /// <summary>
    /// The raw HTTP status, kept so callers can branch on it, for example on 429.
    /// </summary>
    public int StatusCode { get; } = statusCode;

    /// <summary>
    /// 429 gets its own message; every other status gets the generic one with the number.
    /// </summary>
    private static string Describe(int statusCode) => statusCode switch
    {
        429 => "speed test endpoint returned 429 (rate limited) — try again in a bit",
        _ => $"speed test endpoint returned unexpected HTTP status {statusCode}",
    };
}
