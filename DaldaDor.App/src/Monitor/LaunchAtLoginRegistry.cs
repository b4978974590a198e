using Microsoft.Win32;
using DaldaDor.Monitor;

namespace DaldaDor.App.Monitor;

/// <summary>
/// "Start with Windows" as the current user's Run value named <see cref="LaunchAtLoginService.ValueName"/>.
/// </summary>
public sealed class LaunchAtLoginRegistry : ILaunchAtLoginStore
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public string? Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(LaunchAtLoginService.ValueName) as string;
    }

    public void Write(string command)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        key.SetValue(LaunchAtLoginService.ValueName, command, RegistryValueKind.String);
    }

    public void Delete()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        key?.DeleteValue(LaunchAtLoginService.ValueName, throwOnMissingValue: false);
    }
}
