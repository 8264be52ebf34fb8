namespace RttyStation.Core.Mfsk;

/// <summary> An MFSK mode. </summary>
/// <remarks>
/// MFSK16: 15.625 Baud, 16 tones spaced one baud apart, 250 Hz wide, rate 1/2 FEC (K=7 polynomials 
/// 109 & 79), interleaving (depth 10) and Varicode.
///
/// MFSK32: 31.25 Baud / 500 Hz wide. MFSK64: 62.5 Baud / 1000 Hz wide.
/// </remarks>
public sealed record MfskMode(string Name, double Baud)
{
    /// <summary>The standard modes.</summary>
    public static readonly MfskMode[] Standard =
    {
        new("MFSK16", 15.625),
        new("MFSK32", 31.25),
        new("MFSK64", 62.5),
    };

    public const int Tones = 16;
    public const int BitsPerSymbol = 4;
    public const int InterleaveDepth = 10;
    public const int Poly1 = 109, Poly2 = 79;

    public static MfskMode Default => Standard[0];

    /// <summary>Tone spacing.</summary>
    public double Spacing => Baud;

    /// <summary>Occupied bandwidth: tones times spacing.</summary>
    public double Bandwidth => Tones * Spacing;

    /// <summary>
    /// MFSK16 gives 1/15.625 = 64 ms per symbol.
    /// </summary>
    public double SymbolSeconds => 1.0 / Baud;

    /// <summary>Data rate after the rate 1/2 FEC.</summary>
    public double DataRate => Baud * BitsPerSymbol / 2; // type 1/2

    /// <summary>The absolute frequency of a tone around the given center frequency.</summary>
    public double ToneFrequency(double centerHz, int tone) => centerHz + (tone - (Tones / 2 - 0.5)) * Spacing;

    /// <summary>
    /// The name is trimmed and compared ignoring case; null or an unknown name returns null.
    /// </summary>
    public static MfskMode? Parse(string? name) =>
        Standard.FirstOrDefault(m => string.Equals(m.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    public override string ToString() => Name;

    // Gray code mapping between tone numbers and symbol weights.
    public static int ToneToWeight(int tone) => tone ^ (tone >> 1);
    /// <summary>
    /// Inverse of ToneToWeight for 4-bit values, using shifts of 1 and 2. Weight 3 gives tone 2,
    /// and ToneToWeight(2) = 3.
    /// </summary>
    public static int WeightToTone(int weight)
    {
        int t = weight;
        for (int s = 1; s < BitsPerSymbol; s <<= 1) t ^= t >> s;
        return t;
    }
}
