/*
 * Drives the optimizer view model and the settings analysis end to end against fakes, and checks
 * the text and states a user would see. One helper builds every optimizer with a single Ethernet
 * adapter, dry-run mechanisms and a counting launcher, so each test varies only the API client and
 * the simulated path. The licence test must start the stub server, register, log in and set the
 * token before it loads adapters, then options, then runs the calculation. The analysis test feeds
 * the readers canned registry values and netsh text, then checks every row it produces against a
 * fixed recommendation.
 */
using DaldaDor.Analyze;
using DaldaDor.Api;
using DaldaDor.Appliers;
using DaldaDor.Measurement;
using DaldaDor.Monitor;
using DaldaDor.Stubs;
using DaldaDor.ViewModels;

namespace DaldaDor.Tests;

/// <summary>
/// The Quick Optimizer and the settings analysis, made as AppComposition makes them, with fakes only
/// for what reaches Windows (adapters, ICMP, registry, netsh) and the API stand-in for the server.
/// </summary>
public class OptimizerTests
{
    /// <summary>
    /// Reports one wired adapter and no Wi-Fi details, so the optimizer sees a plain Ethernet
    /// machine.
    /// </summary>
    private sealed class Environment : IEnvironmentCapture
    {
        public IReadOnlyList<AdapterInfo>? CaptureAdapters() => [new AdapterInfo { Name = "Ethernet" }];
        public WifiInfo? CaptureWifi() => null;
    }

    /// <summary>
    /// Serves both detector interfaces, and both answers name Ethernet. The explicit implementation
    /// is needed because both interfaces declare Detect with different return types.
    /// </summary>
    private sealed class Detector : IActiveNetworkAdapterDetector, IActiveConnectionKindDetector
    {
        public string Detect() => "Ethernet";
        ActiveConnection IActiveConnectionKindDetector.Detect() => new(ConnectionKind.Ethernet, "Ethernet", null);
    }

    private sealed class Launcher : IElevatedApplyLauncher
    {
        /// <summary>
        /// Counts calls so a test can prove that nothing reached the elevated apply step. Every
        /// call reports success.
        /// </summary>
        public int Runs;
        public Task<ElevatedApplyResult> RunAsync(ElevatedApplyRequest request, CancellationToken ct = default)
        {
            Runs++;
            return Task.FromResult(new ElevatedApplyResult(true, [], null));
        }
    }

    private sealed class Adapters : IAdapterCatalog
    {
        public IReadOnlyList<string> Names => ["Ethernet"];
        public IReadOnlyList<string> Guids => [];
    }

    /// <summary>A path on which echoes up to <paramref name="largestPayload"/> bytes come back.</summary>
    private static MtuProbe Path(int largestPayload) =>
        new((host, payload, _) => Task.FromResult(host == "1.1.1.1" && payload <= largestPayload));

    /// <summary>
    /// A Detector fills both detector parameters, and the mechanism registry is the dry-run one, so
    /// no mechanism changes the system.
    /// </summary>
    private static OptimizerViewModel Optimizer(ApiClient api, Launcher launcher, MtuProbe probe) => new(
        api,
        MechanismRegistry.CreateDryRun(new Adapters()),
        new Detector(),
        new Environment(),
        probe,
        launcher,
        "device-1",
        new NoVpnDetector(),
        new Detector());

    [Fact]
    public async Task CalculationRefusedByTheApiIsShownAndNothingCanBeApplied()
    {
        // Port 0 lets the operating system pick a free port, and BaseAddress then gives the port
        // that was actually bound.
        await using var server = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        var api = new ApiClient(new Uri(server.BaseAddress(), "api/v1/"));
        // Registers and logs in so the calculation request carries an access token, which makes
        // the refusal checked below the licence one.
        await api.RegisterAsync("optimizer@example.com", "secret-1");
        api.SetAccessToken((await api.LoginAsync(new LoginRequest { Username = "optimizer@example.com", Password = "secret-1" })).AccessToken);
        var launcher = new Launcher();
        var optimizer = Optimizer(api, launcher, Path(1472));

        await optimizer.LoadAdaptersAsync();
        await optimizer.LoadOptionsAsync();
        await optimizer.CalculateCommand.ExecuteAsync(null);
        // The refusal is kept here because the apply attempt replaces StatusMessage.
        var refused = optimizer.StatusMessage;
        await optimizer.ApplyCommand.ExecuteAsync(null);

        // The Ethernet answer from the detector becomes the direct_ethernet connection type.
        Assert.Equal("direct_ethernet", optimizer.SelectedConnectionType);
        Assert.Equal("Calculation failed: No licence is available from this stand-in.", refused);
        Assert.Null(optimizer.Parameters);
        Assert.Equal("Calculate settings before applying them.", optimizer.StatusMessage);
        // Applying without parameters must stop before the launcher, so its run count stays at
        // zero.
        Assert.Equal(0, launcher.Runs);
    }

    [Fact]
    public async Task FindBestMtuReportsTheLargestPacketThatPasses()
    {
        // No server is started at this address, so the result comes from the probe. Echoes pass
        // with up to 1464 bytes of payload, and 1464 plus 28 bytes of IP and ICMP headers gives
        // the 1492 asserted.
        var optimizer = Optimizer(new ApiClient(new Uri("http://127.0.0.1:9/api/v1/")), new Launcher(), Path(1464));

        await optimizer.FindBestMtuCommand.ExecuteAsync(null);

        Assert.StartsWith("Largest non-fragmenting MTU on this path: 1492.", optimizer.FindMtuResult);
    }

    [Fact]
    public async Task AProbeWithNoReplyIsUnavailableAndALostEchoIsTriedAgain()
    {
        // An echo that never answers at any size gives an unavailable result that names the host
        // instead of a size.
        var silent = await new MtuProbe((_, _, _) => Task.FromResult(false)).ProbeAsync("1.1.1.1", 28, 1472, default);
        var sent = 0;
        // Every first echo is lost; the second of each pair answers up to 1400 bytes.
        var lossy = await new MtuProbe((_, payload, _) => Task.FromResult(++sent % 2 == 0 && payload <= 1400))
            .ProbeAsync("1.1.1.1", 28, 1472, default);

        Assert.Equal(new MtuProbeResult(false, null, "no reply from 1.1.1.1"), silent);
        // The largest answered payload is 1400, reported as 1400 + 28 = 1428. The lost first
        // echoes do not lower it because each one is tried again.
        Assert.Equal(new MtuProbeResult(true, 1428, null), lossy);
    }

    private sealed class Registry : IWindowsRegistry
    {
        /// <summary>
        /// Tcp1323Opts 1 sets only the window-scaling bit, so scaling reads On and timestamps read
        /// Off. The KeepAliveTime throw must end as a CantRead row and must not fail the whole
        /// analysis.
        /// </summary>
        public uint? GetDword(string path, string valueName) => valueName switch
        {
            "DefaultTTL" => 64,
            "SackOpts" => 0,
            "Tcp1323Opts" => 1,
            "KeepAliveTime" => throw new UnauthorizedAccessException(),
            _ => null,
        };

        /// <summary>
        /// Every write throws, so the test also shows that the analysis only reads.
        /// </summary>
        public void SetDword(string path, string valueName, uint value) => throw new InvalidOperationException("read only");
        public bool SetDwordIfKeyExists(string path, string valueName, uint value) => throw new InvalidOperationException("read only");
        public void DeleteValue(string path, string valueName) => throw new InvalidOperationException("read only");
    }

    /// <summary>
    /// One class serves both runner interfaces and always returns the given text with exit code 0.
    /// </summary>
    private sealed class Netsh(string output) : ICommandRunner, INetshRunner
    {
        public Task<CommandResult> RunAsync(string path, IReadOnlyList<string> arguments, CancellationToken ct = default) =>
            Task.FromResult(new CommandResult(0, output, ""));
        public Task<string> RunAsync(CancellationToken cancellationToken) => Task.FromResult(output);
    }

    private sealed class Link : IPrimaryLinkReader
    {
        /// <summary>
        /// The primary link is Wi-Fi, which matches the Wi-Fi line in the netsh table that is
        /// compared below.
        /// </summary>
        public PrimaryLink Read() => new(PrimaryLinkKind.WiFi, "Wi-Fi", null, true);
    }

    private sealed class Power : IPowerInfo
    {
        public bool IsBatterySaver => false;
    }

    /// <summary>Stands behind the licence check: a recommendation as a licensed calculation returns it.</summary>
    private sealed class Recommendation : IQuickParametersSource
    {
        /// <summary>
        /// Throws, so the test also proves that the analysis never asks for options with the saved
        /// choice given below.
        /// </summary>
        public Task<QuickOptimizerOptions> GetOptionsAsync(int? detectedMtu, CancellationToken cancellationToken) =>
            throw new NotSupportedException("not asked: the saved choice states PPPoE");
        /// <summary>
        /// Recommends MTU 1500, TTL 64, SACK on and both TCP 1323 options on. Listing rwin as
        /// skipped turns on the skipped footnote, and rwin gets no row.
        /// </summary>
        public Task<SignedQuickOptimizerDocument> CalculateAsync(QuickOptimizerRequest request, CancellationToken cancellationToken) =>
            Task.FromResult(new SignedQuickOptimizerDocument
            {
                SchemaVersion = 1,
                DeviceId = request.DeviceId,
                IssuedAt = DateTimeOffset.UnixEpoch,
                Parameters = new QuickOptimizerParameters
                {
                    Mtu = 1500, Ttl = 64, SackEnabled = true, Tcp1323WindowScaling = true, Tcp1323Timestamps = true,
                    Rwin = 65535, KeepAliveTimeMs = 7200000,
                },
                SkippedFields = ["rwin"],
                Encoded = "",
                KeyId = "",
            });
    }

    [Fact]
    public async Task AnalysisComparesTheRegistryAndNetshReadingsWithTheRecommendation()
    {
        // The Wi-Fi line of this subinterface table reports MTU 1492, which is the current value
        // set against the recommendation.
        const string subinterfaces = """
               MTU  MediaSenseState   Bytes In  Bytes Out  Interface
            ------  ---------------  ---------  ---------  -------------
              1492                1  123456789   12345678  Wi-Fi
            """;
        // A 40% signal on 2.4 GHz, which yields the wifi_signal row as WorthALook and the band as
        // Info.
        const string wlan = """
                Name                   : Wi-Fi
                State                  : connected
                Band                   : 2.4 GHz
                Channel                : 6
                Signal                 : 40%
            """;
        // The path probe passes payloads up to 1472 bytes, which is a 1500-byte path and agrees
        // with the recommended 1500.
        var analysis = new AnalyzeSettingsViewModel(
            new WindowsSettingsReader(new Registry(), new NetshInterfaceMtuReader(new Netsh(subinterfaces))),
            new Link(),
            new NetshWifiInfoReader(new Netsh(wlan)),
            new Power(),
            new Recommendation(),
            new MtuPathProbe(Path(1472)),
            () => true,
            () => "device-1",
            () => new NetworkProfileChoices("wifi", 0, false));

        await analysis.RunAsync();

        var result = analysis.Result!;
        Assert.Equal(AnalysisHeadline.Differs, result.Headline.Text);
        Assert.True(analysis.CanReview);
        Assert.True(analysis.ShowSkippedFootnote);
        // The expected list puts the differing rows first, then the matching ones, then the
        // unreadable one. Assert.Equal compares the sequence in order.
        Assert.Equal(
            [
                ("mtu", AnalysisState.Different, "1492", "1500 (measured on your connection)"),
                ("tcp1323_timestamps", AnalysisState.Different, "Off", "On"),
                ("sack_enabled", AnalysisState.Different, "Off", "On"),
                ("ttl", AnalysisState.Matches, "64", "64"),
                ("tcp1323_window_scaling", AnalysisState.Matches, "On", "On"),
                ("keep_alive_time_ms", AnalysisState.CantRead, null, null),
            ],
            result.Settings.Select(i => (i.Id, i.State, i.Now, i.Recommended)));
        // The connection rows are compared in order too, and only the weak signal ranks above
        // Info.
        Assert.Equal(
            [
                ("wifi_signal", AnalysisState.WorthALook),
                ("link", AnalysisState.Info),
                ("wifi_band", AnalysisState.Info),
                ("path_mtu", AnalysisState.Info),
            ],
            result.Connection.Select(i => (i.Id, i.State)));
    }
}
