namespace RttyStation.Core.Ftx;

/// <summary>
/// FT8/FT4 transmit side: 77-bit payload -> CRC-14 -> LDPC(174,91) -> Gray-mapped tones with the
/// Costas sync blocks (<see cref="Tones"/>), and tones -> GFSK audio (<see cref="Synthesize"/>).
/// Also holds the code tables the decoder shares.
/// </summary>
public static class FtxEncoder
{
    internal static readonly int[] Ft8Costas = { 3, 1, 4, 0, 6, 5, 2 };
    internal static readonly int[][] Ft4Costas = { new[] { 0, 1, 3, 2 }, new[] { 1, 0, 2, 3 }, new[] { 2, 3, 1, 0 }, new[] { 3, 2, 0, 1 } };
    internal static readonly int[] Ft8Gray = { 0, 1, 3, 2, 5, 6, 4, 7 }, Ft4Gray = { 0, 1, 3, 2 };
    /// <summary>FT4 XORs the 77 payload bits with this sequence before the CRC.</summary>
    internal static readonly byte[] Ft4Scramble = { 0x4A, 0x5E, 0x89, 0xB4, 0xB0, 0x8A, 0x79, 0x55, 0xBE, 0x28 };
    /// <summary>Parity generator of LDPC(174,91): 83 rows of 91 bits, 23 hex digits each.</summary>
    private const string Generator = "8329ce11bf31eaf509f27fc761c264e25c259335493132dc265902fb277c6410a1bdc1b3f417858cd2dd33ec7f6209fda4fee04195fd034783a077cccc11b8873ed5c3d48a29b62afe3ca036f4fe1a9da6054faf5f35d96d3b0c8c3ee20798e4310eed27884ae90775c9c08e80e26ddae56318b0b811028c2bf997213487c18a0c9231fc60adf5c5ea3276471e8302a0721e01b12b8ffbccb80ca8341fafb47b2e66a72a158f9325a2bf67170c4243689fe85b1c51363a180dff739414d1a1b34b1c27015b48830636c8b99894972e29a89c0d3de81d665489b0e4f126f37fa51cbe61bd6b9499c47239d0d97d3c84e09401919b75119765621bb4f1e809db12d731faee0b86df6b8488fc33df43fbdeea4eafb4827423ee40b675f756eb5feabe197c484cb74757144a9a2b500e4bc0ec5a6d2bdbdd0c474aa53d702187616693608eba1a13db3390bd6718cec753844673a27782cc42012e06ff83a145c37035a5c12683b37417858cc2dd33ec3f629a4a5a28ee17ca9c324842cbc29f465309c977e89610a42663ae6ddf8b5ce2bb2948846f231efe457034c18144183fb2ce85abe9b0c72e06fbede87481f282c153971a0a2efcd7ccf23c69fa99bba1412f0261447e9490ca8e474cec4410115818196f95cdd7012088fc31df4bfbde2a4eafb4b8fef1b6307729fb0a078c05afea7acccb77bbc9d99a9049a7016ac653f65ecdc90761944d085be4e7da8d6cc7d0251f62adc4032f0ee71400256471f8702a0721e00b12b82b8e4923f2dd51e2d537fa06b550a40a66f4755de95c26a18ad28d4e27fe92a4f6c8410c2e586388cb82a3d80758ef34a41817ee02133db2eb07e9c0c54325a9c15836e0003693e572d1fde4cdf079e86bfb2cec5abe1b0c72e07fbe7ee18230c583cccc57d4b08a066cb2fedafc9f52664126bb23725abc47cc5f4cc4cd2ded9dba3bee40c59b5609b4d9a7016ac653e6decdc90369ad46aed5f707f280ab5fc4e5921c77822587316d7d3c24f14da8242a8b86dca733528b8b507ad467d4441df770e22831c9cf1169467ad04b68213b838fe2ae54c38ee71805d926b6dd71f085181a4e1266ab79d4b29ee6e69509e56958148682d748a38dd68baab8ce020cf069c32a723ab14f4331d6d461607e957527466da23ba424b9596133cf9c8a636bcbc7b30c5fbeae67fe5cb0d86a07df654a9089a20f11f106848780fc9ecdd80a1fbb5364fb8d2c9d730d5bafcb86bc70a50c9d02a5d034a534433029eac15f322e34cc989d9c7c3d3b8c55d751307bb38b2f0186d46643ae9622644ebadeb44b9467d1f42c608cc857594bfbb55d69600";

    private static readonly int[] GeneratorNibbles = Generator.Select(c => Convert.ToInt32(c.ToString(), 16)).ToArray();

    /// <summary>Channel symbols per transmission: FT8 79, FT4 103 (without FT4's two ramp symbols).</summary>
    internal static int SymbolCount(bool ft4) => ft4 ? 103 : 79;

    /// <summary>The Costas tone of symbol <paramref name="s"/>, or -1 for a data symbol.</summary>
    internal static int SyncTone(bool ft4, int s) =>
        ft4 ? (s % 33 < 4 ? Ft4Costas[s / 33][s % 33] : -1) : (s % 36 < 7 ? Ft8Costas[s % 36] : -1);

    /// <summary>CRC-14 (polynomial 0x2757) of the 77 bits in <paramref name="bits"/> zero-extended to 82.</summary>
    internal static int Crc14(ReadOnlySpan<byte> bits)
    {
        int crc = 0;
        for (int i = 0; i < 82; i++)
        {
            int fb = ((crc >> 13) ^ (i < 77 ? bits[i] : 0)) & 1;
            crc = (crc << 1) & 0x3FFF;
            if (fb != 0) crc ^= 0x2757;
        }
        return crc;
    }

    /// <summary>The 174-bit codeword (one bit per byte) of a payload; FT4 scrambles the payload first.</summary>
    internal static byte[] Codeword(byte[] payload, bool ft4)
    {
        var cw = new byte[174];
        for (int i = 0; i < 77; i++)
            cw[i] = (byte)(((payload[i >> 3] ^ (ft4 ? Ft4Scramble[i >> 3] : 0)) >> (7 - (i & 7))) & 1);
        int crc = Crc14(cw);
        for (int i = 0; i < 14; i++) cw[77 + i] = (byte)((crc >> (13 - i)) & 1);
        for (int r = 0; r < 83; r++)
        {
            int p = 0;
            for (int j = 0; j < 91; j++)
                p ^= cw[j] & (GeneratorNibbles[r * 23 + j / 4] >> (3 - j % 4));
            cw[91 + r] = (byte)(p & 1);
        }
        return cw;
    }

    /// <summary>Tone numbers (0..7 for FT8, 0..3 for FT4) of the 79 or 103 channel symbols.</summary>
    public static int[] Tones(byte[] payload, FtxProtocol p)
    {
        bool ft4 = p == FtxProtocol.Ft4;
        byte[] cw = Codeword(payload, ft4);
        int bps = ft4 ? 2 : 3, k = 0;
        var tones = new int[SymbolCount(ft4)];
        for (int s = 0; s < tones.Length; s++)
        {
            if ((tones[s] = SyncTone(ft4, s)) >= 0) continue;
            int v = 0;
            for (int b = 0; b < bps; b++) v = v * 2 + cw[k++];
            tones[s] = ft4 ? Ft4Gray[v] : Ft8Gray[v];
        }
        return tones;
    }

    /// <summary>
    /// GFSK audio of the tones with tone 0 at <paramref name="audioHz"/>: FT8 0.16 s symbols,
    /// BT 2, 79 symbols with short edge ramps; FT4 0.048 s symbols, BT 1, plus a ramped symbol at
    /// each end (105 symbols). Amplitude 1.
    /// </summary>
    public static float[] Synthesize(int[] tones, FtxProtocol p, double audioHz, int sampleRate)
    {
        bool ft4 = p == FtxProtocol.Ft4;
        int nsps = (int)Math.Round(sampleRate * (ft4 ? 0.048 : 0.16)), n = tones.Length;
        double bt = ft4 ? 1 : 2, k = Math.PI * Math.Sqrt(2 / Math.Log(2)), peak = 2 * Math.PI / nsps;
        var pulse = new double[3 * nsps];
        for (int i = 0; i < pulse.Length; i++)
        {
            double t = i / (double)nsps - 1.5;
            pulse[i] = (Erf(k * bt * (t + 0.5)) - Erf(k * bt * (t - 0.5))) / 2;
        }
        // dphi holds the phase step per sample for symbols -1..n (the outer two extend the first
        // and last tone so the pulse tails have something to join).
        var dphi = new double[(n + 2) * nsps];
        Array.Fill(dphi, 2 * Math.PI * audioHz / sampleRate);
        for (int i = -1; i <= n; i++)
        {
            int tone = tones[Math.Clamp(i, 0, n - 1)];
            for (int j = 0; j < pulse.Length; j++)
            {
                int at = (i + 1) * nsps + j - nsps;
                if (at >= 0 && at < dphi.Length) dphi[at] += peak * tone * pulse[j];
            }
        }
        int start = ft4 ? 0 : nsps, len = ft4 ? (n + 2) * nsps : n * nsps, ramp = ft4 ? nsps : nsps / 8;
        var wave = new float[len];
        double phi = 0;
        for (int i = 0; i < len; i++)
        {
            double env = i < ramp ? (1 - Math.Cos(Math.PI * i / ramp)) / 2
                : i >= len - ramp ? (1 - Math.Cos(Math.PI * (len - 1 - i) / ramp)) / 2 : 1;
            wave[i] = (float)(env * Math.Sin(phi));
            phi = (phi + dphi[start + i]) % (2 * Math.PI);
        }
        return wave;
    }

    /// <summary>Error function (Abramowitz and Stegun 7.1.26, error below 1.5e-7).</summary>
    private static double Erf(double x)
    {
        double t = 1 / (1 + 0.3275911 * Math.Abs(x));
        double y = 1 - t * (0.254829592 + t * (-0.284496736 + t * (1.421413741 + t * (-1.453152027 + t * 1.061405429)))) * Math.Exp(-x * x);
        return x < 0 ? -y : y;
    }
}
