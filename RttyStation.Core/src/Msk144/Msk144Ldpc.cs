using System.Linq;

namespace RttyStation.Core.Msk144;

/// <summary>The MSK144 LDPC(128,90) code, transcribed from lib/MSK144/ldpc_128_90_generator.f90
/// and ldpc_128_90_reordered_parity.f90.
/// </summary>
/// <remarks>
/// The generator is stored hex-packed exactly as in the Fortran: each of the 38 rows
/// is 23 hex digits, the first 22 giving 4-bit nibbles (MSB first) and the last an
/// extra 2-bit nibble. The parity structure lists, per bit, the 3 checks (1-based)
/// that bit takes part in.
/// </remarks>
public static class Msk144Ldpc
{
    /// <summary>
    /// A codeword is the 90 message bits followed by 38 parity bits, so N must equal K + M.
    /// </summary>
    public const int N = 128, K = 90, M = 38;

    //lib/MSK144/ldpc_128_90_generator.f90 / ldpc_128_90_reordered_parity.f90.
    static readonly string[] Generator =
    {
"a08ea80879050a5e94da994",
"59f3b48040ca089c81ee880",
"e4070262802e31b7b17d3dc",
"95cbcbaf032dc3d960bacc8",
"c4d79b5dcc21161a254ffbc",
"93fde9cdbf2622a70868424",
"e73b888bb1b01167379ba28",
"45a0d0a0f39a7ad2439949c",
"759acef19444bcad79c4964",
"71eb4dddf4f5ed9e2ea17e0",
"80f0ad76fb247d6b4ca8d38",
"184fff3aa1b82dc66640104",
"ca4e320bb382ed14cbb1094",
"52514447b90e25b9e459e28",
"dd10c1666e071956bd0df38",
"99c332a0b792a2da8ef1ba8",
"7bd9f688e7ed402e231aaac",
"00fcad76eb647d6a0ca8c38",
"6ac8d0499c43b02eed78d70",
"2c2c764baf795b4788db010",
"0e907bf9e280d2624823dd0",
"b857a6e315afd8c1c925e64",
"8deb58e22d73a141cae3778",
"22d3cb80d92d6ac132dfe08",
"754763877b28c187746855c",
"1d1bb7cf6953732e04ebca4",
"2c65e0ea4466ab9f5e1deec",
"6dc530ca37fc916d1f84870",
"49bccbbee152355be7ac984",
"e8387f3f4367cf45a150448",
"8ce25e03d67d51091c81884",
"b798012ffa40a93852752c8",
"2e43307933adfca37adc3c8",
"ca06e0a42ca1ec782d6c06c",
"c02b762927556a7039e638c",
"4a3e9b7d08b6807f8619fac",
"45e8030f68997bb68544424",
"7e79362c16773efc6482e30",
};

    /// <summary>
    /// Three entries per bit, 128 bits in order, each a 1-based check number; M is written where
    /// that number is 38.
    /// </summary>
    static readonly int[] MnData =
    {
  21,  34,  36,   1,   8,  28,   2,   9,  37,   3,   7,  19,   4,  16,  32,   2,   5,  22,
   6,  13,  25,  10,  31,  33,  11,  24,  27,  12,  15,  23,  14,  18,  26,  17,  20,  29,
  17,  30,  34,   6,  34,  35,   1,  10,  30,   3,  18,  23,   4,  12,  25,   5,  28,  36,
   7,  14,  21,   8,  15,  31,   9,  27,  32,  11,  19,  35,  13,  16,  37,  20,  24,   M,
  21,  22,  26,  12,  29,  33,   1,  17,  35,   2,  28,  30,   3,  10,  32,   4,   8,  36,
   5,  19,  29,   6,  20,  27,   7,  22,  37,   9,  11,  33,  13,  24,  26,  14,  31,  34,
  15,  16,  25,  13,  18,   M,   8,  20,  23,   1,  32,  33,   2,  17,  19,   3,  24,  34,
   4,   7,   M,   5,  11,  31,   6,  18,  21,   9,  15,  36,  10,  16,  28,  12,  26,  30,
  14,  27,  29,  22,  25,  35,  23,  30,  32,   4,  11,  37,   1,  14,  23,   2,   8,  25,
   3,  13,  27,   5,  10,  37,   6,  16,  31,   7,  15,  18,   9,  22,  24,  12,  19,  36,
  17,  26,   M,  20,  21,  33,  20,  28,  35,   4,  29,  34,   1,  26,  36,   2,  23,  34,
   3,   9,   M,   5,   6,  17,   7,  27,  35,   8,  14,  32,  10,  15,  22,  11,  18,  29,
  12,  13,  28,  16,  19,  33,  21,  25,  31,  24,  30,  37,   1,   3,  21,   2,  18,  31,
   4,   6,   9,   5,   8,  33,   7,  29,  32,  10,  13,  19,  11,  22,  23,  12,  27,  34,
  14,  15,  30,  16,  27,   M,  17,  28,  37,  20,  25,  26,   5,  24,  35,   3,   6,  36,
   1,  12,  31,   2,   4,  33,   3,  16,  30,   1,   2,  24,   5,  23,  27,   6,  28,  32,
   7,  17,  36,   8,  22,   M,   9,  18,  20,  10,  21,  29,  11,  13,  34,   4,  14,  20,
  11,  30,   M,  14,  35,  37,  15,  19,  26,   3,  28,  29,   7,   8,   9,   5,  18,  34,
  13,  15,  17,  12,  16,  35,  10,  23,  25,  19,  21,  37,  17,  27,  31,  24,  25,  36,
   1,  18,  19,   6,  26,  33,  22,  31,  32,   3,  20,  22,   4,  21,  27,   2,  13,  29,
   6,   7,  12,  15,  24,  32,   9,  25,  30,  23,  37,   M,   5,  16,  26,  11,  14,  28,
  33,  36,   M,   8,  10,  35
};

    //Generator[i] = hex nibbles of the i-th row (23 hex digits = 92 bits, only 90 used)
    //bits are unpacked MSB-first.
    static readonly bool[][] Gen = BuildGenerator();

    /// <summary>
    /// Check c lists its bits in ascending order, because the static constructor appends them bit
    /// by bit.
    /// </summary>
    public static readonly int[][] CheckBits;
    /// <summary>
    /// Per bit, its three checks; the position in this array is the slot index that Decode uses for
    /// varToCheck.
    /// </summary>
    public static readonly int[][] BitChecks;

    /// <summary>
    /// Field initializers run before this body, so Gen is already built when the static constructor
    /// runs.
    /// </summary>
    static Msk144Ldpc()
    {
        BitChecks = new int[N][];
        var checks = Enumerable.Range(0, M).Select(_ => new System.Collections.Generic.List<int>()).ToArray();
        for (int bit = 0; bit < N; bit++)
        {
            // Subtracting 1 turns the 1-based table entries into 0-based check indices.
            BitChecks[bit] = new[] { MnData[3 * bit] - 1, MnData[3 * bit + 1] - 1, MnData[3 * bit + 2] - 1 };
            foreach (int c in BitChecks[bit])
                checks[c].Add(bit);
        }
        CheckBits = checks.Select(l => l.ToArray()).ToArray();
    }

    /// <summary>
    /// Called from the Gen field initializer. Generator must stay declared above Gen, because
    /// static initializers run in textual order and a later one would still be null here.
    /// </summary>
    static bool[][] BuildGenerator()
    {
        var gen = new bool[M][];
        for (int row = 0; row < M; row++)
        {
            gen[row] = new bool[K];
            // The 22 full nibbles give 88 bits and the last nibble gives 2 more, which totals K =
            // 90.
            for (int nib = 0; nib < 23; nib++)
            {
                // Parses one character in base 16; anything other than a hex digit throws
                // FormatException.
                int v = Convert.ToInt32(Generator[row][nib].ToString(), 16);
                // In the last nibble only its top two bits count, so at nib 22 they land at
                // indices 88 and 89.
                int nbits = nib < 22 ? 4 : 2;
                for (int b = 0; b < nbits; b++)
                    gen[row][nib * 4 + b] = ((v >> (3 - b)) & 1) == 1;
            }
        }
        return gen;
    }

    /// <summary>Systematic LDPC encode of a 90-bit message (already including the CRC
    /// appended by the caller). Returns the full 128-bit codeword (message bits + 38 parity).
    /// Parity = G * msg over GF(2): row i of G dotted with message.</summary>
    public static byte[] Encode(ReadOnlySpan<byte> message90)
    {
        var cw = new byte[N];
        // The message must hold exactly the K bits as 0 or 1; other byte values would spread into
        // the XOR parity.
        message90.CopyTo(cw);
        for (int row = 0; row < M; row++)
        {
            int s = 0;
            for (int j = 0; j < K; j++)
                if (Gen[row][j]) s ^= message90[j];
            // Parity row i is stored right after the message, at position K + i.
            cw[K + row] = (byte)s;
        }
        return cw;
    }

    /// <summary>All 38 parity checks satisfied?</summary>
    public static bool Check(ReadOnlySpan<byte> cw)
    {
        // The codeword must have N entries; each check must XOR to zero.
        foreach (var bits in CheckBits)
        {
            int s = 0;
            foreach (int b in bits) s ^= cw[b];
            if (s != 0) return false;
        }
        return true;
    }

    /// <summary>Soft-decision belief propagation decoder. <paramref name="llr"/> is the 128
    /// per-bit log-likelihood ratios (positive = 1). Returns true (and the decoded codeword)
    /// when all checks pass and the CRC is valid.
    /// </summary>
    public static bool Decode(ReadOnlySpan<float> llr, int maxIterations, out byte[] codeword, out int hardErrors)
    {
        codeword = new byte[N];
        // Stays -1 when no pass succeeds; the codeword then holds the last hard decision, not a
        // valid word.
        hardErrors = -1;

        //message/check node messages per edge
        var varToCheck = new double[N][];   // per bit, per its 3 checks
        for (int bit = 0; bit < N; bit++) varToCheck[bit] = new double[3];

        var checkToVar = new double[M][];   // per check, per its bits
        for (int c = 0; c < M; c++)
            checkToVar[c] = new double[CheckBits[c].Length];

        var post = new double[N];
        // Because of the <=, this makes maxIterations + 1 passes. Pass 0 tests the plain channel
        // decision before any messages are exchanged, so 0 means hard decision only.
        for (int iter = 0; iter <= maxIterations; iter++)
        {
            for (int bit = 0; bit < N; bit++)
            {
                post[bit] = llr[bit] + varToCheck[bit][0] + varToCheck[bit][1] + varToCheck[bit][2];
                // An LLR of exactly zero decides 0.
                codeword[bit] = (byte)(post[bit] > 0 ? 1 : 0);
            }
            if (Check(codeword) && Msk144Code.CrcOk(codeword))
            {
                //Count hard errors relative to the channel (for ranking).
                hardErrors = 0;
                for (int bit = 0; bit < N; bit++)
                    if (Math.Sign(2 * codeword[bit] - 1) * llr[bit] < 0) hardErrors++;
                return true;
            }

            //tanh of each bit's extrinsic LLR, per edge of each check.
            for (int c = 0; c < M; c++)
            {
                int[] bits = CheckBits[c];
                for (int k = 0; k < bits.Length; k++)
                {
                    int bit = bits[k];
                    // Finds which of the bit's three slots belongs to this check, so its own
                    // earlier message is left out of the extrinsic value.
                    int slot = System.Array.IndexOf(BitChecks[bit], c);
                    // The sign is flipped here and back in the atanh below, because a positive LLR
                    // means 1 in this code.
                    double t = Math.Tanh(-(post[bit] - varToCheck[bit][slot]) / 2.0);
                    checkToVar[c][k] = t;
                }
            }
            //message from each check to a bit = product over the check's other bits
            for (int bit = 0; bit < N; bit++)
            {
                for (int s = 0; s < 3; s++)
                {
                    int c = BitChecks[bit][s];
                    var bits = CheckBits[c];
                    int k = System.Array.IndexOf(bits, bit);
                    double prod = 1.0;
                    for (int j = 0; j < bits.Length; j++)
                        if (j != k) prod *= checkToVar[c][j];
                    // Keeps Atanh finite. At ±0.9999999 a message is 2·0.5·ln(1.9999999/1e-7) ≈
                    // 16.8, which caps its magnitude.
                    prod = Math.Min(Math.Max(prod, -0.9999999), 0.9999999);
                    varToCheck[bit][s] = 2.0 * Atanh(-prod);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Valid only for |x| &lt; 1, which the clamp guarantees.
    /// </summary>
    static double Atanh(double x) => 0.5 * Math.Log((1 + x) / (1 - x));
}
