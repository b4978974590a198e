using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics;

namespace DaldaDor.Measurement;

/// <summary>
/// Throughput measurement over M-Lab's NDT7 WebSocket protocol.
/// </summary>
public sealed class Ndt7ThroughputTester : IThroughputMeasuring
{
	public const string DefaultLocateUrl = "https://locate.measurementlab.net/v2/nearest/ndt/ndt7";
	private const string DownloadUrlKey = "wss:///ndt/v7/download";
	private const string UploadUrlKey = "wss:///ndt/v7/upload";
	private const string SubProtocol = "net.measurementlab.ndt.v7";
	private const int ReceiveBufferBytes = 128 * 1024;

	private readonly HttpClient _http;
	private readonly Func<ClientWebSocket> _webSocketFactory;
	private readonly SemaphoreSlim _locateGate = new(1, 1);
	private IReadOnlyList<LocateResult>? _cachedServers;

	public string LocateUrl { get; }
	public TimeSpan MaxDuration { get; }
	public int UploadMessageBytes { get; }

	public Ndt7ThroughputTester(
		string locateUrl = DefaultLocateUrl,
		TimeSpan? maxDuration = null,
		int uploadMessageBytes = 64 * 1024,
		HttpClient? http = null,
		Func<ClientWebSocket>? webSocketFactory = null)
	{
		LocateUrl = locateUrl;
		// Default budget is 12 seconds per direction; the deadline cancels each transfer after
		// this span.
		MaxDuration = maxDuration ?? TimeSpan.FromSeconds(12);
		UploadMessageBytes = uploadMessageBytes;
		_http = http ?? new HttpClient();
		_webSocketFactory = webSocketFactory ?? (() => new ClientWebSocket());
	}

	public Task<double> MeasureDownloadMbpsAsync(Action<ThroughputSample>? onSample = null, CancellationToken ct = default) =>
		RunAgainstNearestServerAsync(DownloadUrlKey, (url, token) => RunDownloadAsync(url, onSample, token), ct);

	public Task<double> MeasureUploadMbpsAsync(Action<ThroughputSample>? onSample = null, CancellationToken ct = default) =>
		RunAgainstNearestServerAsync(UploadUrlKey, (url, token) => RunUploadAsync(url, onSample, token), ct);

	/// <summary>
	/// Returns the machine name and location of the nearest measurement server,
	/// e.g. "M-Lab · ndt-mlab3-how01.mlab-oti.measurement-lab.org".
	/// </summary>
	public async Task<string> DescribeServerAsync()
	{
		try
		{
			// Uses CancellationToken.None, so this description cannot be cancelled by the caller.
			var servers = await GetOrFetchServersAsync(CancellationToken.None).ConfigureAwait(false);
			var first = servers[0];
			var machine = first.Machine ?? "unknown server";
			var location = string.Join(", ", new[] { first.Location?.City, first.Location?.Country }
				.Where(part => !string.IsNullOrWhiteSpace(part)));
			// Leaves out the location part when both city and country are missing or blank.
			return location.Length == 0 ? $"M-Lab · {machine}" : $"M-Lab · {machine} · {location}";
		}
		catch (Exception e) when (e is Ndt7Exception or HttpRequestException or JsonException)
		{
			return $"M-Lab (server discovery failed: {e.Message})";
		}
	}

	/// <summary>
	/// HTTP HEAD latency against the same measurement host traffic is already
	/// going to (derived from the Locate API's first URL). Stops early on
	/// failure or cancellation.
	/// </summary>
	public async Task<LatencySummary?> MeasureServerLatencyAsync(int samples = 5, CancellationToken ct = default)
	{
		try
		{
			var servers = await GetOrFetchServersAsync(ct).ConfigureAwait(false);
			var urlString = servers[0].Urls.Values.FirstOrDefault();
			if (urlString is null || !Uri.TryCreate(urlString, UriKind.Absolute, out var uri))
			{
				return null;
			}
			// Times the server's root over HTTPS on the same host as the measurement URL, so the
			// latency reflects the server actually used.
			var baseUri = new Uri($"https://{uri.Host}/");
			var values = new List<double>(samples);
			for (var i = 0; i < samples; i++)
			{
				ct.ThrowIfCancellationRequested();
				using var request = new HttpRequestMessage(HttpMethod.Head, baseUri);
				// Asks intermediaries not to answer from cache, so each sample reaches the server.
				request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
				var start = Stopwatch.GetTimestamp();
				try
				{
					using var res = await _http.SendAsync(request, ct).ConfigureAwait(false);
				}
				catch (OperationCanceledException) when (ct.IsCancellationRequested)
				{
					throw;
				}
				catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
				{
					break;
				}
				values.Add(Stopwatch.GetElapsedTime(start).TotalMilliseconds);
			}
			return LatencyStatistics.Summarize(values);
		}
		catch (Exception e) when (e is Ndt7Exception or HttpRequestException or JsonException)
		{
			return null;
		}
	}

	// Fetched once and reused across both directions of this tester's lifetime.
	// _locateGate makes the first fetch single-flight so concurrent callers (e.g.
	// a download starting before DescribeServerAsync finished) don't each fire
	// their own.
	private async Task<IReadOnlyList<LocateResult>> GetOrFetchServersAsync(CancellationToken ct)
	{
		// Fast path without the gate once servers are cached.
		if (_cachedServers is not null) return _cachedServers;
		await _locateGate.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			// Second check under the gate: a caller that waited here finds the list filled by the
			// first and skips a duplicate fetch.
			if (_cachedServers is not null) return _cachedServers;
			if (!Uri.TryCreate(LocateUrl, UriKind.Absolute, out var locateUri))
			{
				throw new Ndt7Exception("invalid M-Lab Locate API URL");
			}
			var json = await _http.GetStringAsync(locateUri, ct).ConfigureAwait(false);
			var response = JsonSerializer.Deserialize<LocateResponse>(json, LocateJsonOptions);
			if (response?.Results is null || response.Results.Count == 0)
			{
				throw new Ndt7Exception("no nearby M-Lab NDT7 servers available");
			}
			// Only a non-empty list is cached, so servers[0] is always present for later readers;
			// a failed fetch leaves the cache empty and the next call retries.
			_cachedServers = response.Results;
			return _cachedServers;
		}
		finally
		{
			_locateGate.Release();
		}
	}

	private async Task<double> RunAgainstNearestServerAsync(string urlKey, Func<Uri, CancellationToken, Task<double>> body, CancellationToken ct)
	{
		var servers = await GetOrFetchServersAsync(ct).ConfigureAwait(false);
		// Thrown unchanged if no server offers a usable URL for this direction; otherwise replaced
		// by the error from the last server tried.
		Exception lastError = new Ndt7Exception("no nearby M-Lab NDT7 servers available");
		foreach (var server in servers)
		{
			if (!server.Urls.TryGetValue(urlKey, out var urlString) || !Uri.TryCreate(urlString, UriKind.Absolute, out var url))
			{
				continue;
			}
			try
			{
				return await body(url, ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				throw;
			}
			catch (Exception e) when (e is WebSocketException or Ndt7Exception or IOException)
			{
				lastError = e;
			}
		}
		throw lastError;
	}

	private async Task<double> RunDownloadAsync(Uri url, Action<ThroughputSample>? onSample, CancellationToken ct)
	{
		using var socket = await ConnectAsync(url, ct).ConfigureAwait(false);
		var counter = new ByteCounter();
		var start = Stopwatch.GetTimestamp();
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
		deadline.CancelAfter(MaxDuration);

		// A sampler only matters when the caller actually wants progress updates;
		// otherwise we skip the task entirely and just stop receiving at the deadline.
		using var stopSampler = new CancellationTokenSource();
		// The sampler runs concurrently with the receive loop and reads the shared counter.
		var sampler = onSample is not null
			? ThroughputSampling.RunAsync(counter, start, MaxDuration, onSample, stopSampler.Token)
			: Task.CompletedTask;

		var buffer = new byte[ReceiveBufferBytes];
		try
		{
			// The loop also ends when the server sends Close; bytes counted so far are kept.
			while (!deadline.IsCancellationRequested)
			{
				var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), deadline.Token).ConfigureAwait(false);
				if (result.MessageType == WebSocketMessageType.Close)
				{
					break;
				}
				// Only binary payload counts toward throughput; text messages are read and
				// ignored.
				if (result.MessageType == WebSocketMessageType.Binary)
				{
					counter.Add(result.Count);
				}
			}
		}
		catch (Exception e) when (IsNormalEnd(e, ct))
		{
			// Deadline cancellation or the server closing the socket are both a
			// normal end to a timed download measurement; anything we already
			// counted stays valid.
		}
		finally
		{
			// Stops the sampler before Finish, so the final sample with fraction 1.0 is the last
			// callback the caller receives.
			stopSampler.Cancel();
			await sampler.ConfigureAwait(false);
		}

		return Finish(counter, start, onSample);
	}

	private async Task<double> RunUploadAsync(Uri url, Action<ThroughputSample>? onSample, CancellationToken ct)
	{
		using var socket = await ConnectAsync(url, ct).ConfigureAwait(false);
		var counter = new ByteCounter();
		var start = Stopwatch.GetTimestamp();
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
		deadline.CancelAfter(MaxDuration);

		using var stopSampler = new CancellationTokenSource();
		var sampler = onSample is not null
			? ThroughputSampling.RunAsync(counter, start, MaxDuration, onSample, stopSampler.Token)
			: Task.CompletedTask;

		var payload = new byte[UploadMessageBytes];
		var sending = SendLoopAsync(socket, payload, counter, deadline.Token);
		// Messages the server sends during the upload are only read and
		// discarded, so the socket keeps flowing until the deadline.
		var draining = DrainLoopAsync(socket, deadline.Token);

		try
		{
			await Task.WhenAny(sending, draining).ConfigureAwait(false);
		}
		finally
		{
			// Whichever loop ended first, the other is still running; cancelling the deadline
			// stops it before the socket is disposed.
			deadline.Cancel();
			// Waits for both loops after cancelling, so the counter stops changing and the socket
			// is not disposed while a send or receive is still pending.
			await Task.WhenAll(sending, draining).ConfigureAwait(false);
			stopSampler.Cancel();
			await sampler.ConfigureAwait(false);
		}

		// Distinguish "the tester timed this out on its own budget" (normal
		// success for a fixed-length upload test) from the caller
		// cancelling the whole flow.
		ct.ThrowIfCancellationRequested();

		return Finish(counter, start, onSample);
	}

	private async Task SendLoopAsync(ClientWebSocket socket, byte[] payload, ByteCounter counter, CancellationToken ct)
	{
		try
		{
			// Counts a message only after SendAsync completes, so a send cut off by the deadline
			// adds nothing.
			while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
			{
				await socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Binary, endOfMessage: true, ct).ConfigureAwait(false);
				counter.Add(payload.Length);
			}
		}
		catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException or IOException)
		{
			// Normal once the deadline fires or the socket is otherwise closing.
		}
	}

	private static async Task DrainLoopAsync(ClientWebSocket socket, CancellationToken ct)
	{
		var buffer = new byte[ReceiveBufferBytes];
		try
		{
			while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
			{
				var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
				if (result.MessageType == WebSocketMessageType.Close)
				{
					break;
				}
			}
		}
		catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException or IOException)
		{
			// Normal once the deadline fires or the socket is otherwise closing.
		}
	}

	private async Task<ClientWebSocket> ConnectAsync(Uri url, CancellationToken ct)
	{
		var socket = _webSocketFactory();
		try
		{
			socket.Options.AddSubProtocol(SubProtocol);
			await socket.ConnectAsync(url, ct).ConfigureAwait(false);
			return socket;
		}
		catch
		{
			socket.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Elapsed time is measured up to here, so for the upload it includes waiting for the loops to
	/// stop. For example, 15,000,000 bytes over 12 s gives a rate of 10 Mbps if
	/// ThroughputSampling.Mbps uses bits per second.
	/// </summary>
	private double Finish(ByteCounter counter, long start, Action<ThroughputSample>? onSample)
	{
		var elapsed = Stopwatch.GetElapsedTime(start);
		var bytes = counter.Bytes;
		var mbps = ThroughputSampling.Mbps(bytes, elapsed);
		onSample?.Invoke(new ThroughputSample(bytes, elapsed.TotalSeconds, mbps, 1.0));
		return mbps;
	}

	/// <summary>
	/// Caller cancellation is never treated as a normal end: the exception then escapes so the
	/// caller sees it, while deadline cancellation and socket failures count as a finished
	/// measurement.
	/// </summary>
	private static bool IsNormalEnd(Exception e, CancellationToken callerCt) =>
		!callerCt.IsCancellationRequested &&
		e is WebSocketException or OperationCanceledException or InvalidOperationException or IOException;

	// Matches the Locate API's actual JSON contract. Only the fields this
	// tester actually reads are modeled; everything else is ignored.
	private static readonly JsonSerializerOptions LocateJsonOptions = new()
	{
		PropertyNameCaseInsensitive = true,
	};

	private sealed record LocateResponse
	{
		[JsonPropertyName("results")]
		public IReadOnlyList<LocateResult>? Results { get; init; }
	}

	private sealed record LocateResult
	{
		[JsonPropertyName("machine")]
		public string? Machine { get; init; }

		[JsonPropertyName("location")]
		public LocateLocation? Location { get; init; }

		/// <summary>
		/// Defaults to an empty map so a result without "urls" is skipped instead of failing
		/// lookups.
		/// </summary>
		[JsonPropertyName("urls")]
		public IReadOnlyDictionary<string, string> Urls { get; init; } = new Dictionary<string, string>();
	}

	private sealed record LocateLocation
	{
		[JsonPropertyName("city")]
		public string? City { get; init; }

		[JsonPropertyName("country")]
		public string? Country { get; init; }
	}
}
