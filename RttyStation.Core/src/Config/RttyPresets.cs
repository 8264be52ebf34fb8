namespace RttyStation.Core.Config;

/// <summary>
/// Le emissioni RTTY predefinite:
/// <list type="bullet">
/// <item><b>amatoriale</b> 45,45, 50 e 75 Bd / shift 170 Hz,</item>
/// <item><b>DWD</b> 50 Bd / shift 450 Hz,</item>
/// <item><b>utility</b> 50 e 75 Bd / shift 850 Hz,</item>
/// <item><b>NAVTEX</b> 100 Bd / shift 170 Hz.</item>
/// </list>
/// </summary>
public static class RttyPresets
{
    /// <summary>
    /// Enum declaration order. Match returns the first hit in this order.
    /// </summary>
    public static readonly RttyType[] All = Enum.GetValues<RttyType>();

    /// <summary>Baud e shift di ciascuna emissione; <c>null</c> se l'emissione è "libera".</summary>
    public static (double baud, double shift)? Parameters(RttyType type) => type switch
    {
        RttyType.Amateur45 => (45.45, 170),
        RttyType.Amateur50 => (50.0, 170),
        RttyType.Amateur75 => (75.0, 170),
        RttyType.Dwd50     => (50.0, 450),
        RttyType.Utility50_850 => (50.0, 850),
        RttyType.Utility75_850 => (75.0, 850),
        RttyType.Navtex        => (100.0, 170),
        _ => null
    };

    /// <summary>Trasmissione TX praticabile.</summary>
    public static bool CanTransmit(RttyType type) => type is
        RttyType.Amateur45 or RttyType.Amateur50 or RttyType.Amateur75;

    /// <summary>SITOR/NAVTEX ha framing proprio e non passa dallo stesso decoder.</summary>
    public static bool IsSitor(RttyType type) => type == RttyType.Navtex;

    /// <summary>Unshift-on-space is a Baudot decoder option: every type but SITOR can use it.</summary>
    public static bool AllowsUnshiftOnSpace(RttyType type) => !IsSitor(type);

    public static string ShortName(RttyType type) => type switch
    {
        RttyType.Dwd50 => "DWD",
        RttyType.Navtex => "NAVTEX",
        RttyType.Utility50_850 or RttyType.Utility75_850 => "RTTY (UT)",
        RttyType.Custom => "RTTY*",
        _ => "RTTY"
    };

    /// <summary>L'emissione corrispondente a questi parametri, se ce n'è una.</summary>
    public static RttyType Match(double baud, double shift, RttyType current)
    {
        // Prima quella corrente: se più emissioni coincidono, resta quella scelta.
        var cur = Parameters(current);
        // The tolerances are 0.01 Bd and 0.5 Hz, so 45.4545 Bd at 170 Hz matches Amateur45.
        if (cur is { } c && Math.Abs(c.baud - baud) < 0.01 && Math.Abs(c.shift - shift) < 0.5)
            return current;

        foreach (var type in All)
        {
            // Custom has no parameters, so this loop never returns it.
            if (Parameters(type) is { } p && Math.Abs(p.baud - baud) < 0.01 && Math.Abs(p.shift - shift) < 0.5)
                return type;
        }
        // No preset lies within tolerance, so the parameters count as free.
        return RttyType.Custom;
    }
}
