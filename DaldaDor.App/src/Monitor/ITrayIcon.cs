using DaldaDor.ViewModels;

namespace DaldaDor.App.Monitor;

/// <summary>
/// Abstraction over the system tray icon.
/// </summary>
public interface ITrayIcon : System.IDisposable
{
    /// <summary>
    /// Raised when the user clicks the tray icon.
    /// </summary>
    event System.EventHandler? Clicked;
    /// <summary>
    /// Updates the icon to reflect the given TrayState.
    /// </summary>
    void SetState(TrayState state);
    void Show();
}
