using DaldaDor.ViewModels;

namespace DaldaDor.Presentation;

/// <summary>
/// The tray icon image files and where they are chosen from.
/// </summary>
public static class TrayIconFiles
{
    /// <summary>
    /// The theme from the registry's light-theme value: only 1 reads as light; anything
    /// else, or a missing value, reads as dark.
    /// </summary>
    public static TaskbarTheme ThemeFromRegistry(int? systemUsesLightTheme)
    {
        // A null from a missing registry value reads as dark, as does 0 or any value other than 1.
        return systemUsesLightTheme == 1 ? TaskbarTheme.Light : TaskbarTheme.Dark;
    }

    /// <summary>
    /// The file-name stem for a state: "good", "fair", "poor", "offline", or
    /// "neutral" for any other state.
    /// </summary>
    public static string StateName(TrayState state)
    {
        // Any state not listed falls back to "neutral", so every state has a file name.
        return state switch
        {
            TrayState.Green => "good",
            TrayState.Amber => "fair",
            TrayState.Red => "poor",
            TrayState.Warning => "offline",
            _ => "neutral",
        };
    }

    /// <summary>
    /// The icon file name for this state and this theme: "tray-{stem}-{themeName}.ico",
    /// for example "tray-good-light.ico" or "tray-offline-dark.ico".
    /// </summary>
    public static string FileName(TrayState state, TaskbarTheme theme)
    {
        // Any theme other than Light gets "dark", matching the two-way choice in
        // ThemeFromRegistry.
        return $"tray-{StateName(state)}-{(theme == TaskbarTheme.Light ? "light" : "dark")}.ico";
    }

    /// <summary>
    /// The file name for every state in each of the two themes.
    /// </summary>
    public static IReadOnlyList<string> AllFileNames { get; } = Enum.GetValues<TrayState>()
        .SelectMany(state => new[] { TaskbarTheme.Light, TaskbarTheme.Dark }
            .Select(theme => FileName(state, theme)))
        .ToList();
}
