/*
 * Code-behind for a WinUI page that shows live speeds, the current link, speed and health history,
 * an outage list, settings cards and report exports, all read from a ConnectionMonitorViewModel
 * passed to Initialize. Presentation runs only while IsActive is true and a view model is set:
 * activation starts live observation on the view model and a one-second DispatcherTimer, and
 * deactivation or unloading stops both. Each tick updates live speeds, redraws the connection card
 * once when property changes or a license change have marked it stale, and redraws history and
 * outages when PageRefreshPolicy.SnapshotDue agrees. Settings changes reach the page through
 * MonitorSettingsService.Changed and are queued onto the page's dispatcher. Button handlers change
 * page flags, settings or view-model state and then call the matching Refresh method, which reads
 * everything again rather than patching controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DaldaDor.App.Controls;
using DaldaDor.App.Views.Shell;
using DaldaDor.Monitor;
using DaldaDor.Presentation;
using DaldaDor.ViewModels;

namespace DaldaDor.App.Views.Pages;

public sealed partial class MonitorPage : UserControl
{
    /// <summary>
    /// Drives all periodic redraws; Apply starts it, and deactivation, Unloaded or OnTick itself
    /// stop it.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private ConnectionMonitorViewModel? _viewModel;
    private MonitorSettingsService? _settings;
    /// <summary>
    /// Reads as unlicensed until Initialize supplies the real check, and every refresh calls it
    /// again so a license change is picked up without re-initializing.
    /// </summary>
    private Func<bool> _isLicensed = () => false;
    private bool _active;
    /// <summary>
    /// True between a BeginLiveObservation call and its matching EndLiveObservation, so
    /// SyncObservation never calls either twice in a row.
    /// </summary>
    private bool _observing;
    /// <summary>
    /// Ticks counted since history and outages were last redrawn; OnTick increments it before
    /// asking PageRefreshPolicy whether a snapshot is due.
    /// </summary>
    private int _secondsSinceSnapshot;
    /// <summary>
    /// License result seen at the last Apply or tick; a different result on a later tick forces
    /// both the connection card and the snapshot to redraw.
    /// </summary>
    private bool _lastLicensed;
    /// <summary>
    /// Outage rows last drawn into OutageList, so RefreshOutages can skip rebuilding identical
    /// rows; null forces the next list to be rebuilt.
    /// </summary>
    private IReadOnlyList<MonitorHistoryFormatting.OutageRowText>? _lastOutageRows;
    /// <summary>
    /// Chart range in use; it starts at the enum's default value and only the Hour, Day, Week and
    /// Month buttons change it.
    /// </summary>
    private MonitorHistoryRange _range;
    /// <summary>
    /// Set by health-related property changes or a license change, so the next tick passes true to
    /// SnapshotDue instead of relying on elapsed seconds alone.
    /// </summary>
    private bool _snapshotStale = true;
    /// <summary>
    /// Settings-card modes: the health-check disclosure with Accept and Cancel, and the
    /// clear-history confirmation; deactivation resets both.
    /// </summary>
    private bool _showingDisclosure;
    private bool _confirmingClear;
    /// <summary>
    /// Marked by view-model property changes and cleared by the next tick after it redraws the
    /// connection card, so a burst of changes costs one redraw.
    /// </summary>
    private bool _connectionStale = true;
    /// <summary>
    /// Network-name reveal state: whether the user asked, the SSID read at that moment, and the
    /// hint shown when no name is available; all three are cleared on deactivation so the name is
    /// hidden on the next visit.
    /// </summary>
    private bool _nameRevealed;
    private string? _liveName;
    private string? _locationHint;
    private IConnectionAlertNotifier? _notifier;
    private LaunchAtLoginService? _launch;
    /// <summary>
    /// Message from the last launch-at-login change, either returned by TrySet or set when it
    /// threw; it replaces the availability note until the next change.
    /// </summary>
    private string? _launchError;
    /// <summary>
    /// Report period in days, set to 1, 7 or 30 by the report buttons; 1 is labelled as the last 24
    /// hours.
    /// </summary>
    private int _reportDays = 7;
    /// <summary>
    /// Statistics for the chart range last selected; null when nothing is selected or building
    /// failed, which makes the copy button do nothing.
    /// </summary>
    private RangeStats? _stats;

    public event EventHandler<AppPage>? NavigateRequested;

    public MonitorPage()
    {
        InitializeComponent();
        // Every tick goes through OnTick, which also stops the timer if the page became inactive.
        _timer.Tick += (_, _) => OnTick();
        // Selecting a span on the chart builds statistics for it; clearing the selection hides the
        // panel.
        Chart.RangeSelected += (_, range) => ShowStats(range);
        Chart.SelectionCleared += (_, _) => HideStats();
        OutagesLocked.Text = "Health check and outage history need an active license.";
        OutagesLocked.GoToAccountRequested += (_, _) =>
            NavigateRequested?.Invoke(this, AppPage.Account);
        DisclosureText.Text =
            "Every 60 seconds (every 3 minutes in battery saver) DaldaDor sends 5 small ping (ICMP echo) "
            + "packets to 1.1.1.1 (Cloudflare) and 3 to your router, about 0.7 MB a day. Results stay on this "
            + "computer. Nothing is sent to DaldaDor's servers.";
        NoDataLegend.Text = "No data: DaldaDor was not running or the computer was asleep";
        // Unloading stops work but leaves _active untouched, so the Loaded handler below knows
        // whether to resume.
        Unloaded += (_, _) => { _timer.Stop(); SyncObservation(false); };
        Loaded += (_, _) =>
        {
            // The shell keeps page instances warm, so Loaded only fires when a previously built
            // Monitor page is shown again. Resume presentation if it was active.
            if (_active) { SyncObservation(true); Apply(); }
        };
    }

    /// <summary>
    /// Build the Monitor page around the shared monitoring core. No I/O happens here; all probing
    /// and storage is owned by the composition-root <see cref="ConnectionMonitorViewModel"/>.
    /// </summary>
    public void Initialize(
        ConnectionMonitorViewModel viewModel, MonitorSettingsService settings, Func<bool> isLicensed,
        IConnectionAlertNotifier? notifier = null, LaunchAtLoginService? launchAtLogin = null)
    {
        _notifier = notifier;
        _launch = launchAtLogin;
        _viewModel = viewModel;
        _settings = settings;
        _isLicensed = isLicensed;
        // TryEnqueue runs RefreshSettings on the page's dispatcher queue, so controls are touched
        // from the UI thread whichever thread raises Changed.
        settings.Changed += (_, _) => DispatcherQueue.TryEnqueue(RefreshSettings);
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // If IsActive was set to true before Initialize, observation could not start then because
        // no view model existed; this call and Apply catch up now that data is available.
        SyncObservation(_active);
        Apply();
    }

    public bool IsActive
    {
        get => _active;
        set
        {
            // Ignoring repeated values keeps Begin/EndLiveObservation and Apply from running twice
            // for the same state.
            if (_active == value) return;
            _active = value;
            SyncObservation(value);
            // Leaving the page stops the timer and drops transient UI state: an open disclosure, a
            // pending clear confirmation and any revealed network name.
            if (value) Apply(); else { _timer.Stop(); _showingDisclosure = false; _confirmingClear = false; _nameRevealed = false; _liveName = null; _locationHint = null; }
        }
    }

    // Live observation follows the Monitor page's life cycle exactly.
    private void SyncObservation(bool want)
    {
        // Observation is wanted only with a view model; for example IsActive set before Initialize
        // yields false here, and nothing is called until Initialize syncs again.
        want &= _viewModel != null;
        if (want == _observing) return;
        var viewModel = _viewModel;
        if (viewModel == null) return;
        _observing = want;
        if (want) viewModel.BeginLiveObservation();
        else viewModel.EndLiveObservation();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes while inactive are dropped; Apply redraws every card on reactivation, so nothing
        // is missed.
        if (!_active) return;
        switch (e.PropertyName)
        {
            case nameof(ConnectionMonitorViewModel.LiveSeries):
                // The live series goes to the graph at once instead of waiting up to a second for
                // the tick.
                if (sender is ConnectionMonitorViewModel m) LiveGraph.Samples = m.LiveSeries;
                break;
            // Health values appear both on the connection card and in the history chart and outage
            // list, so both are marked stale; the redraw itself waits for the next tick.
            case nameof(ConnectionMonitorViewModel.HealthCheckEnabled)
                or nameof(ConnectionMonitorViewModel.CurrentHealth)
                or nameof(ConnectionMonitorViewModel.LastInternetStats):
                _connectionStale = true;
                _snapshotStale = true;
                break;
            // Link and network details only appear on the connection card, so the history snapshot
            // is left alone.
            case nameof(ConnectionMonitorViewModel.PrimaryAdapterName)
                or nameof(ConnectionMonitorViewModel.CurrentNetworkName)
                or nameof(ConnectionMonitorViewModel.SignalQuality)
                or nameof(ConnectionMonitorViewModel.WifiAlsoConnected)
                or nameof(ConnectionMonitorViewModel.WifiDetails)
                or nameof(ConnectionMonitorViewModel.PrimaryLinkKind):
                _connectionStale = true;
                break;
        }
    }

    private void Apply()
    {
        if (_viewModel == null || !_active) return;
        // A full redraw covers everything the counters and stale flags would trigger, so they are
        // reset first; clearing _lastOutageRows makes RefreshOutages rebuild the list instead of
        // skipping it as unchanged.
        _secondsSinceSnapshot = 0;
        _snapshotStale = false;
        _connectionStale = false;
        _lastLicensed = _isLicensed();
        _lastOutageRows = null;
        LiveGraph.Samples = _viewModel.LiveSeries;
        RefreshAll();
        _timer.Start();
    }

    private void OnTick()
    {
        // The timer can still fire once after deactivation or before Initialize; it stops itself
        // instead of drawing.
        if (_viewModel == null || !_active) { _timer.Stop(); return; }
        RefreshLive();
        var licensed = _isLicensed();
        // A license change alters what almost every card shows, so it forces both the connection
        // and snapshot redraws on this tick.
        if (licensed != _lastLicensed)
        {
            _lastLicensed = licensed;
            _connectionStale = true;
            _snapshotStale = true;
        }
        if (_connectionStale)
        {
            _connectionStale = false;
            RefreshConnection();
        }
        // The pre-increment means the first tick after a redraw passes 1; when SnapshotDue returns
        // true the counter and stale flag reset and history and outages redraw together.
        if (PageRefreshPolicy.SnapshotDue(++_secondsSinceSnapshot, _snapshotStale))
        {
            _snapshotStale = false;
            _secondsSinceSnapshot = 0;
            RefreshHistory();
            RefreshOutages();
        }
    }

    /// <summary>
    /// Used by Apply and by actions that change health or history state, where any card may be
    /// affected.
    /// </summary>
    private void RefreshAll()
    {
        RefreshLive();
        RefreshConnection();
        RefreshHistory();
        RefreshOutages();
        RefreshSettings();
    }

    // -- Live ------------------------------------------------------------

    private void RefreshLive()
    {
        var viewModel = _viewModel;
        if (viewModel == null) return;
        // Runs on every tick, so it only sets two strings built from FormatMbps followed by "
        // Mbps".
        DownloadText.Text = MonitorFormatting.FormatMbps(viewModel.DownloadMbps) + " Mbps";
        UploadText.Text = MonitorFormatting.FormatMbps(viewModel.UploadMbps) + " Mbps";
    }

    // -- Connection and link ---------------------------------------------

    private void RefreshConnection()
    {
        // The link line is chosen in order: a wired primary link, then no Wi-Fi details, then
        // Wi-Fi; the profile, license and health lines below apply to all three.
        var viewModel = _viewModel;
        if (viewModel == null) return;
        var licensed = _isLicensed();

        var details = viewModel.WifiDetails;
        // Wired is tested first, so a wired primary link shows as Ethernet even when Wi-Fi details
        // exist; the "Wi-Fi also connected" note covers that case.
        if (viewModel.PrimaryLinkKind == PrimaryLinkKind.Wired)
        {
            // Name only - Ethernet has no SSID, signal or radio details to show.
            LinkText.Text = string.IsNullOrWhiteSpace(viewModel.PrimaryAdapterName)
                ? "Ethernet" : "Ethernet (" + viewModel.PrimaryAdapterName + ")";
            AdviceText.Text = viewModel.WifiAlsoConnected ? "Wi-Fi also connected" : string.Empty;
            SetVisible(ShowNameButton, false);
            SetVisible(NetworkNameText, false);
            SetVisible(NetworkNameHint, false);
        }
        else if (details == null)
        {
            // Without Wi-Fi details, PrimaryLinkKind.None reads as not connected and any other
            // kind as not on Wi-Fi.
            LinkText.Text = viewModel.PrimaryLinkKind == PrimaryLinkKind.None
                ? "Not connected"
                : "Not on Wi-Fi";
            AdviceText.Text = string.Empty;
            SetVisible(ShowNameButton, false);
            SetVisible(NetworkNameText, false);
            SetVisible(NetworkNameHint, false);
        }
        else
        {
            LinkText.Text = "Wi-Fi, signal: " + (viewModel.SignalQuality?.ToString() ?? "unknown");
            AdviceText.Text = viewModel.SignalQuality is { } q ? WiFiSignalAdvice.Advice(q) : string.Empty;

            // A profile name is stored data; the network people can see beside this PC is live.
            var liveName = licensed ? _liveName : null;
            // The name shows only after the user asked, while licensed and with a name read;
            // losing the license hides a previously read name even though _liveName still holds
            // it.
            var revealed = _nameRevealed && liveName != null;
            NetworkNameText.Text = revealed ? "Network: " + liveName : string.Empty;
            SetVisible(NetworkNameText, revealed);
            // The hint appears only when a name was asked for, none is available and a hint text
            // was set by the reveal handler.
            var notAvailable = _nameRevealed && liveName == null && _locationHint != null;
            NetworkNameHint.Text = notAvailable ? _locationHint! : string.Empty;
            SetVisible(NetworkNameHint, notAvailable);
            // The show button stays until a name is actually shown, so the user can try again
            // after turning on location access.
            SetVisible(ShowNameButton, !revealed);
        }

        // The stored profile name is shown only while licensed and non-blank; the element
        // collapses when the text is empty.
        ProfileText.Text = licensed && !string.IsNullOrWhiteSpace(viewModel.CurrentNetworkName)
            ? "Network profile: " + viewModel.CurrentNetworkName
            : string.Empty;
        SetVisible(ProfileText, ProfileText.Text.Length > 0);

        // The license note and the Quick Optimizer button are never shown together.
        SetVisible(ConnectionLicenseNote, !licensed);
        SetVisible(QuickOptimizerButton, licensed);

        if (licensed)
        {
            // Three health texts: check off, on with a result label, or on without a result yet
            // ("Checking...").
            HealthNowText.Text = viewModel.HealthCheckEnabled
                ? "Health: " + (viewModel.CurrentHealth is { } health ? MonitorFormatting.HealthLabel(health) : "Checking...")
                : "Health check: off";
            var latest = viewModel.LastInternetStats;
            HealthDetailText.Text = viewModel.HealthCheckEnabled && latest != null
                ? "Last check: " + MonitorFormatting.ReplySummary(latest)
                : string.Empty;
        }
        else
        {
            HealthNowText.Text = string.Empty;
            HealthDetailText.Text = string.Empty;
        }
        // Unlicensed, both texts are empty, so both health lines collapse.
        SetVisible(HealthNowText, HealthNowText.Text.Length > 0);
        SetVisible(HealthDetailText, HealthDetailText.Text.Length > 0);
    }

    // -- History ---------------------------------------------------------

    private void RefreshHistory()
    {
        var viewModel = _viewModel;
        if (viewModel == null) return;
        var licensed = _isLicensed();
        var now = DateTimeOffset.UtcNow;

        // Buckets for the selected range; the same series feeds both the no-history message and
        // the chart.
        var series = viewModel.GetChartBuckets(_range);
        // The health strip draws whenever the signed-in account can see it. With the check
        // off there are no health rows and it simply stays empty.
        var healthShown = MonitorHistoryFormatting.ShowHealthStrip(licensed, viewModel.HealthCheckEnabled);

        // The message depends only on the speed series, so it can show even when health rows
        // exist.
        NoHistoryText.Text = MonitorHistoryFormatting.HasNoSpeedHistory(series)
            ? "History builds while DaldaDor is running. Keep it running in the tray to record more."
            : string.Empty;
        SetVisible(NoHistoryText, NoHistoryText.Text.Length > 0);

        if (MonitorHistoryRanges.IsHourly(_range))
        {
            // The hour overview adds the other two dimensions: the estimated connection
            // quality as a strip and recorded impairments as bands, so a dip can be told
            // apart as "your connection", "the check failed" or "Windows struggled". They
            // show whenever the health rows are shown, like the check rows do.
            Chart.Set(
                series,
                null,
                viewModel.ProbeIntervalSeconds,
                healthShown,
                now,
                _range,
                healthShown ? viewModel.GetReportHours() : null,
                healthShown ? viewModel.GetOutages() : null);
        }
        else
        {
            // Ranges that are not hourly pass health points as the second argument and no report
            // hours; outages go to the chart in both branches whenever health rows are shown.
            Chart.Set(
                series,
                healthShown ? viewModel.GetHealthPoints() : null,
                viewModel.ProbeIntervalSeconds,
                healthShown,
                now,
                _range,
                null,
                healthShown ? viewModel.GetOutages() : null);
        }

        // Exactly one range button gets the primary style, matching _range.
        SetSelected(HourButton, _range == MonitorHistoryRange.Hour);
        SetSelected(DayButton, _range == MonitorHistoryRange.Day);
        SetSelected(WeekButton, _range == MonitorHistoryRange.Week);
        SetSelected(MonthButton, _range == MonitorHistoryRange.Month);
    }

    // -- Outages ---------------------------------------------------------

    private void RefreshOutages()
    {
        var viewModel = _viewModel;
        if (viewModel == null) return;
        var licensed = _isLicensed();

        // Outages are listed only while licensed and with the health check on. Switching the
        // check off hides the list; it does not erase what was recorded.
        var outages = licensed && viewModel.HealthCheckEnabled
            ? viewModel.GetOutages()
            : Array.Empty<OutageRecord>();
        // The state combines license, health check and outage count, and decides both the locked
        // card and the hint text below.
        var state = MonitorHistoryFormatting.OutageState(licensed, viewModel.HealthCheckEnabled, outages.Count);

        SetVisible(OutagesLocked, state == OutageListState.Locked);
        OutageHint.Text = state switch
        {
            OutageListState.HealthCheckOff => "Turn on the health check to record outages.",
            OutageListState.Empty => "No outages in the last 30 days while monitoring was on.",
            _ => string.Empty,
        };
        SetVisible(OutageHint, OutageHint.Text.Length > 0);

        // Every state other than List empties the list and forgets the last rows, so returning to
        // List always rebuilds.
        if (state != OutageListState.List)
        {
            OutageList.Children.Clear();
            _lastOutageRows = null;
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // Rows are formatted for the local time zone relative to now, so their text can change
        // over time even when the outages do not.
        var rows = MonitorHistoryFormatting.OutageRows(outages, now, TimeZoneInfo.Local);
        // SequenceEqual compares rows element by element with the row type's default equality; if
        // nothing changed, the existing controls are kept.
        if (_lastOutageRows != null && rows.SequenceEqual(_lastOutageRows)) return;
        _lastOutageRows = rows;
        OutageList.Children.Clear();
        foreach (var text in rows) OutageList.Children.Add(OutageRow(text));
    }

    /// <summary>
    /// Builds one outage row with four columns: an auto-width health mark, two fixed 130-pixel
    /// columns for start and kind, and a star column taking the rest for duration.
    /// </summary>
    private static Grid OutageRow(MonitorHistoryFormatting.OutageRowText text)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var mark = new HealthMark
        {
            Tone = text.Tone,
            VerticalAlignment = VerticalAlignment.Center,
        };
        grid.Children.Add(mark);
        AddCell(grid, 1, text.Start, "SCBodyTextStyle");
        AddCell(grid, 2, text.Kind, "SCBodyTextStyle");
        AddCell(grid, 3, text.Duration, "SCHintTextStyle");
        return grid;
    }

    private static void AddCell(Grid row, int column, string text, string styleKey)
    {
        var cell = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)Application.Current.Resources[styleKey],
        };
        // Without SetColumn a cell lands in column 0; the health mark relies on that default.
        Grid.SetColumn(cell, column);
        row.Children.Add(cell);
    }

    // -- Settings cards (Monitor tab) --------------------------------------

    private void RefreshSettings()
    {
        var viewModel = _viewModel;
        var settings = _settings;
        if (viewModel == null || settings == null) return;

        var licensed = _isLicensed();
        // The checkboxes mirror stored settings; KeepRunningBox is greyed out while the tray icon
        // is off.
        ShowInTrayBox.IsChecked = settings.Current.ShowInTray;
        KeepRunningBox.IsChecked = settings.Current.KeepRunningInTray;
        KeepRunningBox.IsEnabled = settings.Current.ShowInTray;

        // Unlicensed, the whole health card is collapsed and replaced by the license notice.
        SetVisible(HealthSettings, licensed);
        HealthSettingsLocked.Text = licensed ? string.Empty : "Health check and outage history need an active license.";
        SetVisible(HealthSettingsLocked, !licensed);

        var healthEnabled = viewModel.HealthCheckEnabled;
        HealthSettingsText.Text = healthEnabled ? "On: checks every minute" : "Off";
        SetVisible(DisclosureText, _showingDisclosure);
        SetVisible(AcceptButton, _showingDisclosure);
        SetVisible(CancelButton, _showingDisclosure);
        // Turning on is two-step: Turn on opens the disclosure and hides itself, and only Accept
        // enables the check; Turn off shows whenever the check is on.
        SetVisible(TurnOnButton, !healthEnabled && !_showingDisclosure);
        SetVisible(TurnOffButton, healthEnabled);

        RefreshAlertAndLaunchSettings(settings.Current, licensed, healthEnabled);

        // While confirming, the Clear button is swapped for the confirmation text and Yes/No
        // buttons.
        SetVisible(ClearConfirmText, _confirmingClear);
        SetVisible(ClearYesButton, _confirmingClear);
        SetVisible(ClearNoButton, _confirmingClear);
        SetVisible(ClearButton, !_confirmingClear);
    }

    private void RefreshAlertAndLaunchSettings(MonitorSettings settings, bool licensed, bool healthOn)
    {
        // The alerts toggle can only be changed while licensed with the health check on, but its
        // checked state and options panel always follow the stored setting.
        var canUse = licensed && healthOn;
        AlertsBox.IsChecked = settings.AlertsEnabled;
        AlertsBox.IsEnabled = canUse;
        SetVisible(AlertOptionsPanel, settings.AlertsEnabled);
        AlertsPoorBox.IsChecked = settings.AlertsOnPoor;
        AlertsRecoveryBox.IsChecked = settings.AlertsOnRecovery;

        // Buttons highlight against the threshold AlertOptions treats as effective, not the raw
        // stored minutes, so a value other than 1, 2, 5 or 10 highlights none.
        var effective = new AlertOptions(
            settings.AlertsEnabled,
            settings.AlertsOnPoor,
            settings.AlertsOnRecovery,
            settings.AlertThresholdMinutes).EffectiveThresholdMinutes;
        SetSelected(Threshold1Button, effective == 1);
        SetSelected(Threshold2Button, effective == 2);
        SetSelected(Threshold5Button, effective == 5);
        SetSelected(Threshold10Button, effective == 10);

        // Hints take precedence in order: missing license, health check off, then blocked
        // notifications; the last only appears when alerts are on and a notifier exists and
        // reports IsAllowed as false.
        AlertsHint.Text = !licensed
            ? "Health check and outage history need an active license."
            : !healthOn
            ? "Turn on the connection health check to use alerts."
            : settings.AlertsEnabled && _notifier is { IsAllowed: false }
            ? "Windows notifications are off for DaldaDor. Turn them on in Windows Settings, System, Notifications."
            : string.Empty;
        SetVisible(AlertsHint, AlertsHint.Text.Length > 0);

        // A missing launch service counts as unavailable, so the box is disabled and unchecked; a
        // stored error message takes priority over the unavailable note.
        var availability = _launch?.IsAvailable == true;
        LaunchAtLoginBox.IsEnabled = availability;
        LaunchAtLoginBox.IsChecked = availability && _launch!.IsEnabled;
        LaunchAtLoginStatus.Text = _launchError
            ?? (availability ? string.Empty : "Available in the installed version of DaldaDor only.");
        SetVisible(LaunchAtLoginStatus, LaunchAtLoginStatus.Text.Length > 0);

        // Export buttons are disabled without a license; the period buttons highlight to match
        // _reportDays.
        ReportCopyButton.IsEnabled = licensed;
        ReportHtmlButton.IsEnabled = licensed;
        ReportCsvButton.IsEnabled = licensed;
        ReportRawButton.IsEnabled = licensed;
        SetSelected(Report24Button, _reportDays == 1);
        SetSelected(Report7Button, _reportDays == 7);
        SetSelected(Report30Button, _reportDays == 30);
    }

    /// <summary>
    /// Selection is shown purely by style: primary for the chosen button, ghost for the others.
    /// </summary>
    private static void SetSelected(Button button, bool selected) =>
        button.Style = (Style)Application.Current.Resources[
            selected ? "SCPrimaryButtonStyle" : "SCGhostButtonStyle"];

    /// <summary>
    /// Collapsed elements take no layout space, which is how empty text lines vanish throughout the
    /// page.
    /// </summary>
    private static void SetVisible(UIElement element, bool visible) =>
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    // -- Interaction ------------------------------------------------------

    private void ClearSelection()
    {
        // Clears the chart's selection as well as the statistics panel, since the chart raises
        // SelectionCleared only for its own clears.
        Chart.ClearSelection();
        HideStats();
    }

    /// <summary>
    /// Dropping _stats also disables copying, because the copy handler returns when it is null.
    /// </summary>
    private void HideStats()
    {
        _stats = null;
        SetVisible(StatsPanel, false);
        StatsLines.Children.Clear();
    }

    /// <summary>
    /// Chart range bounds arrive as Unix seconds and are converted before building.
    /// </summary>
    private void ShowStats(ChartRange range)
    {
        try
        {
            var viewModel = _viewModel;
            if (viewModel == null) return;
            var now = DateTimeOffset.UtcNow;
            // Hourly ranges pass empty minute buckets and health points, so their statistics rest
            // on report hours, outages and speed tests only.
            var hourly = MonitorHistoryRanges.IsHourly(_range);
            // Statistics describes the range that was picked, with the same rows the exports use.
            _stats = RangeStatsBuilder.Build(new RangeStatsInput(
                From: DateTimeOffset.FromUnixTimeSeconds(range.From),
                To: DateTimeOffset.FromUnixTimeSeconds(range.To),
                Now: now,
                Hourly: hourly,
                MinuteBuckets: hourly ? Array.Empty<SpeedBucket>() : viewModel.GetSpeedBuckets(),
                Health: hourly ? Array.Empty<HealthPoint>() : viewModel.GetHealthPoints(),
                ProbeIntervalSeconds: viewModel.ProbeIntervalSeconds,
                Hours: viewModel.GetReportHours(),
                Outages: viewModel.GetOutages(),
                SpeedTests: AppComposition.LoadReportSpeedTests(),
                Zone: TimeZoneInfo.Local,
                AppVersion: AppInfo.Version));

            // Rows are rebuilt on each selection as a label column of 120 pixels and a value
            // column taking the rest.
            StatsLines.Children.Clear();
            foreach (var (label, value) in RangeStatsText.Lines(_stats))
            {
                var row = new Grid { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                AddCell(row, 0, label, "SCCaptionTextStyle");
                AddCell(row, 1, value, "SCBodyTextStyle");
                StatsLines.Children.Add(row);
            }

            // Any earlier "Copied." status is cleared because it belonged to the previous
            // selection.
            StatsStatus.Text = string.Empty;
            SetVisible(StatsStatus, false);
            SetVisible(StatsPanel, true);
        }
        catch (Exception)
        {
            // A failed build hides the panel instead of leaving statistics from an earlier
            // selection on screen.
            HideStats();
        }
    }

    private void OnStatsClearClicked(object sender, RoutedEventArgs e) => ClearSelection();

    private void OnStatsCopyClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            var stats = _stats;
            // Returning here also skips showing the status line, since the return leaves the
            // method.
            if (stats == null) return;
            var package = new DataPackage();
            package.SetText(RangeStatsText.PlainText(stats));
            Clipboard.SetContent(package);
            StatsStatus.Text = "Copied.";
        }
        catch (Exception)
        {
            StatsStatus.Text = "Could not copy.";
        }
        // Runs after both success and failure so the user always sees the outcome.
        SetVisible(StatsStatus, true);
    }

    private void OnHourClicked(object sender, RoutedEventArgs e)
    {
        // Changing range clears the selection because its bounds described the previous chart,
        // then redraws only the history.
        _range = MonitorHistoryRange.Hour;
        ClearSelection();
        RefreshHistory();
    }

    private void OnDayClicked(object sender, RoutedEventArgs e)
    {
        _range = MonitorHistoryRange.Day;
        ClearSelection();
        RefreshHistory();
    }

    private void OnWeekClicked(object sender, RoutedEventArgs e)
    {
        _range = MonitorHistoryRange.Week;
        ClearSelection();
        RefreshHistory();
    }

    private void OnMonthClicked(object sender, RoutedEventArgs e)
    {
        _range = MonitorHistoryRange.Month;
        ClearSelection();
        RefreshHistory();
    }

    /// <summary>
    /// Opens the Quick Optimizer screen. The button is only shown with a license.
    /// </summary>
    private void OnQuickOptimizerClicked(object sender, RoutedEventArgs e)
    {
        // The license is checked again at click time, because the button's visibility only updates
        // when the connection card is redrawn.
        if (_isLicensed()) _viewModel?.OpenQuickOptimizer();
    }

    // -- Connection -------------------------------------------------------

    private async void OnShowNetworkNameClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            var viewModel = _viewModel;
            if (viewModel == null) return;
            // Set before the await, so a connection redraw during the read already knows a name
            // was asked for.
            _nameRevealed = true;
            var licensed = _isLicensed();
            if (!licensed)
            {
                _liveName = null;
            }
            else
            {
                // The SSID is read live at click time; a null result leads to the location hint
                // below.
                _liveName = await viewModel.ReadLiveSsidAsync();
            }
            if (_liveName == null)
            {
                if (!licensed)
                {
                    _locationHint = "Activate this device to see and save network names.";
                }
                else
                {
                    // Windows hides the SSID until location access is allowed, so take the
                    // person straight where it can be turned on instead of explaining.
                    _locationHint = "Windows only shows the network name when location access is on. Opening Location settings.";
                    // Draws the hint before launching Settings so the explanation is visible while
                    // Windows opens the location page.
                    RefreshConnection();
                    await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-location"));
                }
            }
            else
            {
                _locationHint = null;
            }
            // Final redraw shows either the name or the hint set above.
            RefreshConnection();
        }
        catch (Exception)
        {
            // Leave the connection card as it is.
        }
    }

    // -- Settings ---------------------------------------------------------

    private void OnShowInTrayClicked(object sender, RoutedEventArgs e) =>
        _settings?.Update(s => s with { ShowInTray = ShowInTrayBox.IsChecked == true });

    /// <summary>
    /// These handlers only write a copy of the setting through Update; the page redraws its cards
    /// from the Changed handler registered in Initialize.
    /// </summary>
    private void OnKeepRunningClicked(object sender, RoutedEventArgs e) =>
        _settings?.Update(s => s with { KeepRunningInTray = KeepRunningBox.IsChecked == true });

    /// <summary>
    /// Only opens the disclosure; the health check stays off until Accept.
    /// </summary>
    private void OnTurnOnClicked(object sender, RoutedEventArgs e)
    {
        _showingDisclosure = true;
        RefreshSettings();
    }

    /// <summary>
    /// Enabling the check changes the connection card, history and outages as well as the settings
    /// card, so everything is redrawn.
    /// </summary>
    private void OnAcceptClicked(object sender, RoutedEventArgs e)
    {
        _showingDisclosure = false;
        if (_viewModel != null) _viewModel.HealthCheckEnabled = true;
        RefreshAll();
    }

    private void OnCancelDisclosureClicked(object sender, RoutedEventArgs e)
    {
        _showingDisclosure = false;
        RefreshSettings();
    }

    /// <summary>
    /// Turning off hides health lines and the outage list but, as RefreshOutages notes, keeps what
    /// was recorded.
    /// </summary>
    private void OnTurnOffClicked(object sender, RoutedEventArgs e)
    {
        if (_viewModel != null) _viewModel.HealthCheckEnabled = false;
        RefreshAll();
    }

    // -- Alerts and launch at login ---------------------------------------

    private void OnAlertsClicked(object sender, RoutedEventArgs e) =>
        _settings?.Update(s => s with { AlertsEnabled = AlertsBox.IsChecked == true });

    private void OnAlertsPoorClicked(object sender, RoutedEventArgs e) =>
        _settings?.Update(s => s with { AlertsOnPoor = AlertsPoorBox.IsChecked == true });

    private void OnAlertsRecoveryClicked(object sender, RoutedEventArgs e) =>
        _settings?.Update(s => s with { AlertsOnRecovery = AlertsRecoveryBox.IsChecked == true });

    /// <summary>
    /// Stores the raw minutes; the highlighted button follows
    /// AlertOptions.EffectiveThresholdMinutes.
    /// </summary>
    private void SetThreshold(int minutes) =>
        _settings?.Update(s => s with { AlertThresholdMinutes = minutes });

    private void OnThreshold1Clicked(object sender, RoutedEventArgs e) => SetThreshold(1);

    private void OnThreshold2Clicked(object sender, RoutedEventArgs e) => SetThreshold(2);

    private void OnThreshold5Clicked(object sender, RoutedEventArgs e) => SetThreshold(5);

    private void OnThreshold10Clicked(object sender, RoutedEventArgs e) => SetThreshold(10);

    private void OnLaunchAtLoginClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // TrySet's result becomes the status message; a missing launch service leaves it null
            // so no message shows.
            _launchError = _launch?.TrySet(LaunchAtLoginBox.IsChecked == true);
        }
        catch (Exception)
        {
            _launchError = "Windows would not let DaldaDor change this setting.";
        }
        RefreshSettings();
    }

    // -- Reports ----------------------------------------------------------

    private void OnReport24Clicked(object sender, RoutedEventArgs e) => SelectReportPeriod(1);

    private void OnReport7Clicked(object sender, RoutedEventArgs e) => SelectReportPeriod(7);

    private void OnReport30Clicked(object sender, RoutedEventArgs e) => SelectReportPeriod(30);

    /// <summary>
    /// Yields "Last 24 hours" for 1 and, for example, "Last 7 days" for 7.
    /// </summary>
    private string ReportPeriodName => _reportDays == 1 ? "Last 24 hours" : $"Last {_reportDays} days";

    /// <summary>
    /// Stores the period, renders a preview of the matching report and then re-highlights the
    /// period buttons through RefreshSettings.
    /// </summary>
    private void SelectReportPeriod(int days)
    {
        _reportDays = days;
        try { ReportPreview.Text = OutageReportRenderer.Preview(BuildReport(), ReportPeriodName); }
        catch (Exception)
        {
            ReportPreview.Text = "The report could not be built.";
        }
        RefreshSettings();
    }

    /// <summary>
    /// Throws when no view model is set; every caller catches and shows a failure message.
    /// </summary>
    private OutageReport BuildReport()
    {
        var viewModel = _viewModel ?? throw new InvalidOperationException("Monitor not ready.");
        // The period always ends now and starts _reportDays earlier, for example seven days back
        // for the 7-day button.
        var now = DateTimeOffset.UtcNow;
        return OutageReportBuilder.Build(new OutageReportInput(
            PeriodStart: now.AddDays(-_reportDays),
            PeriodEnd: now,
            Now: now,
            Outages: viewModel.GetOutages(),
            Hours: viewModel.GetReportHours(),
            SpeedTests: AppComposition.LoadReportSpeedTests(),
            Zone: TimeZoneInfo.Local,
            AppVersion: AppInfo.Version));
    }

    private void ShowReportStatus(string text)
    {
        ReportStatus.Text = text;
        SetVisible(ReportStatus, text.Length > 0);
    }

    /// <summary>
    /// The report is built fresh on each click, so the copy reflects the data at that moment.
    /// </summary>
    private void OnReportCopyClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            var package = new DataPackage();
            package.SetText(OutageReportRenderer.Text(BuildReport()));
            Clipboard.SetContent(package);
            ShowReportStatus("Report copied.");
        }
        catch (Exception)
        {
            ShowReportStatus("The report could not be copied.");
        }
    }

    /// <summary>
    /// SaveReportAsync catches its own failures, so the returned task is not awaited.
    /// </summary>
    private void OnReportHtmlClicked(object sender, RoutedEventArgs e) =>
        SaveReportAsync("HTML file", ".html", "DaldaDor-report",
            () => OutageReportRenderer.Html(BuildReport()));

    private void OnReportCsvClicked(object sender, RoutedEventArgs e) =>
        SaveReportAsync("CSV file", ".csv", "DaldaDor-outages",
            () => OutageReportRenderer.OutagesCsv(BuildReport()));

    /// <summary>
    /// The raw export writes only the hourly rows inside the selected period.
    /// </summary>
    private void OnReportRawClicked(object sender, RoutedEventArgs e) =>
        SaveReportAsync("CSV file", ".csv", "DaldaDor-hourly-data",
            () => OutageReportRenderer.HoursCsv(BuildReport().HoursInPeriod));

    /// <summary>
    /// The build delegate runs only after a file is chosen, so cancelling the picker skips building
    /// the report.
    /// </summary>
    private async System.Threading.Tasks.Task SaveReportAsync(
        string typeName, string extension, string baseName, Func<string> build)
    {
        try
        {
            var window = App.MainAppWindow;
            // Without a main window the picker cannot be shown, so the save is silently skipped.
            if (window == null) return;
            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                SuggestedFileName = $"{baseName}-{DateTime.Now:yyyyMMdd}",
            };
            picker.FileTypeChoices.Add(typeName, new List<string> { extension });
            // In a desktop WinUI app the picker must be tied to a window handle before it can
            // open.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
            var file = await picker.PickSaveFileAsync();
            if (file == null) return;
            // Written as UTF-8 without a byte-order mark, replacing any existing content of the
            // chosen file.
            await File.WriteAllTextAsync(file.Path, build(), new System.Text.UTF8Encoding(false));
            ShowReportStatus("Saved.");
        }
        catch (Exception)
        {
            ShowReportStatus("The file could not be saved.");
        }
    }

    /// <summary>
    /// Clearing history is two-step: this only shows the confirmation.
    /// </summary>
    private void OnClearClicked(object sender, RoutedEventArgs e)
    {
        _confirmingClear = true;
        RefreshSettings();
    }

    private void OnClearCancelledClicked(object sender, RoutedEventArgs e)
    {
        _confirmingClear = false;
        RefreshSettings();
    }

    /// <summary>
    /// Clearing affects history, outages and health lines, so every card is redrawn after the view
    /// model clears.
    /// </summary>
    private void OnClearConfirmedClicked(object sender, RoutedEventArgs e)
    {
        _confirmingClear = false;
        _viewModel?.ClearHistory();
        RefreshAll();
    }
}
