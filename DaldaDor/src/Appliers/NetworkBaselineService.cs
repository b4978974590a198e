namespace DaldaDor.Appliers;

/// <summary>
/// Keeps the original settings before a change, records what the change wrote, and puts the
/// originals back. A value is only ever restored while it still holds what DaldaDor wrote, so a
/// setting changed afterwards is left as it is.
/// </summary>
public sealed class NetworkBaselineService
{
    private readonly OriginalConfigStore _store;
    private readonly Action<string> _log;

    public NetworkBaselineService(OriginalConfigStore store, Action<string>? log = null)
    {
        _store = store;
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// Reads what the target holds now and returns it. Values never saved before are saved as the
    /// originals; an earlier original is never replaced by a value DaldaDor may have written itself.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> PrepareChangeAsync(IMechanism mechanism, string target)
    {
        var now = await mechanism.SnapshotAsync(target).ConfigureAwait(false);
        var saved = _store.Get(mechanism.MechanismId, target);
        var originals = new Dictionary<string, string>(saved?.State ?? new Dictionary<string, string>());
        var added = false;
        foreach (var (key, value) in now.State)
            added |= originals.TryAdd(key, value);
        if (saved is null || added)
        {
            _store.Save(new MechanismSnapshot(mechanism.MechanismId, target, saved?.CapturedAt ?? now.CapturedAt, originals)
            {
                WrittenState = saved?.WrittenState,
            });
        }
        return now.State;
    }

    /// <summary>
    /// Records the values this setting asked the target to hold. <paramref name="before"/> stands in
    /// as the originals when the saved entry has gone meanwhile.
    /// </summary>
    public Task RecordWrittenAsync(IMechanism mechanism, string target, IReadOnlyDictionary<string, string> before,
        QuickOptimizerAppliedSetting applied)
    {
        var requested = mechanism.RequestedState(applied);
        if (requested is null || requested.Count == 0) return Task.CompletedTask;
        var saved = _store.Get(mechanism.MechanismId, target)
            ?? new MechanismSnapshot(mechanism.MechanismId, target, DateTimeOffset.UtcNow, before);
        var written = new Dictionary<string, string>(saved.WrittenState ?? new Dictionary<string, string>());
        foreach (var (key, value) in requested)
            written[key] = value;
        _store.Save(saved with { WrittenState = written });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Puts back every saved original that still holds what DaldaDor wrote. Each saved entry is first
    /// replayed on the dry-run mechanism, so every value is parsed and every adapter looked up before
    /// anything is written: a malformed entry is skipped whole, and one for an adapter that isn't
    /// here can't be checked. A fully handled entry is removed from the store.
    /// </summary>
    public async Task<RestoreOriginalResult> RestoreOriginalAsync(List<IMechanism> mechanisms, List<IMechanism> dryRunMechanisms)
    {
        var real = mechanisms.ToDictionary(m => m.MechanismId);
        var rehearsals = dryRunMechanisms.ToDictionary(m => m.MechanismId);
        var restored = new List<string>();
        var failed = new List<FailedRestore>();
        var skipped = new List<SkippedRestore>();
        var couldNotCheck = new List<string>();
        var changedSince = 0;
        var restart = false;

        foreach (var saved in _store.LoadAll())
        {
            var label = OriginalConfigStore.Label(saved.MechanismId, saved.Target);
            if (!real.TryGetValue(saved.MechanismId, out var mechanism) || !rehearsals.TryGetValue(saved.MechanismId, out var rehearsal))
            {
                skipped.Add(new SkippedRestore(saved.MechanismId, "this version of DaldaDor doesn't know this setting"));
                continue;
            }
            try
            {
                await rehearsal.RollbackAsync(saved).ConfigureAwait(false);
            }
            catch (BaselineAdapterMissingException)
            {
                couldNotCheck.Add(label);
                continue;
            }
            catch (InvalidBaselineException ex)
            {
                _log($"{label}: saved values are invalid: {ex.Message}");
                skipped.Add(new SkippedRestore(saved.MechanismId, ex.Message));
                continue;
            }

            IReadOnlyDictionary<string, string> live;
            try
            {
                live = (await mechanism.SnapshotAsync(saved.Target).ConfigureAwait(false)).State;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log($"{label}: the current values could not be read: {ex.Message}");
                couldNotCheck.Add(label);
                continue;
            }

            var (ours, changed, unread) = Classify(saved, live);
            changedSince += changed;
            if (unread) couldNotCheck.Add(label);
            try
            {
                if (ours.Count > 0)
                {
                    await mechanism.RollbackAsync(saved with { State = ours }).ConfigureAwait(false);
                    restored.Add(label);
                    restart |= mechanism.RequiresRestart;
                    _log($"{label}: restored {string.Join(", ", ours.Keys)}");
                }
                // Values left unread stay saved for a later restore; the rest are handled.
                if (!unread) _store.Remove(saved.MechanismId, saved.Target);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log($"{label}: restore failed: {ex.Message}");
                failed.Add(new FailedRestore(label, ex.Message));
            }
        }
        return new RestoreOriginalResult(restored, failed, restart, skipped, changedSince, couldNotCheck);
    }

    /// <summary>
    /// Differs when a restore would put something back, CouldNotCheck when some current values
    /// could not be read, otherwise Matches (nothing saved counts too). Nothing is written.
    /// </summary>
    public async Task<BaselineCheck> CheckAsync(IReadOnlyDictionary<string, IMechanism> mechanisms)
    {
        var couldNotCheck = false;
        foreach (var saved in _store.LoadAll())
        {
            if (!mechanisms.TryGetValue(saved.MechanismId, out var mechanism)) continue;
            try
            {
                var (ours, _, unread) = Classify(saved, (await mechanism.SnapshotAsync(saved.Target).ConfigureAwait(false)).State);
                if (ours.Count > 0) return BaselineCheck.Differs;
                couldNotCheck |= unread;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                couldNotCheck = true;
            }
        }
        return couldNotCheck ? BaselineCheck.CouldNotCheck : BaselineCheck.Matches;
    }

    /// <summary>
    /// Per saved value: already original (nothing to do), still what DaldaDor wrote (restore it),
    /// changed since by someone else (left alone), or not readable now.
    /// </summary>
    private static (Dictionary<string, string> Ours, int ChangedSince, bool Unread) Classify(
        MechanismSnapshot saved, IReadOnlyDictionary<string, string> live)
    {
        var ours = new Dictionary<string, string>();
        var changed = 0;
        var unread = false;
        foreach (var (key, original) in saved.State)
        {
            if (!live.TryGetValue(key, out var now)) unread = true;
            else if (Same(now, original)) continue;
            else if (saved.WrittenState is { } written && written.TryGetValue(key, out var ourValue) && Same(now, ourValue)) ours[key] = original;
            else changed++;
        }
        return (ours, changed, unread);
    }

    /// <summary>Level names come back capitalised ("Normal") where they were written lower-case.</summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
