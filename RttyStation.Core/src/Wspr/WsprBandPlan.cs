namespace RttyStation.Core.Wspr;

/// <summary>The published WSPR dial frequencies (USB), by the band names of <see cref="Log.Bands"/>.
/// The WSPR sub-band is the 1400–1600 Hz audio range above the dial.</summary>
public static class WsprBandPlan
{
    public static IReadOnlyList<(string Band, double MHz)> Bands { get; } =
    [
        ("160m", 1.8366), ("80m", 3.5686), ("60m", 5.2872), ("40m", 7.0386), ("30m", 10.1387),
        ("20m", 14.0956), ("17m", 18.1046), ("15m", 21.0946), ("12m", 24.9246), ("10m", 28.1246),
        ("6m", 50.2930), ("2m", 144.4890),
    ];

    /// <summary>The WSPR dial frequency in MHz of a band such as "20m", or null when the plan has none.</summary>
    public static double? Find(string? band)
    {
        foreach (var (b, mhz) in Bands)
            if (string.Equals(b, band, StringComparison.OrdinalIgnoreCase)) return mhz;
        return null;
    }
}
