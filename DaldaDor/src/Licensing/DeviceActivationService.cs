namespace DaldaDor.Licensing;

using DaldaDor.Api;
using DaldaDor.Auth;

/// <summary>
/// Binds a license to THIS device and gets its signed license document.
///
/// A license is bound to a device server-side — one active device per license —
/// so the server must be told which device this installation is.
/// Activation is the only point where that error is comparatively cheap to report: the
/// user has just deliberately chosen a license, so "this license is on another device"
/// is a sensible answer. The license document it returns makes the client self-sufficient
/// from then on: every enforcement point reads THIS device's copy off disk instead of
/// talking to the server.
///
/// <para>Device identity is the same across products
/// (<see cref="DaldaDor.Auth.IDeviceInfoProvider"/>): one seat for the whole suite,
/// not one per app a user happens to run this week.</para>
/// </summary>
public sealed class DeviceActivationService
{
    private readonly ApiClient _api;
    private readonly IDeviceInfoProvider _deviceInfo;
    private readonly IDeviceActivationStore _store;

    public DeviceActivationService(
        ApiClient api,
        IDeviceInfoProvider deviceInfo,
        IDeviceActivationStore store)
    {
        this._api = api;
        this._deviceInfo = deviceInfo;
        this._store = store;
    }

    /// <summary>The device's stored licence, or <c>null</c> if it has none or can't be read.</summary>
    public DeviceActivationRecord? LoadStoredActivation()
    {
        try
        {
            return _store.Load();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Resumes a device that already has a license: heartbeat for a fresh license document,
    /// reusing the stored device id, and persist the refreshed record.
    /// <para>
    /// Throws <see cref="ActivationException"/> with <c>NeedsLicenseSelection</c> when there is
    /// nothing to resume (no record, or the server has released the device — the stored record
    /// is then cleared), <c>LicenseExpired</c> when the license has ended, and
    /// <c>DeviceBlocked</c> when the device's admin has blocked it.</para>
    /// </summary>
    public async Task<DeviceActivationRecord?> EnsureActivatedAsync(CancellationToken ct = default)
    {
        // A missing file reads as null here, but an unreadable or malformed file throws straight
        // out; only LoadStoredActivation turns those into null.
        var stored = _store.Load();
        if (stored is null)
        {
            throw new ActivationException(ActivationErrorKind.NeedsLicenseSelection);
        }

        try
        {
            // The stored device id is reused rather than re-activating, so the server sees the
            // same seat and no new binding is made.
            var document = await _api.HeartbeatAsync(stored.DeviceId, ct).ConfigureAwait(false);
            // Only the document and its derived fields change; LicenseId, DeviceId and ActivatedAt
            // carry over from the stored record.
            var refreshed = stored with
            {
                LicenseDocumentEncoded = document.Encoded,
                LastHeartbeatAt = DateTimeOffset.UtcNow,
                LicenseType = document.Plan,
                LicenseValidUntil = document.LicenseValidUntil
            };
            // Saved before returning, so an offline start later reads the newest plan and validity
            // date for OfflineLapse.
            _store.Save(refreshed);
            return refreshed;
        }
        catch (ApiException e) when (e.StatusCode == 403
            && e.Message.Contains("blocked", StringComparison.OrdinalIgnoreCase))
        {
            throw new ActivationException(ActivationErrorKind.DeviceBlocked);
        }
        catch (ApiException e) when (e.StatusCode == 403)
        {
            // Any other 403 means the device no longer holds this licence, so the stale binding is
            // dropped before asking the user to choose.
            _store.Clear();
            throw new ActivationException(ActivationErrorKind.NeedsLicenseSelection);
        }
        catch (ApiException e) when (e.StatusCode == 410)
        {
            // An expired licence keeps its stored record; only a released or unknown device clears
            // it.
            throw new ActivationException(ActivationErrorKind.LicenseExpired);
        }
        catch (ApiException e) when (e.StatusCode == 404)
        {
            // 404: the server no longer knows this device id, so the binding is cleared just as
            // for a release.
            _store.Clear();
            throw new ActivationException(ActivationErrorKind.NeedsLicenseSelection);
        }
    }

    /// <summary>
    /// The licences the ACCOUNT has, narrowed to the ones worth offering on THIS device, with
    /// the trial hiding-rule applied: a device that has ever had a trial is offered a trial
    /// licence only when it is the one this device already holds.
    /// <para>
    /// Why this does NOT defer to <see cref="ApiClient.ListLicensesAsync"/> alone: that
    /// endpoint is the ACCOUNT's view, so the device's trial history is asked for separately
    /// and the rule is applied here.</para>
    /// </summary>
    public async Task<IReadOnlyList<License>> EligibleLicensesForActivationAsync(CancellationToken ct = default)
    {
        // This call is not guarded: a failure to list licences propagates, unlike the
        // trial-history lookup below.
        var page = await _api.ListLicensesAsync(ct).ConfigureAwait(false);
        // Any failure is "no history on record", and the worst it costs is one cosmetic
        // trial row.
        bool everHadTrial;
        try
        {
            // Keyed by the device fingerprint, not the account, so a trial used under another
            // account still counts.
            everHadTrial = (await _api.GetTrialEligibilityAsync(_deviceInfo.Fingerprint, ct).ConfigureAwait(false)).EverHadTrialOrLite;
        }
        catch (ApiException)
        {
            // Only ApiException is absorbed here; network failures and cancellation still
            // propagate to the caller.
            everHadTrial = false;
        }

        return FilterEligible(page.Items, everHadTrial, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The activation shop's candidate rule, pure: active, unexpired licences with seat
    /// headroom or already held by this device; once the device has had a trial, the only
    /// trial kept is the one held BY THIS DEVICE.
    /// </summary>
    public static IReadOnlyList<License> FilterEligible(
        IReadOnlyList<License> licenses, bool everHadTrial, DateTimeOffset now)
    {
        // Status comparison is exact and case-sensitive. A licence already held by this device
        // stays even when every seat is taken, since its own seat is among them. Example: Seats 2,
        // SeatsUsed 2 is kept only if ActivatedByThisDevice.
        var live = licenses
            .Where(l => l.Status == "active"
                && l.ValidUntil > now
                && (l.SeatsUsed < l.Seats || l.ActivatedByThisDevice))
            .ToList();
        if (!everHadTrial)
        {
            return live;
        }

        // Paid licences always pass; a trial passes only if it is the one bound here.
        return live.Where(l => l.Type != "trial" || l.ActivatedByThisDevice).ToList();
    }

    /// <summary>
    /// The resume answer for what the account still has, pure for direct testing.
    /// <para>
    /// Exactly one candidate must be bound to THIS device: a held paid licence is always
    /// resumable; a held trial is resumable EXCEPT while a paid licence is ALSO on offer,
    /// which the user may be here to switch to. Several held candidates fall through: getting
    /// the choice wrong silently is exactly what this avoids.</para>
    /// </summary>
    public static License? PickHeldLicenseToResume(IReadOnlyList<License> eligible)
    {
        var held = eligible.Where(l => l.ActivatedByThisDevice).ToList();
        // Zero held means nothing to resume; two or more means the choice is ambiguous, so both
        // return null.
        if (held.Count != 1)
        {
            return null;
        }

        var candidate = held[0];
        // Only unheld non-trial licences count: an unheld trial is no reason to hold back a held
        // trial.
        bool paidAlsoOnOffer = eligible.Any(l => !l.ActivatedByThisDevice && l.Type != "trial");
        // Example: a held trial plus an unheld paid licence gives null, so the user is shown the
        // choice.
        return candidate.Type != "trial" || !paidAlsoOnOffer ? candidate : null;
    }

    /// <summary>
    /// Has this device EVER consumed a trial? The hiding rule's input. <c>false</c> on any
    /// failure: a device this question cannot reach also cannot receive a trial licence (trials
    /// are server-granted), so the conservative answer for the offline case is the same.
    /// </summary>
    public async Task<bool> DeviceHasEverHadTrialAsync(CancellationToken ct = default)
    {
        try
        {
            return (await _api.GetTrialEligibilityAsync(_deviceInfo.Fingerprint, ct).ConfigureAwait(false)).EverHadTrialOrLite;
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// The other-account advisory for the trial screen — null when the server returns no
    /// notice. The advisory explains, the hiding enforces.
    /// </summary>
    public async Task<string?> OtherAccountNoticeAsync(CancellationToken ct = default)
    {
        // Unguarded: any API or network failure reaches the caller.
        var eligibility = await _api.GetTrialEligibilityAsync(_deviceInfo.Fingerprint, ct).ConfigureAwait(false);
        // Whitespace-only notices are normalised to null so callers test a single case.
        return string.IsNullOrWhiteSpace(eligibility.OtherAccountNotice) ? null : eligibility.OtherAccountNotice;
    }

    /// <summary>
    /// Start the trial on this device (server decides eligibility — one trial per
    /// device — and does the grant + activation atomically). Starting a trial is an app
    /// action, and it binds THIS device.
    /// </summary>
    public Task<License> StartTrialAsync(CancellationToken ct = default)
        => _api.GrantTrialAsync(_deviceInfo.Fingerprint, ct);

    /// <summary>
    /// Bind <paramref name="license"/> to this device and obtain its license document.
    /// Switching machines re-binds and releases the old device (one active device per
    /// license; an already-active device re-activating is a successful no-op, so retries
    /// are safe).
    /// </summary>
    public async Task<DeviceActivationRecord> ActivateAsync(
        License license,
        CancellationToken ct = default)
    {
        var request = new ActivateRequest
        {
            DeviceFingerprint = _deviceInfo.Fingerprint,
            Name = _deviceInfo.DeviceName ?? _deviceInfo.Os,
            Os = _deviceInfo.Os,
            OsVersion = _deviceInfo.OsVersion,
            AppVersion = AppInfo.Version
        };
        ActivateResponse response;
        try
        {
            response = await _api.ActivateLicenseAsync(license.Id, request, ct).ConfigureAwait(false);
        }
        catch (ApiException e) when (e.StatusCode == 403
            // A device whose admin has blocked it is never seated again. The server's own
            // message is the authority; the distinct error makes the block distinguishable
            // from the seat limit.
            && e.Message.Contains("blocked", StringComparison.OrdinalIgnoreCase))
        {
            // Other 403s, such as a full seat count, propagate as the raw ApiException.
            throw new ActivationException(ActivationErrorKind.DeviceBlocked);
        }

        var record = new DeviceActivationRecord
        {
            LicenseId = license.Id,
            DeviceId = response.DeviceId,
            LicenseDocumentEncoded = response.LicenseDocument.Encoded,
            ActivatedAt = DateTimeOffset.UtcNow,
            LastHeartbeatAt = DateTimeOffset.UtcNow,
            // A freshly signed document reports the licence's own time balance:
            // persist it so a first sighting after activation times out from the real
            // expiry rather than from zero.
            LicenseType = response.LicenseDocument.Plan,
            LicenseValidUntil = response.LicenseDocument.LicenseValidUntil
        };
        // Saving replaces any previous binding record, so switching licences leaves one record
        // only.
        _store.Save(record);
        return record;
    }
}
