namespace DaldaDor.Monitor;

/// <summary>
/// Sorts a Wi-Fi signal into a quality band and says what to do about a weak one.
/// </summary>
public static class WiFiSignalAdvice
{
    /// <summary>A reading must clear a band's edge by this much to leave the previous band.</summary>
    public const double HysteresisDb = 3;

    /// <summary>The lowest RSSI of each band, Excellent first.</summary>
    private static readonly (SignalQuality Quality, double MinDbm)[] Bands =
        [(SignalQuality.Excellent, -55), (SignalQuality.Good, -67), (SignalQuality.Fair, -75)];

    /// <summary>
    /// The band for an RSSI in dBm. With a previous band, a reading near its edge keeps it, so
    /// the quality does not flicker between two bands.
    /// </summary>
    public static SignalQuality Classify(double rssiDbm, SignalQuality? previous)
    {
        var quality = Band(rssiDbm);
        if (previous is not { } prev || quality == prev) return quality;
        // Falling below the previous band needs the margin under its edge; rising needs the
        // margin over the new band's edge.
        return quality < prev
            ? (rssiDbm > MinDbm(prev) - HysteresisDb ? prev : quality)
            : (rssiDbm < MinDbm(quality) + HysteresisDb ? prev : quality);
    }

    /// <summary>Windows' signal percentage to dBm: 0 % is -100 dBm and 100 % is -50 dBm.</summary>
    public static double RssiFromSignalPercent(int percent) => Math.Clamp(percent, 0, 100) / 2.0 - 100;

    public static string Advice(SignalQuality quality) => quality switch
    {
        SignalQuality.Weak => "The Wi-Fi signal is weak. Move closer to the router, or use a cable for steady speed.",
        SignalQuality.Fair => "The Wi-Fi signal is fair. Walls and distance may slow it down; moving closer to the router helps.",
        SignalQuality.Good => "The Wi-Fi signal is good.",
        _ => "The Wi-Fi signal is excellent.",
    };

    private static SignalQuality Band(double rssiDbm)
    {
        foreach (var (quality, min) in Bands)
            if (rssiDbm >= min) return quality;
        return SignalQuality.Weak;
    }

    private static double MinDbm(SignalQuality quality) =>
        quality == SignalQuality.Weak ? double.NegativeInfinity : Bands.First(b => b.Quality == quality).MinDbm;
}
