using Microsoft.Win32;
using DaldaDor.App.Analyze;
using DaldaDor.ViewModels;

namespace DaldaDor.App.Monitor;

/// <summary>
/// What the monitor asks of Windows before each check: whether the machine is going to sleep, and
/// whether battery saver is on.
/// </summary>
public sealed class WindowsMonitorEnvironment : IMonitorEnvironment
{
    private readonly WindowsPowerInfo _power = new();
    private volatile bool _asleep;

    public WindowsMonitorEnvironment()
    {
        AppPowerEvents.ModeChanged += mode =>
        {
            if (mode == PowerModes.Suspend) _asleep = true;
            else if (mode == PowerModes.Resume) _asleep = false;
        };
    }

    public bool IsAsleep => _asleep;

    public bool IsBatterySaver => _power.IsBatterySaver;
}
