using System.ComponentModel;
using Microsoft.UI.Windowing;
using DaldaDor.App.Views.Monitor;
using DaldaDor.App.Views.Shell;
using DaldaDor.Monitor;
using DaldaDor.ViewModels;

namespace DaldaDor.App.Monitor;

/// <summary>
/// Joins the connection monitor to the window, the Monitor page, the tray icon and its popup: it
/// builds the monitor view model, hands it to the page, keeps the tray icon in step with the health
/// and the settings, hides the window into the tray on close, and passes the Quick Optimizer
/// hand-overs both ways.
/// </summary>
public sealed class MonitorShell
{
    private readonly MainWindow _window;
    private readonly MonitorSettingsService _settings = AppComposition.MakeMonitorSettings();
    private readonly AppNotificationAlertNotifier _notifier = new();
    private ConnectionMonitorViewModel? _monitor;
    private MonitorPopupWindow? _popup;
    private CoreTrayIcon? _tray;
    private bool _keepRunningInTray;
    private bool _quitting;

    public MonitorShell(MainWindow window) => _window = window;

    /// <summary>True while the tray icon is on screen, so hiding the window leaves a way back.</summary>
    public bool TrayIconShown { get; private set; }

    public void Start()
    {
        var shell = _window.Shell;
        var monitor = _monitor = AppComposition.MakeConnectionMonitorViewModel(
            new DispatcherQueueUiDispatcher(_window.DispatcherQueue),
            new WindowsMonitorEnvironment(),
            canUseFeatures: () => shell.CanUseFeatures,
            isSpeedTestRunning: () => shell.Measurement.IsRunning,
            _notifier);
        shell.MonitorPageControl.Initialize(monitor, _settings, () => shell.CanUseFeatures, _notifier,
            new LaunchAtLoginService(new LaunchAtLoginRegistry(), Environment.ProcessPath));

        monitor.QuickOptimizerRequested += (choices, link) =>
        {
            _popup?.HidePopup();
            ShowMainWindow();
            shell.ShowQuickOptimizer(choices, link);
        };
        shell.OptimizerApplied += (_, choices) => AppComposition.TrySaveOptimizerChoices(choices);
        shell.TrayPinTipControl.Dismissed += (_, _) => _settings.Update(s => s with { PinTipDismissed = true });

        _popup = new MonitorPopupWindow(monitor, () => shell.CanUseFeatures, _settings,
            () => TrayIconShown && !_settings.Current.PinTipDismissed);
        _popup.OpenRequested += (_, _) =>
        {
            _popup.HidePopup();
            ShowMainWindow();
        };
        _popup.ShowHistoryRequested += (_, _) =>
        {
            _popup.HidePopup();
            ShowMainWindow();
            shell.ShowPage(AppPage.Monitor);
        };
        _popup.QuitRequested += (_, _) => Quit();

        monitor.PropertyChanged += OnMonitorChanged;
        _settings.Changed += (_, _) => ApplySettings();
        _window.AppWindow.Closing += OnClosing;
        _keepRunningInTray = _settings.Current.KeepRunningInTray;
        ApplySettings();
    }

    public void ShowMainWindow()
    {
        _window.AppWindow.Show();
        _window.Activate();
        _window.Shell.SetWindowVisible(true);
    }

    public void HideMainWindow()
    {
        _window.AppWindow.Hide();
        _window.Shell.SetWindowVisible(false);
    }

    /// <summary>
    /// The tray colour follows the health: green, amber and red for good, fair and poor, the
    /// warning icon for an outage, and neutral while the check is off or still running.
    /// </summary>
    public static TrayState StateFor(bool healthCheckEnabled, HealthStatus? health) =>
        !healthCheckEnabled || health is null ? TrayState.Neutral : health switch
        {
            HealthStatus.Good => TrayState.Green,
            HealthStatus.Fair => TrayState.Amber,
            HealthStatus.Poor => TrayState.Red,
            _ => TrayState.Warning,
        };

    private void OnMonitorChanged(object? sender, PropertyChangedEventArgs e)
    {
        var monitor = _monitor!;
        switch (e.PropertyName)
        {
            case nameof(ConnectionMonitorViewModel.CurrentHealth) or nameof(ConnectionMonitorViewModel.HealthCheckEnabled):
                _tray?.SetState(StateFor(monitor.HealthCheckEnabled, monitor.CurrentHealth));
                if (_popup?.IsShown == true) _popup.Refresh();
                break;
            case nameof(ConnectionMonitorViewModel.LiveSeries):
                if (_popup?.IsShown == true) _popup.RefreshGraph();
                break;
            default:
                if (_popup?.IsShown == true) _popup.Refresh();
                break;
        }
    }

    /// <summary>
    /// Shows or removes the tray icon as the settings say, and offers the pin tip when closing to
    /// the tray has just been turned on.
    /// </summary>
    private void ApplySettings()
    {
        var settings = _settings.Current;
        if (settings.ShowInTray && _tray is null)
        {
            _tray = new CoreTrayIcon("DaldaDor");
            _tray.Clicked += (_, _) => _window.DispatcherQueue.TryEnqueue(TogglePopup);
            _tray.SetState(StateFor(_monitor!.HealthCheckEnabled, _monitor.CurrentHealth));
            _tray.Show();
        }
        else if (!settings.ShowInTray && _tray is not null)
        {
            _popup?.HidePopup();
            _tray.Dispose();
            _tray = null;
            // Without the icon a window hidden in the tray has no way back, so it shows again.
            if (!_window.AppWindow.IsVisible) ShowMainWindow();
        }
        TrayIconShown = _tray is not null;

        var keep = settings.KeepRunningInTray;
        if (keep && !_keepRunningInTray && TrayIconShown && !settings.PinTipDismissed)
        {
            _window.Shell.TrayPinTipControl.Show();
        }
        _keepRunningInTray = keep;
    }

    private void TogglePopup()
    {
        if (_popup is null || _tray is null) return;
        if (_popup.IsShown)
        {
            _popup.HidePopup();
        }
        else
        {
            _popup.ShowNear(new Windows.Graphics.PointInt32(_tray.LastClickPoint.X, _tray.LastClickPoint.Y));
        }
    }

    /// <summary>Closing the window hides it into the tray when the settings keep the app running there.</summary>
    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (!_quitting && TrayIconShown && _settings.Current.KeepRunningInTray)
        {
            args.Cancel = true;
            HideMainWindow();
            return;
        }
        Shutdown();
    }

    private void Quit()
    {
        _quitting = true;
        Shutdown();
        _window.Close();
    }

    private void Shutdown()
    {
        _monitor?.Dispose();
        _popup?.Close();
        _popup = null;
        _tray?.Dispose();
        _tray = null;
        TrayIconShown = false;
    }
}
