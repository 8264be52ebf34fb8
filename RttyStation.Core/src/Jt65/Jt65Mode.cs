namespace RttyStation.Core.Jt65;

/// <summary>JT65 timing and tone geometry: 126 symbols of 4096 samples at 11025 S/s; the
/// submodes A, B and C multiply the 11025/4096 Hz tone spacing by 1, 2 and 4.</summary>
public static class Jt65Mode
{
    /// <summary>Seconds from the first to the end of the last of the 126 symbols, about 46.8 s.</summary>
    public const double Duration = 126 * 4096 / 11025.0;

    public static readonly string[] SubmodeNames = { "A", "B", "C" };

    /// <summary>Hz between adjacent tones: 2.69, 5.38 or 10.77.</summary>
    public static double ToneSpacing(int submode) => 11025 / 4096.0 * (1 << Math.Clamp(submode, 0, 2));

    /// <summary>Width from the sync tone to the top of the highest data tone (65 spacings plus one
    /// tone), e.g. 177.6 Hz for JT65A.</summary>
    public static double Bandwidth(int submode) => 66 * ToneSpacing(submode);

    /// <summary>"JT65A", "JT65B" or "JT65C".</summary>
    public static string Name(int submode) => "JT65" + SubmodeNames[Math.Clamp(submode, 0, 2)];
}
