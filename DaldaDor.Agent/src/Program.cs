/*
 * A command-line entry point that switches on its arguments, sends each run's log lines to the
 * shared data folder, and turns every outcome into an exit code. Apply and restore first take a
 * machine-wide named mutex and prepare the data folder through WithDataFolderGuard. They then run
 * their async work synchronously, write the result as JSON and release the lock when the case
 * block ends. ApplyAsync reads the request, plans it, filters it and hands each setting in turn to
 * ApplySettingAsync. For each setting, ApplySettingAsync saves the current value, applies and
 * verifies the new one, and records what was written in the OriginalConfigStore that restore later
 * reads. AgentLog.Folder is static state set once at the start of Main.
 */
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using DaldaDor.Api;
using DaldaDor.Appliers;
using DaldaDor.Elevation;

/// <summary>
/// Runs elevated: applies a signed request's adapter settings (or restores the saved originals),
/// writes a structured result file, and exits. It also registers and removes the elevation task.
///
/// Usage:
///   DaldaDor.Agent.exe apply   &lt;requestPath&gt;
///   DaldaDor.Agent.exe restore
///   DaldaDor.Agent.exe register-elevation
///   DaldaDor.Agent.exe unregister-elevation
///
/// Exit codes: 0 success, 1 failure, 2 usage error; a finished restore returns RestoreExitCode's code.
/// </summary>
internal class Program {
    private static int Main(string[] args) {
        // The request, the saved original settings, the result files and the logs all live
        // in the shared elevated data folder.
        var data = ElevatedDataFolder.Default;
        // Set before the first Write, so even the startup line goes to the data folder's logs
        // rather than the Windows-folder fallback.
        AgentLog.Folder = data;
        // Each argument is cut to 120 characters plus "...", so a 200-character request path is
        // logged as its first 120 characters. The line also records the account and whether it is
        // in the Administrators role.
        AgentLog.Write($"started: {string.Join(' ', args.Select(a => a.Length > 120 ? a[..120] + "..." : a))} | user {WindowsIdentity.GetCurrent().Name}, administrator {new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)}");
        switch (args) {
            // The list pattern needs "apply" plus a request path and ignores any further
            // arguments, whereas the two elevation commands below only match when they are the
            // sole argument.
            case ["apply", var requestPath, ..]: {
                    // The using keeps the lock held for the rest of the block, including the
                    // result-file write, and releases it when the case returns.
                    using var guard = WithDataFolderGuard(data);
                    // A null guard means the lock or the folder could not be obtained, and the
                    // reason has already been printed and logged.
                    if (guard is null) return 1;
                    AgentLog.Write("apply: the data folder is ready, reading the request");
                    // Waited for on this thread, which holds the lock, so the guard can release it.
                    var result = ApplyAsync(requestPath, data).GetAwaiter().GetResult();
                    AgentLog.Write($"apply: finished, success {result.Success}, {result.Settings.Count} settings, error: {result.Error ?? "none"}");
                    var written = WriteResultFile(data.ApplyResultFile(), result);
                    AgentLog.Write($"apply: result written {written}");
                    // The exit code reflects only whether the result file was written. A failed
                    // apply whose result was saved still exits 0, so the caller must read Success
                    // from the file.
                    return written ? 0 : 1;
                }
            case ["restore", ..]: {
                    using var guard = WithDataFolderGuard(data);
                    if (guard is null) return 1;
                    AgentLog.Write("restore: the data folder is ready");
                    var result = RestoreAsync(data).GetAwaiter().GetResult();
                    AgentLog.Write($"restore: finished, {result.Restored.Count} restored, {result.Failed.Count} failed, {result.Skipped?.Count ?? 0} skipped, {result.ChangedSinceCount} left (changed since), {result.CouldNotCheck?.Count ?? 0} not checked");
                    // When the result file cannot be written, exit code 1 replaces whatever
                    // RestoreExitCode.For would have returned.
                    return WriteResultFile(data.RestoreResultFile(), result) ? RestoreExitCode.For(result) : 1;
                }
            case ["register-elevation"]: {
                    // Registers the elevation task that applying and restoring both use, with a
                    // trigger that reruns it when the machine starts.
                    try {
                        // The lock is held only while the folder is prepared and is released
                        // before the task is registered.
                        using (CreateGuard())
                            data.EnsureReady();
                        // Environment.ProcessPath can be null, in which case the bare executable
                        // name is registered.
                        new ScheduledTaskElevationSetup().Register(Environment.ProcessPath ?? "DaldaDor.Agent.exe", startup: true);
                        return 0;
                    } catch (Exception ex) {
                        Log(data, "elevation-setup-error.log", ex.ToString());
                        Console.Error.WriteLine("elevation setup failed: " + ex.Message);
                        return 1;
                    }
                }
            // Unlike the other commands, removal takes no lock and does not touch the data folder.
            case ["unregister-elevation"]:
                try {
                    new ScheduledTaskElevationSetup().Unregister();
                    return 0;
                } catch (Exception ex) {
                    Console.Error.WriteLine("elevation removal failed: " + ex.Message);
                    return 1;
                }
        }

        // Every other argument shape, including no arguments at all, ends here.
        Console.Error.WriteLine("usage: DaldaDor.Agent.exe apply <requestPath>\n       DaldaDor.Agent.exe restore\n       DaldaDor.Agent.exe register-elevation\n       DaldaDor.Agent.exe unregister-elevation");
        return 2;
    }

    /// <summary>
    /// Takes the lock first and prepares the folder second. If EnsureReady throws, the lock just
    /// acquired is disposed so it is not left held. Failure is reported by returning null, never by
    /// throwing.
    /// </summary>
    internal static IDisposable? WithDataFolderGuard(ElevatedDataFolder data) {
        IDisposable? guard = null;
        try {
            guard = CreateGuard();
            data.EnsureReady();
            return guard;
        } catch (Exception ex) {
            guard?.Dispose();
            var message = "the elevated data folder cannot be used: " + ex.Message;
            Console.Error.WriteLine(message);
            Log(data, "agent-error.log", message);
            return null;
        }
    }

    /// <summary>
    /// The ACL gives LocalSystem and Administrators full control, and it takes effect only when
    /// this call creates the mutex. The Global prefix makes the name visible across all sessions.
    /// </summary>
    internal static IDisposable CreateGuard() {
        var security = new MutexSecurity();
        security.AddAccessRule(new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            MutexRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            MutexRights.FullControl,
            AccessControlType.Allow));
        // Passing false means the mutex is not owned on creation; ownership is gained only through
        // WaitOne below.
        var mutex = MutexAcl.Create(false, "Global\\DaldaDorAgentBaseline", out var createdNew, security);

        try {
            // When the mutex already existed, its owner SID must pass
            // TrustedFolder.IsTrustedPrincipal; otherwise the run is refused before it waits.
            if (!createdNew && (mutex.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier creator || !TrustedFolder.IsTrustedPrincipal(creator)))
                throw new UnauthorizedAccessException("the Agent's lock was created by an account that is not an administrator");
            try {
                // Waits at most 30 seconds for a concurrent apply, restore or registration to
                // finish.
                if (!mutex.WaitOne(TimeSpan.FromSeconds(30)))
                    throw new TimeoutException("another DaldaDor elevated task is still working on the saved original settings");
            } catch (AbandonedMutexException) {
                // A run that crashed while holding the lock; the lock now belongs to this one.
            }
        } catch {
            // Any failure, including the owner check and the timeout, closes the handle before
            // rethrowing, so no open handle is left behind.
            mutex.Dispose();
            throw;
        }
        // The caller owns the returned object, and disposing it both releases ownership and closes
        // the handle.
        return new MutexRelease(mutex);
    }

    internal static bool WriteResultFile<T>(string resultPath, T result) {
        try {
            // The result is serialized with ApiClient.JsonOptions, the same options used below to
            // read the request.
            SecureFile.WriteAllTextAtomic(resultPath, JsonSerializer.Serialize(result, ApiClient.JsonOptions));
            return true;
        } catch (Exception ex) {
            Console.Error.WriteLine("the result could not be written: " + ex.Message);
            Log(ElevatedDataFolder.Default, "agent-error.log", "the result could not be written: " + ex.Message);
            return false;
        }
    }

    internal static void Log(ElevatedDataFolder data, string fileName, string text) {
        var line = $"[{DateTime.Now:O}] {text}";
        try {
            // If the data folder's log cannot be written, the line goes to DaldaDor-agent.log
            // under the Windows Temp folder, and a failure there is ignored.
            SecureFile.AppendLine(data.LogFile(fileName), line, 1024 * 1024);
        } catch (Exception) {
            try {
                SecureFile.AppendLine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp", "DaldaDor-agent.log"), line, 1024 * 1024);
            } catch (Exception) { }
        }
    }

    /// <summary>
    /// Passes both the default mechanisms and the dry-run set to RestoreOriginalAsync, each copied
    /// into a new list. Log lines go to a per-day file such as restore-2024-01-31.log.
    /// </summary>
    internal static async Task<RestoreOriginalResult> RestoreAsync(ElevatedDataFolder data) {
        try {
            var mechanisms = MechanismRegistry.CreateDefault();
            var baseline = new NetworkBaselineService(OriginalConfigStore.ForAgent(data), line =>
                Log(data, $"restore-{DateTime.Now:yyyy-MM-dd}.log", line));
            return await baseline.RestoreOriginalAsync(new List<IMechanism>(mechanisms.Values), new List<IMechanism>(MechanismRegistry.CreateDryRun().Values));
        } catch (Exception ex) {
            Log(data, $"restore-{DateTime.Now:yyyy-MM-dd}.log", "restore failed: " + ex.Message);
            // Any exception ends up as a result with nothing restored and a single FailedRestore
            // named "(all)" that carries the message.
            return new RestoreOriginalResult(Array.Empty<string>(), new[] { new FailedRestore("(all)", ex.Message) }, false);
        }
    }

    internal static async Task<ElevatedApplyResult> ApplyAsync(string requestPath, ElevatedDataFolder data) {
        try {
            var me = WindowsIdentity.GetCurrent().User!;
            // The owner check accepts a request file owned either by the account this process runs
            // as or by a principal that passes IsTrustedPrincipal.
            var json = SecureFile.ReadAllText(requestPath, 1024 * 512,
                o => o == me || TrustedFolder.IsTrustedPrincipal(o));
            // A file whose JSON is the literal null becomes an exception, which the catch below
            // turns into a failed result.
            var request = JsonSerializer.Deserialize<ElevatedApplyRequest>(json, ApiClient.JsonOptions)
                ?? throw new InvalidOperationException("request file deserialized to null");

            var plan = ElevatedApplyPlanner.FromRequest(request);
            AgentLog.Write($"apply: the signed request checks out, {plan.Settings.Count} settings planned");
            // Settings named in SkipMechanismIds are dropped, and when a VPN is active the MTU
            // settings are left out and reported in VpnMtuSkipped.
            var (settings, vpnMtuSkipped) = ElevatedApplyPlanner.Filter(plan.Settings, request.SkipMechanismIds,
                new SystemVpnDetector(null).Detect().Active);
            var store = OriginalConfigStore.ForAgent(data);
            var mechanisms = MechanismRegistry.CreateDefault();
            var adapters = new SystemAdapterCatalog();
            var settingResults = new List<ElevatedSettingResult>();
            // Settings are applied one at a time, in the filtered order. A failed setting does not
            // stop the rest, but an OperationCanceledException from saving or recording ends the
            // whole apply through the catch below.
            foreach (var setting in settings)
                settingResults.Add(await ApplySettingAsync(setting, request.ResolvedTargetsBySettingId, mechanisms, store, adapters));

            return new ElevatedApplyResult(
                Success: settingResults.All(s => s.Applied),
                Settings: settingResults,
                Error: null,
                SkippedFields: plan.SkippedFields,
                VpnMtuSkipped: vpnMtuSkipped);
        } catch (Exception ex) {
            // On failure no setting results are returned, and SkippedFields and VpnMtuSkipped keep
            // their defaults.
            return new ElevatedApplyResult(false, Array.Empty<ElevatedSettingResult>(), ex.Message);
        }
    }

    /// <summary>
    /// The three early returns report the setting as neither applied nor verified and give a
    /// reason, all before anything is saved or written.
    /// </summary>
    internal static async Task<ElevatedSettingResult> ApplySettingAsync(
        ProfileSetting setting,
        IReadOnlyDictionary<string, string> resolvedTargets,
        IReadOnlyDictionary<string, IMechanism> mechanisms,
        OriginalConfigStore store,
        IAdapterCatalog adapters) {

        if (!mechanisms.TryGetValue(setting.Mechanism, out var mechanism))
            return new ElevatedSettingResult(setting.Id, setting.Mechanism, false, false, $"unknown mechanism \"{setting.Mechanism}\"", setting.RebootRequired);

        if (!resolvedTargets.TryGetValue(setting.Id, out var target))
            return new ElevatedSettingResult(setting.Id, setting.Mechanism, false, false, "no resolved target supplied for this setting", setting.RebootRequired);
        // The target is checked once more here, right before anything is written.
        var invalid = MechanismTargets.Problem(setting.Mechanism, target, adapters);
        if (invalid is not null)
            return new ElevatedSettingResult(setting.Id, setting.Mechanism, false, false, "not changed: " + invalid, setting.RebootRequired);

        var applied = new QuickOptimizerAppliedSetting(target, ProfileSettingParams.ToStringDictionary(setting.Params));
        var clock = System.Diagnostics.Stopwatch.StartNew();
        AgentLog.Write($"  {setting.Mechanism} [{target}]: begin");
        // A fresh service is built per setting, while all of them share the one store passed in.
        var baseline = new NetworkBaselineService(store);

        // The value now in place is saved before anything is changed, so there is something to go back to.
        IReadOnlyDictionary<string, string> before;
        try {
            before = await baseline.PrepareChangeAsync(mechanism, target);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            return new ElevatedSettingResult(setting.Id, setting.Mechanism, false, false,
                "not changed: its original value could not be saved first (" + ex.Message + ")", setting.RebootRequired);
        }
        AgentLog.Write($"  {setting.Mechanism} [{target}]: original saved after {clock.ElapsedMilliseconds} ms, applying");
        ElevatedSettingResult applyResult;
        try {
            await mechanism.ApplyAsync(applied);
            var verified = await mechanism.VerifyAsync(applied);
            AgentLog.Write($"  {setting.Mechanism} [{target}]: applied, verified {verified}, {clock.ElapsedMilliseconds} ms");
            // Applied stays true even when verification fails; only Verified and the error text
            // show it.
            applyResult = new ElevatedSettingResult(setting.Id, setting.Mechanism, true, verified,
                verified ? null : "applied but did not verify", setting.RebootRequired);
        } catch (Exception ex) {
            AgentLog.Write($"  {setting.Mechanism} [{target}]: FAILED after {clock.ElapsedMilliseconds} ms: {ex.Message}");
            applyResult = new ElevatedSettingResult(setting.Id, setting.Mechanism, false, false, ex.Message, setting.RebootRequired);
        }
        // The written value is recorded after the attempt, whether or not it succeeded.
        try {
            await baseline.RecordWrittenAsync(mechanism, target, before, applied);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            AgentLog.Write($"  {setting.Mechanism} [{target}]: the written value could not be recorded: {ex.Message}");
            // The note is appended after any existing error with "; ". For example, a setting that
            // failed to verify ends up as "applied but did not verify; changed, but DaldaDor could
            // not record it…".
            applyResult = applyResult with {
                Error = (applyResult.Error == null ? string.Empty : applyResult.Error + "; ")
                    + "changed, but DaldaDor could not record it, so Restore cannot undo it"
            };
        }
        return applyResult;
    }
}

/// <summary>Writes the Agent's own log into the shared data folder's logs, falling back to the Windows folder.</summary>
internal static class AgentLog {
    /// <summary>
    /// Null until Main sets it, and while it is null Write puts agent.log directly in the Windows
    /// folder.
    /// </summary>
    public static ElevatedDataFolder? Folder { get; set; }

    /// <summary>Best-effort: a logging problem must never cost a change of the adapter's own settings.</summary>
    public static void Write(string text) {
        var line = $"[{DateTime.Now:O}] [pid {Environment.ProcessId}] {text}";
        try {
            var folder = Folder?.LogsDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            SecureFile.AppendLine(Path.Combine(folder, "agent.log"), line, 1024 * 1024);
        } catch (Exception) {
            try {
                SecureFile.AppendLine(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp", "DaldaDor-agent.log"), line, 1024 * 1024);
            } catch (Exception) { }
        }
    }
}

internal sealed class MutexRelease : IDisposable {
    private Mutex mutex;

    public MutexRelease(Mutex mutex) {
        this.mutex = mutex;
    }

    public void Dispose() {
        try {
            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex. That exception is ignored here so that the finally block still closes the
            // handle.
            mutex.ReleaseMutex();
        } catch (ApplicationException) {
        } finally {
            mutex.Dispose();
        }
    }
}
