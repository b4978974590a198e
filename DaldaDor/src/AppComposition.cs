using DaldaDor.Analyze;
using DaldaDor.Api;
using DaldaDor.Appliers;
using DaldaDor.Auth;
using DaldaDor.Elevation;
using DaldaDor.Licensing;
using DaldaDor.Measurement;
using DaldaDor.Monitor;
using DaldaDor.ViewModels;

namespace DaldaDor;

/// <summary>
/// Single-process composition root. The shared services (<see cref="ApiClient"/>, the auth session, device
/// activation, monitor settings and the network readers) are lazily created process-wide singletons.
/// </summary>
public static class AppComposition
{
    /// <summary>
    /// Every Lazy here uses the default thread-safe mode, so a shared instance is built once even
    /// if two threads ask for it at the same time.
    /// </summary>
    private static readonly Lazy<ApiClient> SharedApi = new(() => new ApiClient());
    private static readonly Lazy<DeviceInfoProvider> SharedDeviceInfo = new(() => new DeviceInfoProvider());
    /// <summary>
    /// The session factory wires the refresh handler before returning, so any code that reaches the
    /// session through this Lazy sees a client that can already refresh on an unauthorized
    /// response.
    /// </summary>
    private static readonly Lazy<AuthSession> SharedSession = new(() =>
    {
        // On an unauthorized response the API client asks the session to refresh its access token.
        AuthSession session = new(SharedApi.Value, new DpapiTokenStore(), SharedDeviceInfo.Value);
        // The handler captures the local session rather than SharedSession.Value, since reading
        // the Lazy from inside its own factory would recurse.
        SharedApi.Value.SetUnauthorizedRefreshHandler(() => session.RefreshAccessTokenIfPossibleAsync());
        return session;
    });
    private static readonly Lazy<DeviceActivationService> SharedDeviceActivation =
        new(() => new DeviceActivationService(SharedApi.Value, SharedDeviceInfo.Value, new DeviceActivationStore()));
    private static readonly Lazy<AuthViewModel> SharedAuthViewModel =
        new(() => new AuthViewModel(SharedSession.Value, SharedDeviceActivation.Value));

    /// <summary>
    /// ONE process-wide <see cref="MonitorSettingsService"/>, so pause/alerts apply to every sample evaluated
    /// in this process.
    /// </summary>
    private static readonly Lazy<MonitorSettingsService> SharedMonitorSettings =
        new(() => new MonitorSettingsService(new MonitorSettingsStore()));
    // Single process-wide instances of the read-only Monitor abstractions, so every consumer watches the SAME
    // primary-link/gateway/network-change instances rather than each spawning their own.
    private static readonly Lazy<PrimaryLinkReader> SharedPrimaryLink = new(() => new PrimaryLinkReader());
    /// <summary>
    /// The gateway reader is given the shared primary-link reader, so both see the same primary
    /// link.
    /// </summary>
    private static readonly Lazy<DefaultGatewayReader> SharedGateway = new(() => new DefaultGatewayReader(SharedPrimaryLink.Value));
    private static readonly Lazy<NetworkProfileStore> SharedProfiles = new(() => new NetworkProfileStore());
    /// <summary>
    /// The network key comes from the install salt, the gateway and the ARP table; saved profiles
    /// are stored under this key.
    /// </summary>
    private static readonly Lazy<NetworkIdentity> SharedNetworkIdentity =
        new(() => new NetworkIdentity(new FileInstallSaltStore(), SharedGateway.Value, new ArpTableReader()));
    private static readonly Lazy<SystemNetworkChangeSource> SharedNetworkChanges = new(() => new SystemNetworkChangeSource());

    public static AuthViewModel MakeAuthViewModel() => SharedAuthViewModel.Value;

    /// <summary>
    /// A new view model is made on every call, but all of them share the API client, the device
    /// info and the auth view model.
    /// </summary>
    public static MeasurementViewModel MakeMeasurementViewModel(IUiDispatcher dispatcher)
    {
        // SharedDeviceInfo is the one process-wide DeviceInfoProvider (matches SharedSession / SharedApi), not
        // a fresh instance per call.
        DeviceInfoProvider deviceInfo = SharedDeviceInfo.Value;
        // Fetching the shared auth view model here also creates the session and device activation
        // if they do not exist yet.
        AuthViewModel auth = SharedAuthViewModel.Value;
        MeasurementViewModel viewModel = new(
            new MeasurementHistoryStore(),
            SharedApi.Value,
            auth.ActivatedDeviceId ?? LocalDeviceId(),
            deviceInfo.Os,
            deviceInfo.OsVersion,
            dispatcher,
            vpnDetector: new SystemVpnDetector());
        // Follow later changes of the activated device id.
        auth.PropertyChanged += (_, e) =>
        {
            // The handler is never removed, so the shared auth view model keeps every measurement
            // view model made here reachable.
            if (e.PropertyName == nameof(AuthViewModel.ActivatedDeviceId))
                viewModel.DeviceId = auth.ActivatedDeviceId ?? LocalDeviceId();
        };
        return viewModel;
    }

    /// <summary>
    /// The device id is read once when the view model is built; a later activation does not update
    /// it here, unlike the measurement view model.
    /// </summary>
    public static OptimizerViewModel MakeOptimizerViewModel() => new(
        SharedApi.Value,
        MechanismRegistry.CreateDefault(),
        new ActiveNetworkAdapterDetector(),
        new EnvironmentCapture(),
        new MtuProbe(),
        new ScheduledTaskElevatedLauncher(),
        SharedAuthViewModel.Value.ActivatedDeviceId ?? LocalDeviceId(),
        new SystemVpnDetector(),
        new SystemActiveConnectionKindDetector());

    /// <summary>The one process-wide <see cref="MonitorSettingsService"/> (see <see cref="SharedMonitorSettings"/>).</summary>
    public static MonitorSettingsService MakeMonitorSettings() => SharedMonitorSettings.Value;

    public static ConnectionMonitorViewModel MakeConnectionMonitorViewModel(
        IUiDispatcher dispatcher,
        IMonitorEnvironment environment,
        Func<bool> canUseFeatures,
        Func<bool> isSpeedTestRunning,
        IConnectionAlertNotifier? alertNotifier = null) => new(
        new NetworkInterfaceCounterSource(SharedNetworkChanges.Value),
        new NetshWifiInfoReader(),
        SharedGateway.Value,
        new PingHealthProbe(new SystemPinger()),
        SharedNetworkIdentity.Value,
        SharedProfiles.Value,
        environment,
        canUseFeatures,
        isSpeedTestRunning,
        TimeProvider.System,
        dispatcher,
        SharedPrimaryLink.Value,
        new MonitorHistoryStore(),
        SharedNetworkChanges.Value,
        alertNotifier,
        () =>
        {
            // Settings are read on every call, so a change to monitor settings reaches the next
            // alert check without rebuilding the view model.
            return AlertOptions.From(SharedMonitorSettings.Value.Current);
        });

    /// <summary>
    /// Loads the device's speed-test history from the local measurement store, projected onto
    /// <see cref="ReportSpeedTest"/> entries. An I/O, access, JSON or not-supported failure yields an empty list.
    /// </summary>
    public static IReadOnlyList<ReportSpeedTest> LoadReportSpeedTests()
    {
        // Any other exception, including a null inside a stored report, is not caught here and
        // reaches the caller.
        try
        {
            return new MeasurementHistoryStore().LoadAll()
                .Select(e => new ReportSpeedTest(e.Timestamp, e.Report.Metrics.DownloadMbps, e.Report.Metrics.UploadMbps, e.Report.Metrics.IdleRttMs))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or NotSupportedException)
        {
            return Array.Empty<ReportSpeedTest>();
        }
    }

    /// <summary>
    /// The Analyze page's settings view model: the Windows-settings reader, the process-wide primary-link
    /// reader, the Wi-Fi reader, the power observations, the quick-parameters source on the process-wide
    /// <see cref="ApiClient"/>, the MTU path probe, and the saved choices for the current network.
    /// <paramref name="optimizerSelection"/> is an optional live read of the Optimizer's current selection.
    /// </summary>
    public static AnalyzeSettingsViewModel MakeAnalyzeSettingsViewModel(
        IPowerInfo power,
        Func<bool> canUseFeatures,
        Func<string> deviceId,
        Func<OptimizerSelection?>? optimizerSelection = null)
        => new(
            new WindowsSettingsReader(new LocalMachineRegistry(), new NetshInterfaceMtuReader(new ProcessCommandRunner())),
            SharedPrimaryLink.Value,
            new NetshWifiInfoReader(),
            power,
            new ApiQuickParametersSource(SharedApi.Value),
            new MtuPathProbe(new MtuProbe()),
            canUseFeatures,
            deviceId,
            SavedChoicesForCurrentNetwork,
            optimizerSelection);

    /// <summary>
    /// The saved Optimizer choices for the CURRENTLY ACTIVE network, keyed by the local network key
    /// (NetworkIdentity.ComputeKey). Null when no network is identified or no profile is saved there.
    /// </summary>
    public static NetworkProfileChoices? SavedChoicesForCurrentNetwork()
    {
        // A null key means no network could be identified; saving is refused in that case, and no
        // choices are loaded.
        var key = SharedNetworkIdentity.Value.ComputeKey();
        if (key is null) return null;
        return SharedProfiles.Value.Get(key)?.Choices;
    }

    public static bool TrySaveOptimizerChoices(NetworkProfileChoices choices)
    {
        var key = SharedNetworkIdentity.Value.ComputeKey();
        // False tells the caller nothing was saved, so there is no key to save the choices under.
        if (key is null) return false;
        SharedProfiles.Value.SaveChoices(key, choices);
        return true;
    }

    /// <summary>
    /// An existing, non-blank file wins; otherwise a new GUID is written, so the id stays stable
    /// across runs until the file is removed or emptied.
    /// </summary>
    private static string LocalDeviceId()
    {
        string path = Path.Combine(AppSupport.Directory, "measurement-device-id");
        // A file holding only whitespace counts as missing and is overwritten with a new id.
        if (File.Exists(path) && !string.IsNullOrWhiteSpace(File.ReadAllText(path).Trim()))
            return File.ReadAllText(path).Trim();

        Directory.CreateDirectory(AppSupport.Directory);
        string id = Guid.NewGuid().ToString();
        File.WriteAllText(path, id);
        return id;
    }
}
