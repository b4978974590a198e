/*
 * Drives a sign-in and device-licensing screen: commands for account creation, password reset,
 * login, logout and license choice call AuthSession and DeviceActivationService, then turn the
 * results into observable flags that the view binds to. After a login or restore, trial
 * eligibility is refreshed and the device is activated; that activation either records the
 * license, opens a license picker, or hands off to the blocked, expired or disabled handlers.
 * Those handlers await OnSessionInvalidated before clearing any local state. Transient network
 * failures set NeedsRecovery, which RecoverIfNeededAsync and the RecoveryDelays retry loop keep
 * retrying until it clears. A counter of running license checks and IsBusy feed the derived Show*
 * and LicenseArea values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DaldaDor.Api;
using DaldaDor.Auth;
using DaldaDor.Licensing;
using DaldaDor.Presentation;

namespace DaldaDor.ViewModels;

public sealed partial class AuthViewModel : ObservableObject
{
    /// <summary>
    /// Owns sign-in state on the server side; this view model keeps only UI-facing copies of it.
    /// </summary>
    private readonly AuthSession _session;
    /// <summary>
    /// Performs trial, activation and license-catalog calls, and reads the locally stored
    /// activation used for the offline-lapse check.
    /// </summary>
    private readonly DeviceActivationService _deviceActivation;
    private readonly IUrlLauncher _urlLauncher;
    /// <summary>
    /// Supplies the current time for EvaluateOfflineLapse, so tests can pin the clock.
    /// </summary>
    private readonly TimeProvider _clock;

    public AuthViewModel(AuthSession session, DeviceActivationService deviceActivation,
        IUrlLauncher? urlLauncher = null, TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _session = session;
        _deviceActivation = deviceActivation;
        // Without an injected launcher, URLs go through ProcessUrlLauncher.
        _urlLauncher = urlLauncher ?? new ProcessUrlLauncher();

        // Lets the session itself trigger HandleAccountDisabledAsync, so a disabled account resets
        // this view model even outside any command started here.
        _session.OnAccountDisabled = HandleAccountDisabledAsync;
    }

    /// <summary>
    /// Awaited first by the blocked, expired and disabled handlers, before they clear any local
    /// state; null skips that step.
    /// </summary>
    public Func<Task>? OnSessionInvalidated { get; set; }

    /// Raised when a background recovery restores a signed-in session.
    public event EventHandler? SessionRecovered;

    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _password = "";

    [ObservableProperty] private string _newAccountEmail = "";
    [ObservableProperty] private string _newAccountPassword = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStatusBanner))]
    private string? _statusMessage;

    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowWorkingRow))]
    private bool _isBusy;

    /// <summary>
    /// The main switch between the sign-in or create-account cards and the signed-in license area;
    /// many Show* values depend on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSignInCard), nameof(ShowCreateAccountCard),
        nameof(ShowChooseLicenseButton), nameof(ShowCheckAgainButton),
        nameof(ShowStatusBanner), nameof(ShowWorkingRow))]
    private bool _isSignedIn;

    /// <summary>
    /// Set by transient failures and read by RecoverIfNeededAsync and the retry loop;
    /// ActivateDeviceAsync resets it at its start.
    /// </summary>
    [ObservableProperty] private bool _needsRecovery;

    /// <summary>
    /// True when a transient failure happens after the stored activation has outlived its offline
    /// allowance; any successful activation clears it.
    /// </summary>
    [ObservableProperty] private bool _offlineLapsed;

    /// <summary>
    /// Re-entry guard, so overlapping callers of RecoverIfNeededAsync don't run two recoveries at
    /// once.
    /// </summary>
    private bool _recovering;
    /// <summary>
    /// Keeps RunRecoveryRetriesAsync to a single running ladder.
    /// </summary>
    private bool _retriesRunning;

    /// <summary>
    /// Non-null means this device holds an activation; it hides the trial button, the license issue
    /// text, and the choose and check-again buttons.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStartTrialButton), nameof(ShowStartTrialOnAccount),
        nameof(EffectiveLicenseIssueMessage), nameof(ShowChooseLicenseButton),
        nameof(ShowCheckAgainButton))]
    private string? _activatedDeviceId;

    [ObservableProperty] private string? _deviceBlockedMessage;

    [ObservableProperty] private string? _accountDisabledMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveLicenseIssueMessage))]
    private string? _licenseIssueMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStartTrialButton), nameof(ShowStartTrialOnAccount))]
    private bool _canStartTrial;

    [ObservableProperty] private string? _assignedLicenseType;

    [ObservableProperty] private DateTimeOffset? _assignedLicenseValidUntil;

    [ObservableProperty] private bool _showLicensePicker;

    [ObservableProperty] private IReadOnlyList<License> _availableLicenses = Array.Empty<License>();

    [ObservableProperty] private string? _licensePickerError;

    [ObservableProperty] private string? _licensePickerNotice;

    [ObservableProperty] private string? _pickerSelectedLicenseId;

    [ObservableProperty] private bool _licensePickerBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSignInCard), nameof(ShowCreateAccountCard))]
    private bool _isCreatingAccount;

    /// <summary>
    /// Set from the size of the eligible-license catalog; ResetPickerState and ClearActivation set
    /// it back to false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowChooseLicenseButton), nameof(ShowCheckAgainButton),
        nameof(ShowGetLicenseButton), nameof(ShowStartTrialOnAccount))]
    private bool _hasEligibleLicenses;

    [ObservableProperty] private string? _licenseCheckError;

    /// <summary>
    /// Set only by HandleLicenseInvalidAsync; cleared by a new activation, a login or a logout.
    /// </summary>
    [ObservableProperty] private bool _licenseEnded;

    /// The license issue message, hidden once this device is activated.
    public string? EffectiveLicenseIssueMessage
    {
        get
        {
            if (ActivatedDeviceId is not null)
                return null;
            return LicenseIssueMessage;
        }
    }

    /// <summary>
    /// The trial offer disappears once the device is activated, even if CanStartTrial is still
    /// true.
    /// </summary>
    public bool ShowStartTrialButton => CanStartTrial && ActivatedDeviceId is null;

    /// "Choose a license" — shown once eligible licenses are known.
    public bool ShowChooseLicenseButton => IsSignedIn && ActivatedDeviceId is null && HasEligibleLicenses;

    /// "Check again" — shown while signed in without eligible licenses.
    public bool ShowCheckAgainButton => IsSignedIn && ActivatedDeviceId is null && !HasEligibleLicenses;

    /// Get a license: only once there's no license to use.
    public bool ShowGetLicenseButton => !HasEligibleLicenses;

    /// <summary>
    /// The trial is offered on the account card only when there is no eligible license to pick
    /// from.
    /// </summary>
    public bool ShowStartTrialOnAccount => ShowStartTrialButton && !HasEligibleLicenses;

    /// <summary>
    /// Status text is shown only while signed out; messages set after sign-in stay hidden.
    /// </summary>
    public bool ShowStatusBanner => !IsSignedIn && !string.IsNullOrEmpty(StatusMessage);

    /// A working row shows only before sign-in.
    public bool ShowWorkingRow => IsBusy && !IsSignedIn;

    /// True while any license check (activation or catalog fetch) is running.
    public bool IsCheckingLicense => _licenseChecks > 0;

    /// <summary>
    /// Count of license checks in flight, not a flag, because checks nest: ActivateDeviceAsync
    /// opening the picker brings it from 1 to 2, back to 1, and then to 0, so IsCheckingLicense
    /// stays true across the whole chain.
    /// </summary>
    private int _licenseChecks;

    private void BeginLicenseCheck() { _licenseChecks++; OnPropertyChanged(nameof(IsCheckingLicense)); }

    /// <summary>
    /// Clamped at zero, so an unmatched End can never push the count negative.
    /// </summary>
    private void EndLicenseCheck() { _licenseChecks = Math.Max(0, _licenseChecks - 1); OnPropertyChanged(nameof(IsCheckingLicense)); }

    /// State for the license area, derived from the individual fields.
    public AccountLicenseState LicenseArea =>
        AccountLicenseStates.Create(
            ActivatedDeviceId is not null,
            AssignedLicenseType, AssignedLicenseValidUntil,
            OfflineLapsed,
            IsCheckingLicense || IsBusy && ActivatedDeviceId is null,
            LicenseCheckError, LicenseEnded,
            HasEligibleLicenses, CanStartTrial);

    /// Raised whenever the view should show the license picker.
    public event EventHandler? LicensePickerRequested;

    /// <summary>
    /// Exactly one of the two cards shows while signed out, depending on IsCreatingAccount.
    /// </summary>
    public bool ShowSignInCard => !IsSignedIn && !IsCreatingAccount;

    public bool ShowCreateAccountCard => !IsSignedIn && IsCreatingAccount;

    [RelayCommand]
    private void ShowCreateAccount() => IsCreatingAccount = true;

    [RelayCommand]
    private void ShowSignIn() => IsCreatingAccount = false;

    [RelayCommand]
    private Task CreateAccountAsync() => RunAsync(async () =>
    {
        // If registration fails, RunAsync reports the error and the entered email and password are
        // kept for another try.
        var user = await _session.RegisterAsync(NewAccountEmail, NewAccountPassword).ConfigureAwait(true);
        NewAccountEmail = "";
        NewAccountPassword = "";
        IsCreatingAccount = false;
        // Pre-fills the sign-in card with the registered address for when the user comes back
        // after verifying.
        Email = user.Email;
        StatusMessage = "Account created for " + user.Email + ". Open the verification link we emailed you, then sign in here. Can't find it? Check your spam folder.";
    });

    [RelayCommand]
    private Task RequestPasswordResetAsync() => RunAsync(async () =>
    {
        // Captured before the await so the message names the address actually submitted, even if
        // Email is edited while the request runs.
        var submitted = Email;
        await _session.RequestPasswordResetAsync(submitted).ConfigureAwait(true);
        StatusMessage = "If an account exists for " + submitted + ", we emailed a reset link. Open it to choose a new password. Can't find it? Check your spam folder.";
    });

    [RelayCommand]
    private Task LoginAsync() => RunAsync(async () =>
    {
        // Clears messages and picker state from any earlier session before the attempt, so a
        // failed login doesn't show stale license text.
        DeviceBlockedMessage = null;
        AccountDisabledMessage = null;
        LicenseIssueMessage = null;
        ResetPickerState();
        LicenseEnded = false;
        StatusMessage = null;
        await _session.LoginAsync(Email, Password).ConfigureAwait(true);
        IsSignedIn = true;
        // Cleared again after the await, so a status set while login was pending doesn't come back
        // after a later sign-out.
        StatusMessage = null;
        // Unlike FinishSignInAsync, a failure here goes up to RunAsync, and activation isn't
        // attempted even though IsSignedIn is already true.
        await RefreshTrialEligibilityAsync().ConfigureAwait(true);
        await ActivateDeviceAsync().ConfigureAwait(true);
    });

    /// Boot-time session restore. A single attempt ([RestoreOnceAsync]);
    /// a transient failure marks the session for recovery, which
    /// [RunRecoveryRetriesAsync] and [RecoverIfNeededAsync] pick up.
    public async Task RestoreSessionAsync()
    {
        // Only the listed transient exception types are caught and turned into a recovery state;
        // anything else reaches the caller.
        try
        {
            await RestoreOnceAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            NeedsRecovery = true;
            StatusMessage = "Couldn't restore your session yet; trying again shortly. (" + ex.Message + ")";
        }
    }

    /// <summary>
    /// Makes one restore attempt and no retries; exceptions reach the caller, which is
    /// RestoreSessionAsync or RecoverIfNeededAsync.
    /// </summary>
    private async Task RestoreOnceAsync()
    {
        var result = await _session.RestoreAsync().ConfigureAwait(true);
        switch (result.Outcome)
        {
            // No stored session: nothing needs recovering, and the sign-in card stays up.
            case RestoreOutcome.None:
                NeedsRecovery = false;
                return;
            // A transient outcome marks recovery without any status text, unlike the exception
            // path in RestoreSessionAsync.
            case RestoreOutcome.TransientFailure:
                NeedsRecovery = true;
                return;
        }

        // Any other outcome counts as a restored session, and the signed-in user is read from the
        // result.
        Email = result.User.Email;
        IsSignedIn = true;
        await FinishSignInAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The shared sign-in tail for restore and recovery: refreshes trial eligibility, then always
    /// attempts activation.
    /// </summary>
    private async Task FinishSignInAsync()
    {
        // A transient failure refreshing trial eligibility must not skip
        // activation; it only marks the session for recovery.
        var trialFailed = false;
        try { await RefreshTrialEligibilityAsync().ConfigureAwait(true); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            trialFailed = true;
        }

        await ActivateDeviceAsync().ConfigureAwait(true);

        // Set after activation because ActivateDeviceAsync resets NeedsRecovery to false at its
        // start; set earlier, it would be overwritten.
        if (trialFailed) NeedsRecovery = true;
    }

    /// Retries whatever failed transiently: a session restore when signed
    /// out, or trial refresh and activation when signed in but not yet
    /// activated.
    public async Task RecoverIfNeededAsync()
    {
        // Does nothing when there is nothing to recover, a recovery is already running, or a
        // command holds IsBusy; in that last case the flag stays set for the next call.
        if (!NeedsRecovery || _recovering || IsBusy) return;
        _recovering = true;
        try
        {
            // Signed out means the restore itself failed, so it is tried again.
            if (!IsSignedIn)
            {
                await RestoreOnceAsync().ConfigureAwait(true);
                if (IsSignedIn)
                {
                    // Raised only when this pass moved the view from signed out to signed in.
                    SessionRecovered?.Invoke(this, EventArgs.Empty);
                }
            }
            else if (ActivatedDeviceId is null)
            {
                // Signed in but not activated means trial refresh or activation failed, so both
                // are run again.
                await FinishSignInAsync().ConfigureAwait(true);
            }
            else
            {
                // Already activated: nothing is left to retry.
                NeedsRecovery = false;
            }
        }
        catch (Exception) { /* best effort: stays for the next opportunity */ }
        finally { _recovering = false; }
    }

    /// The retry loop: sleep a rung of [RecoveryDelays], try again, until
    /// recovered or the ladder is exhausted. [delay] is injectable so the
    /// ladder stays testable without wall-clock waits.
    public async Task RunRecoveryRetriesAsync(Func<TimeSpan, Task>? delay = null)
    {
        // Returns at once if a ladder is already running, so repeated triggers don't stack timers.
        if (_retriesRunning) return;
        _retriesRunning = true;
        try
        {
            // At most six attempts, spread over 5+15+30+60+120+300 = 530 seconds of waiting in
            // total.
            foreach (var rung in RecoveryDelays)
            {
                // Checked before each wait, so the loop ends as soon as a recovery succeeds,
                // whether from this loop or another caller.
                if (!NeedsRecovery) break;
                // Uses the injected delay if one is given; otherwise it waits on Task.Delay in
                // real time.
                await (delay?.Invoke(rung) ?? Task.Delay(rung)).ConfigureAwait(true);
                // A skipped attempt (busy or already recovering) still uses up its rung.
                await RecoverIfNeededAsync().ConfigureAwait(true);
            }
        }
        finally { _retriesRunning = false; }
    }

    /// The backoff ladder: 5s, 15s, 30s, a minute, two minutes, five minutes.
    public static readonly TimeSpan[] RecoveryDelays =
    {
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5),
    };

    private async Task RefreshTrialEligibilityAsync()
    {
        var previouslyUsed = await _deviceActivation.DeviceHasEverHadTrialAsync().ConfigureAwait(true);
        // A device that has ever had a trial can't start another.
        CanStartTrial = !previouslyUsed;
    }

    [RelayCommand]
    private Task StartTrialAsync() => RunAsync(async () =>
    {
        // A failure here goes to RunAsync, and CanStartTrial stays as it was.
        await _deviceActivation.StartTrialAsync().ConfigureAwait(true);
        CanStartTrial = false;
        // The new trial may be one license among several: offer the
        // full eligible set rather than assuming the trial is wanted.
        await PresentLicensePickerAsync().ConfigureAwait(true);
    });

    [RelayCommand]
    private Task LogoutAsync() => RunAsync(async () =>
    {
        // The server logout comes first; if it throws, RunAsync reports the error and none of the
        // local state below is cleared.
        await _session.LogoutAsync().ConfigureAwait(true);
        IsSignedIn = false;
        NeedsRecovery = false;
        OfflineLapsed = false;
        CanStartTrial = false;
        Password = "";
        ClearActivation();
        ResetPickerState();
        LicenseEnded = false;
        // Leaves Email in place for the next sign-in, unlike SignInWithOtherAccountAsync.
        StatusMessage = "Signed out.";
    });

    /// <summary>
    /// Copies the activation into the observable fields and clears every license problem message,
    /// since a valid activation replaces all of them.
    /// </summary>
    private void SetActivation(DeviceActivationRecord record)
    {
        ActivatedDeviceId = record.DeviceId;
        AssignedLicenseType = record.LicenseType;
        AssignedLicenseValidUntil = record.LicenseValidUntil;
        LicenseIssueMessage = null;
        LicenseCheckError = null;
        LicenseEnded = false;
    }

    /// <summary>
    /// Drops only the license fields; CanStartTrial and the messages are left for each caller to
    /// set.
    /// </summary>
    private void ClearActivation()
    {
        HasEligibleLicenses = false;
        ActivatedDeviceId = null;
        AssignedLicenseType = null;
        AssignedLicenseValidUntil = null;
    }

    /// <summary>
    /// Every activation path converges here; the result selects one of five states: activated,
    /// blocked, picker shown, ended, or a transient error that sets up recovery.
    /// </summary>
    private async Task ActivateDeviceAsync()
    {
        LicenseIssueMessage = null;
        LicenseCheckError = null;
        // Cleared up front and set again only on a transient failure, so a successful activation
        // ends recovery.
        NeedsRecovery = false;
        BeginLicenseCheck();
        try
        {
            // ActivationException kinds other than the three caught below are not handled here and
            // reach the caller.
            var record = await _deviceActivation.EnsureActivatedAsync().ConfigureAwait(true);
            // The await above can outlast a sign-out: don't bring
            // activation status back after the session is gone.
            if (!IsSignedIn) return;
            SetActivation(record);
            OfflineLapsed = false;
        }
        catch (ActivationException ex) when (ex.Kind == ActivationErrorKind.DeviceBlocked)
        {
            await HandleDeviceBlockedAsync().ConfigureAwait(true);
        }
        catch (ActivationException ex) when (ex.Kind == ActivationErrorKind.NeedsLicenseSelection)
        {
            OfflineLapsed = false;
            // The server wants a license chosen; the picker first tries to resume a license this
            // device already holds.
            await PresentLicensePickerAsync(resumeHeldLicense: true).ConfigureAwait(true);
        }
        catch (ActivationException ex) when (ex.Kind == ActivationErrorKind.LicenseExpired)
        {
            await HandleLicenseInvalidAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // A transient failure: stay signed in, show the error in the
            // license area and mark the session for recovery.
            if (!IsSignedIn) return;
            // Kept in LicenseCheckError for the license area rather than ErrorMessage, which
            // belongs to the sign-in form.
            LicenseCheckError = ex.Message;
            NeedsRecovery = true;
            EvaluateOfflineLapse(ex);
        }
        finally
        {
            EndLicenseCheck();
        }
    }

    /// <summary>
    /// The one place that turns an exception into picker error text, currently its message.
    /// </summary>
    public static string DescribeActivationFailure(Exception e) => e.Message;

    /// <summary>
    /// Also clears HasEligibleLicenses and LicenseCheckError, so each caller starts the license
    /// area from scratch.
    /// </summary>
    private void ResetPickerState()
    {
        ShowLicensePicker = false;
        AvailableLicenses = Array.Empty<License>();
        LicensePickerError = null;
        LicensePickerNotice = null;
        PickerSelectedLicenseId = null;
        LicensePickerBusy = false;
        HasEligibleLicenses = false;
        LicenseCheckError = null;
    }

    /// Trials and licenses already activated by this device never need
    /// the other-account check; every other license does.
    public static bool NeedsOtherAccountCheck(License license) =>
        !license.ActivatedByThisDevice && license.Type != "trial";

    /// <summary>
    /// Fetches the eligible catalog; with resumeHeldLicense it may activate a held license
    /// directly, and otherwise it fills and opens the picker, raising LicensePickerRequested.
    /// </summary>
    private async Task PresentLicensePickerAsync(bool resumeHeldLicense = false)
    {
        // Reset before the fetch so a stale list or error is never shown next to a new one.
        ResetPickerState();
        BeginLicenseCheck();
        try
        {
            var eligible = await _deviceActivation.EligibleLicensesForActivationAsync().ConfigureAwait(true);
            // The fetch can outlast a sign-out; in that case its result is dropped.
            if (!IsSignedIn)
            {
                return;
            }
            HasEligibleLicenses = eligible.Count > 0;
            if (eligible.Count == 0)
            {
                // An empty catalog ends the flow with an issue message instead of an empty picker.
                LicenseIssueMessage = "No license on this computer yet.";
                return;
            }

            string? why = null;
            if (resumeHeldLicense)
            {
                // Resume a license this device already holds, if the
                // catalog names one; otherwise fall through to the picker.
                var held = DeviceActivationService.PickHeldLicenseToResume(eligible);
                // No held license named: it falls through and the picker opens as usual.
                if (held is not null)
                {
                    try
                    {
                        var record = await _deviceActivation.ActivateAsync(held).ConfigureAwait(true);
                        if (!IsSignedIn) return;
                        // A resumed activation skips the picker entirely.
                        SetActivation(record);
                        return;
                    }
                    catch (ActivationException ex) when (ex.Kind == ActivationErrorKind.DeviceBlocked)
                    {
                        await HandleDeviceBlockedAsync().ConfigureAwait(true);
                        return;
                    }
                    catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
                    {
                        // The resume failure becomes the picker's error text, and the user chooses
                        // manually.
                        why = DescribeActivationFailure(ex);
                    }
                }
            }

            string? notice = null;
            // The notice is fetched only when at least one offered license is neither a trial nor
            // already activated by this device.
            if (eligible.Any(NeedsOtherAccountCheck))
            {
                try
                {
                    notice = await _deviceActivation.OtherAccountNoticeAsync().ConfigureAwait(true);
                }
                catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
                {
                    // Non-essential copy: carry on without it rather than
                    // blocking the picker on a messaging-only check.
                    notice = null;
                }
            }
            // Checked again because the notice request is a second await that can outlast a
            // sign-out.
            if (!IsSignedIn)
            {
                return;
            }
            AvailableLicenses = eligible;
            LicensePickerError = why;
            LicensePickerNotice = notice;
            ShowLicensePicker = true;
            LicensePickerRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // A catalog failure shows in the license area, and the picker stays closed.
            LicenseCheckError = ex.Message;
        }
        finally
        {
            EndLicenseCheck();
        }
    }

    [RelayCommand]
    private async Task CheckLicenseAgainAsync()
    {
        // Does nothing when signed out, which can happen if the button is pressed while the
        // session is ending.
        if (!IsSignedIn) return;
        // Already activated on this device: revalidate while the current
        // license stays in place.
        if (ActivatedDeviceId is not null)
        {
            // Counted as a license check so the license area shows progress during revalidation.
            BeginLicenseCheck();
            try { await RevalidateSessionAsync().ConfigureAwait(true); }
            finally { EndLicenseCheck(); }
            return;
        }
        StatusMessage = null;
        // Not activated: a full activation runs, which may open the picker again.
        await ActivateDeviceAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ChooseLicenseAsync()
    {
        // Ignored when signed out, already activated, or while a picker action is in progress.
        if (!IsSignedIn || ActivatedDeviceId is not null || LicensePickerBusy)
        {
            return;
        }
        LicenseIssueMessage = null;
        StatusMessage = null;
        await PresentLicensePickerAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ConfirmLicenseSelectionAsync(License license)
    {
        // Blocks overlapping confirmations; every exit path below turns it off again.
        LicensePickerBusy = true;
        LicensePickerError = null;
        PickerSelectedLicenseId = license.Id;
        // Trials and licenses already activated by this device skip the notice check and go
        // straight to activation.
        if (NeedsOtherAccountCheck(license))
        {
            string? notice;
            try
            {
                notice = await _deviceActivation.OtherAccountNoticeAsync().ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                LicensePickerError = DescribeActivationFailure(ex);
                ShowLicensePicker = true;
                LicensePickerBusy = false;
                LicensePickerRequested?.Invoke(this, EventArgs.Empty);
                return;
            }
            // A notice that differs from the one on screen stops the activation so the user sees
            // it; for example, with none shown and the service returning text T, the first confirm
            // shows T, and a second confirm that gets T again goes on to activate.
            if (notice is not null && !string.Equals(notice, LicensePickerNotice, StringComparison.Ordinal))
            {
                // A new notice: show it in the picker instead of activating.
                LicensePickerNotice = notice;
                ShowLicensePicker = true;
                LicensePickerBusy = false;
                LicensePickerRequested?.Invoke(this, EventArgs.Empty);
                return;
            }
            // Same notice, or none: it is stored and activation goes ahead.
            LicensePickerNotice = notice;
        }
        await ActivateChosenLicenseAsync(license).ConfigureAwait(true);
    }

    /// "Use a different account": signs out like [LogoutAsync] and returns
    /// to a blank sign-in card, without the "Signed out." banner.
    [RelayCommand]
    private async Task SignInWithOtherAccountAsync()
    {
        // The picker is reset before the sign-out; if sign-out fails, the user stays signed in
        // with the picker closed and an error shown.
        ResetPickerState();
        try
        {
            // Called directly rather than through RunAsync, so IsBusy is never set and any
            // exception type is caught.
            await _session.LogoutAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Couldn't sign out: " + ex.Message;
            return;
        }
        IsSignedIn = false;
        NeedsRecovery = false;
        OfflineLapsed = false;
        CanStartTrial = false;
        // Also clears Email and the create-account mode, so the next sign-in card starts blank.
        Email = "";
        Password = "";
        IsCreatingAccount = false;
        ClearActivation();
        ErrorMessage = null;
        LicenseIssueMessage = null;
        StatusMessage = null;
    }

    /// <summary>
    /// Activates the license picked in the picker; on success or a blocked device the picker
    /// closes, and on a transient failure it reopens with the error.
    /// </summary>
    private async Task ActivateChosenLicenseAsync(License license)
    {
        try
        {
            var record = await _deviceActivation.ActivateAsync(license).ConfigureAwait(true);
            SetActivation(record);
            ShowLicensePicker = false;
        }
        catch (ActivationException ex) when (ex.Kind == ActivationErrorKind.DeviceBlocked)
        {
            // Closed before the handler runs so the picker doesn't stay over the signed-out
            // screen.
            ShowLicensePicker = false;
            await HandleDeviceBlockedAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // One pick failing shouldn't strand the picker.
            LicensePickerError = DescribeActivationFailure(ex);
            ShowLicensePicker = true;
            LicensePickerBusy = false;
            LicensePickerRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        // Reached after success or the blocked path; the transient path has already cleared it
        // before returning.
        LicensePickerBusy = false;
    }

    [RelayCommand]
    private void CancelLicenseSelection()
    {
        // Dismissing the picker leaves the device without a license, so the issue message says so;
        // it shows only while ActivatedDeviceId is null.
        ShowLicensePicker = false;
        LicensePickerError = null;
        LicensePickerBusy = false;
        LicenseIssueMessage = "No license on this computer yet.";
    }

    [RelayCommand]
    private void GetLicense()
        => _urlLauncher.Launch(
            Presentation.CustomerPortalLink.BaseUrl() + "/login?redirect=/plans&email="
            + Uri.EscapeDataString(Email));

    /// <summary>
    /// Opens the portal account page for the current email; how that URL is built lives in
    /// CustomerPortalLink.
    /// </summary>
    [RelayCommand]
    private void ManageAccount()
        => _urlLauncher.Launch(Presentation.CustomerPortalLink.AccountUrl(Email, null));

    /// <summary>
    /// The device is refused: the callback runs, then a server sign-out is attempted, then local
    /// state goes back to the sign-in card with DeviceBlockedMessage set.
    /// </summary>
    private async Task HandleDeviceBlockedAsync()
    {
        // Restore the original settings first, then sign out (best effort)
        // and return to the launch screen with an explanation.
        if (OnSessionInvalidated is { } drop) await drop().ConfigureAwait(true);
        try
        {
            // Only ApiException is swallowed; other failures of this call reach the caller before
            // any local state is cleared.
            await _session.LogoutAsync().ConfigureAwait(true);
        }
        catch (ApiException)
        {
            // Best effort sign-out.
        }
        IsSignedIn = false;
        NeedsRecovery = false;
        OfflineLapsed = false;
        CanStartTrial = false;
        ClearActivation();
        ResetPickerState();
        StatusMessage = null;
        LicenseIssueMessage = null;
        DeviceBlockedMessage =
            "This device has been blocked. Its original network settings have been restored. Contact support if you believe this is a mistake.";
    }

    /// <summary>
    /// Unlike the blocked and disabled paths, the user stays signed in; only the activation is
    /// dropped and LicenseEnded drives the license area.
    /// </summary>
    private async Task HandleLicenseInvalidAsync()
    {
        // The license ended on the server: restore the original settings
        // and drop the dead activation, staying signed in.
        if (OnSessionInvalidated is { } drop) await drop().ConfigureAwait(true);
        ClearActivation();
        NeedsRecovery = false;
        OfflineLapsed = false;
        LicenseEnded = true;
        LicenseIssueMessage =
            "Your license has ended. Your original network settings have been restored.";
    }

    /// <summary>
    /// Wired into the session in the constructor, so it can run outside any command started by this
    /// view model.
    /// </summary>
    private async Task HandleAccountDisabledAsync()
    {
        // No server logout here (the account is gone either way):
        // restore first, then drop the local session and return to the
        // launch screen with an explanation.
        if (OnSessionInvalidated is { } drop) await drop().ConfigureAwait(true);
        // Clears only the local session; there is no server call that could fail here.
        _session.ClearLocalSession();
        IsSignedIn = false;
        NeedsRecovery = false;
        OfflineLapsed = false;
        CanStartTrial = false;
        ClearActivation();
        ResetPickerState();
        StatusMessage = null;
        LicenseIssueMessage = null;
        // Clears a blocked message so only the disabled explanation is shown.
        DeviceBlockedMessage = null;
        AccountDisabledMessage =
            "Your account has been disabled. Its original network settings have been restored. Contact support if you believe this is a mistake.";
    }

    /// Re-checks the account and, when activated, the device activation.
    public async Task RevalidateSessionAsync()
    {
        // Recovery runs first so a pending restore or activation is settled before anything is
        // revalidated.
        await RecoverIfNeededAsync().ConfigureAwait(true);
        if (!IsSignedIn) return;
        // IsSignedIn is checked again after this call in case the account-disabled callback wired
        // in the constructor has run and signed the user out.
        await _session.CheckAccountStatusAsync().ConfigureAwait(true);
        // Devices that aren't activated have nothing to revalidate; activation goes through
        // ActivateDeviceAsync instead.
        if (!IsSignedIn || ActivatedDeviceId is null) return;
        try
        {
            var record = await _deviceActivation.EnsureActivatedAsync().ConfigureAwait(true);
            SetActivation(record);
            OfflineLapsed = false;
        }
        catch (ActivationException ex) when (ex.Kind == ActivationErrorKind.DeviceBlocked)
        {
            await HandleDeviceBlockedAsync().ConfigureAwait(true);
        }
        catch (ActivationException ex) when (ex.Kind == ActivationErrorKind.LicenseExpired)
        {
            await HandleLicenseInvalidAsync().ConfigureAwait(true);
        }
        catch (ActivationException)
        {
            // Any other activation refusal keeps the current activation and only clears the
            // offline-lapse flag.
            OfflineLapsed = false;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // A transient failure keeps the activation and sets no error text; it only checks
            // whether the offline allowance has run out.
            EvaluateOfflineLapse(ex);
        }
    }

    /// On a transient failure, marks the session lapsed when the stored
    /// activation has run past its offline allowance.
    private void EvaluateOfflineLapse(Exception failure)
    {
        // Non-transient failures leave OfflineLapsed as it is.
        if (!OfflineLapse.IsTransientFailure(failure)) return;
        var stored = _deviceActivation.LoadStoredActivation();
        // Without a stored activation that has both a license type and an end time, there is
        // nothing to measure, and the flag is left unchanged.
        if (stored is null || stored.LicenseType is null || !stored.LicenseValidUntil.HasValue) return;
        OfflineLapsed = OfflineLapse.IsLapsed(stored, _clock.GetUtcNow());
    }

    /// <summary>
    /// Wraps user commands: sets IsBusy, clears ErrorMessage, and maps API and HTTP failures to
    /// ErrorMessage; other exceptions reach the command after IsBusy is reset.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await action().ConfigureAwait(true);
        }
        catch (ApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (HttpRequestException ex)
        {
            // Network failures get a prefix; API failures show the server's message unchanged.
            ErrorMessage = "Couldn't reach the server: " + ex.Message;
        }
        finally
        {
            // Reset in finally, because RecoverIfNeededAsync skips its work while IsBusy is true.
            IsBusy = false;
        }
    }
}
