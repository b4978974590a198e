using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DaldaDor.Monitor;

namespace DaldaDor.App.Views.Monitor;

/// <summary>
/// The tip to pin the tray icon to the taskbar, shown in the window when closing to the tray is
/// turned on. Closing it counts as dismissing it.
/// </summary>
public sealed partial class TrayPinTip : UserControl
{
    public event EventHandler? Dismissed;

    public TrayPinTip()
    {
        InitializeComponent();
    }

    public void Show()
    {
        Bar.Message = TrayLifecycle.PinTipText(Environment.OSVersion.Version.Build);
        Bar.IsOpen = true;
    }

    /// <summary>Opens the Windows taskbar settings, where tray icons are pinned.</summary>
    public static void OpenTaskbarSettings() =>
        _ = Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:taskbar"));

    private void OnOpenClicked(object sender, RoutedEventArgs e) => OpenTaskbarSettings();

    private void OnClosed(InfoBar sender, InfoBarClosedEventArgs args) => Dismissed?.Invoke(this, EventArgs.Empty);
}
