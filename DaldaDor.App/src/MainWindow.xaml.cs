/*
 * Builds the main window at a DIP size scaled to the window's DPI and exposes its root view as
 * Shell. WindowSizing turns DIPs into physical pixels and caps both the initial size and the
 * minimum size at 95% of the display work area.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System.Runtime.InteropServices;

namespace DaldaDor.App;

public sealed partial class MainWindow : Window
{
    public Views.RootView Shell => RootShell;

    public MainWindow()
    {
        InitializeComponent();

        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
        // If the icon file is missing, the window keeps its default icon.
        if (File.Exists(iconPath))
        {
            AppWindow.SetIcon(iconPath);
        }

        AppWindow.TitleBar.PreferredTheme = TitleBarTheme.Light;
        // For example, 1180×820 at 144 DPI becomes 1770×1230; on a 1040-pixel-high work area the
        // height is capped at 988.
        WindowSizing.ResizeToDips(this, 1180, 820);
        WindowSizing.SetMinimumDips(this, 980, 640);
    }
}

/// <summary>
/// Sizes a window in device-independent pixels at the DPI the window actually landed on,
/// capped to 95% of the display work area so it never exceeds the screen.
/// </summary>
public static class WindowSizing
{
    private const double WorkAreaShare = 0.95;

    [DllImport("user32.dll", SetLastError = false)]
    private static extern uint GetDpiForWindow(nint hWnd);

    public static void ResizeToDips(Microsoft.UI.Xaml.Window window, int widthDips, int heightDips)
    {
        var scale = ScaleFor(window);
        // The cast to int truncates, so sizes round down to whole pixels.
        var width = (int)(widthDips * scale);
        var height = (int)(heightDips * scale);

        var workArea = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        width = Math.Min(width, (int)(workArea.Width * WorkAreaShare));
        height = Math.Min(height, (int)(workArea.Height * WorkAreaShare));

        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
    }

    // Clamping the preferred minimum too keeps the two values consistent (min <= default) on a small display.
    public static void SetMinimumDips(Microsoft.UI.Xaml.Window window, int widthDips, int heightDips)
    {
        // Any presenter other than an overlapped one leaves the minimum size unset.
        if (window.AppWindow.Presenter is not OverlappedPresenter presenter)
        {
            return;
        }

        var scale = ScaleFor(window);
        var workArea = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        presenter.PreferredMinimumWidth = Math.Min((int)(widthDips * scale), (int)(workArea.Width * WorkAreaShare));
        presenter.PreferredMinimumHeight = Math.Min((int)(heightDips * scale), (int)(workArea.Height * WorkAreaShare));
    }

    /// <summary>
    /// 96 DPI is the 100% baseline, so 144 DPI gives a scale of 1.5.
    /// </summary>
    private static double ScaleFor(Microsoft.UI.Xaml.Window window)
        => GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(window)) / 96d;
}
