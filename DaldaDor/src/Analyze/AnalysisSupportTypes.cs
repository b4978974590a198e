using DaldaDor.Api;

namespace DaldaDor.Analyze;

/// <summary>The source of the optimizer's options and recommended parameters used by Analyze.</summary>
public interface IQuickParametersSource
{
    /// <summary>The optimizer's options for the current machine.</summary>
    Task<QuickOptimizerOptions> GetOptionsAsync(int? detectedMtu, CancellationToken cancellationToken);
    /// <summary>Signed recommended parameters from the caller's optimizer request.</summary>
    Task<SignedQuickOptimizerDocument> CalculateAsync(
        DaldaDor.Api.QuickOptimizerRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Selects both the parsing in Normalize and the display wording: On/Off for Bool, digits for Int.
/// </summary>
public enum ValueKind { Bool, Int }

/// <summary>Where a setting's current value is read from.</summary>
public enum SettingSourceKind
{
    /// <summary>A DWORD under an HKLM path.</summary>
    Registry,
    /// <summary>The <c>Tcp1323Opts</c> value's scaling bit (<c>0x1</c>).</summary>
    Tcp1323WindowScaling,
    /// <summary>The <c>Tcp1323Opts</c> value's timestamps bit (<c>0x2</c>).</summary>
    Tcp1323Timestamps,
    /// <summary>The adapter's MTU.</summary>
    Mtu,
}

/// <summary>The adapter's MTU, or <c>null</c> when it can't be read.</summary>
public interface IInterfaceMtuReader
{
    /// <summary>
    /// An empty or whitespace adapter name is expected to give null rather than throw.
    /// </summary>
    int? ReadMtu(string adapterName);
}

/// <summary>Reads the current effective value of every optimizer setting on this machine without
/// changing anything.</summary>
public interface ISettingsReader
{
    /// <summary>
    /// Returns one entry per setting id, each a Value, NotSet or Unreadable reading.
    /// </summary>
    IReadOnlyDictionary<string, SettingReading> Read(string adapterName);
}

/// <summary>Whether Windows Battery saver is on.</summary>
public interface IPowerInfo
{
    bool IsBatterySaver { get; }
}

/// <summary>Green agrees, Amber is a real difference, grey is information.</summary>
public enum AnalysisColour { Green, Amber, Grey }

/// <summary>What the comparison found: a difference, something worth a look that can't decide on its
/// own, agreement, Windows' default, or a value that couldn't be read.</summary>
public enum AnalysisState
{
    /// <summary>
    /// Amber, and the only state that counts toward the restart note.
    /// </summary>
    Different,
    /// <summary>Amber, but worded as a question, and never counted as a difference.</summary>
    WorthALook,
    Matches,
    /// <summary>
    /// Grey; the value is absent, so Windows' own default applies.
    /// </summary>
    WindowsDefault,
    /// <summary>
    /// Grey; the value was missing, unparsable or failed to read.
    /// </summary>
    CantRead,
    /// <summary>Grey, information only.</summary>
    Info,
}

/// <summary>Probes the path's maximum packet size.</summary>
public interface IPathMtuProbe
{
    /// <summary>
    /// Null when the path's limit couldn't be found.
    /// </summary>
    Task<int?> ProbeAsync(CancellationToken cancellationToken);
}
