/*
 * Gives each AnalysisState its display label, with "Info" for any state not listed, and tells
 * which states mean a setting was compared.
 */
namespace DaldaDor.Analyze;

/// <summary>Display labels for AnalysisState.</summary>
public static class AnalysisStates
{
    public static string Label(this AnalysisState state) => state switch
    {
        AnalysisState.Different => "Different",
        AnalysisState.WorthALook => "Worth a look",
        AnalysisState.Matches => "Matches",
        AnalysisState.WindowsDefault => "Windows default",
        AnalysisState.CantRead => "Can't read",
        _ => "Info",
    };

    /// <summary>
    /// Make counts compared settings with this.
    /// </summary>
    public static bool WasCompared(this AnalysisState state) =>
        state is AnalysisState.Different or AnalysisState.Matches or AnalysisState.WindowsDefault;
}
