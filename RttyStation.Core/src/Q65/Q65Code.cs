namespace RttyStation.Core.Q65;

/// <summary>Q65 channel coding: CRC-12 plus a systematic (65, 15) q=64
/// code whose 50 check symbols are accumulated from weighted codeword
/// symbols. All arithmetic is over GF(64). The two CRC symbols are not
/// transmitted, leaving 63 data symbols.</summary>
public static class Q65Code
{
    /// <summary>
    /// Payload symbols 0..12 and CRC symbols 13..14 are the only accumulator inputs (every
    /// AccInputIdx entry is 0..14).
    /// </summary>
    public const int K = 15;             // systematic symbols (payload + CRC)
    public const int MsgSymbols = 13;    // payload symbols
    public const int N = 65;             // codeword length
    public const int NC = 50;            // check symbols
    public const int Q = 64;
    public const int DataSymbols = 63;   // transmitted data symbols

    /// <summary>Accumulator input positions (indices into the codeword).</summary>
    public static readonly int[] AccInputIdx =
    {
        13,1,3,4,8,12,9,14,10,5,0,7,1,11,8,9,12,6,3,10,7,5,2,13,12,4,8,0,
        1,11,2,9,14,5,6,13,7,12,11,2,9,0,10,4,7,14,8,11,3,6,10,
    };

    /// <summary>Per-input log weights of the accumulator inputs.</summary>
    public static readonly int[] AccInputWlog =
    {
        0,14,0,0,13,37,0,27,56,62,29,0,52,34,62,4,3,22,25,0,22,0,20,10,0,43,
        53,60,0,0,0,62,0,5,0,61,36,31,61,59,10,0,29,39,25,18,0,14,11,50,17,
    };

    /// <summary>
    /// Nonzero GF(64) elements form a cyclic group of order 63, so exponents are taken mod 63 and
    /// Exp has 63 entries.
    /// </summary>
    public static readonly int[] Exp = new int[63];
    public static readonly int[] Log = new int[Q];
    public static readonly int[] SyncPositions =
    {
        0,8,11,12,14,21,22,25,26,32,34,37,45,49,54,59,61,65,68,73,75,84,
    };

    public const int ChannelSymbols = 85; // sync positions + 63 data tones

    /// <summary>True for the 22 sync positions.</summary>
    public static bool IsSync(int position) => IsSyncTable[position];

    static Q65Code()
    {
        // GF(64) exp/log tables over x^6+x+1.
        int x = 1;
        for (int i = 0; i < 63; i++)
        {
            Exp[i] = x;
            Log[x] = i;
            x <<= 1;
            // Bit 6 set means degree 6 was reached; XOR with x^6+x+1 clears it and reduces,
            // keeping x in 1..63.
            if ((x & Q) != 0) x ^= 0x43; // 0100_0011
        }
        // The loop never reaches x = 0, so Log[0] is marked -1; Mul and MulLog test for zero
        // before reading Log.
        Log[0] = -1;
    }

    /// <summary>
    /// Two logs sum to at most 124; mod 63 wraps the sum back into the table.
    /// </summary>
    public static int Mul(int a, int b) =>
        a == 0 || b == 0 ? 0 : Exp[(Log[a] + Log[b]) % 63];

    /// <summary>Multiply by the symbol x^wlog in GF(64): exponent wlog = 0
    /// is the identity (a * x^0 == a).</summary>
    public static int MulLog(int a, int wlog) => a == 0 ? 0 : Exp[(Log[a] + wlog) % 63];

    /// <summary>CRC-12 over six-bit symbols, LSB shifted in first; returns
    /// the low and high six bits.</summary>
    public static (int First6, int Second6) Crc12(ReadOnlySpan<int> msg)
    {
        int r = 0;
        for (int i = 0; i < msg.Length; i++)
        {
            int d = msg[i];
            for (int bit = 0; bit < 6; bit++)
            {
                int outBit = (d ^ r) & 1;
                r >>= 1;
                // r is shifted right before the 12-bit XOR, so it never exceeds 12 bits and r >> 6
                // fits in six bits.
                if (outBit != 0) r ^= 0xF01; // 1111_0000_0001
                d >>= 1;
            }
        }
        return (r & 0x3F, r >> 6);
    }

    /// <summary>The 13 six-bit payload symbols: the 77 payload bits
    /// MSB-first, then one zero pad bit.</summary>
    public static int[] MessageSymbols(byte[] payload77)
    {
        int[] syms = new int[MsgSymbols];
        // 78 bits = 13 symbols of six; i = 77 is the zero pad. payload77 must hold at least 10
        // bytes, since bit 76 lies in byte 9.
        for (int i = 0; i < 78; i++)
        {
            int bit = i < 77 ? (payload77[i >> 3] >> (7 - (i & 7))) & 1 : 0;
            syms[i / 6] = (syms[i / 6] << 1) | bit;
        }
        return syms;
    }

    /// <summary>Packs the 77 payload bits of the six-bit symbols back into
    /// 10 bytes, MSB-first.</summary>
    public static byte[] Payload(ReadOnlySpan<int> msg)
    {
        byte[] payload = new byte[10];
        for (int i = 0; i < 77; i++)
        {
            // Bit i is bit 5 - i%6 of symbol i/6. The pad bit is dropped, so the low three bits of
            // byte 9 stay zero.
            if (((msg[i / 6] >> (5 - i % 6)) & 1) != 0)
                payload[i >> 3] |= (byte)(0x80 >> (i & 7));
        }
        return payload;
    }

    /// <summary>Encodes to the 63 data symbols: 13 systematic symbols
    /// (payload) followed by 50 check symbols. The check
    /// symbols equal the last 50 symbols of <see cref="EncodeFull"/>.</summary>
    public static int[] Encode(ReadOnlySpan<int> msg)
    {
        int[] data = EncodeFull(msg);
        int[] c = new int[DataSymbols];
        for (int i = 0; i < MsgSymbols; i++) c[i] = data[i];
        // Skips codeword positions 13 and 14, the CRC symbols, which are not sent.
        for (int i = 0; i < NC; i++) c[MsgSymbols + i] = data[K + i];
        return c;
    }

    /// <summary>Systematic (65,15) encoding: the 13 payload symbols, the two
    /// CRC symbols, then 50 accumulated checks.
    /// The last <see cref="NC"/> entries are the full 65-symbol codeword's
    /// parity part.</summary>
    public static int[] EncodeFull(ReadOnlySpan<int> msg)
    {
        int[] data = new int[N];
        for (int i = 0; i < MsgSymbols; i++) data[i] = msg[i];
        (data[MsgSymbols], data[14]) = Crc12(msg);
        int acc = 0;
        for (int i = 0; i < NC; i++)
        {
            // Each check is the previous check XOR one weighted input, so check i depends on
            // inputs 0..i and the order of both tables matters.
            acc ^= MulLog(data[AccInputIdx[i]], AccInputWlog[i]);
            data[K + i] = acc;
        }
        return data;
    }

    /// <summary>Channel symbols 0..84 for a 77-bit payload.
    /// 0 = sync tone, 1..64 = data tone index + 1.</summary>
    public static byte[] Tones(byte[] payload77)
    {
        int[] c = Encode(MessageSymbols(payload77));
        byte[] tones = new byte[ChannelSymbols];
        int d = 0;
        for (int s = 0; s < ChannelSymbols; s++)
            tones[s] = IsSyncTable[s] ? (byte)0 : (byte)(c[d++] + 1);
        return tones;
    }

    /// <summary>
    /// Static initializers run in textual order, so this must stay below SyncPositions, or
    /// BuildSync would iterate a null array.
    /// </summary>
    private static readonly bool[] IsSyncTable = BuildSync();

    private static bool[] BuildSync()
    {
        bool[] s = new bool[ChannelSymbols];
        foreach (int position in SyncPositions) s[position] = true;
        return s;
    }
}
