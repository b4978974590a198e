using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using DaldaDor.Api;

namespace DaldaDor.Appliers;

// Quick optimizer API fields → catalog mechanisms. Pure: no process or registry access.
public static class QuickOptimizerApplyMapper
{
    /// <summary>
    /// Used both as the setting Id and as its Mechanism, so only one MTU setting can exist per
    /// profile.
    /// </summary>
    public const string MtuMechanismId = "windows.netipinterface";
    public const string AdapterTargetPlaceholder = "selected-adapter";
    private const string GlobalTarget = "global";

    /// <summary>
    /// Returns a copy with each skipped field set to null; the input record itself is not changed
    /// because the clearers use `with`.
    /// </summary>
    public static QuickOptimizerParameters RemoveSkippedFields(
        QuickOptimizerParameters parameters,
        IReadOnlyList<string> skippedFields)
    {
        // Unknown field names are ignored, and a repeated name just clears the same field again.
        foreach (var field in skippedFields)
        {
            if (FieldClearers.TryGetValue(field, out var clear))
                parameters = clear(parameters);
        }
        return parameters;
    }

    /// <summary>
    /// Output order is fixed: the global mechanisms in the order written here, then the MTU entry
    /// last.
    /// </summary>
    public static IReadOnlyList<ProfileSetting> ToProfileSettings(QuickOptimizerParameters parameters)
    {
        var settings = new List<ProfileSetting>();

        // windows.tcpparameters — the full field list.
        AddIfAnyPresent(settings, "windows.tcpparameters", new[]
        {
            ("ttl", parameters.Ttl?.ToString()),
            ("enablepmtuautodiscovery", BoolFlag(parameters.EnablePmtuAutoDiscovery)),
            ("enablepmtublackholedetect", BoolFlag(parameters.EnablePmtuBlackHoleDetect)),
            ("sackenabled", BoolFlag(parameters.SackEnabled)),
            ("maxduplicateacks", parameters.MaxDuplicateAcks?.ToString()),
            ("keepalivetimems", parameters.KeepAliveTimeMs?.ToString()),
            ("rwin", parameters.Rwin?.ToString()),
            ("defaulttosvalue", parameters.DefaultTosValue?.ToString()),
            ("disableusertossetting", BoolFlag(parameters.DisableUserTosSetting)),
        });
        AddIfAnyPresent(settings, "windows.tcp1323", new[]
        {
            ("tcp1323windowscaling", BoolFlag(parameters.Tcp1323WindowScaling)),
            ("tcp1323timestamps", BoolFlag(parameters.Tcp1323Timestamps)),
        });
        AddIfAnyPresent(settings, "windows.nameresolutionpriority", new[]
        {
            ("localpriority", parameters.LocalPriority?.ToString()),
            ("hostspriority", parameters.HostsPriority?.ToString()),
            ("dnspriority", parameters.DnsPriority?.ToString()),
            ("netbtpriority", parameters.NetbtPriority?.ToString()),
        });
        AddIfAnyPresent(settings, "windows.netbtparameters", new[]
        {
            ("sessionkeepalivems", parameters.SessionKeepAliveMs?.ToString()),
            ("bcastnamequerycount", parameters.BcastNameQueryCount?.ToString()),
            ("bcastquerytimeoutms", parameters.BcastQueryTimeoutMs?.ToString()),
            ("netbioscachetimeoutms", parameters.NetbiosCacheTimeoutMs?.ToString()),
        });
        // lan_browsing_enabled is intentionally NOT mapped.
        AddIfAnyPresent(settings, "windows.dnscacheparameters", new[]
        {
            ("maxnegativecachettl", parameters.MaxNegativeCacheTtl?.ToString()),
            ("negativesoacachetime", parameters.NegativeSoaCacheTime?.ToString()),
            ("netfailurecachetime", parameters.NetFailureCacheTime?.ToString()),
        });
        AddIfAnyPresent(settings, "windows.qos", new[]
        {
            ("nonbesteffortlimit", parameters.NonBestEffortLimit?.ToString()),
        });
        AddIfAnyPresent(settings, "windows.lanmanworkstation", new[]
        {
            ("lanrequestbuffersize", parameters.LanRequestBufferSize?.ToString()),
        });

        // windows.netipinterface MTU is the only parameterized mechanism and needs an adapter
        // target, which only the desktop app knows; the setting carries a placeholder target.
        if (parameters.Mtu is int mtu)
        {
            // Unlike the global mechanisms, this entry is marked as needing no reboot, and its
            // Target must be swapped for a real adapter before it is applied.
            settings.Add(new ProfileSetting
            {
                Id = MtuMechanismId,
                Mechanism = MtuMechanismId,
                Target = AdapterTargetPlaceholder,
                Params = new JsonObject { ["mtu"] = mtu.ToString() },
                RequiresElevation = true,
                RebootRequired = false,
            });
        }

        return settings;
    }

    /// <summary>
    /// Registry-style flags: true becomes "1", false becomes "0", and null stays null so the field
    /// is omitted.
    /// </summary>
    private static string? BoolFlag(bool? value) => value is null ? null : value.Value ? "1" : "0";

    private static void AddIfAnyPresent(
        List<ProfileSetting> settings,
        string mechanismId,
        IReadOnlyList<(string Key, string? Value)> pairs)
    {
        // Only non-null values reach the params object, so a cleared field is left untouched on
        // the system rather than being written as empty.
        var present = pairs.Where(p => p.Value is not null).ToArray();
        // A mechanism whose fields are all null produces no setting at all, not an empty one.
        if (present.Length == 0) return;
        var node = new JsonObject();
        foreach (var (key, value) in present)
            node[key] = value;
        // Every catalog mechanism here applies machine-wide, needs elevation and takes effect only
        // after a reboot.
        settings.Add(new ProfileSetting
        {
            Id = mechanismId,
            Mechanism = mechanismId,
            Target = GlobalTarget,
            Params = node,
            RequiresElevation = true,
            RebootRequired = true,
        });
    }

    /// <summary>
    /// Keys use the API's snake_case field names, while the params keys in ToProfileSettings are
    /// lowercase with no separators, e.g. "sack_enabled" here versus "sackenabled" there.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Func<QuickOptimizerParameters, QuickOptimizerParameters>> FieldClearers =
        new Dictionary<string, Func<QuickOptimizerParameters, QuickOptimizerParameters>>
        {
            ["rwin"] = p => p with { Rwin = null },
            ["sack_enabled"] = p => p with { SackEnabled = null },
            ["tcp1323_window_scaling"] = p => p with { Tcp1323WindowScaling = null },
            ["tcp1323_timestamps"] = p => p with { Tcp1323Timestamps = null },
            ["max_duplicate_acks"] = p => p with { MaxDuplicateAcks = null },
            ["local_priority"] = p => p with { LocalPriority = null },
            ["hosts_priority"] = p => p with { HostsPriority = null },
            ["dns_priority"] = p => p with { DnsPriority = null },
            ["netbt_priority"] = p => p with { NetbtPriority = null },
            ["default_tos_value"] = p => p with { DefaultTosValue = null },
            ["disable_user_tos_setting"] = p => p with { DisableUserTosSetting = null },
            ["non_best_effort_limit"] = p => p with { NonBestEffortLimit = null },
            ["max_negative_cache_ttl"] = p => p with { MaxNegativeCacheTtl = null },
            ["negative_soa_cache_time"] = p => p with { NegativeSoaCacheTime = null },
            ["net_failure_cache_time"] = p => p with { NetFailureCacheTime = null },
            ["bcast_name_query_count"] = p => p with { BcastNameQueryCount = null },
            ["bcast_query_timeout_ms"] = p => p with { BcastQueryTimeoutMs = null },
            ["netbios_cache_timeout_ms"] = p => p with { NetbiosCacheTimeoutMs = null },
            ["lan_browsing_enabled"] = p => p with { LanBrowsingEnabled = null },
            ["lan_request_buffer_size"] = p => p with { LanRequestBufferSize = null },
        };
}

// Pure rules for how a Quick Optimizer connect enforces MTU. Profiles stay the source of truth:
// every connect clears any MTU pin the optimizer left behind, then — when the server supplies a detection
// and the selected connection type matches what the server advises — re-pins it. VPN tunnel adapters never
// get pinned. Kept pure (no network, registry, or process access) and app-free so tests can call it directly.
public static class QuickOptimizerMtuPolicy
{
    /// <summary>
    /// Matched case-insensitively as a prefix, so "VPN_x" counts as a VPN type too.
    /// </summary>
    public const string VpnTypePrefix = "vpn_";

    /// <summary>
    /// Decides the detected MTU to enforce on a connect. Returns the detected MTU only when a server detection is
    /// present, no VPN is active, and the selected connection type matches what the server advises; otherwise
    /// null (clear any prior MTU override and leave the adapter on its automatic MTU). Pure so tests call it directly.
    /// </summary>
    public static int? DetectedMtuToSend(
        int? detectedMtu,
        string? selectedConnectionType,
        bool? selectedPppoe,
        string? suggestedConnectionType,
        bool? suggestedPppoe,
        bool vpnActive)
    {
        // Without a detection, an active VPN, or either connection type missing there is nothing
        // to match against, so null is returned and any earlier MTU pin is cleared, not kept.
        if (detectedMtu is null || vpnActive || suggestedConnectionType is null || selectedConnectionType is null)
            return null;
        // Connection types are compared ordinally, so "Cable" and "cable" do not match and the MTU
        // is not pinned.
        var typeMatches = string.Equals(selectedConnectionType, suggestedConnectionType, StringComparison.Ordinal);
        // A missing PPPoE flag counts as false on both sides, so null on one side and false on the
        // other still match; null against true does not.
        var pppoeMatches = (selectedPppoe ?? false) == (suggestedPppoe ?? false);
        return typeMatches && pppoeMatches ? detectedMtu : null;
    }

    /// <summary>
    /// True when the system is connected through a VPN tunnel: the server was not told the link's MTU,
    /// so it derived the connection type from the adapter itself, and that came back as a VPN type.
    /// </summary>
    public static bool IsVpnTunnelMtu(string? calculatedConnectionType, int? sentDetectedMtu) =>
        sentDetectedMtu is null &&
        calculatedConnectionType is not null &&
        calculatedConnectionType.StartsWith(VpnTypePrefix, StringComparison.OrdinalIgnoreCase);
}
