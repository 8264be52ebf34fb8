using System.Numerics;

namespace RttyStation.Core.Olivia;

/// <summary>
/// The Olivia/Contestia symbol machinery: character mapping, scrambler, Gray code,
/// and the Walsh-Hadamard block code and its decoder.
///
/// Every block is 64 (Olivia) or 32 (Contestia) symbols long and carries one character
/// per bit of the symbol. Each character is a codeword of a (64,7) (resp. (32,6))
/// Walsh-Hadamard code, scrambled with a fixed bit pattern and spread diagonally over
/// the bits of the block's symbols. Decoding is the matching soft Walsh-Hadamard transform.
/// </summary>
public static class OliviaCodec
{
    public static int Gray(int s) => s ^ (s >> 1);

    public static int FromGray(int g)
    {
        int b = g;
        // Undoes Gray coding by XOR-ing in every right shift; shifts up to 16 cover all 32 bits.
        // Example: Gray(5) = 7 and FromGray(7) = 5.
        for (int s = 1; s < 32; s <<= 1) b ^= b >> s;
        return b;
    }

    /// <summary>
    /// Encode one block: up to <see cref="OliviaMode.BitsPerSymbol"/> characters of text
    /// (missing characters go out as code 0) become
    /// <see cref="OliviaMode.SymbolsPerBlock"/> Gray-coded symbols.
    /// </summary>
    public static int[] EncodeBlock(OliviaMode mode, ReadOnlySpan<char> text)
    {
        int bits = mode.BitsPerSymbol;
        int n = mode.SymbolsPerBlock;
        var block = new int[n];

        for (int f = 0; f < bits; f++)
        {
            // Positions past the end of the text are sent as code 0, which the decoder drops.
            int ch = f < text.Length ? CharToCode(mode, text[f]) : 0;
            // Codes run from 0 to 2n-1. The low part picks the Walsh row, and codes n and above
            // send the same row inverted.
            int m = ch % n;
            bool neg = ch >= n;
            for (int j = 0; j < n; j++)
            {
                // parity(m & ~j) equals parity(m) xor parity(m & j). That is a Walsh row with a
                // sign set by the weight of m; the decoder takes the sign back out by negating
                // odd-weight outputs.
                bool s = (BitOperations.PopCount((uint)(m & ~j & (n - 1))) & 1) == 1;
                if (neg) s = !s;
                if (ScrambleBit(mode, f, j)) s = !s;
                // Character f's bit for symbol j lands on bit (f + j) mod bits, so each character
                // is spread over every bit position.
                if (s) block[j] |= 1 << ((f + j) % bits);
            }
        }

        // Gray coding makes neighbouring tones differ in one bit, so a one-tone slip costs only
        // one bit.
        for (int j = 0; j < n; j++) block[j] = Gray(block[j]);
        return block;
    }

    /// <summary>
    /// Decode one block from its soft bit metrics.
    /// </summary>
    public static OliviaBlock DecodeBlock(OliviaMode mode, double[][] soft)
    {
        int bits = mode.BitsPerSymbol;
        int n = mode.SymbolsPerBlock;
        var corr = new double[n];
        Span<char> chars = stackalloc char[bits];
        int count = 0;
        double quality = 0;

        for (int f = 0; f < bits; f++)
        {
            // Soft Walsh-Hadamard decode: undo the scrambler, transform, and keep
            // the largest component with its sign.
            double energy = 0;
            for (int j = 0; j < n; j++)
            {
                // Soft values are log(p1/p0). Negating maps bit 0 to a positive value, the sign
                // the transform expects for a matching codeword.
                double m = -soft[j][(f + j) % bits];
                if (ScrambleBit(mode, f, j)) m = -m;
                corr[j] = m;
                energy += m * m;
            }

            Hadamard(corr);

            int idx = 0;
            // Starting below zero means some index is always chosen, even when every correlation
            // is zero.
            double best = -1;
            for (int j = 0; j < n; j++)
            {
                if ((BitOperations.PopCount((uint)j) & 1) == 1) corr[j] = -corr[j];
                double a = Math.Abs(corr[j]);
                if (a > best) { best = a; idx = j; }
            }

            // A negative peak means the inverted row, i.e. a code in the upper half.
            int code = corr[idx] >= 0 ? idx : idx + n;
            // Cauchy-Schwarz keeps this between 0 and 1. It is 1 only when the metrics match the
            // codeword in sign with equal magnitudes, and zero energy counts as 0.
            quality += energy > 0 ? best / Math.Sqrt(energy * n) : 0;

            char ch = CodeToChar(mode, code);
            // Code-0 padding and non-printing codes are dropped, so a part-filled block decodes to
            // shorter text.
            if (ch != 0) chars[count++] = ch;
        }

        return new OliviaBlock(new string(chars[..count]), quality / bits);
    }

    /// <summary>In-place fast Walsh-Hadamard transform (size must be a power of two).</summary>
    private static void Hadamard(double[] x)
    {
        for (int h = 1; h < x.Length; h <<= 1)
            for (int i = 0; i < x.Length; i += h << 1)
                for (int j = i; j < i + h; j++)
                {
                    double a = x[j], b = x[j + h];
                    x[j] = a + b;
                    x[j + h] = a - b;
                }
    }

    /// <summary>Whether the codeword of character <paramref name="f"/> is inverted at symbol <paramref name="t"/>.</summary>
    private static bool ScrambleBit(OliviaMode mode, int f, int t)
    {
        int n = mode.SymbolsPerBlock;
        // Each character starts ScrambleStep bits further along the pattern. For example, in
        // Olivia character 1 at symbol 0 uses bit 13.
        int m = (f * mode.ScrambleStep + t) % n;
        return ((mode.ScrambleCode >> m) & 1) != 0;
    }

    /// <summary>The character-to-code mapping.</summary>
    /// <remarks>
    /// Olivia sends 7-bit ASCII straight, anything above it as '?'. Contestia folds
    /// lower case to upper case and maps onto its 6-bit alphabet; characters it has
    /// no code for go out as '?'.
    /// </remarks>
    public static int CharToCode(OliviaMode mode, char c)
    {
        if (!mode.Contestia)
        {
            // Codes stay below 128, within the 7 bits of the 64-wide code.
            return c >= 128 ? '?' : c;
        }

        if (c >= 'a' && c <= 'z') c = (char)(c - 32);
        // All codes stay below 62, within the 6 bits of the 32-wide code; '?' lands on 31.
        return c switch
        {
            >= '!' and <= 'Z' => c - '!' + 1,   // ! .. Z → 1..58
            ' ' => 59,
            '\r' => 60,
            '\n' => 0,
            '\b' => 61,
            '\0' => 0,
            _ => 31,                            // '?'
        };
    }

    /// <summary>The character for a decoded code; 0 for codes that carry no character.</summary>
    public static char CodeToChar(OliviaMode mode, int code)
    {
        if (!mode.Contestia)
        {
            char c = (char)(code & 0x7F);
            if (c is '\t' or '\n' or '\r') return c;
            return (c < ' ' || c >= 127) ? '\0' : c;
        }

        return code switch
        {
            >= 1 and <= 58 => (char)(code + 32),
            59 => ' ',
            60 => '\r',
            61 => '\0',
            _ => '\0',
        };
    }
}
