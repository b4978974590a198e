using Microsoft.Win32;

namespace DaldaDor.App;

/// <summary>
/// The system's power-mode changes (suspend, resume, power source), handed on as the plain mode. The
/// event may be raised off the UI thread.
/// </summary>
public static class AppPowerEvents
{
    static AppPowerEvents() => SystemEvents.PowerModeChanged += (_, e) => ModeChanged?.Invoke(e.Mode);

    public static event Action<PowerModes>? ModeChanged;
}
