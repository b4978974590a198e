using System.Net.NetworkInformation;

namespace DaldaDor.Monitor;

/// <summary>Shows connection alerts when allowed.</summary>
public interface IConnectionAlertNotifier
{
    /// <summary>
    /// Checked before calling Show so that disallowed alerts are not shown.
    /// </summary>
    bool IsAllowed { get; }
    void Show(AlertMessage message);
}

/// <summary>Stores the command that starts the app at login.</summary>
public interface ILaunchAtLoginStore
{
    /// <summary>
    /// Null when no command is stored.
    /// </summary>
    string? Read();
    void Write(string command);
    void Delete();
}
