using System.Net;
using DaldaDor.Api;

namespace DaldaDor.Appliers;

/// <summary>
/// Unknown is the fallback when the link type can't be worked out.
/// </summary>
public enum ConnectionKind { Unknown, WiFi, Ethernet, Cellular }

/// <summary>Run-scoped adapter inventory and bounded route query.</summary>
public interface IRouteAdapterSource
{
    IReadOnlyList<AdapterFacts> Adapters();
    /// <summary>
    /// Null when no interface route is found for the destination.
    /// </summary>
    int? InterfaceIndexFor(IPAddress destination);
}

/// <summary>
/// What the app hands the elevated Agent: the signed document exactly as the API sent it, the
/// resolved target per setting id, and the mechanisms to leave out.
/// </summary>
public sealed record ElevatedApplyRequest(
    string Encoded,
    string KeyId,
    IReadOnlyDictionary<string, string> ResolvedTargetsBySettingId,
    IReadOnlyList<string>? SkipMechanismIds = null);

/// <summary>The Agent's answer to an apply; VpnMtuSkipped says the MTU was left alone for a VPN.</summary>
public sealed record ElevatedApplyResult(
    bool Success,
    IReadOnlyList<ElevatedSettingResult> Settings,
    string? Error,
    IReadOnlyList<string>? SkippedFields = null,
    bool VpnMtuSkipped = false);

/// <summary>One setting of an apply: whether it was written and read back.</summary>
public sealed record ElevatedSettingResult(
    string SettingId,
    string MechanismId,
    bool Applied,
    bool Verified,
    string? Error,
    bool RebootRequired);

/// <summary>Runs an elevated apply and returns its result.</summary>
public interface IElevatedApplyLauncher
{
    Task<ElevatedApplyResult> RunAsync(ElevatedApplyRequest request, CancellationToken ct = default);
}

public interface IActiveNetworkAdapterDetector { string Detect(); }
public interface IVpnDetector { VpnStatus Detect(); }
public interface IActiveConnectionKindDetector { ActiveConnection Detect(); }

/// <summary>Reads and writes registry DWORD values.</summary>
public interface IWindowsRegistry
{
    /// <summary>
    /// Null means the value doesn't exist; access and I/O failures are thrown, not mapped to null.
    /// </summary>
    uint? GetDword(string path, string valueName);
    void SetDword(string path, string valueName, uint value);
    /// <summary>Writes only when the key itself already exists, never creates the key. Returns false
    /// when the key isn't there.</summary>
    bool SetDwordIfKeyExists(string path, string valueName, uint value);
    void DeleteValue(string path, string valueName);
}

/// <summary>Runs an executable with elevation and returns its exit code when known.</summary>
public interface IElevatedProcessRunner
{
    /// <summary>
    /// Null when the exit code isn't known.
    /// </summary>
    Task<int?> RunAsync(string executablePath, IReadOnlyList<string> arguments, CancellationToken ct = default);
}
