using System.Diagnostics;
using System.Net.Http;

namespace DaldaDor.Measurement;

/// <summary>
/// Fallback round-trip probe for a speed run: times <c>HEAD &lt;url&gt;</c> against the configured
/// latency URL (or <see cref="DefaultUrl"/>). Used for idle latency when the tester has no probe of
/// its own, and for the latency under load while a throughput phase runs.
/// </summary>
public sealed class LatencyProbe
{
    public const string DefaultUrl = "https://speed.cloudflare.com/__down?bytes=0";

    /// <summary>Each request is bounded so a lost round trip under load doesn't stall the probe.</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(3);

    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public Uri Url { get; }

    public LatencyProbe(Uri? fallbackUrl = null)
    {
        Url = fallbackUrl ?? new Uri(DefaultUrl);
    }

    /// <summary><paramref name="samples"/> round trips in a row; failed ones are skipped. Null
    /// when none succeeded.</summary>
    public async Task<LatencySummary?> MeasureAsync(int samples = 5, CancellationToken ct = default)
    {
        var values = new List<double>(samples);
        for (var i = 0; i < samples; i++)
        {
            if (await MeasureOnceAsync(ct).ConfigureAwait(false) is { } ms) values.Add(ms);
        }
        return LatencyStatistics.Summarize(values);
    }

    /// <summary>One round trip in ms; any response counts. Null when the request fails or times
    /// out; caller cancellation is rethrown.</summary>
    public async Task<double?> MeasureOnceAsync(CancellationToken ct = default)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(RequestTimeout);
        using var request = new HttpRequestMessage(HttpMethod.Head, Url);
        // Asks intermediaries not to answer from a cache, which would hide the real round trip.
        request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
        var start = Stopwatch.GetTimestamp();
        try
        {
            using var response = await _http.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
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
