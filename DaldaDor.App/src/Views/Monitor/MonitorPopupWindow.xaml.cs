/*
 * Drives a borderless, always-on-top popup that shows live throughput, a graph, connection health,
 * network details and tray settings from a ConnectionMonitorViewModel. ShowNear calls Refresh,
 * measures the content at a fixed width, places the window beside an anchor point, starts live
 * observation and takes focus. Losing activation calls HidePopup, which ends observation and
 * clears the per-showing reveal state. Button handlers change view-model or settings state, then
 * call Refresh again. Those that change the content height also call ResizeToContent.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using DaldaDor.Monitor;
using DaldaDor.Presentation;
using DaldaDor.ViewModels;
using WinRT.Interop;
using Windows.Graphics;

namespace DaldaDor.App.Views.Monitor;

public sealed partial class MonitorPopupWindow : Window
{
    public const string HealthDisclosure =
        "Every 60 seconds (every 3 minutes in battery saver) DaldaDor sends " +
        "5 small ping (ICMP echo) packets to 1.1.1.1 (Cloudflare) and 3 to your router, " +
        "about 0.7 MB a day. Results stay on this computer. Nothing is sent to " +
        "DaldaDor's servers.";

    /// <summary>
    /// Fixed popup width in device-independent pixels. ShowNear and ResizeToContent both measure
    /// Root against it and multiply by the DPI scale, so changing it changes the layout height as
    /// well as the width.
    /// </summary>
    private const int WidthDips = 340;
    /// <summary>
    /// Gap between the popup and the anchor, and between the popup and the work-area edges. It is
    /// in DIPs and scaled to pixels before use.
    /// </summary>
    private const int MarginDips = 8;

    private readonly ConnectionMonitorViewModel _viewModel;
    private readonly Func<bool> _isLicensed;
    private readonly MonitorSettingsService _settings;
    private readonly Func<bool> _showPinTip;
    /// <summary>
    /// Guards the Begin/EndLiveObservation pair, so repeated shows or hides never call either
    /// method twice in a row.
    /// </summary>
    private bool _observing;
    private bool _showingDisclosure;
    private bool _nameRevealed;   // true only after the user clicks "Show network name"
    private string? _locationHint; // why the name is not shown, once revealed

    public event EventHandler? OpenRequested;
    public event EventHandler? ShowHistoryRequested;
    public event EventHandler? QuitRequested;

    public bool IsShown => AppWindow.IsVisible;

    /// <summary>
    /// Settings and licensing are read through delegates on each Refresh, not cached, so every
    /// redraw uses their current answers.
    /// </summary>
    public MonitorPopupWindow(
        ConnectionMonitorViewModel viewModel,
        Func<bool> isLicensed,
        MonitorSettingsService settings,
        Func<bool> showPinTip)
    {
        _viewModel = viewModel;
        _isLicensed = isLicensed;
        _settings = settings;
        _showPinTip = showPinTip;

        InitializeComponent();
        LoadBrandHeader();

        // The presenter removes the border, title bar and resize, maximize and minimize controls,
        // and keeps the window on top. Hiding it from switchers keeps it out of Alt+Tab and the
        // taskbar.
        var presenter = OverlappedPresenter.Create();
        presenter.IsAlwaysOnTop = true;
        presenter.IsResizable = false;
        presenter.IsMaximizable = false;
        presenter.IsMinimizable = false;
        presenter.SetBorderAndTitleBar(hasBorder: false, hasTitleBar: false);
        AppWindow.SetPresenter(presenter);
        AppWindow.IsShownInSwitchers = false;

        Activated += OnActivated;
        // Ends observation if the window closes while shown, so the view model is not left in live
        // mode.
        Closed += (_, _) => StopObserving();

        Refresh();
    }

    /// <summary>
    /// Rebuilds every section from current state but never resizes the window. Callers that change
    /// the content height must call ResizeToContent afterwards.
    /// </summary>
    public void Refresh()
    {
        var licensed = _isLicensed();

        DownloadText.Text = MonitorFormatting.FormatMbps(_viewModel.DownloadMbps) + " Mbps";
        UploadText.Text = MonitorFormatting.FormatMbps(_viewModel.UploadMbps) + " Mbps";
        Graph.Samples = _viewModel.LiveSeries;

        RefreshHealth(licensed);
        RefreshWifi(licensed);

        LicenseBanner.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        QuickOptimizerButton.IsEnabled = licensed;

        // The settings panel: the tray checkboxes reflect persisted settings.
        ShowInTrayBox.IsChecked = _settings.Current.ShowInTray;
        KeepRunningBox.IsChecked = _settings.Current.KeepRunningInTray;
        // Keep-running can only be changed while the tray icon is on. The enabled state updates
        // only on the next Refresh, not when the tray box is clicked.
        KeepRunningBox.IsEnabled = _settings.Current.ShowInTray;

        // The pin-to-taskbar tip, only when the caller says it applies.
        var showTip = _showPinTip();
        PinTipSection.Visibility = showTip ? Visibility.Visible : Visibility.Collapsed;
        if (showTip)
        {
            PinTipText.Text = TrayLifecycle.PinTipText(Environment.OSVersion.Version.Build);
        }
    }

    /// <summary>
    /// Redraws only the live graph, without recomputing health and Wi-Fi.
    /// </summary>
    public void RefreshGraph()
    {
        Graph.Samples = _viewModel.LiveSeries;
    }

    /// <summary>
    /// Calls Refresh first so the measured height matches what will be drawn. At 144 DPI the scale
    /// is 1.5, so the width is ceil(340 × 1.5) = 510 px and the margin is ceil(8 × 1.5) = 12 px.
    /// </summary>
    public void ShowNear(PointInt32 anchor)
    {
        Refresh();

        var dpi = GetDpiForWindow(WindowNative.GetWindowHandle(this));
        var scale = dpi / 96.0;

        Root.Measure(new Windows.Foundation.Size(WidthDips, double.PositiveInfinity));
        var widthPx = (int)Math.Ceiling(WidthDips * scale);
        var heightPx = (int)Math.Ceiling(Root.DesiredSize.Height * scale);

        // Uses the display nearest the anchor, so an anchor just off every screen still gets a
        // real work area.
        var area = DisplayArea.GetFromPoint(anchor, DisplayAreaFallback.Nearest);
        var position = Place(
            anchor: anchor,
            size: new SizeInt32(widthPx, heightPx),
            screen: area.OuterBounds,
            work: area.WorkArea,
            margin: (int)Math.Ceiling(MarginDips * scale));

        AppWindow.MoveAndResize(new RectInt32(position.X, position.Y, widthPx, heightPx));

        // Observation starts before the window is shown, and foreground is forced after Activate
        // so that the popup gets activation. Only after that can a later deactivation dismiss it.
        StartObserving();
        AppWindow.Show();
        Activate();
        SetForegroundWindow(WindowNative.GetWindowHandle(this));
    }

    /// <summary>
    /// Resets the disclosure, the revealed name and its hint, so each new showing starts with the
    /// network name hidden again.
    /// </summary>
    public void HidePopup()
    {
        _showingDisclosure = false;
        _nameRevealed = false;
        _liveName = null;
        _locationHint = null;
        StopObserving();
        AppWindow.Hide();
    }

    private void StartObserving()
    {
        if (_observing)
        {
            return;
        }

        _observing = true;
        _viewModel.BeginLiveObservation();
    }

    private void StopObserving()
    {
        if (!_observing)
        {
            return;
        }

        _observing = false;
        _viewModel.EndLiveObservation();
    }

    /// <summary>Below the anchor in the top half of the screen, above it in the bottom half.</summary>
    public static PointInt32 Place(
        PointInt32 anchor,
        SizeInt32 size,
        RectInt32 screen,
        RectInt32 work,
        int margin)
    {
        // Centres horizontally on the anchor. Example: anchor (1000, 1060), size 340×400, screen
        // 1920×1080, work area 1920×1040 at the origin, margin 8. Then x = 830, and because 1060 ≥
        // 540 the popup goes above, at y = 652.
        var x = anchor.X - (size.Width / 2);
        var below = anchor.Y + margin;
        var above = anchor.Y - size.Height - margin;
        var y = anchor.Y < screen.Y + (screen.Height / 2) ? below : above;

        // Continuing the example: maxX = 1572 keeps x at 830, but maxY = 1040 − 400 − 8 = 632
        // pulls y from 652 to 632, which keeps the popup above the taskbar area.
        var minX = work.X + margin;
        var maxX = work.X + work.Width - size.Width - margin;
        var minY = work.Y + margin;
        var maxY = work.Y + work.Height - size.Height - margin;

        // If it does not fit the work area at all, the minimum wins: keep it on screen.
        var clampedX = maxX < minX ? minX : Math.Clamp(x, minX, maxX);
        var clampedY = maxY < minY ? minY : Math.Clamp(y, minY, maxY);
        return new PointInt32(clampedX, clampedY);
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// For an unlicensed user the whole section collapses and the early return leaves the inner
    /// controls untouched.
    /// </summary>
    private void RefreshHealth(bool licensed)
    {
        HealthSection.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        if (!licensed)
        {
            return;
        }

        var enabled = _viewModel.HealthCheckEnabled;
        var health = PopupHealthRow.Make(enabled, _viewModel.CurrentHealth);

        HealthStatusText.Text = health.Text;
        HealthDot.Tone = health.Tone;

        var stats = _viewModel.LastInternetStats;
        // The "Last check" line appears only when checks are on and at least one result exists.
        // Otherwise the text is empty and the visibility test below collapses it.
        HealthDetailText.Text = enabled && stats is not null
            ? "Last check: " + MonitorFormatting.ReplySummary(stats)
            : string.Empty;
        HealthDetailText.Visibility = HealthDetailText.Text.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The two states are mutually exclusive: the one-time disclosure, or the
        // on/off toggle. Turning off is one click and stays visible.
        DisclosureText.Visibility = _showingDisclosure ? Visibility.Visible : Visibility.Collapsed;
        AcceptButton.Visibility = _showingDisclosure ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Visibility = _showingDisclosure ? Visibility.Visible : Visibility.Collapsed;
        TurnOnButton.Visibility = !enabled && !_showingDisclosure ? Visibility.Visible : Visibility.Collapsed;
        // The off button depends only on the enabled flag, so it stays visible even during a
        // disclosure.
        TurnOffButton.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshWifi(bool licensed)
    {
        var wifi = _viewModel.WifiDetails;

        // A wired primary link takes precedence over any Wi-Fi details. Its name controls are all
        // collapsed, and they are handled only on the Wi-Fi path.
        if (_viewModel.PrimaryLinkKind == PrimaryLinkKind.Wired)
        {
            NetworkHeader.Text = "Network";
            SignalText.Text = string.IsNullOrWhiteSpace(_viewModel.PrimaryAdapterName)
                ? "Ethernet"
                : $"Ethernet ({_viewModel.PrimaryAdapterName})";
            AdviceText.Text = _viewModel.WifiAlsoConnected ? "Wi-Fi also connected" : string.Empty;
            ShowNameButton.Visibility = Visibility.Collapsed;
            NetworkNameText.Visibility = Visibility.Collapsed;
            NetworkNameHint.Visibility = Visibility.Collapsed;
            return;
        }

        NetworkHeader.Text = "Wi-Fi";

        // A null WifiDetails means no Wi-Fi connection. The name controls hide and reveal state is
        // left as it is.
        if (wifi is null)
        {
            SignalText.Text = "Not on Wi-Fi";
            AdviceText.Text = string.Empty;
            ShowNameButton.Visibility = Visibility.Collapsed;
            NetworkNameText.Visibility = Visibility.Collapsed;
            NetworkNameHint.Visibility = Visibility.Collapsed;
            return;
        }

        // A null quality shows "unknown" with no advice, because WiFiSignalAdvice needs a value.
        SignalText.Text = $"Signal: {_viewModel.SignalQuality?.ToString() ?? "unknown"}";
        AdviceText.Text = _viewModel.SignalQuality is null
            ? string.Empty
            : WiFiSignalAdvice.Advice(_viewModel.SignalQuality.Value);

        var liveName = NameIfAvailable(licensed);
        // The name shows only after a reveal that produced a name. A hint shows only after a
        // reveal that produced no name and set a hint, so the two are never visible together.
        var showName = _nameRevealed && liveName is not null;
        NetworkNameText.Text = showName ? "Network: " + liveName : string.Empty;
        NetworkNameText.Visibility = showName ? Visibility.Visible : Visibility.Collapsed;

        var showHint = _nameRevealed && liveName is null && _locationHint is not null;
        NetworkNameHint.Text = showHint ? _locationHint! : string.Empty;
        NetworkNameHint.Visibility = showHint ? Visibility.Visible : Visibility.Collapsed;

        // The button reveals the name, so it stays available while the name is
        // gated on purchase; only a revealed name makes it go away.
        ShowNameButton.Visibility = _nameRevealed && liveName is not null
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Set only by the reveal handler and cleared by HidePopup. Read only through NameIfAvailable.
    /// </summary>
    private string? _liveName;

    /// <summary>
    /// Returns null for an unlicensed user even if a name was read earlier, so losing the licence
    /// hides the name on the next Refresh.
    /// </summary>
    private string? NameIfAvailable(bool licensed)
    {
        if (!licensed)
        {
            return null;
        }

        return _liveName;
    }

    private void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        // Dismiss as soon as the popup loses activation.
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            HidePopup();
        }
    }

    private void OnTurnOnClicked(object sender, RoutedEventArgs e)
    {
        // This only shows the disclosure. Health checks turn on only in OnAcceptClicked, so
        // cancelling leaves them off.
        _showingDisclosure = true;
        Refresh();
        ResizeToContent();
    }

    private void OnAcceptClicked(object sender, RoutedEventArgs e)
    {
        _showingDisclosure = false;
        _viewModel.HealthCheckEnabled = true;
        Refresh();
        ResizeToContent();
    }

    private void OnCancelDisclosureClicked(object sender, RoutedEventArgs e)
    {
        _showingDisclosure = false;
        Refresh();
        ResizeToContent();
    }

    private void OnTurnOffClicked(object sender, RoutedEventArgs e)
    {
        _viewModel.HealthCheckEnabled = false;
        Refresh();
    }

    /// <summary>
    /// async void because it is an event handler. Any exception, including one from the SSID read
    /// or the launcher, is caught below and dropped, and the popup keeps whatever state it had
    /// reached.
    /// </summary>
    private async void OnShowNetworkNameClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            _nameRevealed = true;

            var licensed = _isLicensed();
            if (licensed)
            {
                // The SSID is read only when licensed. An unlicensed click still sets
                // _nameRevealed, so the activation hint appears instead.
                _liveName = await _viewModel.ReadLiveSsidAsync();
            }
            else
            {
                _liveName = null;
            }

            // Location access decides whether the name is available at all; Windows
            // shows a null SSID without it.
            if (NameIfAvailable(licensed) is null)
            {
                if (!licensed)
                {
                    _locationHint = "Activate this device to see and save network names.";
                }
                else
                {
                    _locationHint = "Windows only shows the network name when location access is on. Opening Location settings.";
                    // Refreshes before opening Location settings so the hint is already on screen
                    // while the launch call is awaited.
                    Refresh();
                    await global::Windows.System.Launcher.LaunchUriAsync(
                        new Uri("ms-settings:privacy-location"));
                }
            }
            else
            {
                _locationHint = null;
            }

            // Re-run the full refresh so the name and its hint show the reveal.
            Refresh();
        }
        catch (Exception)
        {
            // Never let the reveal take down the popup.
        }
    }

    private void OnQuickOptimizerClicked(object sender, RoutedEventArgs e)
    {
        // The button is already disabled when unlicensed. This check also covers the licence
        // changing after the last Refresh.
        if (_isLicensed())
        {
            _viewModel.OpenQuickOptimizer();
        }
    }

    private void OnGearClicked(object sender, RoutedEventArgs e)
    {
        // Toggling the panel changes the content height, so refit the window.
        SettingsPanel.Visibility = SettingsPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Toggling the settings panel needs this resize, as showing or hiding the disclosure does;
        // refreshing the other sections does not resize the window.
        ResizeToContent();
    }

    private void OnShowInTrayClicked(object sender, RoutedEventArgs e)
    {
        // Only persists the choice. Dependent controls such as KeepRunningBox update on the next
        // Refresh.
        _settings.Update(s => s with { ShowInTray = ShowInTrayBox.IsChecked == true });
    }

    private void OnKeepRunningClicked(object sender, RoutedEventArgs e)
    {
        _settings.Update(s => s with { KeepRunningInTray = KeepRunningBox.IsChecked == true });
    }

    private void OnPinTipOpenClicked(object sender, RoutedEventArgs e)
    {
        TrayPinTip.OpenTaskbarSettings();
    }

    private void OnPinTipDismissClicked(object sender, RoutedEventArgs e)
    {
        // Persists the dismissal only. The tip section stays visible until a later Refresh asks
        // _showPinTip again.
        _settings.Update(s => s with { PinTipDismissed = true });
    }

    private void LoadBrandHeader()
    {
        var assets = Path.Combine(AppContext.BaseDirectory, "Assets");
        var iconPath = Path.Combine(assets, "AppIconSquare.png");
        var wordmarkPath = Path.Combine(assets, "LogoWordmark.png");

        // A missing image file leaves that header image empty instead of throwing.
        if (File.Exists(iconPath))
        {
            HeaderIcon.Source = new BitmapImage(new Uri(iconPath));
        }

        if (File.Exists(wordmarkPath))
        {
            HeaderWordmark.Source = new BitmapImage(new Uri(wordmarkPath));
        }
    }

    /// <summary>
    /// Recomputes only the height. The width and X position from ShowNear are kept, and the DPI is
    /// read again in case the window has moved to another display.
    /// </summary>
    private void ResizeToContent()
    {
        var dpi = GetDpiForWindow(WindowNative.GetWindowHandle(this));
        var scale = dpi / 96.0;
        Root.Measure(new Windows.Foundation.Size(WidthDips, double.PositiveInfinity));
        var heightPx = (int)Math.Ceiling(Root.DesiredSize.Height * scale);

        // Keep the bottom edge fixed (the window grows upward) so the anchor holds.
        var pos = AppWindow.Position;
        var size = AppWindow.Size;
        // Example: Y 632 and height 400 give a bottom edge of 1032. A new content height of 460
        // moves Y to 572, so the bottom stays at 1032.
        var bottom = pos.Y + size.Height;
        var newY = bottom - heightPx;
        // Clamping at the top of the popup's own work area keeps it on its monitor, which may lie
        // above the primary one; the window is not otherwise re-clamped here.
        var workTop = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea.Y;
        // If the grown window would pass the top of the work area, Y stops at workTop and the
        // extra height pushes the bottom edge down.
        AppWindow.MoveAndResize(new RectInt32(pos.X, Math.Max(workTop, newY), size.Width, heightPx));
    }

    /// <summary>
    /// These three only raise events. The owner of the popup decides what opening, history and
    /// quitting do.
    /// </summary>
    private void OnShowHistoryClicked(object sender, RoutedEventArgs e) =>
        ShowHistoryRequested?.Invoke(this, EventArgs.Empty);

    private void OnOpenClicked(object sender, RoutedEventArgs e) =>
        OpenRequested?.Invoke(this, EventArgs.Empty);

    private void OnQuitClicked(object sender, RoutedEventArgs e) =>
        QuitRequested?.Invoke(this, EventArgs.Empty);
}
