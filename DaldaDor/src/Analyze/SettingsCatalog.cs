/*
 * Compares Quick Optimizer's recommended parameters with the values the machine has now.
 * SettingsCatalog is the single table that ties each setting id to its label, explanation, value
 * kind, a selector that pulls the recommended value out of QuickOptimizerParameters as canonical
 * text, and where the current value lives. WindowsSettingsReader walks that table to build one
 * SettingReading per id from registry DWORDs, two bits of the shared Tcp1323Opts value, or the
 * adapter MTU. SettingsComparison.Compare walks the same table again, normalises each reading and
 * checks it against the recommendation, producing rows in catalog order. The reader's output must
 * be keyed on the same ids that Compare looks up.
 */
using System.ComponentModel;
using System.Globalization;
using DaldaDor.Api;

namespace DaldaDor.Analyze;

/// <summary>Values are normalised before comparison: booleans to <c>"1"</c>/<c>"0"</c>, ints to
/// invariant digits, so ordinal equality only ever sees canonical text.</summary>
public static class SettingsCatalog
{
    /// <summary>
    /// Registry key paths handed to IWindowsRegistry.GetDword together with a value name; the
    /// Registry source kind describes them as paths under HKLM.
    /// </summary>
    public const string Tcpip = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
    public const string ServiceProvider = @"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider";
    public const string Netbt = @"SYSTEM\CurrentControlSet\Services\NetBT\Parameters";
    public const string Dnscache = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters";
    public const string Psched = @"SOFTWARE\Policies\Microsoft\Windows\Psched";
    public const string Lanman = @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters";

    /// <summary>
    /// No field reads this value directly: WindowsSettingsReader.Read reads it once under Tcpip and
    /// derives both the window scaling row and the timestamps row from its bits.
    /// </summary>
    public const string Tcp1323OptsName = "Tcp1323Opts";

    public const string SkippedFootnote = "Some settings were left out of this comparison.";
    public const string RestartNote =
        "Registry settings changed by Quick Optimizer take effect after you restart Windows.";
    public const string Footer =
        "Analyze only reads settings. It never changes anything. Changes are made only in Quick " +
        "Optimizer, and you can undo them with Restore Original Settings at the bottom of the " +
        "Tools page.";
    private const string KeepAliveWhy =
        "How long an idle connection waits before checking the other side is still there.";

    /// <summary>A read that failed, so the comparison shows "Couldn't read this value."</summary>
    public const string UnreadableDetail = "Couldn't read this value.";
    /// <summary>
    /// Compare writes its not-set explanation as an inline literal instead of using this constant,
    /// so editing this text alone leaves those rows unchanged.
    /// </summary>
    public const string DefaultDetail = "Not set, so Windows uses its own default.";

    /// <summary>
    /// A null parameter stays null, and Compare then drops that setting. Invariant formatting keeps
    /// the text culture-independent, so 1500 becomes "1500" on every machine.
    /// </summary>
    private static string? Num(int? value) => value?.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Produces the same "1"/"0" text that Normalize gives for booleans, so ordinal equality in
    /// Compare works: true gives "1", false gives "0", and null gives null.
    /// </summary>
    private static string? Flag(bool? value) => value is null ? null : value.Value ? "1" : "0";

    /// <summary>The id of every setting the comparison covers, in the order rows are built.</summary>
    public static IEnumerable<string> FieldIds => Fields.Select(f => f.Id);

    /// <summary>
    /// Ordinal linear search returning the first field whose id matches, or null for an unknown id.
    /// </summary>
    public static SettingField? Field(string id) => Fields.FirstOrDefault(f => f.Id == id);

    /// <summary>Normalises a raw machine value to the canonical text the optimizer's own recommendation
    /// uses, or <c>null</c> when it doesn't parse. Boolean words map to <c>"1"</c>/<c>"0"</c>, integers
    /// to invariant digits.</summary>
    public static string? Normalize(string raw, ValueKind kind)
    {
        // Trimming and invariant lowercasing make " ON " become "on" and then "1", independent of
        // the current culture.
        var text = raw.Trim().ToLowerInvariant();
        if (kind == ValueKind.Bool)
        {
            return text switch
            {
                "true" or "on" or "yes" or "1" => "1",
                "false" or "off" or "no" or "0" => "0",
                _ => null,
            };
        }

        // NumberStyles.Integer allows a leading sign and surrounding whitespace, and re-formatting
        // drops leading zeros, so "+0064" becomes "64" and matches Num(64). Decimals, hex such as
        // "0x40" and values outside long's range give null, which Compare shows as unreadable.
        return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number.ToString(CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>The user-facing name for a canonical value: booleans read as On/Off, numbers as
    /// digits.</summary>
    public static string Display(string normalized, ValueKind kind) =>
        kind == ValueKind.Bool ? (normalized == "1" ? "On" : "Off") : normalized;

    /// <summary>Every setting the comparison covers, in the order its rows are built, with its
    /// recommended value taken from the optimizer's parameters and where its current value is read
    /// from.</summary>
    public static IReadOnlyList<SettingField> Fields { get; } = new[]
    {
        new SettingField("mtu", "Packet size (MTU)",
            "Largest packet your computer sends. Matching your connection avoids split or dropped packets.",
            ValueKind.Int, p => Num(p.Mtu), new SettingSource(SettingSourceKind.Mtu, null, null)),
        new SettingField("rwin", "TCP window size",
            "A fixed receive window. Windows normally manages this by itself.",
            ValueKind.Int, p => Num(p.Rwin), SettingSource.Reg(Tcpip, "TcpWindowSize")),
        new SettingField("ttl", "Packet lifetime (TTL)",
            "How many network hops a packet may take before it is discarded.",
            ValueKind.Int, p => Num(p.Ttl), SettingSource.Reg(Tcpip, "DefaultTTL")),
        new SettingField("enable_pmtu_auto_discovery", "Path MTU discovery",
            "Lets the computer find the largest packet size the path allows.",
            ValueKind.Bool, p => Flag(p.EnablePmtuAutoDiscovery), SettingSource.Reg(Tcpip, "EnablePMTUDiscovery")),
        new SettingField("enable_pmtu_black_hole_detect", "Black hole detection",
            "Recovers when a router silently drops large packets.",
            ValueKind.Bool, p => Flag(p.EnablePmtuBlackHoleDetect), SettingSource.Reg(Tcpip, "EnablePMTUBHDetect")),
        new SettingField("tcp1323_window_scaling", "TCP window scaling",
            "Lets connections use larger receive windows.",
            ValueKind.Bool, p => Flag(p.Tcp1323WindowScaling),
            new SettingSource(SettingSourceKind.Tcp1323WindowScaling, null, null)),
        new SettingField("tcp1323_timestamps", "TCP timestamps",
            "Adds timing information to packets so the connection can be measured.",
            ValueKind.Bool, p => Flag(p.Tcp1323Timestamps),
            new SettingSource(SettingSourceKind.Tcp1323Timestamps, null, null)),
        new SettingField("sack_enabled", "Selective acknowledgment (SACK)",
            "Lets the computer resend only the lost pieces of data instead of everything after them.",
            ValueKind.Bool, p => Flag(p.SackEnabled), SettingSource.Reg(Tcpip, "SackOpts")),
        new SettingField("max_duplicate_acks", "Duplicate acknowledgment threshold",
            "How many repeated acknowledgments trigger a quick resend of lost data.",
            ValueKind.Int, p => Num(p.MaxDuplicateAcks), SettingSource.Reg(Tcpip, "TcpMaxDupAcks")),
        new SettingField("keep_alive_time_ms", "Keep-alive time", KeepAliveWhy,
            ValueKind.Int, p => Num(p.KeepAliveTimeMs), SettingSource.Reg(Tcpip, "KeepAliveTime")),
        new SettingField("session_keep_alive_ms", "File-sharing session keep-alive",
            "How long an idle Windows file-sharing (NetBIOS) session waits before checking the other side " +
            "is still there.",
            ValueKind.Int, p => Num(p.SessionKeepAliveMs), SettingSource.Reg(Netbt, "SessionKeepAlive")),
        new SettingField("local_priority", "Name lookup order: local names",
            "Where local names rank when Windows looks up a name.",
            ValueKind.Int, p => Num(p.LocalPriority), SettingSource.Reg(ServiceProvider, "LocalPriority")),
        new SettingField("hosts_priority", "Name lookup order: hosts file",
            "Where the hosts file ranks when Windows looks up a name.",
            ValueKind.Int, p => Num(p.HostsPriority), SettingSource.Reg(ServiceProvider, "HostsPriority")),
        new SettingField("dns_priority", "Name lookup order: DNS",
            "Where DNS ranks when Windows looks up a name.",
            ValueKind.Int, p => Num(p.DnsPriority), SettingSource.Reg(ServiceProvider, "DnsPriority")),
        new SettingField("netbt_priority", "Name lookup order: NetBIOS",
            "Where NetBIOS ranks when Windows looks up a name.",
            ValueKind.Int, p => Num(p.NetbtPriority), SettingSource.Reg(ServiceProvider, "NetbtPriority")),
        new SettingField("default_tos_value", "Default traffic priority tag (TOS)",
            "The priority tag Windows puts on outgoing packets.",
            ValueKind.Int, p => Num(p.DefaultTosValue), SettingSource.Reg(Tcpip, "DefaultTOSValue")),
        new SettingField("disable_user_tos_setting", "Ignore apps' traffic priority requests",
            "Whether Windows ignores the priority tags that apps ask for.",
            ValueKind.Bool, p => Flag(p.DisableUserTosSetting), SettingSource.Reg(Tcpip, "DisableUserTOSSetting")),
        new SettingField("non_best_effort_limit", "Reserved bandwidth for priority traffic",
            "The share of bandwidth Windows may hold back for priority traffic (percent).",
            ValueKind.Int, p => Num(p.NonBestEffortLimit), SettingSource.Reg(Psched, "NonBestEffortLimit")),
        new SettingField("max_negative_cache_ttl", "DNS failed-lookup cache time",
            "How long Windows remembers that a name lookup failed (seconds).",
            ValueKind.Int, p => Num(p.MaxNegativeCacheTtl), SettingSource.Reg(Dnscache, "MaxNegativeCacheTtl")),
        new SettingField("negative_soa_cache_time", "DNS empty-zone cache time",
            "How long Windows remembers that a DNS zone has no matching data (seconds).",
            ValueKind.Int, p => Num(p.NegativeSoaCacheTime), SettingSource.Reg(Dnscache, "NegativeSOACacheTime")),
        new SettingField("net_failure_cache_time", "DNS network-failure cache time",
            "How long Windows waits before trying DNS again after a network failure (seconds).",
            ValueKind.Int, p => Num(p.NetFailureCacheTime), SettingSource.Reg(Dnscache, "NetFailureCacheTime")),
        new SettingField("bcast_name_query_count", "NetBIOS name query attempts",
            "How many times Windows broadcasts to find a NetBIOS name.",
            ValueKind.Int, p => Num(p.BcastNameQueryCount), SettingSource.Reg(Netbt, "BcastNameQueryCount")),
        new SettingField("bcast_query_timeout_ms", "NetBIOS name query wait",
            "How long Windows waits for an answer to each NetBIOS name broadcast (milliseconds).",
            ValueKind.Int, p => Num(p.BcastQueryTimeoutMs), SettingSource.Reg(Netbt, "BcastQueryTimeout")),
        new SettingField("netbios_cache_timeout_ms", "NetBIOS name cache time",
            "How long Windows remembers resolved NetBIOS names (milliseconds).",
            ValueKind.Int, p => Num(p.NetbiosCacheTimeoutMs), SettingSource.Reg(Netbt, "CacheTimeout")),
        new SettingField("lan_request_buffer_size", "File-sharing request buffer",
            "The size of the buffer Windows uses for file-sharing (SMB) requests.",
            ValueKind.Int, p => Num(p.LanRequestBufferSize), SettingSource.Reg(Lanman, "SizReqBuf")),
    };
}

/// <summary>Pure comparison of Quick Optimizer's recommendation with what the machine has now.</summary>
public static class SettingsComparison
{
    /// <summary>Builds the comparison: a match where the machine agrees, a difference where it doesn't,
    /// Windows' default where the value isn't set, and can't-read where the value couldn't be read or
    /// parsed.</summary>
    /// <remarks>
    /// Skipped settings and settings without a recommended value are left out.
    /// </remarks>
    /// <param name="current">What each setting is set to now, keyed on its id. A missing entry is shown
    /// as unreadable.</param>
    public static IReadOnlyList<AnalysisItem> Compare(
        QuickOptimizerParameters recommended,
        ISet<string> skipped,
        IReadOnlyDictionary<string, SettingReading> current)
    {
        // Rows are added only in the foreach below, so the output follows SettingsCatalog.Fields
        // order, not the order of the current dictionary.
        var items = new List<AnalysisItem>();
        foreach (var field in SettingsCatalog.Fields)
        {
            // Checked first, so a skipped setting produces no row even when its value is
            // unreadable.
            if (skipped.Contains(field.Id))
            {
                continue;
            }
            // This is already canonical text from Num or Flag. Null means the parameters hold no
            // value for this setting, and the row is omitted.
            var want = field.Recommended(recommended);
            if (want is null)
            {
                continue;
            }
            // For a Bool field, "1" is shown as "On" and anything else as "Off"; for an Int field
            // the digits are shown unchanged.
            var recommendedDetail = SettingsCatalog.Display(want, field.Kind);

            // When the id is missing, reading stays null. Null matches neither type pattern below,
            // so it falls to default and becomes a can't-read row.
            current.TryGetValue(field.Id, out var reading);
            switch (reading)
            {
                case SettingReading.Value value:
                {
                    // A registry DWORD of 2 in a Bool field normalises to null, because only 0/1
                    // and the on/off words are accepted, so that row shows as unreadable instead
                    // of Different.
                    var normal = SettingsCatalog.Normalize(value.Raw, field.Kind);
                    if (normal is null)
                    {
                        // Present but not parseable, that's unreadable, not not-set.
                        items.Add(CantRead(field));
                        break;
                    }
                    // Both sides are canonical, so plain string equality decides the row. With a
                    // TTL recommendation of 64, a reading of "64" gives Matches, while "128" gives
                    // Different with current "128" and recommended "64".
                    items.Add(new AnalysisItem(field.Id, field.Label,
                        normal == want ? AnalysisState.Matches : AnalysisState.Different,
                        field.Why, SettingsCatalog.Display(normal, field.Kind), recommendedDetail));
                    break;
                }

                // Unset: Windows' own default applies.
                case SettingReading.NotSet:
                    // A not-set value never becomes Different, so it can't trigger
                    // NeedsRestartNote, even when the recommendation is a specific number.
                    items.Add(new AnalysisItem(field.Id, field.Label, AnalysisState.WindowsDefault,
                        "Not set, so Windows uses its own default. " + field.Why,
                        "Windows default", recommendedDetail));
                    break;

                // Covers Unreadable readings, ids missing from the dictionary, and any other
                // SettingReading subtype.
                default:
                    items.Add(CantRead(field));
                    break;
            }
        }
        // The list can be empty when every field is skipped or has no recommended value.
        return items;
    }

    /// <summary>
    /// Both detail slots are null here, so an unreadable row doesn't show the recommended value
    /// even though it is known.
    /// </summary>
    private static AnalysisItem CantRead(SettingField field) => new(
        field.Id, field.Label, AnalysisState.CantRead,
        SettingsCatalog.UnreadableDetail, null, null);

    /// <summary>True when any setting other than the MTU differs, decides whether the restart note
    /// appears.</summary>
    public static bool NeedsRestartNote(IEnumerable<AnalysisItem> items) =>
        items.Any(i => i.State == AnalysisState.Different && i.Id != "mtu");

    /// <summary>The line naming what the comparison was made against.</summary>
    public static string InputsLine(string connectionLabel, string modeLabel) =>
        $"Compared with Quick Optimizer's recommendation for: {connectionLabel}, {modeLabel}.";

    /// <summary>Readable connection name for the optimizer's connection type, with PPPoE added when it
    /// is used.</summary>
    public static string ConnectionLabel(string? connectionType, bool pppoe)
    {
        // Matching is exact and case-sensitive. Null or unlisted types fall back to the generic
        // "your connection".
        var label = connectionType switch
        {
            "direct_ethernet" => "Ethernet",
            "wifi" => "Wi-Fi",
            "cellular_lte5g" => "Cellular (LTE or 5G)",
            "satellite" => "Satellite",
            "vpn_wireguard" => "VPN (WireGuard)",
            "vpn_openvpn" => "VPN (OpenVPN)",
            "vpn_ipsec" => "VPN (IPsec)",
            _ => "your connection",
        };
        // ("wifi", true) gives "Wi-Fi over PPPoE", and (null, true) gives "your connection over
        // PPPoE".
        return pppoe ? label + " over PPPoE" : label;
    }

    /// <summary>The optimizer mode, or automatic mode when it is zero.</summary>
    public static string ModeLabel(int mode) =>
        mode != 0 ? $"Optimization mode {mode}" : "Automatic mode";
}

/// <summary>Reads the adapter's MTU through the interface MTU mechanism's snapshot, read-only, nothing
/// is changed. Returns <c>null</c> on any failure.</summary>
public sealed class NetshInterfaceMtuReader : IInterfaceMtuReader
{
    /// <summary>
    /// Passed to a new MTU mechanism on every ReadMtu call; this reader keeps no other state.
    /// </summary>
    private readonly Appliers.ICommandRunner _runner;

    public NetshInterfaceMtuReader(Appliers.ICommandRunner runner)
    {
        _runner = runner;
    }

    public int? ReadMtu(string adapterName)
    {
        // A blank adapter name returns null before any command is run.
        if (string.IsNullOrWhiteSpace(adapterName))
        {
            return null;
        }
        try
        {
            // The async snapshot is waited on synchronously, so ReadMtu blocks its caller until
            // the command finishes.
            var snapshot = new Appliers.WindowsNetIpInterfaceMtuMechanism(_runner, null)
                .SnapshotAsync(adapterName).GetAwaiter().GetResult();
            // The value counts only when the snapshot has an "mtu" entry that parses as a positive
            // int. "1500" gives 1500, while "0", a missing key or non-numeric text gives null.
            return snapshot.State.TryGetValue("mtu", out var value)
                   && int.TryParse(value, out var mtu) && mtu > 0
                ? mtu
                : null;
        }
        catch (Exception ex) when (ex is Appliers.ApplierException or IOException or Win32Exception
                                       or InvalidOperationException)
        {
            // Only the listed exception types become null; any other exception propagates to the
            // caller of ReadMtu.
            return null;
        }
    }
}

/// <summary>Reads every optimizer setting's current value from the registry plus the adapter's MTU,
/// read-only; every failure becomes unreadable or not-set per value.</summary>
public sealed class WindowsSettingsReader : ISettingsReader
{
    /// <summary>
    /// Used only through GetDword, so reading never writes to the registry.
    /// </summary>
    private readonly Appliers.IWindowsRegistry _registry;
    /// <summary>
    /// Called once per Read, for the single MTU field in the catalog.
    /// </summary>
    private readonly IInterfaceMtuReader _mtuReader;

    public WindowsSettingsReader(Appliers.IWindowsRegistry registry, IInterfaceMtuReader mtuReader)
    {
        _registry = registry;
        _mtuReader = mtuReader;
    }

    public IReadOnlyDictionary<string, SettingReading> Read(string adapterName)
    {
        var values = new Dictionary<string, SettingReading>();
        // One read of the shared bitmask value, both window scaling and timestamps read its own bit.
        var tcpOpts = ReadDword(SettingsCatalog.Tcpip, SettingsCatalog.Tcp1323OptsName);
        // Every catalog id receives an entry, so Compare never takes its missing-entry path for
        // this reader's output unless an exception escapes.
        foreach (var field in SettingsCatalog.Fields)
        {
            // Registry sources in the catalog are built through SettingSource.Reg with a path and
            // value name, which the null-forgiving operators rely on. The discard arm handles the
            // Mtu kind: a readable MTU becomes its invariant digits, and a null becomes
            // Unreadable, not NotSet.
            values[field.Id] = field.Source.Kind switch
            {
                SettingSourceKind.Registry =>
                    ReadDword(field.Source.Path!, field.Source.ValueName!),
                SettingSourceKind.Tcp1323WindowScaling => Bit(tcpOpts, 0x1),
                SettingSourceKind.Tcp1323Timestamps => Bit(tcpOpts, 0x2),
                _ => _mtuReader.ReadMtu(adapterName) is { } mtu
                    ? new SettingReading.Value(mtu.ToString(CultureInfo.InvariantCulture))
                    : new SettingReading.Unreadable(),
            };
        }
        return values;
    }

    /// <summary>
    /// When Tcp1323Opts reads "3", mask 0x1 gives "1" and mask 0x2 gives "1"; a value of "1" gives
    /// "0" for timestamps. NotSet is passed through, so both rows show as Windows default. Anything
    /// that doesn't parse as uint becomes Unreadable.
    /// </summary>
    private static SettingReading Bit(SettingReading opts, uint mask) =>
        opts switch
        {
            SettingReading.Value value when uint.TryParse(value.Raw, out var n) =>
                new SettingReading.Value((n & mask) != 0 ? "1" : "0"),
            SettingReading.NotSet => opts,
            _ => new SettingReading.Unreadable(),
        };

    /// <summary>
    /// A null DWORD means the value isn't set and becomes NotSet. Only the listed access and I/O
    /// exceptions become Unreadable; any other exception propagates out of Read.
    /// </summary>
    private SettingReading ReadDword(string path, string name)
    {
        try
        {
            return _registry.GetDword(path, name) is { } value
                ? new SettingReading.Value(value.ToString(CultureInfo.InvariantCulture))
                : new SettingReading.NotSet();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            return new SettingReading.Unreadable();
        }
    }
}
