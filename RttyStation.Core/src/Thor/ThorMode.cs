using RttyStation.Core.Fec;
using RttyStation.Core.Mfsk;

namespace RttyStation.Core.Thor;

/// <summary>
/// THOR: MFSK incoerente a 18 toni con FEC convoluzionale a vincolo 7,
/// intercalazione diagonale e Varicode MFSK. Le velocità derivano da
/// campionamenti nominali di 8000 Hz (THOR 4/8/16) e 11025 Hz (THOR 5/11/22).
/// </summary>
public sealed record ThorMode(string Name, double Baud, int SpacingFactor)
{
    /// <summary>Numero di toni; la spaziatura è la velocità in baud per <see cref="SpacingFactor"/>.</summary>
    public const int Tones = 18;
    public const int BitsPerSymbol = 4;
    public const int InterleaveDepth = 10;
    /// <summary>Polinomi generatori del codice convoluzionale a vincolo 7.</summary>
    public const int Poly1 = 109, Poly2 = 79;

    /// <summary>
    /// Default depends on this order, since it takes index 3. For THOR 11, 11025 / 1024 ≈ 10.77
    /// baud with factor 1 gives 10.77 Hz spacing.
    /// </summary>
    public static readonly ThorMode[] Standard =
    {
        new("THOR 4", 3.90625, 2),
        new("THOR 5", 11025.0 / 2048, 2),
        new("THOR 8", 7.8125, 2),
        new("THOR 11", 11025.0 / 1024, 1),
        new("THOR 16", 15.625, 1),
        new("THOR 22", 11025.0 / 512, 1),
    };

    public static ThorMode Default => Standard[3]; // THOR 11

    public double Spacing => Baud * SpacingFactor;
    /// <summary>
    /// For THOR 11, 18 × 10.77 ≈ 193.8 Hz. Tones sit symmetrically: tone 0 is 8.5 spacings below
    /// the centre and tone 17 is 8.5 above.
    /// </summary>
    public double Bandwidth => Tones * Spacing;
    public double SymbolSeconds => 1 / Baud;

    /// <summary>Frequenza del tono k rispetto alla frequenza centrale.</summary>
    public double ToneFrequency(double centerHz, int tone) => centerHz + (tone - (Tones - 1) / 2.0) * Spacing;

    public string LogName => "THOR";

    /// <summary>
    /// Matching is case-insensitive and trimmed; a null or unknown name gives null.
    /// </summary>
    public static ThorMode? Parse(string? name)
        => Standard.FirstOrDefault(m => string.Equals(m.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    public override string ToString() => Name;
}
