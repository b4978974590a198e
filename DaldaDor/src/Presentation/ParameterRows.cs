using System.Globalization;
using DaldaDor.Api;

namespace DaldaDor.Presentation;

/// <summary>One row of the review grid: a parameter name and its value.</summary>
public sealed record ParameterRow(string Label, string Value);

/// <summary>One titled group of rows in the review grid.</summary>
public sealed record ParameterGroup(string Title, IReadOnlyList<ParameterRow> Rows);

/// <summary>
/// Builds the rows of the review grid from a parameter set; every missing value shows as a dash
/// rather than dropping its row.
/// </summary>
public static class ParameterRows
{
    private const string Dash = "—";

    /// <summary>A whole-number value as text, or a dash when the parameter set did not carry it.</summary>
    public static string Text(int? value) => value?.ToString(CultureInfo.CurrentCulture) ?? Dash;

    /// <summary>A true/false value as Yes/No, or a dash when the parameter set did not carry it.</summary>
    public static string Text(bool? value) => value is null ? Dash : value == true ? "Yes" : "No";

    /// <summary>
    /// The network parameters, one titled group per family, always in the same order. Pure:
    /// the Quick Optimizer window decides when to show the grid and which parameter set it
    /// comes from.
    /// </summary>
    public static IReadOnlyList<ParameterGroup> Network(QuickOptimizerParameters? p)
    {
        // No parameter set yields an empty list, never null, so the grid can bind without its own
        // null check.
        if (p is null)
        {
            return [];
        }

        // The group order here is the order on screen; rows inside a group keep the order they are
        // passed in.
        return
        [
            Group("Maximum Transmission Unit (MTU)", ("MTU", Text(p.Mtu))),
            Group("Maximum Segment Size", ("MSS (MTU − 40)", Text(p.Mss))),
            Group("TCP Receive Window (RWIN)", ("Rwin", Text(p.Rwin))),
            Group("Time To Live (TTL)", ("Ttl", Text(p.Ttl))),
            Group(
                "Path MTU",
                ("Enable Auto Discovery", Text(p.EnablePmtuAutoDiscovery)),
                ("Enable Black Hole Detect", Text(p.EnablePmtuBlackHoleDetect))),
            Group(
                "TCP 1323 Options",
                ("TCP Window Scaling", Text(p.Tcp1323WindowScaling)),
                ("Timestamps", Text(p.Tcp1323Timestamps))),
            Group(
                "Acknowledgements",
                ("Enable Selective ACKs", Text(p.SackEnabled)),
                ("Max Duplicate ACKs", Text(p.MaxDuplicateAcks))),
            Group("Keep Alive Time (ms)", ("KeepAliveTime", Text(p.KeepAliveTimeMs))),
            Group("Session Keep Alive (ms)", ("SessionKeepAlive", Text(p.SessionKeepAliveMs))),
        ];
    }

    /// <summary>
    /// Further registry settings reported alongside the network parameters, shown in the same
    /// Parameter / Value grid with their own group titles.
    /// </summary>
    public static IReadOnlyList<ParameterGroup> Extra(QuickOptimizerParameters? p)
    {
        // Same empty-list rule as Network, so both grids clear together when there is no parameter
        // set.
        if (p is null)
        {
            return [];
        }

        return
        [
            Group(
                "Host Resolution Priority",
                ("LocalPriority", Text(p.LocalPriority)),
                ("HostsPriority", Text(p.HostsPriority)),
                ("DnsPriority", Text(p.DnsPriority)),
                ("NetbtPriority", Text(p.NetbtPriority))),
            Group(
                "Quality and Type of Service Settings",
                ("DefaultTOSValue", Text(p.DefaultTosValue)),
                ("DisableUserTOSSetting", Text(p.DisableUserTosSetting)),
                ("NonBestEffortLimit", Text(p.NonBestEffortLimit))),
            Group(
                "DNS Cache Parameters",
                ("MaxNegativeCacheTtl", Text(p.MaxNegativeCacheTtl)),
                ("NegativeSOACacheTime", Text(p.NegativeSoaCacheTime)),
                ("NetFailureCacheTime", Text(p.NetFailureCacheTime))),
            Group(
                "NetBIOS over TCP/IP Settings",
                ("BcastNameQueryCount", Text(p.BcastNameQueryCount)),
                ("BcastQueryTimeout (ms)", Text(p.BcastQueryTimeoutMs)),
                ("CacheTimeout (ms)", Text(p.NetbiosCacheTimeoutMs))),
            Group(
                "LAN Settings",
                ("Increase LAN Browsing Speed", Text(p.LanBrowsingEnabled)),
                ("LAN Request Buffer Size", Text(p.LanRequestBufferSize))),
        ];
    }

    /// <summary>
    /// Copies the tuples into a fresh list, so a returned group does not share storage with the
    /// params array.
    /// </summary>
    private static ParameterGroup Group(string title, params (string Label, string Value)[] rows)
        => new(title, rows.Select(r => new ParameterRow(r.Label, r.Value)).ToList());
}
