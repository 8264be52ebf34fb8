using System;
using System.Linq;

namespace RttyStation.Core.Dominoex;

/// <summary>
/// A parameterised DominoEX submode. DominoEX is a multi-tone, incremental-frequency-keyed mode:
/// 18 tones, one on the air per symbol, where each symbol's tone is the previous one plus two plus
/// the Varicode nibble it carries, around the ring — so the same tone never repeats and the
/// mode survives selective fading that kills single-tone RTTY.
/// </summary>
/// <param name="Name">Submode name, e.g. "DominoEX 11".</param>
/// <param name="Baud">Symbols per second.</param>
/// <param name="SpacingFactor">Multiple of the baud rate that gives the tone spacing: 2 for the
/// slow submodes, 1 for the faster ones.</param>
public sealed record DominoexMode(string Name, double Baud, int SpacingFactor)
{
    /// <summary>Number of tones on the ring.</summary>
    public const int Tones = 18;

    /// <summary>The six standard submodes, slowest first.</summary>
    public static readonly DominoexMode[] Standard =
    [
        new("DominoEX 4", 3.90625, 2),
        new("DominoEX 5", 5.38330078125, 2),
        new("DominoEX 8", 7.8125, 2),
        new("DominoEX 11", 10.7666015625, 1),
        new("DominoEX 16", 15.625, 1),
        new("DominoEX 22", 21.533203125, 1),
    ];

    /// <summary>
    /// This is Standard[3], DominoEX 11.
    /// </summary>
    public static DominoexMode Default => Standard[3];

    /// <summary>Tone spacing in Hz.</summary>
    public double Spacing => Baud * SpacingFactor;

    /// <summary>Occupied bandwidth in Hz: the number of tones times the spacing.</summary>
    public double Bandwidth => Tones * Spacing;

    /// <summary>Duration of one symbol, in seconds.</summary>
    public double SymbolSeconds => 1.0 / Baud;

    /// <summary>Absolute frequency of the ring position <paramref name="tone"/> (0..17) about the
    /// carrier; the two tones either side of the carrier are tone 8 and 9.</summary>
    public double ToneFrequency(double centerHz, int tone) => centerHz + (tone - 8.5) * Spacing;

    /// <summary>Mode string logged alongside decoded text.</summary>
    public string LogName => "DOMINOEX";

    /// <summary>Resolves a submode by name, ignoring case; <c>null</c> when unknown.</summary>
    public static DominoexMode? Parse(string? name) =>
        Standard.FirstOrDefault(m => string.Equals(m.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    public override string ToString() => Name;

    /// <summary>Tone that follows <paramref name="previous"/> when sending <paramref name="nibble"/>.</summary>
    public static int NextTone(int previous, int nibble) => (previous + 2 + nibble) % Tones;

    /// <summary>Nibble carried by the step from <paramref name="previous"/> to <paramref name="tone"/>;
    /// -1 when the step carries no nibble.</summary>
    public static int Nibble(int previous, int tone)
    {
        // C# % keeps the sign of the dividend, so the sum is brought back into 0..17. For example,
        // previous 10 and tone 3 give -9, then 9, and NextTone(10, 9) is 3.
        int nibble = ((tone - previous - 2) % Tones + Tones) % Tones;
        // A step of 16 or 17 means the same tone again or the next tone up. Neither is a valid
        // step.
        if (nibble >= 16) return -1;
        return nibble;
    }
}
