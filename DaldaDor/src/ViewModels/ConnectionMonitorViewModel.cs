using CommunityToolkit.Mvvm.ComponentModel;
using DaldaDor.Monitor;

namespace DaldaDor.ViewModels;

/// <summary>
/// The connection monitor behind the Monitor page and the tray popup. One timer samples the
/// adapter counters (every 250 ms while someone watches, every second otherwise), refreshes the
/// primary link, Wi-Fi and network name when the network changes or a fallback passes, and runs
/// the health check at its interval while it is on and the features are unlocked. The history is
/// kept in a <see cref="MonitorHistoryRecorder"/> and saved once a minute. The work runs on the
/// timer's thread; the bound properties change through the UI dispatcher.
/// </summary>
public sealed partial class ConnectionMonitorViewModel : ObservableObject, IDisposable
{
    /// <summary>How often the health check runs, and how often in battery saver.</summary>
    public const int ProbeSeconds = 60;
    public const int BatterySaverProbeSeconds = 180;

    /// <summary>The history stores bytes per second: 1 Mbps is 125,000 B/s.</summary>
    private const double BytesPerSecondPerMbps = 1_000_000 / 8d;

    private static readonly TimeSpan SaveInterval = TimeSpan.FromMinutes(1);

    private readonly IInterfaceCounterSource _counters;
    private readonly IWifiInfoReader _wifi;
    private readonly IGatewayReader _gateway;
    private readonly PingHealthProbe _probe;
    private readonly NetworkIdentity _identity;
    private readonly NetworkProfileStore _profiles;
    private readonly IMonitorEnvironment _environment;
    private readonly Func<bool> _canUseFeatures;
    private readonly Func<bool> _isSpeedTestRunning;
    private readonly TimeProvider _clock;
    private readonly IUiDispatcher _dispatcher;
    private readonly IPrimaryLinkReader _primaryLink;
    private readonly MonitorHistoryStore _history;
    private readonly IConnectionAlertNotifier? _notifier;
    private readonly Func<AlertOptions> _alertOptions;
    private readonly ObservationCounter _observers = new();
    private readonly ITimer _timer;

    // Everything from here down is read and written under _gate.
    private readonly object _gate = new();
    private readonly MonitorHistoryRecorder _recorder;
    private readonly ThroughputRateTracker _rates = new();
    private readonly LiveRateSeries _series = new();
    private readonly HistoryAccumulator _accumulator = new();
    private readonly ConnectionAlertPolicy _alerts = new();
    private DateTimeOffset? _lastTick, _lastRefresh, _lastChange, _lastWifiRead, _lastProbe, _badSince;
    private DateTimeOffset _lastSave;
    private WifiDetails? _lastWifi;
    private SignalQuality? _lastQuality;
    private AlertOptions _lastAlertOptions;
    private bool _paused;

    private int _ticking, _refreshing, _probing;
    private volatile bool _healthCheckEnabled;

    [ObservableProperty] private IReadOnlyList<RateSample> _liveSeries = [];
    [ObservableProperty] private double? _downloadMbps;
    [ObservableProperty] private double? _uploadMbps;
    [ObservableProperty] private WifiDetails? _wifiDetails;
    [ObservableProperty] private PrimaryLinkKind _primaryLinkKind;
    [ObservableProperty] private string? _primaryAdapterName;
    [ObservableProperty] private bool _wifiAlsoConnected;
    [ObservableProperty] private SignalQuality? _signalQuality;
    /// <summary>The saved profile's name for this network, not the live Wi-Fi name.</summary>
    [ObservableProperty] private string? _currentNetworkName;
    [ObservableProperty] private HealthStatus? _currentHealth;
    [ObservableProperty] private PingStats? _lastInternetStats;

    public ConnectionMonitorViewModel(
        IInterfaceCounterSource counters,
        IWifiInfoReader wifi,
        IGatewayReader gateway,
        PingHealthProbe probe,
        NetworkIdentity identity,
        NetworkProfileStore profiles,
        IMonitorEnvironment environment,
        Func<bool> canUseFeatures,
        Func<bool> isSpeedTestRunning,
        TimeProvider clock,
        IUiDispatcher dispatcher,
        IPrimaryLinkReader primaryLink,
        MonitorHistoryStore history,
        INetworkChangeSource changes,
        IConnectionAlertNotifier? alertNotifier,
        Func<AlertOptions> alertOptions)
    {
        _counters = counters;
        _wifi = wifi;
        _gateway = gateway;
        _probe = probe;
        _identity = identity;
        _profiles = profiles;
        _environment = environment;
        _canUseFeatures = canUseFeatures;
        _isSpeedTestRunning = isSpeedTestRunning;
        _clock = clock;
        _dispatcher = dispatcher;
        _primaryLink = primaryLink;
        _history = history;
        _notifier = alertNotifier;
        _alertOptions = alertOptions;
        _lastSave = clock.GetUtcNow();
        _recorder = history.Load(_lastSave);
        changes.Changed += (_, _) => { lock (_gate) _lastChange = _clock.GetUtcNow(); };
        // Made last, so no tick can find the view model half built.
        _timer = clock.CreateTimer(_ => Tick(), null, SamplingPolicy.IdleInterval, SamplingPolicy.IdleInterval);
    }

    /// <summary>
    /// Turning the check off closes an ongoing outage at its last bad reading and forgets the
    /// current reading; turning it on checks at the next tick.
    /// </summary>
    public bool HealthCheckEnabled
    {
        get => _healthCheckEnabled;
        set
        {
            if (_healthCheckEnabled == value) return;
            _healthCheckEnabled = value;
            lock (_gate)
            {
                _lastProbe = null;
                if (!value) StopChecking();
            }
            if (!value)
            {
                CurrentHealth = null;
                LastInternetStats = null;
            }
            OnPropertyChanged();
        }
    }

    public int ProbeIntervalSeconds => _environment.IsBatterySaver ? BatterySaverProbeSeconds : ProbeSeconds;

    /// <summary>
    /// Raised by <see cref="OpenQuickOptimizer"/> with the choices saved for the current network
    /// (null when none) and the primary link's kind, for the shell to open the Quick Optimizer.
    /// </summary>
    public event Action<NetworkProfileChoices?, PrimaryLinkKind>? QuickOptimizerRequested;

    /// <summary>The first observer gets a fresh link and Wi-Fi reading at once, and the finer cadence.</summary>
    public void BeginLiveObservation()
    {
        if (!_observers.Begin()) return;
        lock (_gate) _lastRefresh = null;
        _timer.Change(SamplingPolicy.ObservedInterval, SamplingPolicy.ObservedInterval);
    }

    public void EndLiveObservation()
    {
        if (_observers.End()) _timer.Change(SamplingPolicy.IdleInterval, SamplingPolicy.IdleInterval);
    }

    public IReadOnlyList<ChartBucket> GetChartBuckets(MonitorHistoryRange range)
    {
        lock (_gate) return _recorder.Buckets(range, _clock.GetUtcNow());
    }

    public IReadOnlyList<HourRow> GetReportHours()
    {
        lock (_gate) return _recorder.Hours;
    }

    public IReadOnlyList<OutageRecord> GetOutages()
    {
        lock (_gate) return _recorder.Outages;
    }

    public IReadOnlyList<HealthPoint> GetHealthPoints()
    {
        lock (_gate) return _recorder.HealthHistory;
    }

    public IReadOnlyList<SpeedBucket> GetSpeedBuckets()
    {
        lock (_gate) return _recorder.SpeedBuckets;
    }

    /// <summary>Forgets the whole history, on disk too; the live rates and the health check go on.</summary>
    public void ClearHistory()
    {
        lock (_gate)
        {
            _recorder.Clear();
            _history.Delete();
        }
    }

    public void OpenQuickOptimizer()
    {
        var key = _identity.ComputeKey();
        QuickOptimizerRequested?.Invoke(key is null ? null : _profiles.Get(key)?.Choices, PrimaryLinkKind);
    }

    /// <summary>
    /// The Wi-Fi network's name, read only when asked for. Null without Wi-Fi, and when Windows
    /// withholds the name because location access is off.
    /// </summary>
    public async Task<string?> ReadLiveSsidAsync()
    {
        var details = await _wifi.ReadAsync(includeSsid: true, CancellationToken.None);
        return string.IsNullOrWhiteSpace(details?.Ssid) ? null : details.Ssid;
    }

    /// <summary>Stops the timer and saves the history; an ongoing outage reads as stopped when loaded again.</summary>
    public void Dispose()
    {
        _timer.Dispose();
        lock (_gate) _history.TrySave(_recorder, _clock.GetUtcNow());
    }

    private void Tick()
    {
        // A tick still busy when the next one is due (a slow adapter read) makes that one skip.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            var now = _clock.GetUtcNow();
            bool refresh, probe;
            lock (_gate)
            {
                // Asleep, nothing is measured and the check counts as stopped, so the history shows
                // no data for that time rather than an outage.
                if (_environment.IsAsleep)
                {
                    if (!_paused) StopChecking();
                    _paused = true;
                    return;
                }
                _paused = false;
                Sample(now);
                refresh = NetworkRefreshPolicy.IsDue(now, _lastRefresh, _lastChange, _observers.IsObserved);
                if (refresh) _lastRefresh = now;
                // A speed test fills the line, so a check during one would only measure the test.
                probe = _healthCheckEnabled && _canUseFeatures() && !_isSpeedTestRunning()
                    && (_lastProbe is not { } last || now - last >= TimeSpan.FromSeconds(ProbeIntervalSeconds));
                if (probe) _lastProbe = now;
                if (now - _lastSave >= SaveInterval)
                {
                    _lastSave = now;
                    _recorder.Prune(now);
                    _history.TrySave(_recorder, now);
                }
            }
            // Each runs on while the timer goes on; one still running makes the next one skip.
            if (refresh && Interlocked.Exchange(ref _refreshing, 1) == 0) _ = RefreshNetworkAsync(now);
            if (probe && Interlocked.Exchange(ref _probing, 1) == 0) _ = CheckHealthAsync(now);
        }
        finally
        {
            Volatile.Write(ref _ticking, 0);
        }
    }

    private void Sample(DateTimeOffset now)
    {
        // A tick this late (a stalled or sleeping machine) would spread the whole gap over one
        // rate: the gap is drawn as no data, at most a trace's width of it, and counting restarts.
        if (_lastTick is { } last && now - last > SamplingPolicy.MaxTickGap)
        {
            _rates.Reset();
            _accumulator.Reset();
            _series.AppendSlots(new RateSample(null, null), Math.Min((now - last).TotalSeconds, LiveRateSeries.Capacity / 4.0));
        }
        _lastTick = now;
        _rates.Update(_counters.Read(), now);
        var interval = _rates.LastInterval;
        RateSample shown;
        if (_observers.IsObserved || interval is not { } measured)
        {
            _series.Add(interval);
            shown = _series.OneSecondMean();
        }
        else
        {
            // Unwatched, a reading comes each second; it is drawn as the 250 ms points the trace
            // holds, so the trace keeps its time scale for the next observer.
            shown = new RateSample(measured.DownMbps, measured.UpMbps);
            _series.AppendSlots(shown, (measured.To - measured.From).TotalSeconds);
        }
        if (_accumulator.Add(interval) is { DownMbps: { } down, UpMbps: { } up } second)
            _recorder.RecordInterval(down * BytesPerSecondPerMbps, up * BytesPerSecondPerMbps, second.From, second.To);
        var points = _series.Snapshot();
        _dispatcher.Enqueue(() =>
        {
            DownloadMbps = shown.DownMbps;
            UploadMbps = shown.UpMbps;
            LiveSeries = points;
        });
    }

    private async Task RefreshNetworkAsync(DateTimeOffset now)
    {
        try
        {
            var link = _primaryLink.Read();
            bool wifiDue;
            WifiDetails? wifi;
            lock (_gate)
            {
                wifiDue = NetworkRefreshPolicy.WifiReadDue(link.HasWifiAdapter, _observers.IsObserved, _lastWifiRead, now);
                if (wifiDue) _lastWifiRead = now;
                // No Wi-Fi adapter is no Wi-Fi; a read not due yet keeps the last one.
                wifi = link.HasWifiAdapter ? _lastWifi : null;
            }
            if (wifiDue) wifi = await _wifi.ReadAsync(includeSsid: false, CancellationToken.None).ConfigureAwait(false);

            // Seeing the network gives it a profile, named with a placeholder the first time.
            var key = _identity.ComputeKey();
            var name = key is null ? null : _profiles.Touch(key, link.Kind == PrimaryLinkKind.Wired).Name;

            SignalQuality? quality;
            lock (_gate)
            {
                _lastWifi = wifi;
                var rssi = wifi?.RssiDbm ?? (wifi?.SignalPercent is { } percent ? WiFiSignalAdvice.RssiFromSignalPercent(percent) : null);
                quality = _lastQuality = rssi is { } dbm ? WiFiSignalAdvice.Classify(dbm, _lastQuality) : null;
            }
            _dispatcher.Enqueue(() =>
            {
                PrimaryLinkKind = link.Kind;
                PrimaryAdapterName = link.AdapterName;
                WifiDetails = wifi;
                WifiAlsoConnected = link.Kind == PrimaryLinkKind.Wired && wifi is not null;
                SignalQuality = quality;
                CurrentNetworkName = name;
            });
        }
        finally
        {
            Volatile.Write(ref _refreshing, 0);
        }
    }

    private async Task CheckHealthAsync(DateTimeOffset at)
    {
        try
        {
            var sample = await _probe.ProbeAsync(_gateway.ReadGateway(), CancellationToken.None).ConfigureAwait(false);
            var status = HealthClassifier.Classify(sample);
            AlertMessage? alert;
            lock (_gate)
            {
                // Turned off, or asleep, while the echoes were out: the reading no longer counts.
                if (!_healthCheckEnabled || _paused) return;
                var internet = sample.Internet;
                _recorder.RecordHealth(status, internet?.MedianMs, internet?.Lost ?? 0, internet?.Sent ?? 0, at, ProbeIntervalSeconds);
                alert = Alert(status, at);
            }
            _dispatcher.Enqueue(() =>
            {
                CurrentHealth = status;
                LastInternetStats = sample.Internet;
                if (alert is not null && _notifier is { IsAllowed: true } notifier) notifier.Show(alert);
            });
        }
        finally
        {
            Volatile.Write(ref _probing, 0);
        }
    }

    /// <summary>A bad period starts at its first bad check and ends at the first check that is not bad.</summary>
    private AlertMessage? Alert(HealthStatus status, DateTimeOffset now)
    {
        var options = _alertOptions();
        // Changed settings make the next check an initial reading again.
        if (options != _lastAlertOptions) _alerts.Reset();
        _lastAlertOptions = options;
        if (status >= HealthStatus.Poor)
        {
            _badSince ??= now;
            return _alerts.Probe(status, _badSince.Value, now, options);
        }
        if (_badSince is not { } since) return _alerts.Probe(status, now, now, options);
        _badSince = null;
        return _alerts.Recovered(since, now, options);
    }

    private void StopChecking()
    {
        _recorder.StopMonitoring();
        _alerts.Stopped();
        _badSince = null;
    }
}
