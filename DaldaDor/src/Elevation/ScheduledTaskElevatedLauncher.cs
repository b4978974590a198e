/*
 * Sends one elevated operation through a prepared scheduled task and waits for its answer. Apply
 * serializes the request to a file, restore first deletes any stored request, and both then delete
 * the old result, start the named task through the runner and poll for a result file written after
 * the start. Before the result is read, the data folder is optionally inspected, the file is read
 * with a size limit and the JSON is deserialized into the caller's result type. Failures to start
 * the task, timeouts and unreadable results come back as failed result objects rather than
 * exceptions.
 */
using DaldaDor.Appliers;

namespace DaldaDor.Elevation;

/// <summary>The elevated helper via prepared Task Scheduler tasks. Produces
/// <c>Appliers.ElevatedApplyResult</c> (the apply mode's own result type).</summary>
public sealed class ScheduledTaskElevatedLauncher : IElevatedApplyLauncher, IElevatedRestoreLauncher
{
    /// <summary>
    /// When false, WaitForResultAsync skips the data folder inspection and reads the result
    /// directly.
    /// </summary>
    private readonly bool _verifyDataFolder;
    private readonly ElevatedDataFolder _dataFolder;
    private readonly IScheduledTaskRunner _taskRunner;
    private readonly TimeSpan _timeout;
    private readonly string _applyRequestPath;
    private readonly string _applyResultPath;
    private readonly string _restoreResultPath;

    public ScheduledTaskElevatedLauncher(
        IScheduledTaskRunner? taskRunner = null,
        TimeSpan? timeout = null,
        string? applyRequestPath = null,
        string? applyResultPath = null,
        string? restoreResultPath = null,
        ElevatedDataFolder? dataFolder = null,
        bool verifyDataFolder = true)
    {
        _verifyDataFolder = verifyDataFolder;
        _dataFolder = dataFolder ?? ElevatedDataFolder.Default;
        _taskRunner = taskRunner ?? new RealScheduledTaskRunner();
        _timeout = timeout ?? TimeSpan.FromSeconds(60);
        _applyRequestPath = applyRequestPath ?? ElevatedPaths.ApplyRequestPath;
        // A custom data folder also moves both result files, unless explicit result paths are
        // given.
        _applyResultPath = applyResultPath ?? (dataFolder ?? ElevatedDataFolder.Default).ApplyResultFile();
        _restoreResultPath = restoreResultPath ?? (dataFolder ?? ElevatedDataFolder.Default).RestoreResultFile();
    }

    /// <summary>
    /// The task is started with no arguments, so the request reaches the elevated side only through
    /// the file at _applyRequestPath.
    /// </summary>
    public async Task<ElevatedApplyResult> RunAsync(ElevatedApplyRequest request, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_applyRequestPath)!);
        await File.WriteAllTextAsync(_applyRequestPath,
            System.Text.Json.JsonSerializer.Serialize(request, Api.ApiClient.JsonOptions), ct).ConfigureAwait(false);

        // Removing the previous result keeps the wait loop from taking an old answer; if the
        // delete fails, the timestamp check in the loop still filters a stale file.
        TryDelete(_applyResultPath);
        var startedAt = DateTime.UtcNow;

        try { _taskRunner.Run(ScheduledTaskElevationSetup.ApplyTaskName); }
        catch (Exception ex)
        {
            return new ElevatedApplyResult(false, Array.Empty<ElevatedSettingResult>(),
                "could not start the elevated apply task: " + ex.Message);
        }

        return await WaitForResultAsync(_applyResultPath, startedAt, ct,
            onTimeout: () => new ElevatedApplyResult(false, Array.Empty<ElevatedSettingResult>(),
                "the elevated apply task did not complete in time (details: " + _dataFolder.LogsDirectory + ")"),
            onUntrusted: why => new ElevatedApplyResult(false, Array.Empty<ElevatedSettingResult>(), why)).ConfigureAwait(false);
    }

    public async Task<RestoreOriginalResult> RunAsync(CancellationToken ct = default)
    {
        // The apply task also runs at machine start and re-applies any stored request, so the
        // request goes before the restore starts; a later apply writes a new one.
        TryDelete(_applyRequestPath);
        TryDelete(_restoreResultPath);
        var startedAt = DateTime.UtcNow;

        try { _taskRunner.Run(ScheduledTaskElevationSetup.RestoreTaskName); }
        catch (Exception ex)
        {
            // NotRun is set only here, where the task never started; timeouts and untrusted
            // results leave it unset.
            return new RestoreOriginalResult(Array.Empty<string>(),
                new[] { new FailedRestore("(all)", "could not start the elevated restore task: " + ex.Message) }, NotRun: true, PostTransaction: true);
        }

        return await WaitForResultAsync(_restoreResultPath, startedAt, ct,
            onTimeout: () => new RestoreOriginalResult(Array.Empty<string>(),
                new[] { new FailedRestore("(all)", "the elevated restore task did not complete in time (details: " + _dataFolder.LogsDirectory + ")") }, PostTransaction: true),
            onUntrusted: why => new RestoreOriginalResult(Array.Empty<string>(),
                new[] { new FailedRestore("(all)", why) }, PostTransaction: true)).ConfigureAwait(false);
    }

    private async Task<T> WaitForResultAsync<T>(
        string path,
        DateTime startedAtUtc,
        CancellationToken ct,
        Func<T> onTimeout,
        Func<string, T> onUntrusted)
    {
        var deadline = DateTimeOffset.UtcNow + _timeout;
        // A file counts as fresh if written no more than 2 seconds before the start: started at
        // 10.0 s, a file written at 7.5 s is ignored and one written at 8.5 s is accepted.
        while (!File.Exists(path) || File.GetLastWriteTimeUtc(path) < startedAtUtc - TimeSpan.FromSeconds(2))
        {
            // The deadline runs from the start of waiting; polling is every 200 ms, and cancelling
            // ct ends the wait with an exception from Task.Delay.
            if (DateTimeOffset.UtcNow > deadline) return onTimeout();
            await Task.Delay(200, ct).ConfigureAwait(false);
        }

        if (_verifyDataFolder)
        {
            // Any problem reported for the folder means the file is not opened at all.
            var folderProblems = _dataFolder.Inspect();
            if (folderProblems.Count > 0)
                return onUntrusted("the result was not read because the elevated helper's data folder cannot be trusted: "
                    + string.Join("; ", folderProblems));
        }

        string json;
        // The read is given a limit of 1024 * 1024; an UnsafeFileException or IOException from it
        // becomes an untrusted result.
        try { json = SecureFile.ReadAllText(path, 1024 * 1024); }
        catch (Exception ex) when (ex is UnsafeFileException or IOException)
        {
            return onUntrusted("the result file could not be read safely: " + ex.Message);
        }

        // A file holding JSON null deserializes to null and is reported as the timeout result.
        return System.Text.Json.JsonSerializer.Deserialize<T>(json, Api.ApiClient.JsonOptions) ?? onTimeout();
    }

    private static void TryDelete(string path)
    {
        // File.Delete does not throw for a missing file, so only I/O and access errors need
        // swallowing.
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
