namespace RttyStation.Core.Ftx;

/// <summary>A band (Log/Bands' name) with its dial frequency in MHz for each protocol, null where none is published.</summary>
public sealed record FtxBand(string Band, double? Ft8, double? Ft4, double? Jt65, double? Q65, double? Msk144)
{
    /// <summary>The dial frequency for the protocol; null where the plan has none.</summary>
    public double? For(FtxProtocol protocol) => protocol switch
    {
        FtxProtocol.Ft8 => Ft8, FtxProtocol.Ft4 => Ft4, FtxProtocol.Jt65 => Jt65,
        FtxProtocol.Q65 => Q65, FtxProtocol.Msk144 => Msk144, _ => null,
    };
}

/// <summary>
/// The published FT8, FT4, JT65, Q65 and MSK144 dial frequencies (USB), lowest band first; where
/// the IARU regions differ (MSK144 on 6m and 2m), Region 1's.
/// </summary>
public static class FtxBandPlan
{
    public static IReadOnlyList<FtxBand> Bands { get; } = new FtxBand[]
    {
        new("160m", 1.840, null, 1.838, null, null), new("80m", 3.573, 3.575, 3.570, null, null),
        new("60m", 5.357, null, null, null, null), new("40m", 7.074, 7.0475, 7.076, null, null),
        new("30m", 10.136, 10.140, 10.138, null, null), new("20m", 14.074, 14.080, 14.076, null, null),
        new("17m", 18.100, 18.104, 18.102, null, null), new("15m", 21.074, 21.140, 21.076, null, null),
        new("12m", 24.915, 24.919, 24.917, null, null), new("10m", 28.074, 28.180, 28.076, null, null),
        new("6m", 50.313, 50.318, 50.310, 50.275, 50.380), new("2m", 144.174, 144.170, 144.120, 144.116, 144.360),
        new("70cm", null, null, 432.065, 432.065, 432.360),
    };

    /// <summary>The plan entry of a band name such as "20m", or null.</summary>
    public static FtxBand? Find(string? band) => Bands.FirstOrDefault(b => b.Band == band);
}
