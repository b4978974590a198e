using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DaldaDor.Appliers;

/// <summary>Raised when a captured value cannot be replayed exactly.</summary>
public class InvalidBaselineException : Exception
{
    public InvalidBaselineException(string mechanismId, string? field, string? rawValue)
        : base($"Invalid baseline value for {mechanismId} ({field}): '{rawValue}'.")
    {
        MechanismId = mechanismId;
        Field = field;
        RawValue = rawValue;
    }

    public string MechanismId { get; }
    public string? Field { get; }
    public string? RawValue { get; }
}

/// <summary>
/// The target is a plausible adapter that is not on this machine. Kept apart from malformed bytes so
/// the caller can report a missing adapter instead of a corrupted capture, and can match on its type.
/// </summary>
public sealed class BaselineAdapterMissingException : InvalidBaselineException
{
    public BaselineAdapterMissingException(string mechanismId, string? field, string? rawValue)
        : base(mechanismId, field, rawValue) { }
}

/// <summary>
/// A read-only snapshot of the local adapters, captured once so a replay validates the whole baseline
/// against one generation of the table instead of racing an adapter that comes and goes between
/// checks. Acquisition is deliberately not in here — see <see cref="SystemAdapterCatalog"/>.
/// </summary>
public interface IAdapterCatalog
{
    /// <summary>Connection names, in the table's own spelling and order.</summary>
    System.Collections.Generic.IReadOnlyList<string> Names { get; }

    /// <summary>Adapter GUIDs, in the table's own spelling and order.</summary>
    System.Collections.Generic.IReadOnlyList<string> Guids { get; }
}

/// <summary>Reads the table once, with the same <c>GetAllNetworkInterfaces</c> the appliers use to
/// resolve adapters back.</summary>
public sealed class SystemAdapterCatalog : IAdapterCatalog
{
    private readonly System.Net.NetworkInformation.NetworkInterface[] _all =
        System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

    /// <summary>
    /// Each access builds a fresh list from the array captured at construction, so every read
    /// reflects the same table generation.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Names => [.. _all.Select(n => n.Name)];

    public System.Collections.Generic.IReadOnlyList<string> Guids => [.. _all.Select(n => n.Id)];
}

/// <summary>
/// Checks every captured value before anything is written, so a malformed baseline cannot half-apply.
/// Each parser is the mirror image of the capture that produced the string.
/// </summary>
public static partial class BaselineValidation
{
    /// <summary>A connection name or GUID is a handful of words; anything above this size is a corrupt
    /// capture, not a name.</summary>
    private const int MaxFieldLength = 256;

    /// <summary>Lowest <c>mtu=</c> the appliers accept — the IPv4 minimum of 576.</summary>
    public const int MinMtu = 576;

    /// <summary>Highest <c>mtu=</c> the appliers accept.</summary>
    public const int MaxMtu = 9000;

    /// <summary>Returns the adapter's name as the table spells it. A plausible name that is absent is
    /// reported as missing; anything else as corruption.</summary>
    public static string ResolveAdapterName(string mechanismId, string target, IAdapterCatalog adapters)
    {
        // Name matching is ordinal and case-sensitive, and the table's own spelling is returned.
        string? resolved = target != null
            ? adapters.Names.FirstOrDefault(n => string.Equals(n, target, StringComparison.Ordinal))
            : null;
        if (resolved is not null)
            return resolved;
        throw IsPlausibleName(target)
            ? new BaselineAdapterMissingException(mechanismId, "target", target)
            : new InvalidBaselineException(mechanismId, "target", target);
    }

    /// <summary>
    /// A plausible name that is not on this machine is an ordinary state, so it is reported as missing.
    /// A name that is not a name at all is still corruption and stays that way.
    /// </summary>
    private static bool IsPlausibleName(string? text) =>
        !string.IsNullOrEmpty(text) && text.Length <= MaxFieldLength && !text.Any(char.IsControl);

    private static readonly string[] AutoTuningLevels = ["disabled", "highlyrestricted", "restricted", "normal", "experimental"];
    private static readonly string[] GamingValueNames = ["TcpAckFrequency", "TCPNoDelay"];

    /// <summary>One of the known <c>autotuninglevel</c> names, matched case-insensitively and returned
    /// in its canonical spelling.</summary>
    public static string ParseAutoTuningLevel(string mechanismId, string? raw) =>
        AutoTuningLevels.FirstOrDefault(level => string.Equals(level, raw, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidBaselineException(mechanismId, "autotuninglevel", raw);

    // ``mtu=`` is not ours to widen: a value outside the accepted range is corruption, and replaying
    // it would fail the whole all-or-nothing apply.
    public static int ParseMtu(string mechanismId, string? raw)
    {
        int mtu;
        // The length cap of five digits and NumberStyles.None reject signs, spaces and separators
        // before range checking; e.g. "1500" passes, "+1500" and "65535" fail.
        return raw is not null
            && raw.Length is > 0 and <= 5
            && int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out mtu)
            && mtu is >= MinMtu and <= MaxMtu
            ? mtu
            : throw new InvalidBaselineException(mechanismId, "mtu", raw);
    }

    /// <summary>Known registry values and their accepted ranges; a captured value outside its range is
    /// rejected.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, (uint Min, uint Max)> DwordRanges = new(System.StringComparer.Ordinal)
    {
        ["DefaultTTL"] = (1, 255),
        ["EnablePMTUDiscovery"] = (0, 1),
        ["EnablePMTUBHDetect"] = (0, 1),
        ["SackOpts"] = (0, 1),
        ["Tcp1323Opts"] = (0, 3),
        ["TCPNoDelay"] = (0, 1),
        ["TcpAckFrequency"] = (0, 255),
        ["DisableUserTOSSetting"] = (0, 1),
    };

    /// <summary>
    /// Whole-string unsigned decimal DWORDs only, at most ten digits, and within the value's range when
    /// one is known.
    /// </summary>
    public static uint ParseDword(string mechanismId, string valueName, string? raw)
    {
        uint value;
        // Ten digits is the widest uint; a name missing from DwordRanges accepts any uint, e.g.
        // "4294967295".
        if (raw is not null && raw.Length is > 0 and <= 10
            && uint.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out value)
            && (!DwordRanges.TryGetValue(valueName, out var range) || value >= range.Min && value <= range.Max))
        {
            return value;
        }

        throw new InvalidBaselineException(mechanismId, valueName, raw);
    }

    /// <summary>An empty string is the capture's sentinel for "value did not exist"; anything else must
    /// parse or this throws.</summary>
    public static uint? ParseRestoreValue(string mechanismId, string valueName, string? raw) =>
        string.IsNullOrEmpty(raw) ? null : ParseDword(mechanismId, valueName, raw);

    /// <summary><c>&lt;GUID&gt;::&lt;name&gt;</c> with a canonical 8-4-4-4-12 GUID and a known name; the GUID
    /// must also exist, because adapters apply per-NIC.</summary>
    public static (string AdapterGuid, string ValueName) ParseGamingKey(string mechanismId, string? key, IAdapterCatalog adapters)
    {
        var parts = key?.Split("::", StringSplitOptions.None);
        if (parts?.Length != 2)
            throw new InvalidBaselineException(mechanismId, "key", key);

        string guid = parts[0];
        // The GUID is matched case-insensitively but the table's spelling is returned for the
        // write.
        string? resolvedGuid = GuidShape().IsMatch(guid)
            ? adapters.Guids.FirstOrDefault(g => string.Equals(g, guid, StringComparison.OrdinalIgnoreCase))
            : null;
        string? valueName = GamingValueNames.FirstOrDefault(n => string.Equals(n, parts[1], StringComparison.Ordinal));
        // Shape and name errors are reported as corruption before a well-formed but absent GUID is
        // reported as missing.
        if (valueName is null || !GuidShape().IsMatch(guid))
            throw new InvalidBaselineException(mechanismId, "key", key);
        return resolvedGuid is not null
            ? (resolvedGuid, valueName)
            // A replay from former hardware is ordinary state, not a corrupt capture.
            : throw new BaselineAdapterMissingException(mechanismId, "key", key);
    }

    [GeneratedRegex(@"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$")]
    private static partial Regex GuidShape();

    /// <summary>
    /// Produces a display-safe prefix: at most max characters, non-printable ASCII and quote,
    /// backtick, semicolon and dollar replaced by '?', then "..." if cut; e.g. "a;b" gives "a?b".
    /// </summary>
    public static string EscapePrefix(string? raw, int max = 24)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        var sb = new StringBuilder();
        foreach (char c in raw.Take(max))
            sb.Append(c is >= ' ' and <= '~' && c != '\'' && c != '"' && c != '`' && c != ';' && c != '$'
                ? c
                : '?');
        return raw.Length <= max ? sb.ToString() : $"{sb}...";
    }
}
