using System.Text.Json.Nodes;
using DaldaDor.Api;
using DaldaDor.Signing;

namespace DaldaDor.Appliers;

/// <summary>
/// Turns the Agent's request into the settings to apply. The request's document is verified first,
/// over the exact bytes the API signed and with a key baked into this build; a document that fails
/// throws <see cref="SignatureVerificationException"/> before any setting is planned.
/// </summary>
public static class ElevatedApplyPlanner
{
    /// <summary>The settings the signed document asks for, and the fields the server left out.</summary>
    public sealed record Plan(IReadOnlyList<ProfileSetting> Settings, IReadOnlyList<string> SkippedFields);

    public static Plan FromRequest(ElevatedApplyRequest request)
    {
        var payload = SignedEnvelope.VerifyAndDecode<SignedQuickOptimizerPayload>(
            request.Encoded, TrustedSigningKeys.Resolve(request.KeyId));
        // Mapped the same way the app mapped it, so both sides agree on the setting ids.
        var settings = QuickOptimizerApplyMapper.ToProfileSettings(
            QuickOptimizerApplyMapper.RemoveSkippedFields(payload.Parameters, payload.SkippedFields));
        return new Plan(settings, payload.SkippedFields);
    }

    /// <summary>
    /// Drops the settings of the mechanisms the app asked to skip, and with a VPN active the MTU too;
    /// VpnMtuSkipped says an MTU that would otherwise have been applied was left alone.
    /// </summary>
    public static (IReadOnlyList<ProfileSetting> Settings, bool VpnMtuSkipped) Filter(
        IReadOnlyList<ProfileSetting> settings, IReadOnlyList<string>? skipMechanismIds, bool vpnActive)
    {
        var kept = settings.Where(s => skipMechanismIds?.Contains(s.Mechanism) != true).ToList();
        var mtu = kept.Any(s => s.Mechanism == QuickOptimizerApplyMapper.MtuMechanismId);
        return vpnActive
            ? (kept.Where(s => s.Mechanism != QuickOptimizerApplyMapper.MtuMechanismId).ToList(), mtu)
            : (kept, false);
    }
}

/// <summary>A setting's JSON params as the plain strings the mechanisms read.</summary>
public static class ProfileSettingParams
{
    /// <summary>A JSON string is taken as it is, any other value as its JSON text; nulls are left out.</summary>
    public static IReadOnlyDictionary<string, string> ToStringDictionary(JsonObject? parameters)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, node) in parameters ?? new JsonObject())
        {
            if (node is null) continue;
            result[key] = node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node.ToJsonString();
        }
        return result;
    }
}
