using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DaldaDor.Api;
using DaldaDor.Appliers;
using DaldaDor.Measurement;

namespace DaldaDor.ViewModels;

// Drives the speed test tab: fetches the measurement config, runs the throughput and
// latency measurements, keeps a local history of past results for the list and chart,
// and uploads each finished run to the server.
public sealed partial class MeasurementViewModel : ObservableObject
{
    private readonly MeasurementHistoryStore _history;
    private readonly ApiClient _api;
    private readonly string? _os;
    private readonly string? _osVersion;

    // The user's pinned Ookla server preference: read by the Ookla tester during a run,
    // written from SelectOoklaServer and cleared from SelectAutomaticOoklaServer.
    private readonly OoklaPreferredServerStore _ooklaPreferredServerStore;

    // How many discovered servers the picker offers and pings each time it opens.
    private const int OoklaServerPickerCandidateLimit = 12;
    private readonly IVpnDetector _vpn;

    // UI-thread dispatcher - the progress/live-meter/RTT callbacks below run on worker
    // threads, so their property updates are enqueued onto the UI thread.
    private readonly IUiDispatcher _dispatcher;

    public MeasurementViewModel(MeasurementHistoryStore history, ApiClient api, string deviceId, string? os, string? osVersion, IUiDispatcher dispatcher, OoklaPreferredServerStore? ooklaPreferredServerStore = null, IVpnDetector? vpnDetector = null)
    {
        // Falls back to a no-op detector when none is supplied.
        _vpn = vpnDetector ?? new NoVpnDetector();
        _history = history;
        _api = api;
        _os = os;
        _osVersion = osVersion;
        _dispatcher = dispatcher;
        _ooklaPreferredServerStore = ooklaPreferredServerStore ?? new OoklaPreferredServerStore();
        DeviceId = deviceId;
    }

    [ObservableProperty] private string _deviceId;
    [ObservableProperty] private bool _isRunning;

    // Detected once at the start of each run so the Speed Test tab can show
    // whether this run is measured through a VPN. Null when no VPN is active.
    [ObservableProperty] private string? _vpnCaption;

    // The id of the server the user last pinned with the server picker - null means
    // automatic selection. Read from the store on every access.
    public string? CurrentlyPinnedOoklaServerId => _ooklaPreferredServerStore.Load()?.Id;
    [ObservableProperty] private string? _progressMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private MeasurementHistoryEntry? _latestResult;

    /// <summary>
    /// One-line description of the speed test server this run measured through
    /// (e.g. "Speed Test · London, United Kingdom") - set when the server choice is
    /// known, and cleared when a new run starts.
    /// </summary>
    [ObservableProperty] private string? _currentServerInfo;

    // The live speed meter, updated while a measurement is running. Null values until
    // the first reading of a run arrives.
    [ObservableProperty] private double? _liveDownloadMbps;
    [ObservableProperty] private double? _liveUploadMbps;
    [ObservableProperty] private double? _livePingMs;
    [ObservableProperty] private double? _liveJitterMs;
    [ObservableProperty] private double? _liveLoadedRttMs;
    [ObservableProperty] private ThroughputPhase? _activeThroughputPhase;
    [ObservableProperty] private double _liveMbps;
    [ObservableProperty] private double _liveProgress;

    public ObservableCollection<double> DownloadMbpsHistory { get; } = new();
    public ObservableCollection<double> UploadMbpsHistory { get; } = new();
    [ObservableProperty] private double _scaleMaxMbps = 100; // a fixed, stepped Y-scale for the live meter (see NiceScale)
    [ObservableProperty] private IReadOnlyList<OoklaServerCandidate> _ooklaServerCandidates = Array.Empty<OoklaServerCandidate>();
    [ObservableProperty] private bool _isOoklaServerPickerPresented;
    [ObservableProperty] private bool _isLoadingOoklaServerCandidates;

    [ObservableProperty] private IReadOnlyList<MeasurementHistoryEntry> _historyEntries = Array.Empty<MeasurementHistoryEntry>();

    // Samples after the starting frame but before this much elapsed time are kept off the meter.
    private static readonly TimeSpan ScaleSettlingPeriod = TimeSpan.FromSeconds(1);
    private static readonly double[] ScaleTiers = { 10, 25, 50, 100, 250, 500, 1000, 2500, 5000, 10000 };

    [RelayCommand]
    private void ClearHistory()
    {
        // A history file that cannot be deleted is ignored, and the in-memory list is emptied
        // anyway.
        try { _history.ClearAll(); } catch (IOException) { }

        HistoryEntries = Array.Empty<MeasurementHistoryEntry>();
        LatestResult = null;
    }

    [RelayCommand]
    private async Task PresentOoklaServerPickerAsync()
    {
        IsOoklaServerPickerPresented = true;
        IsLoadingOoklaServerCandidates = true;
        try
        {
            var discovered = await OoklaServerDiscovery.FetchServersAsync().ConfigureAwait(true);

            // Only the first few discovered servers are offered (see
            // OoklaServerPickerCandidateLimit above).
            var candidates = discovered.Take(OoklaServerPickerCandidateLimit).ToArray();
            var rows = candidates.Select(s => new OoklaServerCandidate { Server = s }).ToArray();
            OoklaServerCandidates = rows;
            // The rows can be shown before any ping completes, so the loading indicator is cleared
            // here. The finally block clears it again when discovery itself fails.
            IsLoadingOoklaServerCandidates = false;

            // Pings every candidate at once and fills in each row's latency as its
            // probe is awaited, rather than waiting for all of them first.
            var pingTasks = candidates.Select(async server =>
            {
                var id = server.Id;
                var ping = await OoklaServerPing.LatencyMsAsync(server).ConfigureAwait(true);
                return (id, ping);
            }).ToArray();
            foreach (var task in pingTasks)
            {
                // Tasks are awaited in list order, so a fast probe that comes after a slow one is
                // shown only once the slow one finishes. A probe that throws ends the loop and
                // sends control to the catch below.
                var (id, ping) = await task.ConfigureAwait(true);
                // The lookup is by id, not by position. If two discovered servers share an id,
                // only the first row with that id gets the ping.
                var index = Array.FindIndex(rows, c => c.Server.Id == id);
                if (index >= 0)
                {
                    rows[index] = rows[index] with { PingMs = ping };
                    // A copy is assigned because handing back the same array instance would not
                    // count as a change, and the picker would not refresh.
                    OoklaServerCandidates = rows.ToArray();
                }
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Couldn't load nearby servers: " + ex.Message;
        }
        finally
        {
            IsLoadingOoklaServerCandidates = false;
        }
    }

    [RelayCommand]
    private void SelectOoklaServer(OoklaServer server)
    {
        _ooklaPreferredServerStore.Save(server);
        CurrentServerInfo = $"Speed Test · {server.Sponsor} · {server.Name}, {server.Country}";
        ErrorMessage = null;
        IsOoklaServerPickerPresented = false;
        // The getter reads the store on every access, so the change has to be raised by hand after
        // each Save or Clear.
        OnPropertyChanged(nameof(CurrentlyPinnedOoklaServerId));
    }

    [RelayCommand]
    private void SelectAutomaticOoklaServer()
    {
        _ooklaPreferredServerStore.Clear();
        // Clearing the caption lets the next run fill it in with the server it actually measured
        // through.
        CurrentServerInfo = null;
        ErrorMessage = null;
        IsOoklaServerPickerPresented = false;
        OnPropertyChanged(nameof(CurrentlyPinnedOoklaServerId));
    }

    /// <summary>
    /// Loads every past result (newest first) for the history list and native chart, and
    /// makes the most recent one the displayed latest result (persists across app restarts).
    /// </summary>
    public void LoadHistory()
    {
        IReadOnlyList<MeasurementHistoryEntry> entries;
        // An IOException from reading yields an empty list, so the history view and LatestResult
        // are left empty.
        try { entries = _history.LoadAll().OrderByDescending(e => e.Timestamp).ToArray(); }
        catch (IOException) { entries = Array.Empty<MeasurementHistoryEntry>(); }
        HistoryEntries = entries;
        LatestResult = entries.Count > 0 ? entries[0] : null;
    }

    private string? DetectVpnCaption()
    {
        try
        {
            return _vpn.Detect().Active ? "VPN is on: this test is measured through the VPN." : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    [RelayCommand]
    private async Task RunAsync(CancellationToken ct)
    {
        // This guard blocks re-entry when another caller starts a run while one is already in
        // progress. Every later exit resets IsRunning in the finally block.
        if (IsRunning) { return; }
        IsRunning = true;
        // This runs before the try block. DetectVpnCaption handles all of its own exceptions, so
        // it cannot leave IsRunning stuck at true.
        VpnCaption = DetectVpnCaption();
        ErrorMessage = null;
        ProgressMessage = "Starting...";
        ActiveThroughputPhase = null;
        LiveMbps = 0;
        LiveProgress = 0;
        DownloadMbpsHistory.Clear();
        UploadMbpsHistory.Clear();
        ScaleMaxMbps = 100;
        // Clearing these values means a failed or cancelled run shows no stale numbers from an
        // earlier run. LoadHistory brings back LatestResult only after a successful run.
        LatestResult = null;
        LiveDownloadMbps = null;
        LiveUploadMbps = null;
        LivePingMs = null;
        LiveJitterMs = null;
        LiveLoadedRttMs = null;
        CurrentServerInfo = null;

        try
        {
            // Server-controlled measurement provider and endpoints; without a config
            // the built-in Cloudflare backend is used.
            MeasurementEndpointsConfig? runConfig = null;
            try
            {
                runConfig = await _api.GetMeasurementConfigAsync(ct).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException)
            {
                // Server unreachable/misconfigured - fall back to the defaults below.
            }

            var provider = runConfig?.Provider;
            // When the provider is null or an unknown string, the switch falls to the discard arm,
            // so any provider value the code doesn't recognise measures against the
            // Cloudflare-style backend.
            IThroughputMeasuring tester = provider switch
            {
                // M-Lab NDT7, located through the configured locate URL or the public default.
                "ndt7" => new Ndt7ThroughputTester(runConfig!.Ndt7LocateUrl.Length > 0
                    ? runConfig.Ndt7LocateUrl
                    : "https://locate.measurementlab.net/v2/nearest/ndt/ndt7"),
                "ookla" => new OoklaThroughputTester(
                    await OoklaServerDiscovery.FetchServersAsync(cancellationToken: ct).ConfigureAwait(true),
                    // The user's pinned server preference, if any.
                    preferredServerStore: _ooklaPreferredServerStore),
                // The configured Cloudflare-style backend, with a fixed fallback for
                // every value the config doesn't provide.
                // null => Cloudflare's own built-in backend.
                "cloudflare" or _ => new ThroughputTester(
                    parallelStreams: runConfig?.ParallelStreams ?? 4,
                    chunkBytes: runConfig?.ChunkBytes ?? 25_000_000,
                    downloadUrl: string.IsNullOrEmpty(runConfig?.DownloadUrl) ? "https://speed.cloudflare.com/__down" : runConfig!.DownloadUrl!,
                    uploadUrl: string.IsNullOrEmpty(runConfig?.UploadUrl) ? "https://speed.cloudflare.com/__up" : runConfig!.UploadUrl!),
            };

            // A LatencyUrl that is present but not an absolute URI is ignored, and the probe falls
            // back to its own default.
            var latencyProbe = !string.IsNullOrEmpty(runConfig?.LatencyUrl) && Uri.TryCreate(runConfig.LatencyUrl, UriKind.Absolute, out var parsedFallbackLatencyUrl)
                ? new LatencyProbe(fallbackUrl: parsedFallbackLatencyUrl)
                : new LatencyProbe();

            var runner = new MeasurementSuiteRunner(tester, latencyProbe);
            var report = await runner.RunAsync(
                deviceId: DeviceId,
                os: _os,
                osVersion: _osVersion,
                appVersion: AppInfo.Version,
                progress: message => _dispatcher.Enqueue(() => ProgressMessage = message),
                serverInfoProgress: info => _dispatcher.Enqueue(() => CurrentServerInfo = info),
                onSample: (phase, sample) => _dispatcher.Enqueue(() =>
                {
                    ActiveThroughputPhase = phase;
                    LiveProgress = sample.Progress;
                    // Progress and phase are updated before this check, so the progress bar keeps
                    // moving through the warm-up second even while the meter's reading is held.
                    if (!ShouldDisplaySample(sample)) { return; }
                    LiveMbps = sample.InstantMbps;
                    // Because of the check just above, this leaves out only the 0-elapsed frame.
                    // It moves the needle but is never recorded, so the history series start from
                    // the first real reading.
                    if (!IsRealSample(sample)) { return; } // the 0-elapsed starting frame: drives the needle only
                    switch (phase)
                    {
                        case ThroughputPhase.Download:
                            DownloadMbpsHistory.Add(sample.InstantMbps);
                            break;
                        case ThroughputPhase.Upload:
                            UploadMbpsHistory.Add(sample.InstantMbps);
                            break;
                    }

                    // Only download samples can widen the scale. Upload readings are drawn against
                    // whatever scale the download left, and the scale resets to 100 only at the
                    // start of the next run.
                    if (phase == ThroughputPhase.Download)
                    {
                        // The scale only ever grows during a run, so the needle keeps
                        // fitting as the download ramps up.
                        var required = NiceScale(sample.InstantMbps);
                        if (required > ScaleMaxMbps) { ScaleMaxMbps = required; }
                    }
                }),
                liveRttProgress: (rttMs, jitterMs) => _dispatcher.Enqueue(() =>
                {
                    LivePingMs = rttMs;
                    LiveJitterMs = jitterMs;
                }),
                liveRpmProgress: (mbps, loadedRttMs) => _dispatcher.Enqueue(() =>
                {
                    LiveDownloadMbps = mbps;
                    LiveLoadedRttMs = loadedRttMs;
                }),
                liveUploadMbps: mbps => _dispatcher.Enqueue(() =>
                {
                    LiveUploadMbps = mbps;
                    // The upload result arriving marks the end of the throughput phases, so the
                    // needle and progress go back to their idle state here and not only in the
                    // finally block.
                    ActiveThroughputPhase = null;
                    LiveMbps = 0;
                    LiveProgress = 0;
                }),
                ct: ct).ConfigureAwait(true);

            // The report is saved locally before the upload. A history write that throws
            // IOException is shown as ErrorMessage, and the report is still uploaded.
            try
            {
                _history.Append(report);
            }
            catch (IOException ex)
            {
                ErrorMessage = "Couldn't save the result to the history: " + ex.Message;
            }
            LoadHistory(); // latest first (OrderByDescending(Timestamp))

            try
            {
                // The upload still honours ct. If it is cancelled after the local save, the result
                // stays in the history and no error is shown.
                await _api.SubmitReportAsync(report, ct).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException)
            {
                // The result is already in the local history; a failed upload
                // doesn't fail the run.
            }
        }
        catch (OperationCanceledException) { /* cancelled - no error shown */ }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or IOException
            or System.Net.WebSockets.WebSocketException or ThroughputHttpException or OoklaException or Ndt7Exception)
        {
            ErrorMessage = "Measurement failed: " + ex.Message;
        }
        finally
        {
            IsRunning = false;
            ProgressMessage = null;
            ActiveThroughputPhase = null;
            LiveMbps = 0;
            LiveProgress = 0;
        }
    }

    // The smallest tier that leaves 15% headroom above the value; beyond the top tier,
    // the value plus 20%, rounded up.
    private static double NiceScale(double value)
    {
        // Array.Find returns default(double), 0, when no tier fits, so 0 means the value needs
        // more than the top tier. Example: 80 Mbps needs 92, which gives the 100 tier, while 9000
        // Mbps needs 10350, which gives ceil(9000 * 1.2) = 10800.
        var required = Array.Find(ScaleTiers, tier => tier >= value * 1.15);
        // A value of 0 or less makes the first tier, 10, match, so this branch only runs above the
        // top tier and never returns 0 there.
        return required == 0 ? Math.Ceiling(value * 1.2) : required;
    }

    /// <summary>
    /// Whether a given sample should reach the meter: the 0-elapsed starting frame,
    /// and every sample from ScaleSettlingPeriod onward. Samples in between are
    /// warm-up readings and are skipped.
    /// </summary>
    public static bool ShouldDisplaySample(ThroughputSample sample)
        => sample.ElapsedSeconds == 0 || sample.ElapsedSeconds >= ScaleSettlingPeriod.TotalSeconds;

    /// <summary>
    /// Whether a displayed sample is a real measurement worth recording as a
    /// history point (as opposed to only driving the meter) - excludes
    /// only the 0-elapsed starting frame.
    /// </summary>
    public static bool IsRealSample(ThroughputSample sample) => sample.ElapsedSeconds > 0;
}
