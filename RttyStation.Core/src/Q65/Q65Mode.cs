namespace RttyStation.Core.Q65;

/// <summary>Q65 timing and tone geometry. All modes run at
/// 12000 S/s; the tone spacing is (FSample/Nsps) * 2^submode.</summary>
public static class Q65Mode
{
    public const int SampleRate = 12000;

    /// <summary>Samples per channel symbol for the T/R period in seconds.</summary>
    public static int Nsps(int period) => period switch
    {
        15 => 1800,
        30 => 3600,
        60 => 7200,
        120 => 16000,
        300 => 41472,
        _ => throw new ArgumentOutOfRangeException(nameof(period)),
    };

    /// <summary>
    /// Example: T/R 60 gives 12000 / 7200 = 1.667 baud.
    /// </summary>
    public static double Baud(int period) => (double)SampleRate / Nsps(period);

    /// <summary>Distance between adjacent data tones in Hz for A–E.</summary>
    public static double ToneSpacing(int period, int submode) => Baud(period) * (1 << submode);

    /// <summary>Nominal offset of the first symbol: 1 s for T/R 60 and
    /// longer, 0.5 s for the faster modes.</summary>
    public static double StartOffset(int period) => period >= 60 ? 1.0 : 0.5;

    /// <summary>
    /// Example: T/R 60 gives 85 * 7200 / 12000 = 51 s.
    /// </summary>
    public static double Duration(int period) => (double)Q65Code.ChannelSymbols * Nsps(period) / SampleRate;

    /// <summary>
    /// 65 tones (sync plus 64 data); 15A spans 65 * 6.667 = 433 Hz.
    /// </summary>
    public static double Bandwidth(int period, int submode) => Q65Code.N * ToneSpacing(period, submode);

    public static readonly int[] Periods = { 15, 30, 60, 120, 300 };
    public static readonly string[] SubmodeNames = { "A", "B", "C", "D", "E" };

    /// <summary>
    /// submode outside 0..4 throws on the name lookup.
    /// </summary>
    public static string Name(int period, int submode) => $"Q65-{period}{SubmodeNames[submode]}";
}
