namespace RttyStation.Core.Log;

/// <summary>Mapping of a frequency (MHz) to a band (e.g. 14.07 → "20m").
/// HF/VHF/UHF amateur bands.</summary>
public static class Bands
{
    // {start,end,label} in MHz (amateur bands, IARU Region 1/2)
    private static readonly (double, double, string)[] Table = new[]
    {
        (1.8, 2.0, "160m"),
        (3.5, 4.0, "80m"),
        (5.06, 5.45, "60m"),
        (7.0, 7.3, "40m"),
        (10.1, 10.15, "30m"),
        (14.0, 14.35, "20m"),
        (18.068, 18.168, "17m"),
        (21.0, 21.45, "15m"),
        (24.89, 24.99, "12m"),
        (28.0, 29.7, "10m"),
        (50.0, 54.0, "6m"),
        (144.0, 148.0, "2m"),
        (420.0, 450.0, "70cm"),
    };

    /// <summary>Returns the band label for a frequency in MHz, or null if it falls outside
    /// the known amateur bands.</summary>
    public static string? FromFrequency(double mhz)
    {
        // The first matching row wins, and both bounds are inclusive. So 14.35 gives "20m" and
        // 14.351 gives null.
        foreach (var (lo, hi, name) in Table)
            if (mhz >= lo && mhz <= hi) return name;
        return null;
    }
}
