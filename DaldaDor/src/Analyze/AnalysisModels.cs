using DaldaDor.Api;
using DaldaDor.Monitor;

namespace DaldaDor.Analyze;

/// <summary>
/// The analysis output: a headline, the parameter-by-parameter comparison (Settings) and the
/// rows describing the link itself (Connection).
/// </summary>
public sealed record AnalysisResult(
    AnalysisHeadlineText Headline,
    IReadOnlyList<AnalysisItem> Settings,
    IReadOnlyList<AnalysisItem> Connection);

/// <summary>Shared row logic for both cards: the state colour and the "Now / Recommended" text.</summary>
public static class AnalysisRows
{
    /// <summary>A row's left-edge colour, shared by both cards.</summary>
    public static AnalysisColour Colour(this AnalysisState state) => state switch
    {
        AnalysisState.WorthALook or AnalysisState.Different => AnalysisColour.Amber,
        AnalysisState.Matches => AnalysisColour.Green,
        _ => AnalysisColour.Grey,
    };

    /// <summary>
    /// No current value means no text. A current value without a recommendation shows only "Now".
    /// </summary>
    public static string? ValuesText(AnalysisItem item) =>
        item.Now == null ? null
        : item.Recommended == null ? $"Now: {item.Now}."
        : $"Now: {item.Now}. Recommended: {item.Recommended}.";
}

/// <summary>
/// The per-connection inputs that change what counts as "matches".
/// </summary>
public sealed record OptimizerSelection(
    string? ConnectionType,
    int? Mode,
    bool? Pppoe,
    int? DetectedPathMtu);

/// <summary>Gets the quick-optimizer options and calculation from the API.</summary>
public sealed class ApiQuickParametersSource(ApiClient api) : IQuickParametersSource
{
    public Task<SignedQuickOptimizerDocument> CalculateAsync(
        QuickOptimizerRequest request, CancellationToken cancellationToken) =>
        api.CalculateQuickOptimizerAsync(request, cancellationToken);

    public Task<QuickOptimizerOptions> GetOptionsAsync(
        int? detectedMtu, CancellationToken cancellationToken) =>
        api.GetQuickOptimizerOptionsAsync(detectedMtu, cancellationToken);
}

/// <summary>Adapts the existing path-MTU probe to the analysis's gateway.</summary>
public sealed class MtuPathProbe(Measurement.MtuProbe probe) : IPathMtuProbe
{
    public async Task<int?> ProbeAsync(CancellationToken cancellationToken)
    {
        try
        {
            var result = await probe.ProbeAsync("1.1.1.1", 28, 1472, cancellationToken)
                .ConfigureAwait(false);
            // An unavailable probe yields null, so the connection card shows a "Couldn't check"
            // row instead of a number.
            return result.Available ? result.PathMtu : null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }
    }
}

/// <summary>
/// The connection rows: link type, Wi-Fi signal and band, path MTU and battery saver.
/// </summary>
public static class NetworkChecks
{
    public static IReadOnlyList<AnalysisItem> Make(
        PrimaryLink? primary, WifiDetails? wifi, int? pathMtu, bool lowPower)
    {
        var items = new List<AnalysisItem>();
        var kind = primary?.Kind ?? PrimaryLinkKind.None;
        switch (kind)
        {
            case PrimaryLinkKind.WiFi:
                items.Add(new("link", "Connection", AnalysisState.Info, "Wi-Fi"));
                break;
            case PrimaryLinkKind.Wired:
            {
                // Wired is only reached from a non-null primary, so the null-forgiving access is
                // sound here.
                var detail = string.IsNullOrWhiteSpace(primary!.AdapterName)
                    ? "Ethernet" : $"Ethernet ({primary.AdapterName})";
                if (wifi != null)
                {
                    // Notes the second adapter because its signal row is suppressed while Ethernet
                    // is primary.
                    detail += ". Wi-Fi also connected.";
                }
                items.Add(new("link", "Connection", AnalysisState.Info, detail));
                break;
            }
            case PrimaryLinkKind.Other:
                items.Add(new("link", "Connection", AnalysisState.Info, "Other (VPN or tunnel)"));
                break;
            // A null primary or an unlisted kind lands here and shows as unreadable.
            default:
                items.Add(new("link", "Connection", AnalysisState.CantRead,
                    "Couldn't check: no active connection found."));
                break;
        }

        // Signal quality is only reported when the wired link isn't the primary one, so a
        // dormant Wi-Fi adapter doesn't get a quality row while Ethernet carries the traffic.
        if (wifi != null && kind != PrimaryLinkKind.Wired)
        {
            AddWifi(items, wifi);
        }
        if (pathMtu is int mtu)
        {
            items.Add(new("path_mtu", "Path MTU", AnalysisState.Info,
                $"Largest packet that passes unbroken: {mtu} bytes."));
        }
        else
        {
            items.Add(new("path_mtu", "Path MTU", AnalysisState.CantRead,
                "Couldn't check the largest packet size right now."));
        }
        // The power row appears only when battery saver is on. Its absence means nothing to
        // report.
        if (lowPower)
        {
            items.Add(new("power", "Power", AnalysisState.Info,
                "Battery saver is on. Windows may slow background network activity."));
        }
        return items;
    }

    private static void AddWifi(List<AnalysisItem> items, WifiDetails wifi)
    {
        // A measured RSSI wins. Otherwise a signal percentage is converted to dBm, so either
        // reading can drive the classification.
        double? dbm = wifi.RssiDbm ?? (wifi.SignalPercent is int p
            ? WiFiSignalAdvice.RssiFromSignalPercent(p) : null);
        if (dbm is double value)
        {
            var quality = WiFiSignalAdvice.Classify(value, null);
            // Good or better is plain info. Anything weaker is amber and carries the advice text
            // for that quality level.
            items.Add(quality >= SignalQuality.Good
                ? new AnalysisItem("wifi_signal", "Wi-Fi signal", AnalysisState.Info, "Signal is good.")
                : new AnalysisItem("wifi_signal", "Wi-Fi signal", AnalysisState.WorthALook,
                    WiFiSignalAdvice.Advice(quality)));
        }
        else
        {
            items.Add(new("wifi_signal", "Wi-Fi signal", AnalysisState.CantRead,
                "Couldn't read the Wi-Fi signal."));
        }

        var bits = new List<string>();
        if (!string.IsNullOrWhiteSpace(wifi.Band))
        {
            bits.Add(wifi.Band.Trim());
        }
        if (wifi.Channel is int channel)
        {
            bits.Add($"channel {channel}");
        }
        // With neither a band nor a channel, no band row is added at all rather than an empty one.
        if (bits.Count > 0)
        {
            var text = string.Join(", ", bits) + ".";
            // The band is trimmed before the prefix test, so a value like " 2.4 GHz" still gets
            // the 5 GHz hint. A missing band never matches.
            if (wifi.Band?.Trim().StartsWith("2.4", StringComparison.Ordinal) == true)
            {
                text += " If your router also offers 5 GHz and you're close to it, 5 GHz is usually faster.";
            }
            items.Add(new AnalysisItem("wifi_band", "Wi-Fi band", AnalysisState.Info, text));
        }
    }
}
