namespace RttyStation.Core.Olivia;

/// <summary>
/// One of the Olivia or Contestia modes: the number of tones and the bandwidth they are
/// spread over.
/// </summary>
public sealed record OliviaMode(bool Contestia, int Tones, int Bandwidth)
{
    /// <summary>The 16 standard modes, default (Olivia 8/250) first.</summary>
    public static readonly OliviaMode[] Standard =
    {
        new(false, 8, 250), new(false, 8, 500), new(false, 16, 500), new(false, 32, 1000),
        new(false, 4, 125), new(false, 4, 250), new(false, 16, 1000), new(false, 64, 2000),

        new(true, 8, 250), new(true, 8, 500), new(true, 16, 500), new(true, 32, 1000),
        new(true, 4, 125), new(true, 4, 250), new(true, 16, 1000), new(true, 64, 2000),
    };

    public static OliviaMode Default => Standard[0];

    /// <summary>The base-2 logarithm of <see cref="Tones"/>, i.e. the bits carried per symbol.</summary>
    public int BitsPerSymbol => (int)Math.Round(Math.Log2(Tones));

    /// <summary>The symbols per block: 64 wide for Olivia, 32 for Contestia.</summary>
    public int SymbolsPerBlock => Contestia ? 32 : 64;

    /// <summary>The tone spacing.</summary>
    public double Spacing => (double)Bandwidth / Tones;

    /// <summary>The duration of one symbol.</summary>
    public double SymbolSeconds => 1.0 / Spacing;

    /// <summary>The duration of one complete block.</summary>
    public double BlockSeconds => SymbolsPerBlock * SymbolSeconds;

    /// <summary>The throughput of the mode, in characters per second.</summary>
    public double CharsPerSecond => BitsPerSymbol / BlockSeconds;

    /// <summary>
    /// The bit pattern the symbol scrambler is drawn from.
    /// </summary>
    internal ulong ScrambleCode => Contestia
        ? 0xEDB88320UL
        : 0xE257E6D0291574ECUL;

    /// <summary>How many steps along the scrambler pattern each following character is shifted.</summary>
    internal int ScrambleStep => Contestia ? 5 : 13;

    /// <summary>The FFT bin width: two bins per tone.</summary>
    internal double BinHz => Spacing / 2;

    /// <summary>
    /// Parse accepts both this form and LogName, since its name match ignores case.
    /// </summary>
    public string Name => $"{(Contestia ? "Contestia" : "Olivia")} {Tones}/{Bandwidth}";

    public override string ToString() => Name;

    /// <summary>The frequency of one of the tones, given the center of the signal.</summary>
    public double ToneFrequency(double centerHz, int k)
    {
        // Tones sit on odd multiples of BinHz, two bins apart. Example, Olivia 8/250 centred at
        // 1500 Hz: BinHz 15.625, flow 117.1875, floor(88.5) + 1 = 89, so tone 0 is 1390.625 Hz and
        // tone 7 is 1609.375 Hz.
        double flow = Bandwidth * (1.0 - 0.5 / Tones) / 2;
        return (Math.Floor((centerHz - flow) / BinHz) + 1 + 2 * k) * BinHz;
    }

    /// <summary>The display and log name ("OLIVIA 8/250").</summary>
    public string LogName => Contestia ? $"CONTESTIA {Tones}/{Bandwidth}" : $"OLIVIA {Tones}/{Bandwidth}";

    /// <summary>Parses a mode name such as "Olivia 8/250" or "Contestia 32/1000".</summary>
    public static OliviaMode? Parse(string? text)
    {
        // Null or blank text, and text that does not split into exactly two words, gives null
        // rather than throwing.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parts = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2) return null;

        // Any first word beginning with CONTEST, in any case, selects Contestia.
        bool con = parts[0].StartsWith("CONTEST", StringComparison.OrdinalIgnoreCase);
        if (!con && !parts[0].Equals("Olivia", StringComparison.OrdinalIgnoreCase)) return null;

        var nums = parts[1].Split('/');
        if (nums.Length != 2 || !int.TryParse(nums[0], out int tones) || !int.TryParse(nums[1], out int bw)) return null;
        // Tones must be a power of two from 2 to 256, so BitsPerSymbol is an exact integer from 1
        // to 8.
        if (tones is < 2 or > 256 || (tones & (tones - 1)) != 0) return null;
        // Pairs outside Standard are accepted as long as each value passes on its own.
        if (bw is not (125 or 250 or 500 or 1000 or 2000)) return null;

        return new OliviaMode(con, tones, bw);
    }
}
