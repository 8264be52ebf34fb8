using System.Numerics;

namespace RttyStation.Core.Wspr;

/// <summary>
/// WSPR channel coding: 50-bit source coding of a type 1 message, the K=32 rate-1/2
/// convolutional code, bit-reversal interleaving, the 162-bit sync vector and 4-FSK synthesis.
/// </summary>
public static partial class WsprCodec
{
    /// <summary>Channel symbols in one transmission.</summary>
    public const int SymbolCount = 162;

    /// <summary>Tone spacing and keying rate, 12000/8192 Hz (about 1.4648).</summary>
    public const double ToneSpacingHz = 12000.0 / 8192.0;

    /// <summary>Bits fed to the convolutional coder: 50 message bits and 31 zero tail bits.</summary>
    internal const int CodedBits = 81;

    internal const uint Poly1 = 0xF2D05351, Poly2 = 0xE4613C47;

    /// <summary>The sync vector: each channel symbol is Sync[i] + 2 × data bit.</summary>
    internal static readonly byte[] Sync =
        "110000001000111000100101111000000010010100000010110011010001101000011010101010010010110001101010001000001001001110110011010001110000010100110000000110101100011000"
            .Select(c => (byte)(c - '0')).ToArray();

    /// <summary>Interleaving: coder output bit p is sent as channel symbol Order[p]
    /// (the 8-bit bit-reversed counts below 162, in order).</summary>
    internal static readonly int[] Order = Enumerable.Range(0, 256)
        .Select(i => Enumerable.Range(0, 8).Sum(b => ((i >> b) & 1) << (7 - b)))
        .Where(j => j < SymbolCount).ToArray();

    /// <summary>The 162 channel symbols (0–3) of a message.</summary>
    /// <exception cref="ArgumentException">The callsign, locator or power cannot be sent as a standard message.</exception>
    public static byte[] Encode(WsprMessage message)
    {
        long n = PackCall(message.Callsign);
        string loc = message.Locator ?? "";
        if (loc.Length != 4 || loc[0] is < 'A' or > 'R' || loc[1] is < 'A' or > 'R' || !char.IsAsciiDigit(loc[2]) || !char.IsAsciiDigit(loc[3]))
            throw new ArgumentException($"Locator '{loc}' is not a 4-character grid such as JO21.");
        if (!IsValidPower(message.PowerDbm))
            throw new ArgumentException($"Power {message.PowerDbm} dBm is not 0–60 ending in 0, 3 or 7.");
        long m = ((179 - 10 * (loc[0] - 'A') - (loc[2] - '0')) * 180 + 10 * (loc[1] - 'A') + (loc[3] - '0')) * 128L
                 + message.PowerDbm + 64;

        var coded = new byte[SymbolCount];
        uint reg = 0;
        for (int d = 0; d < CodedBits; d++)
        {
            uint bit = d < 28 ? (uint)(n >> (27 - d)) & 1 : d < 50 ? (uint)(m >> (49 - d)) & 1 : 0;
            reg = (reg << 1) | bit;
            coded[Order[2 * d]] = (byte)BitOperations.PopCount(reg & Poly1);
            coded[Order[2 * d + 1]] = (byte)BitOperations.PopCount(reg & Poly2);
        }
        var symbols = new byte[SymbolCount];
        for (int i = 0; i < SymbolCount; i++) symbols[i] = (byte)(Sync[i] + 2 * (coded[i] & 1));
        return symbols;
    }

    /// <summary>Continuous-phase 4-FSK audio of the symbols, unit amplitude; <paramref name="audioHz"/>
    /// is the centre of the four tones (tone k sits at audioHz + (k − 1.5) × 1.4648 Hz).</summary>
    public static float[] Synthesize(IReadOnlyList<byte> symbols, double audioHz, int sampleRate)
    {
        double samplesPerSymbol = sampleRate / ToneSpacingHz;
        var audio = new float[(int)Math.Round(symbols.Count * samplesPerSymbol)];
        double phase = 0;
        for (int i = 0; i < audio.Length; i++)
        {
            int s = Math.Min((int)(i / samplesPerSymbol), symbols.Count - 1);
            audio[i] = (float)Math.Sin(phase);
            phase += 2 * Math.PI * (audioHz + (symbols[s] - 1.5) * ToneSpacingHz) / sampleRate;
            if (phase > 2 * Math.PI) phase -= 2 * Math.PI;
        }
        return audio;
    }

    /// <summary>28-bit callsign code; the call is aligned so that its third character is its digit.</summary>
    private static long PackCall(string? call)
    {
        call ??= "";
        string c = call.Length > 2 && char.IsAsciiDigit(call[2]) ? call
                 : call.Length > 1 && char.IsAsciiDigit(call[1]) ? " " + call : "";
        if (c.Length is < 3 or > 6 || !call.All(ch => ch is >= 'A' and <= 'Z' || char.IsAsciiDigit(ch))
            || c.Skip(3).Any(char.IsAsciiDigit))
            throw new ArgumentException($"Callsign '{call}' cannot be sent in a standard WSPR message.");
        c = c.PadRight(6);
        long n = CharCode(c[0]);
        n = n * 36 + CharCode(c[1]);
        n = n * 10 + CharCode(c[2]);
        for (int i = 3; i < 6; i++) n = n * 27 + CharCode(c[i]) - 10;
        return n;
    }

    /// <summary>0–9 for digits, 10–35 for letters, 36 for a space.</summary>
    private static int CharCode(char ch) => ch == ' ' ? 36 : char.IsAsciiDigit(ch) ? ch - '0' : ch - 'A' + 10;

    /// <summary>Reads the 50 message bits back into a message, or null when they hold no
    /// standard message (callsign out of range, locator past RR99, power not allowed).</summary>
    internal static WsprMessage? Unpack(ReadOnlySpan<byte> bits)
    {
        long n = 0, m = 0;
        for (int i = 0; i < 28; i++) n = (n << 1) | bits[i];
        for (int i = 28; i < 50; i++) m = (m << 1) | bits[i];
        const string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ ";
        var call = new char[6];
        for (int i = 5; i >= 3; i--) { call[i] = alphabet[(int)(n % 27) + 10]; n /= 27; }
        call[2] = alphabet[(int)(n % 10)]; n /= 10;
        call[1] = alphabet[(int)(n % 36)]; n /= 36;
        if (n > 36) return null;
        call[0] = alphabet[(int)n];
        int power = (int)(m % 128) - 64;
        long grid = m / 128;
        if (grid >= 180 * 180 || !IsValidPower(power)) return null;
        int lon = 179 - (int)(grid / 180), lat = (int)(grid % 180);
        string locator = $"{(char)('A' + lon / 10)}{(char)('A' + lat / 10)}{lon % 10}{lat % 10}";
        string callsign = new string(call).Trim();
        if (lon / 10 > 17 || lat / 10 > 17 || callsign.Contains(' ')) return null;
        return new WsprMessage(callsign, locator, power);
    }
}
