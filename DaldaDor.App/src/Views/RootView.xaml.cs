using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DaldaDor.App.Monitor;
using DaldaDor.App.Analyze;
using DaldaDor.Analyze;
using DaldaDor.Api;
using DaldaDor.Appliers;
using DaldaDor.ViewModels;
using DaldaDor.Elevation;
using DaldaDor.Monitor;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DaldaDor.App.Controls;
using DaldaDor.App.Views.Monitor;
using DaldaDor.App.Views.Pages;
using DaldaDor.App.Views.Shell;
using DaldaDor.Presentation;

namespace DaldaDor.App.Views;

public sealed partial class RootView : UserControl, INotifyPropertyChanged
{
    public AuthViewModel Auth { get; }

    /// <summary>How often the widget revalidates a held session if the app
    /// stays open for a long stretch (a whole work shift, say): short enough
    /// that a license delta shows up the same day it lands once the window
    /// comes back, long enough to be inaudible on the accounts service.</summary>
    static readonly TimeSpan RevalidationInterval = TimeSpan.FromMinutes(30);

    /// <summary>The shell's own row of the tray-pin tip, exposed so the window
    /// can show it when KeepRunningInTray is turned on again. (The window
    /// owns which row is live; this is only the shell's half of the lookup.)</summary>
    public TrayPinTip TrayPinTipControl => PinTip;

    /// <summary>The monitor page, exposed so the window can guard its
    /// add-device popup: an open popup otherwise stays over the whole app, even
    /// after DaldaDor has been sent to the tray.</summary>
    public MonitorPage MonitorPageControl => PageMonitor;

    public void ShowPage(AppPage page) => Navigate(page);

    bool _windowVisible = true;

    /// <summary>Tells the shell whether its window is shown or hidden in the
    /// tray. The monitor page only stays active while the window is visible
    /// and the monitor page is selected.</summary>
    public void SetWindowVisible(bool visible)
    {
        _windowVisible = visible;
        PageMonitor.IsActive = visible && SelectedPage == AppPage.Monitor;
    }

    /// <summary>Fires only after Apply actually succeeded.</summary>
    public event EventHandler<NetworkProfileChoices>? OptimizerApplied;

    /// <summary>Opens the Quick Optimizer page, pre-selecting the
    /// connection type, optimization mode and PPPoE choice saved for this
    /// network. Every field is optional: a choice the profile doesn't hold
    /// leaves that option on whatever it already was.
    /// When no connection type is saved, <paramref name="link"/> (the detected
    /// kind of the primary link) fills it in for Wi-Fi or a direct cable.
    /// </summary>
    public void ShowQuickOptimizer(NetworkProfileChoices? saved, PrimaryLinkKind link = PrimaryLinkKind.Other)
    {
        // A saved connection type always wins over the detected link kind.
        if (saved?.ConnectionType is null)
        {
            var fallback = link switch
            {
                PrimaryLinkKind.WiFi => "wifi",
                PrimaryLinkKind.Wired => "direct_ethernet",
                _ => null,
            };
            // Only Wi-Fi and direct Ethernet produce a fallback. Any other link kind leaves the
            // connection type unset.
            if (fallback is not null)
                saved = (saved ?? new NetworkProfileChoices(null, null, null, null)) with { ConnectionType = fallback };
        }

        var vm = Optimizer;
        if (vm is not null && saved is not null)
        {
            // An empty options list accepts any saved value. Otherwise a value not among the
            // options is ignored, so the picker keeps its current choice.
            if (saved.ConnectionType is { } type &&
                (vm.ConnectionTypeOptions.Count == 0 || vm.ConnectionTypeOptions.Any(o => o.Value == type)))
                vm.SelectedConnectionType = type;

            if (saved.Mode is { } mode &&
                (vm.OptimizationModeOptions.Count == 0 || vm.OptimizationModeOptions.Any(o => o.Value == mode)))
                vm.SelectedMode = mode;

            if (saved.Pppoe is { } pppoe)
                vm.SelectedPppoe = pppoe;
        }
        Navigate(AppPage.QuickOptimizer);
    }

    public MeasurementViewModel Measurement { get; }
    public OptimizerViewModel? Optimizer { get; private set; }
    public AppPage SelectedPage { get; private set; }
    public AnalyzeSettingsViewModel Analyze { get; private set; }
    /// <summary>A change refreshes the chrome, even when CanRestore keeps its value.</summary>
    public RestoreState RestoreCheckState
    {
        get;
        private set
        {
            if (field != value)
            {
                field = value;
                UpdateChrome();
            }
        }
    }

    /// <summary>True while the user can actually reach the paid features: a
    /// signed-in session, an activated device id to reference, and an offline
    /// grace period that hasn't lapsed.</summary>
    public bool CanUseFeatures =>
        Auth.IsSignedIn && Auth.ActivatedDeviceId is not null && !Auth.OfflineLapsed;

    public bool CanRestore
    {
        get;
        private set
        {
            // Raises the change and recomputes the chrome only on a real flip, so the repeated
            // refreshes after every apply don't trigger redundant chrome passes.
            if (field != value)
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanRestore)));
                UpdateChrome();
            }
        }
    }

    public bool IsApplyEnabled { get; private set; }
    /// <summary>
    /// Starts as a signed-out summary until UpdateAccountState runs during WireShell.
    /// </summary>
    LicenseStatusSummary _license = LicenseStatusSummary.Create(false, null, null, null, false, false, false, DateTimeOffset.Now, false);
    readonly DispatcherTimer _revalidationTimer;
    readonly Action<Microsoft.Win32.PowerModes> _powerModeChangedHandler;

    string? _adapterAtApplyStart;
    string? _optimizerDeviceId;
    bool _wasApplying;
    QuickOptimizerParameters? _parametersAtApplyStart;
    ElevatedApplyResult? _resultAtApplyStart;
    bool _started;
    bool _inChrome;
    bool _chromeDirty;
    (string? device, string? banned, string? license) _lastAlerts;
    QuickOptimizerParameters? AppliedParameters { get; set; }
    string? AppliedAdapter { get; set; }

    public RootView()
    {
        Auth = AppComposition.MakeAuthViewModel();
        Measurement = AppComposition.MakeMeasurementViewModel(
            new DispatcherQueueUiDispatcher(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
        InitializeComponent();
        WireShell();
        Auth.OnSessionInvalidated = async () =>
        {
            // ConfigureAwait(true) brings the continuation back to the UI context before the
            // restore state and chrome are touched.
            var automatic = await RestoreBaselineAsync().ConfigureAwait(true);
            await RefreshCanRestoreAsync().ConfigureAwait(true);
            // NotRun means the restore never started. Calculation and applied marks are kept in
            // that case.
            if (!automatic.NotRun)
                RunOnUi(DiscardCalculationAndApplied);
        };
        // Not awaited: the constructor returns before the first restore check finishes, and that
        // check updates CanRestore when it completes.
        InitializeBaselineAsync();

        _revalidationTimer = new DispatcherTimer { Interval = RevalidationInterval };
        // A DispatcherTimer ticks on the UI thread. Failures are swallowed inside
        // SafeRevalidateSessionAsync so a tick never throws.
        _revalidationTimer.Tick += async (_, _) => await SafeRevalidateSessionAsync();
        _revalidationTimer.Start();

        var dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        _powerModeChangedHandler = (mode) =>
        {
            // The power event may arrive off the UI thread. Revalidation after resume is therefore
            // queued onto the UI dispatcher captured at construction.
            if (mode == Microsoft.Win32.PowerModes.Resume) dispatcherQueue.TryEnqueue(async () => await SafeRevalidateSessionAsync());
        };
        AppPowerEvents.ModeChanged += _powerModeChangedHandler;
    }

    async Task SafeRecoveryRetriesAsync()
    {
        try
        {
            // Failures are swallowed because the caller fires this without awaiting it.
            await Auth.RunRecoveryRetriesAsync();
        }
        catch (Exception)
        {
        }
    }

    async Task SafeRevalidateSessionAsync()
    {
        try
        {
            await Auth.RevalidateSessionAsync();
        }
        catch (Exception)
        {
        }
    }

    async Task InitializeBaselineAsync()
    {
        await RefreshCanRestoreAsync().ConfigureAwait(true);
    }

    /// <summary>Asks the baseline store (read-only) whether a restore is
    /// meaningful. An elevated data folder that can't be trusted disables the
    /// restore. Any failure (licensing, an unreadable baseline file) falls back
    /// to always-allow, so the routine stays reachable if the check itself
    /// can't run.</summary>
    async Task RefreshCanRestoreAsync()
    {
        try
        {
            // An untrustworthy elevated folder always disables restore, and the baseline is not
            // read at all.
            if (!ElevatedDataFolder.Default.IsTrustworthy)
            {
                RestoreCheckState = RestoreState.NothingToRestore;
                CanRestore = false;
                return;
            }
            var registry = MechanismRegistry.CreateDefault();
            // Opened for reading only, because this check must not alter the saved baseline.
            var store = OriginalConfigStore.ForReading(ElevatedDataFolder.Default);
            var service = new NetworkBaselineService(store);
            var check = await service.CheckAsync(registry).ConfigureAwait(true);
            RestoreCheckState = RestoreSummary.StateFor(check);
            // Any check result other than Matches makes restore available.
            CanRestore = check != BaselineCheck.Matches;
        }
        catch (Exception)
        {
            // Can't run the check at all (elevated folder unreadable, store
            // error, licensing unavailable): leave the routine reachable rather
            // than locking someone out of their own restore because the
            // detection itself failed.
            RestoreCheckState = RestoreState.CouldNotCheck;
            CanRestore = true;
        }
    }

    void RebuildOptimizer()
    {
        var current = Auth.ActivatedDeviceId;
        // Nothing to rebuild in two cases: there is no optimizer and still no activated device, or
        // the optimizer was built for the device that is active now. Any other combination tears
        // down the old optimizer and builds a new one.
        if (Optimizer is null ? current is null : current == _optimizerDeviceId) return;
        if (Optimizer is { } previous)
        {
            previous.PropertyChanged -= OnOptimizerPropertyChanged;
            previous.ApplyCommand.CanExecuteChanged -= OnCommandCanExecuteChanged;
            previous.CalculateCommand.CanExecuteChanged -= OnCommandCanExecuteChanged;
        }
        /*
         * The Applied marker belongs to the session this optimizer came from:
         * keep it and the new (signed out/different account) block would open on
         * a Quick Optimizer page that shows Applied while Calculate/Apply are
         * hard-disabled for the rest of the session.
         */
        AppliedParameters = null;
        AppliedAdapter = null;
        _wasApplying = false;
        _optimizerDeviceId = current;
        // With no activated device there is no optimizer, and every page receives null.
        Optimizer = current is null ? null : AppComposition.MakeOptimizerViewModel();
        if (Optimizer is { } next)
        {
            next.PropertyChanged += OnOptimizerPropertyChanged;
            next.ApplyCommand.CanExecuteChanged += OnCommandCanExecuteChanged;
            next.CalculateCommand.CanExecuteChanged += OnCommandCanExecuteChanged;
        }
    }

    void OnCommandCanExecuteChanged(object? sender, EventArgs e)
    {
        RunOnUi(UpdateChrome);
    }

    void OnOptimizerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Handler can arrive off the UI thread; hop before touching Optimizer,
        // Parameters, AppliedParameters, or any UI state.
        RunOnUi(() =>
        {
            // Events from an optimizer replaced by RebuildOptimizer can still be queued. Acting on
            // them would record or show results against the new session's optimizer.
            if (Optimizer is not { } optimizer || !ReferenceEquals(sender, optimizer)) return;
            if (!AffectsChrome(e.PropertyName)) return;

            if (e.PropertyName == nameof(OptimizerViewModel.IsApplying))
            {
                OnIsApplyingChanged(optimizer);
            }
            else if (e.PropertyName == nameof(OptimizerViewModel.LastApplyResult) &&
                     optimizer.LastApplyResult is { } result)
            {
                // Fire-and-forget: the dialog shows for every new result,
                // whether or not an IsApplying change came before it.
                _ = ShowApplyResultAsync(optimizer, result, optimizer.ApplyNotice);
            }
            UpdateChrome();
        });
    }

    /*
     * A dialog that can't be shown is reported through the optimizer's
     * StatusMessage instead of escaping as an unobserved exception.
     */
    async Task ShowApplyResultAsync(OptimizerViewModel vm, ElevatedApplyResult result, string? vpnNotice)
    {
        try
        {
            await ApplyResultDialog.ShowAsync(result, vpnNotice);
        }
        catch (Exception ex)
        {
            try
            {
                vm.StatusMessage = "Couldn't show the apply result: " + ex.Message;
            }
            catch (Exception)
            {
            }
        }
    }

    void OnIsApplyingChanged(OptimizerViewModel vm)
    {
        if (vm.IsApplying)
        {
            // A new apply invalidates any restore result still shown on Tools.
            PageTools.ClearRestoreResult();
            _wasApplying = true;
            // The parameters and adapter are captured at apply start, so edits made while the
            // apply runs are not recorded as applied.
            _parametersAtApplyStart = vm.Parameters;
            _adapterAtApplyStart = vm.SelectedAdapter;
            // The result held before the apply starts is the baseline ShouldRecordApplied compares
            // against, so a stale earlier result is never taken as this run's success.
            _resultAtApplyStart = vm.LastApplyResult;
        }
        else if (_wasApplying)
        {
            _wasApplying = false;
            // AppliedParameters and AppliedAdapter are set, and OptimizerApplied is raised, only
            // when ShouldRecordApplied accepts the new result.
            if (ApplyState.ShouldRecordApplied(_resultAtApplyStart, vm.LastApplyResult))
            {
                AppliedParameters = _parametersAtApplyStart;
                AppliedAdapter = _adapterAtApplyStart;
                // The saved choices are the live selections at completion, including the detected
                // path MTU.
                OptimizerApplied?.Invoke(this, new NetworkProfileChoices(
                    vm.SelectedConnectionType, vm.SelectedMode, vm.SelectedPppoe, vm.DetectedPathMtu));
            }
            // Verify against the mechanisms themselves: when every selected
            // item was already in the target state, there was nothing to
            // snapshot, and that is a success too.
            _ = RefreshCanRestoreAsync();
        }
    }

    void UpdateAccountState()
    {
        _license = LicenseStatusSummary.Create(
            Auth.IsSignedIn,
            Auth.AssignedLicenseType,
            Auth.AssignedLicenseValidUntil,
            Auth.EffectiveLicenseIssueMessage,
            Auth.ShowStartTrialButton,
            !string.IsNullOrEmpty(Auth.DeviceBlockedMessage),
            !string.IsNullOrEmpty(Auth.AccountDisabledMessage),
            DateTimeOffset.Now,
            Auth.OfflineLapsed);

        ShellStatus.Apply(_license, Auth.IsSignedIn, Auth.Email);

        var alerts = (
            device: Auth.DeviceBlockedMessage,
            banned: Auth.AccountDisabledMessage,
            license: Auth.EffectiveLicenseIssueMessage);
        // The strip is updated only when one of the three messages changes. An unchanged tuple
        // skips the call.
        if (alerts != _lastAlerts)
        {
            _lastAlerts = alerts;
            Alerts.Update(alerts.device, alerts.banned, alerts.license);
        }
    }

    void OnLicenseCta()
    {
        // The CTA comes from the last computed summary. Any value not handled below falls back to
        // the Account page.
        switch (_license.Cta)
        {
            case LicenseCta.StartTrial:
                Auth.StartTrialCommand.Execute(null);
                break;
            case LicenseCta.GetLicense:
                Auth.GetLicenseCommand.Execute(null);
                break;
            case LicenseCta.ManageAccount:
                Auth.ManageAccountCommand.Execute(null);
                break;
            default:
                Navigate(AppPage.Account);
                break;
        }
    }

    void UpdateChrome()
    {
        // UpdateLayout inside ApplyChrome can raise layout-change events that
        // reenter here before the outer pass finishes; a reentrant pass used to
        // bail as a true no-op and drop the change, leaving a control on its
        // previous state with nothing asking for another pass. Mark the pass
        // dirty and let the outermost call run ApplyChrome again until stable,
        // so a reentrantly-raised change is never lost.
        if (_inChrome) { _chromeDirty = true; return; }
        _inChrome = true;
        try
        {
            do
            {
                _chromeDirty = false;
                ApplyChrome();
            } while (_chromeDirty);
        }
        finally
        {
            _inChrome = false;
        }
    }

    void ApplyChrome()
    {
        var vm = Optimizer;
        var canUseFeatures = CanUseFeatures;
        // Apply is offered only when features are usable, parameters exist, no apply is running,
        // something differs from the last applied state, and the command itself can execute.
        IsApplyEnabled = vm is not null &&
                         ApplyState.IsApplyEnabled(canUseFeatures,
                             vm.Parameters is not null, vm.IsApplying,
                             ApplyState.HasPendingChange(vm.Parameters, AppliedParameters,
                                 vm.SelectedAdapter, AppliedAdapter)) &&
                         vm.ApplyCommand.CanExecute(null);

        Sidebar.ShowOptimizerDot = IsApplyEnabled;

        PageDashboard.CanUseFeatures = canUseFeatures;
        PageDashboard.CanRestore = CanRestore;
        PageQuickOptimizer.Optimizer = vm;
        PageQuickOptimizer.CanUseFeatures = canUseFeatures;
        PageQuickOptimizer.IsApplyEnabled = IsApplyEnabled;
        // Shows Applied only when a current calculation exists, no apply is running, and nothing
        // differs from what was last applied.
        PageQuickOptimizer.IsApplied = vm?.Parameters is not null && vm.IsCalculationCurrent &&
                                       !vm.IsApplying &&
                                       !ApplyState.HasPendingChange(vm.Parameters, AppliedParameters,
                                           vm.SelectedAdapter, AppliedAdapter);
        PageNetworkSettings.Optimizer = vm;
        PageNetworkSettings.CanUseFeatures = canUseFeatures;
        PageExtraSettings.Optimizer = vm;
        PageExtraSettings.CanUseFeatures = canUseFeatures;
        PageTools.Optimizer = vm;
        PageTools.CanUseFeatures = canUseFeatures;
        PageTools.IsSignedIn = Auth.IsSignedIn;
        PageTools.RestoreCheckState = RestoreCheckState;
        PageTools.CanRestore = CanRestore;
    }

    /// <summary>
    /// A null or empty property name means "all properties changed", so it always triggers a chrome
    /// pass.
    /// </summary>
    static bool AffectsChrome(string? name) =>
        string.IsNullOrEmpty(name) ||
        name is nameof(OptimizerViewModel.Parameters) or nameof(OptimizerViewModel.IsApplying) or
            nameof(OptimizerViewModel.IsCalculating) or nameof(OptimizerViewModel.StatusMessage) or
            nameof(OptimizerViewModel.SelectedConnectionType) or nameof(OptimizerViewModel.SelectedMode) or
            nameof(OptimizerViewModel.SelectedAdapter) or nameof(OptimizerViewModel.LastApplyResult);

    void WireShell()
    {
        // Dashboard reads the measurement VM through its Measurement property.
        PageDashboard.Measurement = Measurement;
        PageDashboard.Auth = Auth;
        PageAccount.Auth = Auth;

        Sidebar.NavigateRequested += (_, page) => Navigate(page);
        ShellStatus.CtaClicked += (_, _) => OnLicenseCta();
        Alerts.OpenAccountRequested += (_, _) => Navigate(AppPage.Account);
        PageDashboard.NavigateRequested += (_, page) => Navigate(page);
        PageMonitor.NavigateRequested += (_, page) => Navigate(page);
        PageQuickOptimizer.NavigateRequested += (_, page) => Navigate(page);
        PageQuickOptimizer.StartOverRequested += (_, _) => DiscardCalculationAndApplied();
        PageNetworkSettings.NavigateRequested += (_, page) => Navigate(page);
        PageExtraSettings.NavigateRequested += (_, page) => Navigate(page);
        PageTools.NavigateRequested += (_, page) => Navigate(page);
        PageAccount.NavigateRequested += (_, page) => Navigate(page);
        PageTools.RestoreRequested += OnRestoreOriginalSettingsClicked;

        // The analyze feature's settings VM: wired here (the composition seam)
        // with the system idle-time probe, the signed-in/activated-device gate,
        // and a closure reading the live optimizer selection (so the analyze
        // request reflects what's on screen at call time, not a stale snapshot).
        Analyze = AppComposition.MakeAnalyzeSettingsViewModel(
            new WindowsPowerInfo(),
            canUseFeatures: () => CanUseFeatures,
            deviceId: () => Auth.ActivatedDeviceId,
            optimizerSelection: () => Optimizer is { } o
                ? new OptimizerSelection(o.SelectedConnectionType, o.SelectedMode, o.SelectedPppoe,
                    o.DetectedPathMtu)
                : null);
        PageTools.Analyze = Analyze;
        /*
         * A review asked for from the tools page: load the choices into
         * Quick Optimizer and show them there.
         */
        PageTools.ReviewRequested += (_, choices) => ShowQuickOptimizer(choices);

        // Without this, a run that's already under way leaves any command-bound
        // button looking live until the command's own CanExecute is
        // re-evaluated by something else.
        Measurement.RunCommand.CanExecuteChanged += OnCommandCanExecuteChanged;

        Auth.SessionRecovered += (_, _) =>
        {
            RunOnUi(() =>
            {
                // After recovery, a user left on Account is moved to Dashboard. Other pages are
                // left as they are.
                if (SelectedPage == AppPage.Account) Navigate(AppPage.Dashboard);
            });
        };

        Auth.PropertyChanged += (_, e) =>
        {
            RunOnUi(() =>
            {
                // Recovery retries start only when NeedsRecovery turns true, not on every property
                // change.
                if (e.PropertyName == nameof(AuthViewModel.NeedsRecovery) && Auth.NeedsRecovery) _ = SafeRecoveryRetriesAsync();
                // A changed device id swaps the optimizer before the chrome below reads it.
                if (e.PropertyName == nameof(AuthViewModel.ActivatedDeviceId)) RebuildOptimizer();
                UpdateAccountState();
                UpdateChrome();
            });
        };

        Measurement.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MeasurementViewModel.IsRunning) or nameof(MeasurementViewModel.ProgressMessage))
                RunOnUi(UpdateChrome);
        };

        Loaded += async (_, _) => await StartAsync();
        // Builds the optimizer, account state and first page before Loaded, so the shell is never
        // blank while the session restores.
        RebuildOptimizer();
        UpdateAccountState();
        Navigate(AppPage.Dashboard);
    }

    async Task StartAsync()
    {
        // Loaded can fire more than once, for example on re-parenting. The session is restored
        // only the first time.
        if (_started) return;
        _started = true;
        try
        {
            await Auth.RestoreSessionAsync();
        }
        catch (Exception ex)
        {
            // Never leave the shell without its first navigation: a restore
            // failure still reaches the Navigate() below.
            try { Auth.StatusMessage = "Couldn't restore your session: " + ex.Message; } catch (Exception) { }
        }
        finally
        {
            // Runs whether or not the restore threw, so the first navigation always happens.
            Navigate(Auth.IsSignedIn ? AppPage.Dashboard : AppPage.Account);
        }
    }

    void DiscardCalculationAndApplied()
    {
        // Clears the calculation and both applied marks together, so Applied can't show for a
        // discarded calculation.
        Optimizer?.DiscardCalculation();
        AppliedParameters = null;
        AppliedAdapter = null;
        UpdateChrome();
    }

    /*
     * Await completions and view-model events can arrive off the UI thread.
     * Reassigning SelectedPage, flipping Visibility, or touching UI state
     * outside the Dispatcher throws WinUI's RPC_E_WRONG_THREAD. Marshal every
     * such handler/completion here.
     */
    void RunOnUi(Action action)
    {
        if (DispatcherQueue.HasThreadAccess)
        {
            action();
        }
        else
        {
            // Off the UI thread the action is queued and runs later, not before this method
            // returns.
            DispatcherQueue.TryEnqueue(() => action());
        }
    }

    void Navigate(AppPage page)
    {
        // Analyze state resets only when entering or leaving Tools. Moving between two other pages
        // leaves it alone.
        if ((page == AppPage.Tools) != (SelectedPage == AppPage.Tools)) Analyze?.Reset();
        // A restore result shown on Tools is cleared as soon as the user navigates elsewhere.
        if (page != AppPage.Tools) PageTools.ClearRestoreResult();
        SelectedPage = page;
        Alerts.Visibility = Show(page != AppPage.Account);
        PageDashboard.Visibility = Show(page == AppPage.Dashboard);
        PageMonitor.Visibility = Show(page == AppPage.Monitor);
        // The monitor runs only when the window is visible and its page is selected.
        // SetWindowVisible keeps the same rule.
        PageMonitor.IsActive = _windowVisible && page == AppPage.Monitor;
        PageQuickOptimizer.Visibility = Show(page == AppPage.QuickOptimizer);
        PageNetworkSettings.Visibility = Show(page == AppPage.NetworkSettings);
        PageExtraSettings.Visibility = Show(page == AppPage.ExtraSettings);
        PageTools.Visibility = Show(page == AppPage.Tools);
        PageAccount.Visibility = Show(page == AppPage.Account);
        Sidebar.SelectedPage = page;
        // Each page change jumps the shared scroller back to the top, with animation disabled.
        PageScroller.ChangeView(0, 0, null, true);
        UpdateChrome();
    }

    static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    static Task<RestoreOriginalResult> RestoreBaselineAsync()
    {
        var launcher = new ScheduledTaskElevatedLauncher();
        return launcher.RunAsync();
    }

    async void OnRestoreOriginalSettingsClicked(object? sender, EventArgs e)
    {
        try
        {
            var dialog = new ContentDialog
            {
                Title = "Restore Original Settings?",
                Content = "Puts back the packet size (MTU) and the TCP/IP, name-lookup " +
                          "and network performance settings DaldaDor changed, to the values " +
                          "saved just before it first changed them. Settings you changed " +
                          "afterwards are left as they are, and your DNS servers are not " +
                          "changed. Available regardless of license status.",
                PrimaryButtonText = "Restore",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            };
            dialog.XamlRoot = XamlRoot;
            // Anything but the Restore button, including Cancel or dismissing the dialog, ends
            // here with nothing run.
            if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary) return;

            var result = await RestoreBaselineAsync();
            // Restore availability is refreshed before the result is shown, so the Tools page
            // reflects the new baseline state.
            await RefreshCanRestoreAsync();
            /*
             * Anything but NotRun means the restore actually ran (fully or with
             * failures); the marks describe applied changes, so both go away.
             */
            if (!result.NotRun)
                DiscardCalculationAndApplied();
            PageTools.ShowRestoreResult(RestoreSummary.Describe(result));
            await ShowRestoreResultAsync(result);
        }
        catch (Exception ex)
        {
            try
            {
                await ShowErrorDialogAsync("Couldn't restore original settings", ex.Message);
            }
            catch (Exception)
            {
                // If even the error dialog fails, for example because another dialog is open, the
                // toast still reports the failure.
                ShellToast.Show("Couldn't restore original settings: " + ex.Message);
            }
        }
    }

    async Task ShowErrorDialogAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "Close",
        };
        dialog.XamlRoot = XamlRoot;
        await DialogHost.ShowAsync(dialog);
    }

    async Task ShowRestoreResultAsync(RestoreOriginalResult result)
    {
        var body = new StackPanel { Spacing = 8 };
        void Line(string text, bool bold = false, bool dim = false)
        {
            body.Children.Add(new TextBlock
            {
                Text = text, TextWrapping = TextWrapping.Wrap,
                Opacity = dim ? 0.7 : 1,
                FontWeight = bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
            });
        }

        // The headline and the restart decision come from the same result
        // the dialog lists below, so a partial failure can't read as a full
        // restore. A run that couldn't start at all prints its own reason
        // (NotRun) with no per-item lines below it.
        var summary = RestoreSummary.Describe(result);
        Line(summary.Message, bold: true);
        // Each failed item gets its own line under the headline.
        if (result.Failed.Count > 0)
        {
            foreach (var failure in result.Failed)
                Line("• " + RestoreNames.Friendly(failure.Label) + ": " + failure.Reason, dim: true);
        }
        // Skipped may be null. Only a non-empty list adds the section.
        if (result.Skipped is { Count: > 0 } skipped)
        {
            Line("These saved values look invalid, so they were not applied:");
            foreach (var miss in skipped)
                Line("• " + RestoreNames.Friendly(miss.MechanismId) + ": " + miss.Reason, dim: true);
        }

        var dialog = new ContentDialog
        {
            Title = "Restore Original Settings",
            Content = new ScrollViewer { Content = body, MaxHeight = 400 },
            PrimaryButtonText = result.RestartRecommended ? "Restart Now" : null,
            CloseButtonText = result.RestartRecommended ? "Later" : "Close",
            DefaultButton = ContentDialogButton.Close,
        };
        dialog.XamlRoot = XamlRoot;
        // A restart happens only on an explicit Restart Now.
        if (await DialogHost.ShowAsync(dialog) == ContentDialogResult.Primary)
            WindowsRestart.Now();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
