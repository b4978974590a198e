using System.Net.Http;
using DaldaDor.Api;

namespace DaldaDor.Measurement;

/// <summary>
/// Ookla-style throughput backend (<see cref="IThroughputMeasuring"/>): the pinned server, or else
/// the discovered one that answers <c>latency.txt</c> fastest, is measured with parallel streams
/// that download <c>random{N}x{N}.jpg</c> from the server's folder and POST uploads to its url.
/// The streams, durations and watchdog are those of <see cref="ThroughputTester"/>.
/// </summary>
public sealed class OoklaThroughputTester : IThroughputMeasuring
{
    /// <summary>Edge of the download image: random4000x4000.jpg is 16,000,000 bytes.</summary>
    private const int DownloadImageSide = 4000;

    /// <summary>How many of the nearest servers automatic selection pings.</summary>
    private const int AutoSelectCandidates = 5;

    private static readonly string UserAgent = "DaldaDor/" + AppInfo.Version;

    private readonly IReadOnlyList<OoklaServer> _servers;
    private readonly OoklaPreferredServerStore? _preferredServerStore;
    private readonly HttpClient _http;
    /// <summary>Chosen once, on first use, and kept for both directions.</summary>
    private Task<(OoklaServer Server, ThroughputTester Tester)>? _chosen;

    public OoklaThroughputTester(IReadOnlyList<OoklaServer> servers, OoklaPreferredServerStore? preferredServerStore = null)
    {
        _servers = servers;
        _preferredServerStore = preferredServerStore;
        // Request caps come from the throughput tester's watchdog and the ping's own bound.
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
    }

    /// <summary>
    /// <paramref name="fileName"/> in the same folder as <paramref name="serverUrl"/>, e.g.
    /// "http://host/speedtest/upload.php" and "latency.txt" give "http://host/speedtest/latency.txt".
    /// Null when the server url is not an absolute http(s) address.
    /// </summary>
    public static string? DerivedUrl(string serverUrl, string fileName) =>
        Uri.TryCreate(serverUrl, UriKind.Absolute, out var url) && url.Scheme is "http" or "https"
            ? new Uri(url, fileName).AbsoluteUri
            : null;

    public static void SetUserAgent(HttpRequestMessage request) => request.Headers.UserAgent.ParseAdd(UserAgent);

    public Task<double> MeasureDownloadMbpsAsync(Action<ThroughputSample>? onSample = null, CancellationToken ct = default) =>
        RunPhaseAsync(tester => tester.MeasureDownloadMbpsAsync(onSample, ct), ct);

    public Task<double> MeasureUploadMbpsAsync(Action<ThroughputSample>? onSample = null, CancellationToken ct = default) =>
        RunPhaseAsync(tester => tester.MeasureUploadMbpsAsync(onSample, ct), ct);

    /// <summary>"Speed Test · sponsor · name, country", the form the server picker also shows.</summary>
    public async Task<string> DescribeServerAsync()
    {
        try
        {
            var (server, _) = await ChosenAsync(CancellationToken.None).ConfigureAwait(false);
            return $"Speed Test · {server.Sponsor} · {server.Name}, {server.Country}";
        }
        catch (OoklaException e)
        {
            return $"Speed Test (no server: {e.Message})";
        }
    }

    /// <summary><c>latency.txt</c> round trips to the chosen server; null when none could be
    /// chosen or none answered.</summary>
    public async Task<LatencySummary?> MeasureServerLatencyAsync(int samples = 5, CancellationToken ct = default)
    {
        OoklaServer server;
        try { server = (await ChosenAsync(ct).ConfigureAwait(false)).Server; }
        catch (OoklaException) { return null; }
        var values = new List<double>(samples);
        for (var i = 0; i < samples; i++)
        {
            if (await OoklaServerPing.LatencyMsAsync(server, _http, ct).ConfigureAwait(false) is { } ms) values.Add(ms);
        }
        return LatencyStatistics.Summarize(values);
    }

    private Task<(OoklaServer Server, ThroughputTester Tester)> ChosenAsync(CancellationToken ct) =>
        _chosen ??= ChooseAsync(ct);

    private async Task<(OoklaServer, ThroughputTester)> ChooseAsync(CancellationToken ct)
    {
        var server = _preferredServerStore?.Load() ?? await FastestAsync(ct).ConfigureAwait(false);
        var downloadUrl = DerivedUrl(server.Url, $"random{DownloadImageSide}x{DownloadImageSide}.jpg")
            ?? throw new OoklaException(OoklaErrorCode.InvalidServerUrl, $"invalid speed test server address '{server.Url}'");
        return (server, new ThroughputTester(
            chunkBytes: DownloadImageSide * DownloadImageSide,
            downloadUrl: downloadUrl,
            uploadUrl: server.Url,
            http: _http));
    }

    private async Task<OoklaServer> FastestAsync(CancellationToken ct)
    {
        if (_servers.Count == 0)
            throw new OoklaException(OoklaErrorCode.NoServersAvailable, "no speed test servers available");
        var candidates = _servers.Take(AutoSelectCandidates).ToArray();
        var pings = await Task.WhenAll(candidates.Select(s => OoklaServerPing.LatencyMsAsync(s, _http, ct))).ConfigureAwait(false);
        var answered = candidates.Zip(pings).Where(p => p.Second is not null).ToArray();
        return answered.Length > 0
            ? answered.MinBy(p => p.Second).First
            : throw new OoklaException(OoklaErrorCode.ServerUnreachable, "no speed test server answered");
    }

    /// <summary>A server that drops or refuses the connection mid-test surfaces as
    /// <see cref="OoklaErrorCode.ServerUnreachable"/>.</summary>
    private async Task<double> RunPhaseAsync(Func<ThroughputTester, Task<double>> phase, CancellationToken ct)
    {
        var (server, tester) = await ChosenAsync(ct).ConfigureAwait(false);
        try
        {
            return await phase(tester).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            throw new OoklaException(OoklaErrorCode.ServerUnreachable, $"{server.Sponsor} ({server.Host}) stopped answering: {e.Message}");
        }
    }
}
