using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace DaldaDor.Measurement;

/// <summary>
/// Thread-safe running byte total shared by the stream workers (<see cref="Add"/> per read or
/// upload slice) and the sampler (<see cref="Bytes"/>).
/// </summary>
internal sealed class ByteCounter
{
    /// <summary>
    /// Written by every stream worker at once, so it is only accessed through Interlocked.
    /// </summary>
    private long _bytes;

    public void Add(long n) => Interlocked.Add(ref _bytes, n);

    public long Bytes => Interlocked.Read(ref _bytes);
}

/// <summary>
/// Thread-safe mutable last-activity timestamp (via <see cref="Stopwatch.GetTimestamp"/>) for the
/// stall watchdog: <see cref="Touch"/> on every read/write that makes progress;
/// <see cref="SinceLastActivity"/> read by the watchdog.
///
/// Seeded at construction to <c>Stopwatch.GetTimestamp()</c> so
/// <see cref="StallWatchdog"/>'s first poll reads a near-zero <see cref="SinceLastActivity"/> — no
/// false-fire on the connect window.
/// </summary>
internal sealed class ActivityClock
{
    /// <summary>
    /// Volatile access is enough here, since the request thread writes the value and the watchdog
    /// reads it.
    /// </summary>
    private long _lastTimestamp = Stopwatch.GetTimestamp();

    public void Touch() => Volatile.Write(ref _lastTimestamp, Stopwatch.GetTimestamp());

    public TimeSpan SinceLastActivity =>
        Stopwatch.GetElapsedTime(Volatile.Read(ref _lastTimestamp));
}

/// <summary>
/// Buffered upload payload written in fixed 64 KB slices. Each slice is credited to the shared
/// <see cref="ByteCounter"/> and touches the <see cref="ActivityClock"/> so the stall watchdog sees
/// upload activity; <see cref="BytesWritten"/> gives the bytes sent when the request is cut short.
/// </summary>
internal sealed class ProgressReportingContent : HttpContent
{
    /// <summary>
    /// Slice size used for crediting progress: a 4,000,000-byte payload gives 62 slices, the last
    /// one of 2,304 bytes.
    /// </summary>
    private const int WriteChunkBytes = 64 * 1024;

    private readonly byte[] _payload;
    private readonly ByteCounter _counter;
    private readonly ActivityClock _clock;
    /// <summary>
    /// Counts only slices whose write finished, so a cut-off request reports what was actually
    /// handed to the stream.
    /// </summary>
    private long _written;

    public ProgressReportingContent(byte[] payload, ByteCounter counter, ActivityClock clock)
    {
        _payload = payload;
        _counter = counter;
        _clock = clock;
        Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
    }

    public long BytesWritten => Interlocked.Read(ref _written);

    /// <summary>
    /// A known length lets the request send a Content-Length header instead of using chunked
    /// encoding.
    /// </summary>
    protected override bool TryComputeLength(out long length)
    {
        length = _payload.Length;
        return true;
    }

    protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context) =>
        SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context, CancellationToken cancellationToken)
    {
        for (var offset = 0; offset < _payload.Length; offset += WriteChunkBytes)
        {
            var count = Math.Min(WriteChunkBytes, _payload.Length - offset);
            await stream.WriteAsync(_payload.AsMemory(offset, count), cancellationToken).ConfigureAwait(false);
            // Crediting happens after each write completes, so the live rate never counts a slice
            // that was not yet written.
            _counter.Add(count);
            Interlocked.Add(ref _written, count);
            _clock.Touch();
        }
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Cloudflare throughput backend (<see cref="IThroughputMeasuring"/>): <see cref="ParallelStreams"/>
/// concurrent streams repeat fixed-size requests through a pooled <see cref="HttpClient"/> for at
/// least <see cref="MinDuration"/> (each request capped at <see cref="MaxDuration"/> of phase time and
/// guarded by the <see cref="StallTimeout"/> watchdog), and Mbps is computed from the total bytes over
/// the phase's elapsed time.
/// </summary>
public sealed class ThroughputTester : IThroughputMeasuring
{
    public const string DefaultDownloadUrl = "https://speed.cloudflare.com/__down";
    public const string DefaultUploadUrl = "https://speed.cloudflare.com/__up";

    /// <summary>
    /// Per-read buffer size; it also limits how many bytes a single counter update can add.
    /// </summary>
    private const int ReadBufferBytes = 64 * 1024;

    private readonly HttpClient _http;

    public int ParallelStreams { get; }
    public int ChunkBytes { get; }
    public int UploadChunkBytes { get; }
    public string DownloadUrl { get; }
    public string UploadUrl { get; }

    /// <summary>Phase floor: each stream keeps issuing requests until at least this long has passed
    /// (unless the phase is cancelled).</summary>
    public TimeSpan MinDuration { get; }

    /// <summary>Hard cap: the watchdog cancels a request once the phase has run this long.</summary>
    public TimeSpan MaxDuration { get; }

    /// <summary>Stall watchdog: cancels a request after this long without any progress.</summary>
    public TimeSpan StallTimeout { get; }

    /// <summary>
    /// Defaults: 4 streams, 25 MB download requests, 4 MB upload requests, and limits of 5 s
    /// minimum, 20 s maximum and 4 s stall.
    /// </summary>
    public ThroughputTester(
        int parallelStreams = 4,
        int chunkBytes = 25_000_000,
        // Smaller than the download chunk.
        int uploadChunkBytes = 4_000_000,
        string downloadUrl = DefaultDownloadUrl,
        string uploadUrl = DefaultUploadUrl,
        TimeSpan? minDuration = null,
        TimeSpan? maxDuration = null,
        TimeSpan? stallTimeout = null,
        HttpClient? http = null)
    {
        ParallelStreams = parallelStreams;
        ChunkBytes = chunkBytes;
        UploadChunkBytes = uploadChunkBytes;
        DownloadUrl = downloadUrl;
        UploadUrl = uploadUrl;
        MinDuration = minDuration ?? TimeSpan.FromSeconds(5);
        MaxDuration = maxDuration ?? TimeSpan.FromSeconds(20);
        StallTimeout = stallTimeout ?? TimeSpan.FromSeconds(4);
        // A client passed in is used as given, so its own Timeout can end requests in addition to
        // the watchdog.
        _http = http ?? new HttpClient
        {
            // Per-request caps come from MaxDuration and the stall watchdog.
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    /// <summary>Download Mbps = bytes through sockets / elapsed. <paramref name="onSample"/> gets one
    /// record per <see cref="ThroughputSampling.Interval"/> tick plus a final one when the phase ends.</summary>
    public Task<double> MeasureDownloadMbpsAsync(Action<ThroughputSample>? onSample = null,
        CancellationToken ct = default)
    {
        // The server is asked for exactly ChunkBytes per request through the bytes query
        // parameter.
        var url = new Uri($"{DownloadUrl}?bytes={ChunkBytes}");
        // The caller's token is passed in separately so that request code can tell a caller
        // cancellation from a phase-internal one.
        Func<ByteCounter, long, CancellationToken, Task<long>> runOneRequest = (counter, start, phaseCt) =>
            RunDownloadRequestAsync(url, counter, start, phaseCt, ct);
        return RunPhaseAsync(runOneRequest, onSample, ct);
    }

    /// <summary>Upload Mbps = bytes pushed toward the server / elapsed. <paramref name="onSample"/>
    /// drives the speedometer the same way as the download sampler.</summary>
    public Task<double> MeasureUploadMbpsAsync(Action<ThroughputSample>? onSample = null,
        CancellationToken ct = default)
    {
        var url = new Uri(UploadUrl);
        // One zero-filled buffer is shared by every upload request and every stream.
        var payload = new byte[UploadChunkBytes];
        Func<ByteCounter, long, CancellationToken, Task<long>> runOneRequest = (counter, start, phaseCt) =>
            RunUploadRequestAsync(url, payload, counter, start, phaseCt, ct);
        return RunPhaseAsync(runOneRequest, onSample, ct);
    }

    public Task<string> DescribeServerAsync() =>
        Task.FromResult("Cloudflare · " + (HostOf(DownloadUrl) ?? DownloadUrl));

    /// <summary>
    /// <c>HEAD https://&lt;host&gt;/</c> on the Cloudflare test endpoint, <paramref name="samples"/> times — a
    /// client-observed RTT for the rated-vs-measured comparison. Best-effort: a sample whose request
    /// fails or times out is skipped.
    /// </summary>
    public async Task<LatencySummary?> MeasureServerLatencyAsync(int samples = 5, CancellationToken ct = default)
    {
        // The latency host is taken from DownloadUrl; an unparseable URL means there is no probe.
        var host = HostOf(DownloadUrl);
        if (host == null) return null;
        var pingUrl = new Uri("https://" + host + "/");
        var msSamples = new List<double>(samples);
        for (var i = 0; i < samples; i++)
        {
            ct.ThrowIfCancellationRequested();
            using var request = new HttpRequestMessage(HttpMethod.Head, pingUrl);
            // No-cache and no-store headers ask intermediaries not to answer from a cache, which
            // would hide the real round trip.
            request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
            var start = Stopwatch.GetTimestamp();
            try
            {
                using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                // HTTP-status check intentionally omitted — like OoklaServerPing.LatencyMsAsync,
                // any response counts as a successful RTT to the host.
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation aborts the whole probe instead of skipping a sample.
                throw;
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException) // network/timeout — skip sample
            {
                continue;
            }
            msSamples.Add(Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        }
        // Summarize receives only the successful samples, which may be an empty list if every
        // request failed.
        return LatencyStatistics.Summarize(msSamples);
    }

    private static string? HostOf(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : null;

    private async Task<double> RunPhaseAsync(
        Func<ByteCounter, long, CancellationToken, Task<long>> runOneRequest,
        Action<ThroughputSample>? onSample,
        CancellationToken ct)
    {
        var counter = new ByteCounter();
        // One start timestamp is shared by the sampler, the streams and every watchdog, so all
        // limits count from phase start.
        var start = Stopwatch.GetTimestamp();
        using var stopSampler = new CancellationTokenSource();
        // Without a callback no sampler runs, and the finally block awaits an already completed
        // task.
        var sampler = onSample is null
            ? Task.CompletedTask
            : ThroughputSampling.RunAsync(counter, start, MinDuration, onSample, stopSampler.Token);
        using var phaseCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var streams = new Task<long>[ParallelStreams];
        for (var i = 0; i < ParallelStreams; i++)
        {
            streams[i] = RunStreamAsync(runOneRequest, counter, start, phaseCts, ct);
        }
        long total;
        try
        {
            // Any failing stream ends the phase, and its exception surfaces here after all streams
            // finish.
            var totals = await Task.WhenAll(streams).ConfigureAwait(false);
            total = totals.Sum();
        }
        finally
        {
            // The sampler is stopped even on failure, so no callback fires after this method
            // returns.
            stopSampler.Cancel();
            await sampler.ConfigureAwait(false);
        }
        // Elapsed time is taken after the sampler has stopped, so it includes the time spent
        // winding down the streams.
        var elapsed = Stopwatch.GetElapsedTime(start);
        var mbps = Mbps(total, elapsed);
        // The final sample carries the phase-wide average rather than the smoothed rate, with
        // progress pinned at 1.
        onSample?.Invoke(new ThroughputSample(total, elapsed.TotalSeconds, mbps, 1.0));
        return mbps;
    }

    /// <param name="callerCt">
    /// The caller's token — checked before each request of the stream.
    /// </param>
    private async Task<long> RunStreamAsync(
        Func<ByteCounter, long, CancellationToken, Task<long>> runOneRequest,
        ByteCounter counter,
        long start,
        CancellationTokenSource phaseCts,
        CancellationToken callerCt)
    {
        var total = 0L;
        try
        {
            do
            {
                // Stops before starting another request; a phase-internal cancellation instead
                // ends the loop through the while condition.
                callerCt.ThrowIfCancellationRequested();
                // Every stream issues at least one request, even if MinDuration has already
                // passed.
                total += await runOneRequest(counter, start, phaseCts.Token).ConfigureAwait(false);
            } while (!phaseCts.IsCancellationRequested && Stopwatch.GetElapsedTime(start) < MinDuration);
        }
        catch
        {
            // Cancelling the shared source cuts the other streams' in-flight requests short, so
            // the phase stops promptly.
            phaseCts.Cancel(); // one failing stream ends the whole phase
            throw;
        }
        return total;
    }

    private async Task<long> RunDownloadRequestAsync(Uri url,
        ByteCounter counter, long startTimestamp,
        CancellationToken phaseCt, CancellationToken callerCt)
    {
        var clock = new ActivityClock();
        using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(phaseCt);
        using var stopWatchdog = new CancellationTokenSource();
        var watchdog = StallWatchdog.RunAsync(clock, startTimestamp, MaxDuration, StallTimeout, requestCts, stopWatchdog.Token);
        var received = 0L;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // ResponseHeadersRead lets the body be streamed and counted as it arrives instead of
            // being buffered first.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, requestCts.Token).ConfigureAwait(false);
            // Checked before reading, so a rejected request adds no bytes to the total.
            ThrowIfUnexpectedStatus(response);
            using var stream = await response.Content.ReadAsStreamAsync(requestCts.Token).ConfigureAwait(false);
            var buffer = new byte[ReadBufferBytes];
            int read;
            while ((read = await stream.ReadAsync(buffer, requestCts.Token).ConfigureAwait(false)) > 0)
            {
                received += read;
                counter.Add(read);
                // Every read that makes progress resets the stall timer for this request only.
                clock.Touch();
            }
        }
        catch (OperationCanceledException) when (!callerCt.IsCancellationRequested)
        {
            // Phase end, max duration or stall: the bytes received so far still count.
        }
        finally
        {
            // The watchdog is stopped before the token sources are disposed, because it may still
            // cancel requestCts.
            await StallWatchdog.StopAsync(stopWatchdog, watchdog).ConfigureAwait(false);
        }
        return received;
    }

    private async Task<long> RunUploadRequestAsync(Uri url, byte[] payload, ByteCounter counter, long startTimestamp,
        CancellationToken phaseCt, CancellationToken callerCt)
    {
        var clock = new ActivityClock();
        using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(phaseCt);
        using var stopWatchdog = new CancellationTokenSource();
        var watchdog = StallWatchdog.RunAsync(clock, startTimestamp, MaxDuration, StallTimeout, requestCts, stopWatchdog.Token);
        var content = new ProgressReportingContent(payload, counter, clock);
        var wasCancelled = false;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, requestCts.Token).ConfigureAwait(false);
            ThrowIfUnexpectedStatus(response);
        }
        catch (OperationCanceledException) when (!callerCt.IsCancellationRequested)
        {
            // A cut-short upload reports only the slices actually written, and those were already
            // added to the counter.
            wasCancelled = true;
        }
        finally
        {
            await StallWatchdog.StopAsync(stopWatchdog, watchdog).ConfigureAwait(false);
        }
        // A completed upload reports the full payload length, which matches the bytes credited
        // slice by slice.
        return wasCancelled ? content.BytesWritten : payload.Length;
    }

    private static void ThrowIfUnexpectedStatus(HttpResponseMessage response)
    {
        // Raised on any non-success status, so one rejected request fails the whole phase through
        // RunStreamAsync.
        if (!response.IsSuccessStatusCode) throw new ThroughputHttpException((int)response.StatusCode);
    }

    private static double Mbps(long bytes, TimeSpan elapsed) =>
        ThroughputSampling.Mbps(bytes, elapsed);
}
