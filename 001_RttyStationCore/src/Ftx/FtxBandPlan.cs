namespace RttyStation.Core.Ftx;

/// <summary>A band (Log/Bands' name) with its FT8 and FT4 dial frequencies in MHz, null where none is published.</summary>
public sealed record FtxBand(string Band, double? Ft8, double? Ft4)
{
    /// <summary>The dial frequency for the protocol; null for a protocol this plan does not cover.</summary>
    public double? For(FtxProtocol protocol) =>
        protocol switch { FtxProtocol.Ft8 => Ft8, FtxProtocol.Ft4 => Ft4, _ => null };
}

/// <summary>The published FT8/FT4 dial frequencies (USB), lowest band first.</summary>
public static class FtxBandPlan
{
    public static IReadOnlyList<FtxBand> Bands { get; } = new FtxBand[]
    {
        new("160m", 1.840, null), new("80m", 3.573, 3.575), new("60m", 5.357, null),
        new("40m", 7.074, 7.0475), new("30m", 10.136, 10.140), new("20m", 14.074, 14.080),
        new("17m", 18.100, 18.104), new("15m", 21.074, 21.140), new("12m", 24.915, 24.919),
        new("10m", 28.074, 28.180), new("6m", 50.313, 50.318), new("2m", 144.174, 144.170),
    };

    /// <summary>The plan entry of a band name such as "20m", or null.</summary>
    public static FtxBand? Find(string? band) => Bands.FirstOrDefault(b => b.Band == band);
}
