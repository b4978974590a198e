/*
 * Runs the Agent's apply, restore and signed-request checks against dry-run mechanisms, with every
 * file kept under a temporary folder that each test gets fresh and Dispose deletes. The
 * constructor lays out that data folder, points the static AgentLog at it and opens the
 * original-config store there. Apply goes through AgentProgram.ApplySettingAsync with a
 * one-adapter catalog and a target map keyed by setting id. The restore test fills the store
 * directly and reads it back after NetworkBaselineService runs. The launcher tests replace the
 * scheduled-task runner with an action that writes the result file or throws.
 */
extern alias Agent;

using System.Buffers.Text;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DaldaDor.Api;
using DaldaDor.Appliers;
using DaldaDor.Elevation;
using DaldaDor.Signing;
using NSec.Cryptography;
using AgentLog = Agent::AgentLog;
using AgentProgram = Agent::Program;

namespace DaldaDor.Tests;

/// <summary>The Agent's apply and restore, run on the dry-run mechanisms in a temporary data folder.</summary>
public sealed class AgentTests : IDisposable
{
    /// <summary>
    /// The adapter catalog used for every apply: one name, Ethernet, and no GUIDs.
    /// </summary>
    private sealed class Adapters : IAdapterCatalog
    {
        public IReadOnlyList<string> Names => ["Ethernet"];
        public IReadOnlyList<string> Guids => [];
    }

    /// <summary>
    /// A registry path and a value name joined by "::", used as the state key of the legacy cleanup
    /// snapshot in the restore test.
    /// </summary>
    private const string Legacy = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters::TcpWindowSize";
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("daldador-agent-");
    private readonly ElevatedDataFolder _data;
    private readonly OriginalConfigStore _store;
    private readonly IReadOnlyDictionary<string, IMechanism> _dryRun = MechanismRegistry.CreateDryRun(new Adapters());

    public AgentTests()
    {
        _data = new ElevatedDataFolder(_root.FullName);
        Directory.CreateDirectory(_data.BaselineDirectory);
        Directory.CreateDirectory(_data.LogsDirectory);
        // AgentLog.Folder is static, so this points the Agent's log at this test's folder for the
        // whole process.
        AgentLog.Folder = _data;
        _store = OriginalConfigStore.ForAgent(_data);
    }

    public void Dispose() => _root.Delete(recursive: true);

    /// <summary>
    /// Every setting made here targets "global" and uses its mechanism name as its id, which is why
    /// Apply keys the target map by that id.
    /// </summary>
    private static ProfileSetting Setting(string mechanism, JsonObject? parameters = null) => new()
    {
        Id = mechanism,
        Mechanism = mechanism,
        Target = "global",
        RequiresElevation = true,
        RebootRequired = true,
        Params = parameters,
    };

    /// <summary>
    /// A null target sends an empty map, which the Agent answers with "no resolved target supplied
    /// for this setting".
    /// </summary>
    private Task<ElevatedSettingResult> Apply(ProfileSetting setting, string? target) =>
        AgentProgram.ApplySettingAsync(setting,
            target is null ? new Dictionary<string, string>() : new Dictionary<string, string> { [setting.Id] = target },
            _dryRun, _store, new Adapters());

    [Fact]
    public async Task ApplyingSavesTheOriginalFirstThenRecordsWhatWasWritten()
    {
        // The "ttl" parameter becomes the DefaultTTL value. The store keeps the original as ""
        // (absent) and 64 as WrittenState, the pair that restore later compares against.
        var result = await Apply(Setting("windows.tcpparameters", new JsonObject { ["ttl"] = "64" }), "global");

        // The dry-run registry keeps nothing, so the write can't be read back.
        Assert.True(result.Applied);
        Assert.False(result.Verified);
        Assert.Equal("applied but did not verify", result.Error);
        var saved = _store.Get("windows.tcpparameters", "global")!;
        Assert.Equal("", saved.State["DefaultTTL"]);
        Assert.Equal(new Dictionary<string, string> { ["DefaultTTL"] = "64" }, saved.WrittenState);
    }

    [Fact]
    public async Task ASettingThatCantBeAppliedSafelyIsRefusedUnchanged()
    {
        // Four refusals: an unknown mechanism, no target, the per-adapter target Ethernet on a
        // machine-wide setting, and an MTU change whose original can't be read. The last assertion
        // shows that none of them saved a snapshot.
        var unknown = await Apply(Setting("windows.unknown"), "global");
        var noTarget = await Apply(Setting("windows.tcpparameters"), null);
        var badTarget = await Apply(Setting("windows.tcpparameters"), "Ethernet");
        // The dry-run netsh prints nothing, so the adapter's original MTU can't be read and saved.
        var noOriginal = await Apply(Setting("windows.netipinterface", new JsonObject { ["mtu"] = "1492" }), "Ethernet");

        Assert.All(new[] { unknown, noTarget, badTarget, noOriginal }, r => Assert.False(r.Applied));
        Assert.Equal("unknown mechanism \"windows.unknown\"", unknown.Error);
        Assert.Equal("no resolved target supplied for this setting", noTarget.Error);
        Assert.StartsWith("not changed: this setting applies to the whole machine", badTarget.Error);
        Assert.StartsWith("not changed: its original value could not be saved first", noOriginal.Error);
        Assert.Empty(_store.LoadAll());
    }

    public static TheoryData<string, string> RefusedRequests()
    {
        var payload = JsonSerializer.Serialize(new SignedQuickOptimizerPayload
        {
            SchemaVersion = 1,
            DeviceId = "device",
            IssuedAt = DateTimeOffset.UnixEpoch,
            Parameters = new QuickOptimizerParameters { Ttl = 64 },
            SkippedFields = [],
        }, ApiClient.JsonOptions);
        var ownKey = Key.Create(SignatureAlgorithm.Ed25519);
        var bytes = Encoding.UTF8.GetBytes(payload);
        var signed = Base64Url.EncodeToString(bytes) + "." + Base64Url.EncodeToString(SignatureAlgorithm.Ed25519.Sign(ownKey, bytes));
        // Encodes the edited payload text with the signature half of the valid token, so the
        // signature no longer matches the payload it is sent with.
        var tampered = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload.Replace("64", "65"))) + "." + signed.Split('.')[1];
        // The cases are the payload alone with no '.'-separated signature, the tampered pair, and
        // a correct Ed25519 signature from a key generated here under the id "own-key".
        return new()
        {
            { Base64Url.EncodeToString(bytes), "0c06c8e0" },
            { tampered, "0c06c8e0" },
            { signed, "own-key" },
        };
    }

    [Theory]
    [MemberData(nameof(RefusedRequests))]
    public void ARequestNotSignedByTheBackendIsRefusedBeforeAnythingIsPlanned(string encoded, string keyId)
    {
        var request = new ElevatedApplyRequest(encoded, keyId, new Dictionary<string, string> { ["windows.tcpparameters"] = "global" });

        // The target map names a real setting, so the throw shows that the signature is checked
        // before any plan is made.
        Assert.Throws<SignatureVerificationException>(() => ElevatedApplyPlanner.FromRequest(request));
    }

    [Fact]
    public void AVpnLeavesTheMtuOutAndSaysSo()
    {
        var settings = QuickOptimizerApplyMapper.ToProfileSettings(new QuickOptimizerParameters { Ttl = 64, Mtu = 1492 });

        // With a VPN up and no list given, only the TCP setting is kept and the flag reports the
        // skip. With windows.netipinterface named in the list, the kept settings are the same but
        // the flag stays false.
        var (vpn, vpnSkipped) = ElevatedApplyPlanner.Filter(settings, null, vpnActive: true);
        var (asked, askedSkipped) = ElevatedApplyPlanner.Filter(settings, ["windows.netipinterface"], vpnActive: true);

        Assert.Equal(["windows.tcpparameters"], vpn.Select(s => s.Mechanism));
        Assert.True(vpnSkipped);
        Assert.Equal(["windows.tcpparameters"], asked.Select(s => s.Mechanism));
        Assert.False(askedSkipped);
    }

    [Fact]
    public async Task RestoreOnlyPutsBackWhatStillHoldsDaldaDorsValue()
    {
        // Five snapshots cover the restore outcomes. The legacy cleanup still reads its written
        // "", so it is put back. tcpparameters reads "" where 64 was written, so it counts as
        // changed since. tcp1323 has no WrittenState and windows.removed names no mechanism, so
        // both are skipped. The Wi-Fi MTU ends up in CouldNotCheck.
        var now = DateTimeOffset.UnixEpoch;
        // The dry-run mechanisms read every registry value as absent ("").
        _store.Save(new MechanismSnapshot("windows.cleanup.legacy", "global", now, new Dictionary<string, string> { [Legacy] = "65535" })
            { WrittenState = new Dictionary<string, string> { [Legacy] = "" } });
        _store.Save(new MechanismSnapshot("windows.tcpparameters", "global", now, new Dictionary<string, string> { ["DefaultTTL"] = "128" })
            { WrittenState = new Dictionary<string, string> { ["DefaultTTL"] = "64" } });
        _store.Save(new MechanismSnapshot("windows.tcp1323", "global", now, new Dictionary<string, string> { ["Tcp1323Opts"] = "9" }));
        _store.Save(new MechanismSnapshot("windows.netipinterface", "Wi-Fi", now, new Dictionary<string, string> { ["mtu"] = "1500" }));
        _store.Save(new MechanismSnapshot("windows.removed", "global", now, new Dictionary<string, string> { ["x"] = "1" }));
        var service = new NetworkBaselineService(OriginalConfigStore.ForAgent(_data));

        // The check gives Differs before the restore and, once only the kept entries remain,
        // CouldNotCheck after it.
        var before = await service.CheckAsync(_dryRun);
        var result = await service.RestoreOriginalAsync([.. _dryRun.Values], [.. _dryRun.Values]);

        Assert.Equal(BaselineCheck.Differs, before);
        Assert.Equal(["windows.cleanup.legacy:global"], result.Restored);
        Assert.True(result.RestartRecommended);
        Assert.Equal(1, result.ChangedSinceCount);
        Assert.Equal(["windows.tcp1323", "windows.removed"], result.Skipped!.Select(s => s.MechanismId));
        Assert.Equal(["windows.netipinterface:Wi-Fi"], result.CouldNotCheck);
        Assert.Empty(result.Failed);
        Assert.Equal(RestoreExitCode.Partial, RestoreExitCode.For(result));
        // Handled entries are gone; the invalid, unknown and unchecked ones stay for a later restore.
        Assert.Equal(["windows.tcp1323", "windows.netipinterface", "windows.removed"], _store.LoadAll().Select(s => s.MechanismId));
        Assert.Equal(BaselineCheck.CouldNotCheck, await service.CheckAsync(_dryRun));
    }

    /// <summary>
    /// Runs the given action in place of starting the named scheduled task, so each test decides
    /// what the task leaves behind.
    /// </summary>
    private sealed class Tasks(Action<string> run) : IScheduledTaskRunner
    {
        public void Run(string taskName) => run(taskName);
    }

    /// <summary>
    /// Every launcher here uses a 5 s timeout and the S-1 apply and restore result files inside the
    /// temporary data folder.
    /// </summary>
    private ScheduledTaskElevatedLauncher Launcher(Action<string> run) => new(new Tasks(run), TimeSpan.FromSeconds(5),
        _data.LogFile("request.json"), _data.ApplyResultFile("S-1"), _data.RestoreResultFile("S-1"), _data, verifyDataFolder: false);

    [Fact]
    public async Task ARestoreLeavesNoApplyRequestForTheBootRunToReapply()
    {
        // An earlier apply left its request where the machine-start run of the apply task reads it.
        File.WriteAllText(_data.LogFile("request.json"), "{}");
        Directory.CreateDirectory(_data.ResultsDirectory);
        // The task writes an empty restore result, so the run completes and the test can check
        // that the leftover request.json was deleted.
        var launcher = Launcher(_ => File.WriteAllText(_data.RestoreResultFile("S-1"), "{\"restored\":[],\"failed\":[]}"));

        var result = await launcher.RunAsync();

        Assert.False(result.NotRun);
        Assert.False(File.Exists(_data.LogFile("request.json")));
    }

    [Fact]
    public async Task ARestoreTaskThatCantStartIsNotRun()
    {
        // A runner that throws stands for a task that can't start; RunAsync returns NotRun rather
        // than passing the exception on.
        var result = await Launcher(_ => throw new InvalidOperationException("task missing")).RunAsync();

        Assert.True(result.NotRun);
    }

    [Fact]
    public void RestoreExitCodeTellsDoneFromFailedFromPartial()
    {
        var failed = new[] { new FailedRestore("windows.qos:global", "denied") };

        // No restored and no failed entries gives Success, while one failure with nothing restored
        // gives Failed.
        Assert.Equal(RestoreExitCode.Success, RestoreExitCode.For(new RestoreOriginalResult([], [])));
        Assert.Equal(RestoreExitCode.Failed, RestoreExitCode.For(new RestoreOriginalResult([], failed)));
    }
}
