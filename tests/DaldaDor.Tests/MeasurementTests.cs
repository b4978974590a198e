/*
 * Runs the speed test end to end. Each test starts the stub server for one provider on a loopback
 * port, builds a MeasurementViewModel over an ApiClient and stores in a temporary folder for that
 * test, runs its commands, and checks the error text, the history and the report the stub
 * recorded. The Ookla server list is found through a process-wide environment variable, which
 * StartStubAsync sets and one test overrides, so every test shares that setting. The last tests
 * call the latency, grading and URL helpers directly with fixed values.
 */
using System.Text.Json;
using DaldaDor.Api;
using DaldaDor.Measurement;
using DaldaDor.Stubs;
using DaldaDor.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace DaldaDor.Tests;

/// <summary>
/// The speed test through MeasurementViewModel against the stand-ins on loopback. The runs use the
/// testers' own phase durations, so there is one full run per provider.
/// </summary>
public sealed class MeasurementTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so history and pinned-server files never carry over
    /// from one test to the next; Dispose removes the folder and everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("daldador-measure-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static async Task<WebApplication> StartStubAsync(string provider)
    {
        // Port 0 lets the system pick a free port, and BaseAddress then gives the bound address,
        // so stubs started side by side do not collide.
        var app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--Provider", provider, "--Logging:LogLevel:Default=Warning"]);
        // The stub is started before the environment variable is set, because the URL needs the
        // port it bound.
        await app.StartAsync();
        // The Ookla server list is read from this setting, as a run on this machine would set it.
        Environment.SetEnvironmentVariable("DALDADOR_OOKLA_SERVERS_URL", new Uri(app.BaseAddress(), "ookla/servers").AbsoluteUri);
        return app;
    }

    /// <summary>Made as AppComposition.MakeMeasurementViewModel makes it, with the stores in a
    /// temporary folder and no VPN detection (a Windows call).</summary>
    private async Task<MeasurementViewModel> ViewModelAsync(WebApplication? stub, bool signIn = false,
        MeasurementHistoryStore? history = null)
    {
        // Without a stand-in the API is never reached.
        var api = new ApiClient(new Uri(stub?.BaseAddress() ?? new Uri("http://127.0.0.1:9/"), "api/v1/"));
        // Registering, logging in and setting the access token lets the run submit its report; the
        // tests that check the stub's Reports pass signIn true.
        if (signIn)
        {
            await api.RegisterAsync("runner@example.test", "secret");
            var tokens = await api.LoginAsync(new LoginRequest { Username = "runner@example.test", Password = "secret" });
            api.SetAccessToken(tokens.AccessToken);
        }
        // The device id given here is the one the submitted report carries, checked as "device-1"
        // below. The pinned-server store uses the same ookla.json path that the pinned-server test
        // writes to.
        return new MeasurementViewModel(history ?? History(), api, "device-1", "windows", "10.0.26100",
            new ImmediateUiDispatcher(), new OoklaPreferredServerStore(Path.Combine(_dir, "ookla.json")));
    }

    /// <summary>
    /// Each call makes a fresh store over the same file, so one instance reads what another wrote,
    /// including what the view model wrote.
    /// </summary>
    private MeasurementHistoryStore History() => new(Path.Combine(_dir, "history.json"));

    [Theory]
    [InlineData("cloudflare", "Cloudflare · ")]
    [InlineData("ndt7", "M-Lab · ")]
    [InlineData("ookla", "Speed Test · DaldaDor stand-in")]
    public async Task SpeedTestRunsStoresAndSubmitsItsReport(string provider, string serverInfo)
    {
        // await using stops and disposes the stub at the end of the test.
        await using var stub = await StartStubAsync(provider);
        var vm = await ViewModelAsync(stub, signIn: true);

        // Awaiting the command waits for the whole run, including storing and submitting, so every
        // assertion after it sees the final state.
        await vm.RunCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        // Only the prefix is fixed; what follows depends on the server each provider reports.
        Assert.StartsWith(serverInfo, vm.CurrentServerInfo);
        // Assert.Single also proves that exactly one entry was stored for the one run.
        var metrics = Assert.Single(vm.HistoryEntries).Report.Metrics;
        Assert.True(metrics.DownloadMbps > 0 && metrics.UploadMbps > 0);
        Assert.True(metrics.IdleRttMs > 0 && metrics.Rpm > 0);
        Assert.Same(vm.HistoryEntries[0], vm.LatestResult);
        // The stub keeps each submitted body as raw JSON; it is read back with the client's own
        // serializer options so the property names match.
        var submitted = JsonSerializer.Deserialize<MeasurementReport>(
            Assert.Single(stub.Services.GetRequiredService<StubState>().Reports), ApiClient.JsonOptions)!;
        Assert.Equal("device-1", submitted.DeviceId);
        // The stored and submitted download figures are equal, so both came from the same
        // measurement.
        Assert.Equal(metrics.DownloadMbps, submitted.Metrics.DownloadMbps);
    }

    [Fact]
    public async Task AResultThatCantBeSavedIsSaidAndStillSubmitted()
    {
        await using var stub = await StartStubAsync("ndt7");
        // A file where the history's folder should be fails the write, as a full disk would.
        var blocked = Path.Combine(_dir, "blocked");
        // An empty file at this path leaves Combine(blocked, "history.json") with a file as its
        // parent folder.
        File.WriteAllText(blocked, "");
        var vm = await ViewModelAsync(stub, signIn: true, new MeasurementHistoryStore(Path.Combine(blocked, "history.json")));

        await vm.RunCommand.ExecuteAsync(null);

        // The save failure is reported through ErrorMessage, and nothing is kept in the history.
        Assert.StartsWith("Couldn't save the result to the history: ", vm.ErrorMessage);
        Assert.Empty(vm.HistoryEntries);
        // One report still reached the stub, so submission does not depend on the local save.
        Assert.Single(stub.Services.GetRequiredService<StubState>().Reports);
    }

    [Fact]
    public async Task PickingAnOoklaServerPinsItUntilAutomatic()
    {
        await using var stub = await StartStubAsync("ookla");
        var vm = await ViewModelAsync(stub);

        // The picker loads the stub's server list and pings each entry; the stub lists a single
        // server.
        await vm.PresentOoklaServerPickerCommand.ExecuteAsync(null);
        var candidate = Assert.Single(vm.OoklaServerCandidates);
        Assert.NotNull(candidate.PingMs);
        vm.SelectOoklaServerCommand.Execute(candidate.Server);
        // "1" is the id of the stub's server; picking it records it as pinned.
        Assert.Equal("1", vm.CurrentlyPinnedOoklaServerId);
        Assert.Equal("Speed Test · DaldaDor stand-in · Loopback, Local", vm.CurrentServerInfo);

        vm.SelectAutomaticOoklaServerCommand.Execute(null);
        Assert.Null(vm.CurrentlyPinnedOoklaServerId);
    }

    [Fact]
    public async Task ThePinnedServerIsMeasuredEvenWhenAnotherAnswers()
    {
        await using var stub = await StartStubAsync("ookla");
        // The view model exists before the pin is saved, so the pin has to be read from the file
        // when the run starts.
        var vm = await ViewModelAsync(stub);
        // Nothing listens on port 1, so a run through the pinned server fails at once.
        new OoklaPreferredServerStore(Path.Combine(_dir, "ookla.json")).Save(new OoklaServer
        {
            Id = "9", Host = "127.0.0.1:1", Url = "http://127.0.0.1:1/ookla/upload.php",
            Name = "Gone", Sponsor = "Pinned", Country = "Local", Lat = 0, Lon = 0,
        });

        await vm.RunCommand.ExecuteAsync(null);

        // The server info names the pinned entry, not the stub that would answer.
        Assert.StartsWith("Speed Test · Pinned · Gone", vm.CurrentServerInfo);
        // The error names the pinned sponsor and host, so the run did not fall back to another
        // server.
        Assert.StartsWith("Measurement failed: Pinned (127.0.0.1:1) stopped answering", vm.ErrorMessage);
        Assert.Empty(vm.HistoryEntries);
    }

    [Theory]
    [InlineData("ookla", "Measurement failed: DaldaDor stand-in (127.0.0.1:")]
    [InlineData("cloudflare", "Measurement failed: ")]
    [InlineData("ndt7", "Measurement failed: ")]
    public async Task AServerThatStopsMidTestIsTheViewModelsError(string provider, string error)
    {
        // There is no await using here, because the test stops and disposes the stub itself at a
        // chosen point in the run.
        var stub = await StartStubAsync(provider);
        var vm = await ViewModelAsync(stub);
        // RunContinuationsAsynchronously keeps the test's own continuation from running inline
        // inside the PropertyChanged handler that completes it.
        var downloading = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        vm.PropertyChanged += (_, _) =>
        {
            // The test waits until download data is flowing, so the stop lands in the middle of a
            // phase rather than before it.
            if (vm.ActiveThroughputPhase == ThroughputPhase.Download && vm.LiveProgress > 0) downloading.TrySetResult();
        };

        var run = vm.RunCommand.ExecuteAsync(null);
        // The timeouts turn a stuck run into a failed test instead of a hung one.
        await downloading.Task.WaitAsync(TimeSpan.FromSeconds(15));
        // A cancelled token makes the server drop its open connections instead of draining them.
        await stub.StopAsync(new CancellationToken(canceled: true));
        await run.WaitAsync(TimeSpan.FromSeconds(30));
        await stub.DisposeAsync();

        // Ookla errors name the sponsor and host; the other providers are checked only for the
        // common prefix.
        Assert.StartsWith(error, vm.ErrorMessage);
        Assert.False(vm.IsRunning);
        Assert.Empty(vm.HistoryEntries);
    }

    [Fact]
    public async Task AnUnreadableOoklaServerListIsTheViewModelsError()
    {
        await using var stub = await StartStubAsync("ookla");
        var vm = await ViewModelAsync(stub);
        // The stand-in's root answers with an empty body rather than a server list.
        Environment.SetEnvironmentVariable("DALDADOR_OOKLA_SERVERS_URL", stub.BaseAddress().AbsoluteUri);

        await vm.RunCommand.ExecuteAsync(null);

        Assert.StartsWith("Measurement failed: unreadable speed test server list", vm.ErrorMessage);
    }

    [Fact]
    public async Task HistoryLoadsAndClears()
    {
        // No stub is needed, because history is only read from and written to the file.
        var vm = await ViewModelAsync(null);
        // A damaged file reads as no history, and the next entry replaces it.
        File.WriteAllText(Path.Combine(_dir, "history.json"), "[{");
        // LoadHistory rereads the file on each call, so it is called again after the appends
        // below.
        vm.LoadHistory();
        Assert.Empty(vm.HistoryEntries);

        var store = History();
        foreach (var mbps in new[] { 100.0, 200.0 })
        {
            // Entries are appended through a separate store over the same file the view model
            // reads.
            store.Append(new MeasurementReport
            {
                DeviceId = "device-1", Os = "windows",
                Metrics = new MeasurementMetrics { DownloadMbps = mbps, UploadMbps = 10, IdleRttMs = 20, LoadedRttMs = 50 },
            });
        }

        vm.LoadHistory();
        Assert.Equal(2, vm.HistoryEntries.Count);
        Assert.NotNull(vm.LatestResult);

        // Clearing empties both the view model and the file, as the fresh LoadAll shows.
        vm.ClearHistoryCommand.Execute(null);
        Assert.Empty(vm.HistoryEntries);
        Assert.Null(vm.LatestResult);
        Assert.Empty(store.LoadAll());
    }

    [Fact]
    public void LatencyStatisticsSummarizeSamples()
    {
        // No samples give null rather than a summary of zeros.
        Assert.Null(LatencyStatistics.Summarize([]));
        // 25 is the mean of the four samples; 50/3 is (20 + 10 + 20) / 3, the mean gap between
        // consecutive samples.
        Assert.Equal(new LatencySummary(25, 50.0 / 3), LatencyStatistics.Summarize([10, 30, 20, 40]));
        // A single sample has no gaps, so the second value is 0.
        Assert.Equal(new LatencySummary(7, 0), LatencyStatistics.Summarize([7]));
    }

    /// <summary>
    /// Each row pins one grade against loaded minus idle latency: 29.9 ms added is A, 30 ms is B,
    /// 60 ms is C, 200 ms is D and 400 ms is F.
    /// </summary>
    [Theory]
    [InlineData(20, 49.9, "A")]
    [InlineData(20, 50, "B")]
    [InlineData(20, 80, "C")]
    [InlineData(20, 220, "D")]
    [InlineData(20, 420, "F")]
    public void BufferbloatGradeFollowsTheAddedLatency(double idle, double loaded, string grade) =>
        Assert.Equal(grade, ResponsivenessCalculator.BufferbloatGrade(idle, loaded));

    [Fact]
    public void RpmIsRoundTripsPerMinuteUnderLoad()
    {
        // A minute of 60000 ms divided by 50 ms per round trip gives 1200.
        Assert.Equal(1200, ResponsivenessCalculator.Rpm(50));
        // Zero latency yields 0, not a division by zero.
        Assert.Equal(0, ResponsivenessCalculator.Rpm(0));
    }

    /// <summary>
    /// The file name replaces the last segment of an http upload URL; a non-http scheme or a
    /// relative URL gives null.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:5080/ookla/upload.php", "http://127.0.0.1:5080/ookla/latency.txt")]
    [InlineData("ftp://speed.example/upload.php", null)]
    [InlineData("upload.php", null)]
    public void OoklaFilesLiveBesideTheUploadUrl(string serverUrl, string? expected) =>
        Assert.Equal(expected, OoklaThroughputTester.DerivedUrl(serverUrl, "latency.txt"));
}
