using DaldaDor.Appliers;

namespace DaldaDor.Presentation;

/// <summary>
/// Which connection the Optimizer's picker starts on, and whether it came from this
/// machine's own adapter.
/// </summary>
public sealed record ConnectionChoice(string Type, bool Pppoe, bool FromAdapter);

/// <summary>
/// Pure rules, unit-tested without any UI or network I/O.
/// </summary>
/// <remarks>
/// Mapping: this computer's active connection first (if the current plan allows
/// that type), else the type the activated license already uses (if allowed), else
/// Direct Ethernet, else any non-VPN type. The MTU measurement fills PPPoE except
/// on the license's route, where PPPoE keeps the license's stored value, and for a
/// cellular connection.
/// </remarks>
public static class ConnectionChoiceRules
{
    /// <summary>
    /// MTU of a PPPoE link; a measured MTU of exactly this marks the connection as PPPoE.
    /// </summary>
    public const int PppoeMtu = 1492;

    /// <summary>
    /// Returns null only when nothing is offered except vpn_ types or nothing at all.
    /// </summary>
    public static ConnectionChoice? Decide(
        ConnectionKind kind,
        int? measuredMtu,
        IReadOnlyCollection<string> offered,
        string? serverType,
        bool? serverPppoe)
    {
        string? fromMachine = kind switch
        {
            ConnectionKind.WiFi => "wifi",
            ConnectionKind.Ethernet => "direct_ethernet",
            // Cellular prefers the first spelling of the cellular type where the plan
            // offers it and falls back to the second.
            ConnectionKind.Cellular => offered.Contains("cellular_lte5g")
                ? "cellular_lte5g"
                : "cellular_lte_5g",
            _ => null,
        };

        // The machine's own type is used only when the plan offers it; otherwise the license's
        // type is tried next.
        if (fromMachine is not null && offered.Contains(fromMachine))
        {
            // Cellular is never marked PPPoE; otherwise an MTU of exactly 1492 marks PPPoE and a
            // missing measurement does not.
            return new ConnectionChoice(fromMachine, kind != ConnectionKind.Cellular && measuredMtu == PppoeMtu, FromAdapter: true);
        }

        // A VPN type stored on the license is never restored as the starting choice.
        if (serverType is not null && offered.Contains(serverType) && !IsVpn(serverType))
        {
            // The license's route keeps its stored PPPoE flag and ignores the measured MTU; an
            // unknown flag reads as false.
            return new ConnectionChoice(serverType, serverPppoe ?? false, FromAdapter: false);
        }

        // The fallback picks the first offered non-VPN type in the collection's own enumeration
        // order.
        string? type = offered.Contains("direct_ethernet")
            ? "direct_ethernet"
            : offered.FirstOrDefault(value => !IsVpn(value));

        return type is null ? null : new ConnectionChoice(type, kind != ConnectionKind.Cellular && measuredMtu == PppoeMtu, FromAdapter: false);
    }

    /// <summary>
    /// An automatic suggestion may fill an empty selection, or replace the
    /// connection it suggested before (same type and same PPPoE flag), but never a
    /// manual pick.
    /// </summary>
    public static bool MayReplaceSelection(string? selectedType, bool? selectedPppoe, ConnectionChoice? lastAutomatic) =>
        selectedType is null || lastAutomatic is not null &&
        selectedType == lastAutomatic.Type &&
        (selectedPppoe ?? false) == lastAutomatic.Pppoe;

    /// <summary>
    /// Ordinal, so only the lowercase "vpn_" prefix counts.
    /// </summary>
    static bool IsVpn(string value) => value.StartsWith("vpn_", StringComparison.Ordinal);
}
