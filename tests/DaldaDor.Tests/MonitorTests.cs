/*
 * Drives ConnectionMonitorViewModel and its helpers over faked Windows sources and a
 * FakeTimeProvider, so every tick, ping and counter reading happens at a time the test sets. Rig
 * wires the fakes and the stores together in a folder for that test. Tests change fields on the
 * fakes (Pinger.Answer, Link.Current, Arp.Mac), call Pass to move the clock, and then read rates,
 * health, outages, alerts and network identity from the view model. Health checks run once a
 * minute starting one second after Start, and the outage times and counts expected below rely on
 * that. Report building and rendering, the history recorder and the netsh parser are also tested
 * directly with fixed input.
 */
using System.Net;
using DaldaDor.Monitor;
using DaldaDor.ViewModels;
using Microsoft.Extensions.Time.Testing;

namespace DaldaDor.Tests;

public sealed class MonitorTests : IDisposable
{
    /// <summary>
    /// The clock starts here and the fake counters count from this instant, so elapsed time is the
    /// clock's offset from it.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 8, 3, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The gateway address; Arp answers only for it, and the ping answers treat every target other
    /// than the internet target as this router.
    /// </summary>
    private static readonly IPAddress Router = IPAddress.Parse("192.168.1.1");

    /// <summary>What "netsh wlan show interfaces" prints with a second, unplugged adapter listed first.</summary>
    private const string WlanText = """

        There are 2 interfaces on the system:

            Name                   : Wi-Fi 2
            Description            : USB Wireless LAN Adapter
            Physical address       : 00:0f:00:aa:bb:cc
            State                  : disconnected
            Radio status           : Hardware On
                                     Software On

            Name                   : Wi-Fi
            Description            : Intel(R) Wi-Fi 6 AX201 160MHz
            GUID                   : 5b1c7d2e-3f40-4a51-9c62-7d83e94fa0b1
            Physical address       : a4:b1:c1:d2:e3:f4
            Interface type         : Primary
            State                  : connected
            SSID                   : Home Net
            AP BSSID               : 10:20:30:40:50:60
            Band                   : 5 GHz
            Channel                : 36
            Network type           : Infrastructure
            Radio type             : 802.11ax
            Authentication         : WPA2-Personal
            Cipher                 : CCMP
            Connection mode        : Auto Connect
            Receive rate (Mbps)    : 1201
            Transmit rate (Mbps)   : 864.5
            Signal                 : 84%
            Rssi                   : -58
            Profile                : Home Net

            Hosted network status  : Not available

        """;

    /// <summary>
    /// Each test gets its own folder, so saved settings, salt, profiles and history never leak from
    /// one test to the next.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("daldador-monitor-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // The Windows sources, faked: adapter counters rising at 10 Mbps down and 1 Mbps up, pings,
    // netsh, the primary link, the ARP table, network changes and notifications.
    private sealed class Counters(TimeProvider clock) : IInterfaceCounterSource
    {
        public IReadOnlyList<AdapterCounters> Read()
        {
            // Elapsed seconds since Start, taken from the fake clock.
            var seconds = (clock.GetUtcNow() - Start).TotalSeconds;
            // Received bytes grow by 1,250,000 a second, which is 10 Mbps (times 8, divided by
            // 1,000,000), and sent bytes by 125,000 a second, which is 1 Mbps; the view model's
            // rates come from differences between successive readings.
            return [new AdapterCounters("eth", (long)(1_250_000 * seconds), (long)(125_000 * seconds))];
        }
    }

    private sealed class Pinger : IPinger
    {
        /// <summary>
        /// Every target answers in 10 ms unless a test replaces this; a null result is a lost echo.
        /// </summary>
        public Func<IPAddress, double?> Answer = _ => 10;

        public Task<double?> PingAsync(IPAddress target, TimeSpan timeout, CancellationToken cancellationToken) =>
            Task.FromResult(Answer(target));
    }

    private sealed class Netsh : INetshRunner
    {
        /// <summary>
        /// Always returns the same sample output, whatever the token.
        /// </summary>
        public Task<string> RunAsync(CancellationToken cancellationToken) => Task.FromResult(WlanText);
    }

    private sealed class Link : IPrimaryLinkReader
    {
        /// <summary>
        /// Tests replace this whole record to move the primary link to another adapter or kind.
        /// </summary>
        public PrimaryLink Current = new(PrimaryLinkKind.WiFi, "Wi-Fi", Router, true) { HasWifiAdapter = true };
        public PrimaryLink Read() => Current;
    }

    private sealed class Arp : IArpTable
    {
        /// <summary>
        /// Setting this to null leaves the router's hardware address unknown.
        /// </summary>
        public byte[]? Mac = [0x00, 0x11, 0x22, 0x33, 0x44, 0x55];
        /// <summary>
        /// Only the router's address resolves; every other lookup returns null.
        /// </summary>
        public byte[]? LookupMac(IPAddress address) => address.Equals(Router) ? Mac : null;
    }

    private sealed class Changes : INetworkChangeSource
    {
        /// <summary>
        /// The empty delegate keeps Raise from failing when nothing has subscribed.
        /// </summary>
        public event EventHandler Changed = delegate { };
        /// <summary>
        /// Tests raise this after changing the link or the router and before passing time, so the
        /// next tick reads the new state.
        /// </summary>
        public void Raise() => Changed(this, EventArgs.Empty);
    }

    private sealed class Environment : IMonitorEnvironment
    {
        public bool IsAsleep => false;
        public bool IsBatterySaver => false;
    }

    private sealed class Notifier : IConnectionAlertNotifier
    {
        /// <summary>
        /// Each shown alert is kept in order, so tests read the newest with [^1].
        /// </summary>
        public readonly List<AlertMessage> Shown = [];
        public bool IsAllowed => true;
        public void Show(AlertMessage message) => Shown.Add(message);
    }

    /// <summary>The monitor as AppComposition makes it, over the fakes and files in the test's folder.</summary>
    private sealed class Rig
    {
        /// <summary>
        /// The clock moves only when Pass advances it.
        /// </summary>
        public readonly FakeTimeProvider Clock = new(Start);
        public readonly Pinger Pinger = new();
        public readonly Link Link = new();
        public readonly Arp Arp = new();
        public readonly Changes Changes = new();
        public readonly Notifier Notifier = new();
        public readonly NetworkIdentity Identity;
        public readonly NetworkProfileStore Profiles;
        public readonly ConnectionMonitorViewModel Vm;

        public Rig(string dir)
        {
            // Settings are read from monitor-settings.json in the folder, so a file saved before
            // the Rig is made decides the alert options; the last lambda reads settings.Current on
            // each call.
            var settings = new MonitorSettingsService(new MonitorSettingsStore(Path.Combine(dir, "monitor-settings.json")));
            // The salt is kept in a file in the folder, so a second NetworkIdentity over the same
            // file computes the same key.
            Identity = new NetworkIdentity(new FileInstallSaltStore(Path.Combine(dir, "install-salt")), new DefaultGatewayReader(Link), Arp);
            Profiles = new NetworkProfileStore(Path.Combine(dir, "network-profiles.json"), Clock);
            Vm = new ConnectionMonitorViewModel(
                new Counters(Clock), new NetshWifiInfoReader(new Netsh()), new DefaultGatewayReader(Link),
                new PingHealthProbe(Pinger), Identity, Profiles, new Environment(), () => true, () => false,
                Clock, new ImmediateUiDispatcher(), Link, new MonitorHistoryStore(Path.Combine(dir, "monitor-history.json")),
                Changes, Notifier, () => AlertOptions.From(settings.Current));
        }

        /// <summary>Moves the clock in 250 ms steps, so every tick runs at its own time.</summary>
        public void Pass(double seconds)
        {
            // The loop makes seconds * 4 steps of 250 ms: Pass(2) makes 8 steps and Pass(61) makes
            // 244; a fraction of a second rounds up to the next quarter.
            for (var i = 0; i < seconds * 4; i++) Clock.Advance(TimeSpan.FromMilliseconds(250));
        }
    }

    [Fact]
    public void LiveRatesAndTheSpeedHistoryComeFromCounterDeltas()
    {
        var rig = new Rig(_dir);
        // Live observation turns on the readings the first assertions need.
        rig.Vm.BeginLiveObservation();
        rig.Pass(2);

        // 10 Mbps comes from the counter growing by 1,250,000 bytes a second, checked to six
        // decimal places.
        Assert.Equal(10, rig.Vm.DownloadMbps!.Value, 6);
        Assert.Equal(1, rig.Vm.UploadMbps!.Value, 6);
        Assert.Equal(10, rig.Vm.LiveSeries[^1].DownMbps!.Value, 6);
        // Both seconds fall in the first minute, so one bucket holds them; DAvg and UAvg stay in
        // bytes per second and N counts the readings.
        var bucket = Assert.Single(rig.Vm.GetSpeedBuckets());
        Assert.Equal((1_250_000, 125_000, 2), (bucket.DAvg, bucket.UAvg, bucket.N));

        // Unwatched, a reading a second still fills the trace at four points a second.
        rig.Vm.EndLiveObservation();
        var points = rig.Vm.LiveSeries.Count;
        rig.Pass(1);
        Assert.Equal(points + 4, rig.Vm.LiveSeries.Count);
        // The rate keeps updating after observation ends.
        Assert.Equal(10, rig.Vm.DownloadMbps!.Value, 6);
    }

    [Fact]
    public async Task TheConnectionDetailsComeFromThePrimaryLinkAndNetsh()
    {
        var rig = new Rig(_dir);
        rig.Vm.BeginLiveObservation();
        // One second is enough for a tick to read the primary link.
        rig.Pass(1);

        Assert.Equal((PrimaryLinkKind.WiFi, "Wi-Fi"), (rig.Vm.PrimaryLinkKind, rig.Vm.PrimaryAdapterName));
        // The 84% signal in the sample output grades as Good.
        Assert.Equal(SignalQuality.Good, rig.Vm.SignalQuality);
        // The name is only read when asked for.
        Assert.Null(rig.Vm.WifiDetails!.Ssid);
        // ReadLiveSsidAsync runs netsh again, this time reading the name.
        Assert.Equal("Home Net", await rig.Vm.ReadLiveSsidAsync());

        // The wired link is now primary while a Wi-Fi adapter is still present.
        rig.Link.Current = new PrimaryLink(PrimaryLinkKind.Wired, "Ethernet", Router, true) { HasWifiAdapter = true };
        rig.Changes.Raise();
        rig.Pass(1);
        // WifiAlsoConnected reports the Wi-Fi adapter alongside the wired link.
        Assert.Equal((PrimaryLinkKind.Wired, "Ethernet", true), (rig.Vm.PrimaryLinkKind, rig.Vm.PrimaryAdapterName, rig.Vm.WifiAlsoConnected));
    }

    /// <summary>
    /// The router's answer and the internet timing decide health: 20 ms to the internet is Good,
    /// 200 ms is Poor, no internet echo is InternetDown, and no echo from either is Offline.
    /// </summary>
    [Theory]
    [InlineData(2.0, 20.0, HealthStatus.Good)]
    [InlineData(2.0, 200.0, HealthStatus.Poor)]
    [InlineData(2.0, null, HealthStatus.InternetDown)]
    [InlineData(null, null, HealthStatus.Offline)]
    public void TheHealthCheckGradesTheEchoesAndTheHistoryKeepsTheOutage(double? routerMs, double? internetMs, HealthStatus expected)
    {
        var rig = new Rig(_dir);
        // InternetTarget gets internetMs; every other target, which is the router, gets routerMs.
        rig.Pinger.Answer = target => target.Equals(PingHealthProbe.InternetTarget) ? internetMs : routerMs;
        rig.Vm.HealthCheckEnabled = true;
        // 61 s covers the checks at 1 s and 61 s, which is why there are two health points below.
        rig.Pass(61);

        Assert.Equal(expected, rig.Vm.CurrentHealth);
        // Each check sends InternetEchoes pings to the internet target.
        Assert.Equal(PingHealthProbe.InternetEchoes, rig.Vm.LastInternetStats!.Sent);
        Assert.Equal([expected, expected], rig.Vm.GetHealthPoints().Select(p => p.Status));
        if (expected == HealthStatus.Good)
        {
            Assert.Empty(rig.Vm.GetOutages());
            return;
        }
        var outage = Assert.Single(rig.Vm.GetOutages());
        // The outage opens at the first bad check, 1 s after Start, and is still open, so End is
        // null.
        Assert.Equal((HistoryNames.Name(expected), Start.AddSeconds(1).ToUnixTimeSeconds(), (long?)null), (outage.Kind, outage.Start, outage.End));

        // Turning the check off ends the outage at its last bad check, as "stopped".
        rig.Vm.HealthCheckEnabled = false;
        outage = Assert.Single(rig.Vm.GetOutages());
        // The end is 61 s, the time of the last bad check.
        Assert.Equal((Start.AddSeconds(61).ToUnixTimeSeconds(), OutageRecord.Stopped), (outage.End, outage.EndReason));
        // With the check turned off there is no current health.
        Assert.Null(rig.Vm.CurrentHealth);
    }

    [Fact]
    public void AnAlertComesAfterTheThresholdAndAnotherOnRecovery()
    {
        // Saved settings are what the next start alerts by.
        new MonitorSettingsService(new MonitorSettingsStore(Path.Combine(_dir, "monitor-settings.json")))
            .Update(s => s with { AlertsEnabled = true, AlertThresholdMinutes = 2 });
        // The Rig reads the saved threshold of 2 minutes.
        var rig = new Rig(_dir);
        var internetUp = true;
        // The router always answers; only the internet target follows internetUp.
        rig.Pinger.Answer = target => internetUp || !target.Equals(PingHealthProbe.InternetTarget) ? 10 : null;
        rig.Vm.HealthCheckEnabled = true;
        // The first check, at 1 s, sees the internet up.
        rig.Pass(1);
        internetUp = false;
        // The checks at 61 s and 121 s fail; at 121 s the internet has been down for 60 s, which
        // is under the threshold.
        rig.Pass(120);
        Assert.Empty(rig.Notifier.Shown);

        // The check at 181 s finds 120 s of down time since the 61 s check, which meets the
        // threshold and shows one alert.
        rig.Pass(60);
        Assert.Equal(new AlertMessage(ConnectionAlertPolicy.ProblemTitle, "The internet is down for 2 min."), Assert.Single(rig.Notifier.Shown));

        internetUp = true;
        // The check at 241 s succeeds, and 241 - 61 = 180 s gives "Back after 3 min".
        rig.Pass(60);
        Assert.Equal(new AlertMessage(ConnectionAlertPolicy.RestoredTitle, "Back after 3 min (internet down)."), rig.Notifier.Shown[^1]);
    }

    [Fact]
    public void TheStatsOfASelectedRangeCountItsOutagesAndTraffic()
    {
        var rig = new Rig(_dir);
        var down = false;
        // Only the internet target fails, and only while down is true.
        rig.Pinger.Answer = target => down && target.Equals(PingHealthProbe.InternetTarget) ? null : 10;
        rig.Vm.HealthCheckEnabled = true;
        rig.Pass(180);
        down = true;
        // This middle stretch of 180 s covers failing checks at 181, 241 and 301 s.
        rig.Pass(180);
        down = false;
        // The check at 361 s recovers, so 361 - 181 = 180 s are down in one outage.
        rig.Pass(180);

        var now = rig.Clock.GetUtcNow();
        // The whole run, from Start to now, is built from the view model's own buckets, health
        // points, hours and outages, in UTC.
        var stats = RangeStatsBuilder.Build(new RangeStatsInput(
            From: Start, To: now, Now: now, Hourly: false,
            MinuteBuckets: rig.Vm.GetSpeedBuckets(), Health: rig.Vm.GetHealthPoints(),
            ProbeIntervalSeconds: rig.Vm.ProbeIntervalSeconds, Hours: rig.Vm.GetReportHours(),
            Outages: rig.Vm.GetOutages(), SpeedTests: [], Zone: TimeZoneInfo.Utc, AppVersion: "1.0"));

        // Checks from 1 s to 481 s, each covering a minute, the last one cut at 540 s.
        Assert.Equal((539d, 1, 180d), (stats.MonitoredSeconds, stats.UnavailableCount, stats.UnavailableSeconds));
        // Availability is 1 - 180 / 539, about 0.666.
        Assert.Equal(1 - 180 / 539d, stats.Availability!.Value, 9);
        var lines = RangeStatsText.Lines(stats);
        Assert.Contains(("Outages", "1, down 3 min"), lines);
        // The peak is at the first minute, since the rate never changes.
        Assert.Contains(("Download", "average 10.0 Mbps, peak 10.0 Mbps at 2026-08-03 09:00"), lines);
    }

    [Fact]
    public void AnIntervalsSecondsLandInTheMinutesThatHoldThem()
    {
        var recorder = new MonitorHistoryRecorder();
        // 1000 and 100 bytes spread over the 80 s from 50 to 130.
        recorder.RecordInterval(1000, 100, DateTimeOffset.FromUnixTimeSeconds(50), DateTimeOffset.FromUnixTimeSeconds(130));

        // 10 s fall in minute 0 (50 to 60), 60 s in minute 60 and 10 s in minute 120; N counts the
        // seconds in each minute.
        Assert.Equal([(0L, 10), (60L, 60), (120L, 10)], recorder.SpeedBuckets.Select(b => (b.T, b.N)));
    }

    [Fact]
    public void PercentagesRoundDownYetExactOnesPrintAsThemselves()
    {
        // 1 - 0.32 is 0.6799999999999999 in binary, an availability of exactly 68 %.
        Assert.Equal(("68%", "99.99%"), (OutageReportRenderer.Percent(1 - 0.32), OutageReportRenderer.Percent(0.99999)));
    }

    [Fact]
    public void AnOutageReportRendersAsTextHtmlAndCsv()
    {
        // A fixed UTC+02:00 zone makes the local times in the output predictable.
        var zone = TimeZoneInfo.CreateCustomTimeZone("Test", TimeSpan.FromHours(2), "Test", "Test");
        var now = new DateTimeOffset(2026, 8, 3, 12, 0, 0, TimeSpan.Zero);
        // At builds UTC instants; the renderers add two hours to them.
        long At(int day, int hour, int minute) => new DateTimeOffset(2026, 8, day, hour, minute, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        // 24 hourly rows ending at now, each a full 3600 s, averaging 10 and 1 Mbps with peaks of
        // 20 and 2 Mbps, all given in bytes per second.
        var hours = Enumerable.Range(0, 24).Select(i => new HourRow
        {
            T = now.AddHours(i - 24).ToUnixTimeSeconds(), Hm = 3600, N = 3600,
            DAvg = 1_250_000, UAvg = 125_000, DMax = 2_500_000, UMax = 250_000,
        }).ToList();
        // The first outage falls before the 24-hour period and must not appear; "poor" is counted
        // apart from down time; the last one ended as Stopped, so its length is only a lower
        // bound.
        var outages = new List<OutageRecord>
        {
            new() { Start = At(30, 14, 0), End = At(30, 14, 5), Kind = "offline", EndReason = OutageRecord.Recovered },
            new() { Start = At(2, 14, 0), End = At(2, 14, 5), Kind = "offline", EndReason = OutageRecord.Recovered },
            new() { Start = At(2, 18, 0), End = At(2, 18, 2), Kind = "poor", EndReason = OutageRecord.Recovered },
            new() { Start = At(3, 9, 0), End = At(3, 9, 10), Kind = "internetDown", EndReason = OutageRecord.Stopped },
        };
        // The report covers the day before now and includes one speed test from four hours
        // earlier.
        var report = OutageReportBuilder.Build(new OutageReportInput(
            now.AddDays(-1), now, now, outages, hours, [new ReportSpeedTest(now.AddHours(-4), 95.5, 20, 12)], zone, "1.2.3"));

        var text = OutageReportRenderer.Text(report);
        Assert.Contains("Times: local time (UTC+02:00)", text);
        // Down time is 5 + 10 = 15 min, which is 900 s of 86,400: 1 - 900/86400 = 0.98958...,
        // rounded down to 98.95%.
        Assert.Contains("Availability: 98.95%", text);
        Assert.Contains("Outages: 2, down at least 15 min", text);
        Assert.Contains("Slow or unstable: 1, 2 min (not counted as down)", text);
        Assert.Contains("Download: average 10.0 Mbps, peak 20.0 Mbps", text);
        // 09:00 UTC shows as 11:00 in the UTC+02:00 zone.
        Assert.Contains("2026-08-03 11:00  Internet down  at least 10 min", text);
        Assert.DoesNotContain("07-30", text);
        // 12:00 UTC at both ends is 14:00 local; ReplaceLineEndings makes the check independent of
        // the platform's newline.
        Assert.StartsWith("Last 24 hours\nPeriod: 2026-08-02 14:00 to 2026-08-03 14:00 (1 d 0 h)", OutageReportRenderer.Preview(report, "Last 24 hours").ReplaceLineEndings("\n"));

        var html = OutageReportRenderer.Html(report);
        Assert.Contains("<tr><th>Availability</th><td>98.95%</td></tr>", html);
        Assert.Contains("<tr><td>2026-08-02 20:00</td><td>Slow or unstable</td><td>2 min</td></tr>", html);

        // CSV times carry the zone offset, and at_least is true only for the stopped outage; the
        // split leaves a trailing empty element because each row ends with a newline.
        Assert.Equal(
            [
                "start,end,kind,seconds_in_period,ongoing,at_least",
                "2026-08-02T16:00:00+02:00,2026-08-02T16:05:00+02:00,Offline,300,false,false",
                "2026-08-02T20:00:00+02:00,2026-08-02T20:02:00+02:00,Slow or unstable,120,false,false",
                "2026-08-03T11:00:00+02:00,2026-08-03T11:10:00+02:00,Internet down,600,false,true",
                "",
            ],
            OutageReportRenderer.OutagesCsv(report).Split('\n'));
        var rows = OutageReportRenderer.HoursCsv(report.HoursInPeriod).Split('\n');
        // The 26 entries are the header, 24 hours and the trailing empty element; the first row
        // turns 1,250,000 and 125,000 bytes a second into 10 and 1 Mbps, and the peaks into 20 and
        // 2.
        Assert.Equal((26, "2026-08-02T12:00:00Z,3600,3600,10,1,20,2"), (rows.Length, rows[1]));
    }

    [Fact]
    public void TheNetworkKeyFindsTheChoicesSavedForThisNetworkOnly()
    {
        var rig = new Rig(_dir);
        (NetworkProfileChoices? Choices, PrimaryLinkKind Link) handed = default;
        // Captures what OpenQuickOptimizer hands out.
        rig.Vm.QuickOptimizerRequested += (choices, link) => handed = (choices, link);
        rig.Pass(1);
        // The first network seen gets number 1.
        Assert.Equal("Wi-Fi network 1", rig.Vm.CurrentNetworkName);

        // As the Quick Optimizer saves them after an apply; the salt is kept, so a restart finds them.
        var key = rig.Identity.ComputeKey()!;
        var choices = new NetworkProfileChoices("wifi", 2, false);
        rig.Profiles.SaveChoices(key, choices);
        // A second identity over the same salt file, gateway and ARP table gives the same key, as
        // it would after a restart.
        Assert.Equal(key, new NetworkIdentity(new FileInstallSaltStore(Path.Combine(_dir, "install-salt")), new DefaultGatewayReader(rig.Link), rig.Arp).ComputeKey());
        rig.Vm.OpenQuickOptimizer();
        // The saved choices come back together with the current link kind.
        Assert.Equal((choices, PrimaryLinkKind.WiFi), handed);

        // Another router behind the same address is another network.
        rig.Arp.Mac = [0x00, 0x66, 0x77, 0x88, 0x99, 0xaa];
        // After the hardware address changes, the event and one tick let the view model compute
        // the new key.
        rig.Changes.Raise();
        rig.Pass(1);
        // A new key gets the next number.
        Assert.Equal("Wi-Fi network 2", rig.Vm.CurrentNetworkName);
        rig.Vm.OpenQuickOptimizer();
        // Nothing is saved under the new key, so the choices handed out are null.
        Assert.Null(handed.Choices);

        // Without the router's hardware address no network is identified.
        rig.Arp.Mac = null;
        Assert.Null(rig.Identity.ComputeKey());
    }

    [Fact]
    public void ClearingTheHistoryForgetsItOnDiskToo()
    {
        var rig = new Rig(_dir);
        // Neither the router nor the internet answers, so the first check already finds a problem.
        rig.Pinger.Answer = _ => null;
        rig.Vm.HealthCheckEnabled = true;
        rig.Pass(61);
        // Disposing while an outage is open leaves it stored as ended with Stopped, as the
        // reopened Rig shows.
        rig.Vm.Dispose();

        var reopened = new Rig(_dir).Vm;
        Assert.Equal(OutageRecord.Stopped, Assert.Single(reopened.GetOutages()).EndReason);
        // ClearHistory empties every kind of history in memory.
        reopened.ClearHistory();
        Assert.Empty(reopened.GetOutages());
        Assert.Empty(reopened.GetSpeedBuckets());
        Assert.Empty(reopened.GetHealthPoints());
        Assert.Empty(reopened.GetReportHours());

        // A third Rig over the same folder starts empty, so the clear also reached the file.
        var again = new Rig(_dir).Vm;
        Assert.Empty(again.GetOutages());
        Assert.Empty(again.GetSpeedBuckets());
    }

    [Fact]
    public void NetshWlanParserReadsTheConnectedInterface()
    {
        // The parser skips the disconnected adapter listed first and reads the connected one.
        var details = NetshWlanParser.Parse(WlanText, includeSsid: true)!;

        Assert.Equal(
            new WifiDetails { SignalPercent = 84, RssiDbm = -58, Channel = 36, Band = "5 GHz", RadioType = "802.11ax", ReceiveMbps = 1201, TransmitMbps = 864.5, Ssid = "Home Net" },
            details);
        // With includeSsid false the name is left null.
        Assert.Null(NetshWlanParser.Parse(WlanText, includeSsid: false)!.Ssid);
        // With no connected interface the result is null; the Replace changes only the State line,
        // since "Connection mode : Auto Connect" does not contain ": connected".
        Assert.Null(NetshWlanParser.Parse(WlanText.Replace(": connected", ": disconnected"), includeSsid: true));
    }
}
