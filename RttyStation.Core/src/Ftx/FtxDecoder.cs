namespace RttyStation.Core.Ftx;

/// <summary>
/// Decodes one FT8 or FT4 slot from an <see cref="FtxMonitor"/>'s magnitudes: Costas sync search,
/// soft bits, LDPC(174,91) belief propagation, CRC-14, unpacking and de-duplication.
/// </summary>
public sealed class FtxDecoder
{
    private const int MaxCandidates = 150, MinScore = 8, Iterations = 30;
    /// <summary>The 83 parity checks of LDPC(174,91): codeword bit numbers (from 1) per check.</summary>
    private static readonly int[][] Checks = "4,31,59,91,92,96,153 5,32,60,93,115,146 6,24,61,94,122,151 7,33,62,95,96,143 8,25,63,83,93,96,148 6,32,64,97,126,138 5,34,65,78,98,107,154 9,35,66,99,139,146 10,36,67,100,107,126 11,37,67,87,101,139,158 12,38,68,102,105,155 13,39,69,103,149,162 8,40,70,82,104,114,145 14,41,71,88,102,123,156 15,42,59,106,123,159 1,33,72,106,107,157 16,43,73,108,141,160 17,37,74,81,109,131,154 11,44,75,110,121,166 45,55,64,111,130,161,173 8,46,71,112,119,166 18,36,76,89,113,114,143 19,38,77,104,116,163 20,47,70,92,138,165 2,48,74,113,128,160 21,45,78,83,117,121,151 22,47,58,118,127,164 16,39,62,112,134,158 23,43,79,120,131,145 19,35,59,73,110,125,161 20,36,63,94,136,161 14,31,79,98,132,164 3,44,80,124,127,169 19,46,81,117,135,167 7,49,58,90,100,105,168 12,50,61,118,119,144 13,51,64,114,118,157 24,52,76,129,148,149 25,53,69,90,101,130,156 20,46,65,80,120,140,170 21,54,77,100,140,171 35,82,133,142,171,174 14,30,83,113,125,170 4,29,68,120,134,173 1,4,52,57,86,136,152 26,51,56,91,122,137,168 52,84,110,115,145,168 7,50,81,99,132,173 23,55,67,95,172,174 26,41,77,109,141,148 2,27,41,61,62,115,133 27,40,56,124,125,126 18,49,55,124,141,167 6,33,85,108,116,156 28,48,70,85,105,129,158 9,54,63,131,147,155 22,53,68,109,121,174 3,13,48,78,95,123 31,69,133,150,155,169 12,43,66,89,97,135,159 5,39,75,102,136,167 2,54,86,101,135,164 15,56,87,108,119,171 10,44,82,91,111,144,149 23,34,71,94,127,153 11,49,88,92,142,157 29,34,87,97,147,162 30,50,60,86,137,142,162 10,53,66,84,112,128,165 22,57,85,93,140,159 28,32,72,103,132,166 28,29,84,88,117,143,150 1,26,45,80,128,147 17,27,89,103,116,153 51,57,98,163,165,172 21,37,73,138,152,169 16,47,76,130,137,154 3,24,30,72,104,139 9,40,90,106,134,151 15,58,60,74,111,150,163 18,42,79,144,146,152 25,38,65,99,122,160 17,42,75,129,170,172"
        .Split(' ').Select(r => r.Split(',').Select(v => int.Parse(v) - 1).ToArray()).ToArray();

    /// <summary>Calls heard, for resolving hashed calls; shared with the transmit side.</summary>
    public FtxCallsignHashTable Callsigns { get; } = new();

    /// <summary>All distinct messages in the monitor's slot, strongest sync first.</summary>
    public List<FtxDecoded> Decode(FtxMonitor mon)
    {
        bool ft4 = mon.Protocol == FtxProtocol.Ft4;
        var results = new List<FtxDecoded>();
        var seen = new HashSet<string>();
        double noise = NoisePower(mon);
        foreach (var c in Candidates(mon, ft4))
        {
            if (!Ldpc(SoftBits(mon, c, ft4), out byte[] cw, out int errors)) continue;
            int crc = 0;
            for (int i = 77; i < 91; i++) crc = crc * 2 + cw[i];
            if (!cw.AsSpan(0, 77).ContainsAnyExcept((byte)0) || FtxEncoder.Crc14(cw) != crc) continue;
            var msg = new FtxMessage();
            for (int i = 0; i < 77; i++) msg.Payload[i >> 3] |= (byte)(cw[i] << (7 - (i & 7)));
            if (ft4) for (int i = 0; i < 10; i++) msg.Payload[i] ^= FtxEncoder.Ft4Scramble[i];
            msg.Payload[9] &= 0xF8;
            if (msg.Decode(Callsigns, out string text) != FtxMessageRc.Ok || string.IsNullOrWhiteSpace(text) || !seen.Add(text)) continue;
            // The magnitude of block b, step s is centred (2b + s - 1) / 2 symbols after block 0;
            // FT4's waveform starts one ramp symbol before its first Costas block.
            double start = (c.TimeOffset + (double)c.TimeSub / mon.TimeOsr - 1 - (ft4 ? 1 : 0)) * mon.SymbolPeriod;
            double hz = (mon.MinBin + c.FreqOffset + (c.FreqSub + Interpolate(mon, c, ft4)) / mon.FreqOsr) / mon.SymbolPeriod;
            int snr = Snr(mon, c, FtxEncoder.Tones(msg.Payload, mon.Protocol), noise);
            results.Add(new FtxDecoded(text, snr, Math.Round(start - 0.5, 2), Math.Round(hz, 1), errors, msg));
        }
        Callsigns.Cleanup((int)(600 / (mon.MaxBlocks * mon.SymbolPeriod)));
        return results;
    }

    /// <summary>Index in Mag of tone 0 of a candidate in symbol block <paramref name="block"/>.</summary>
    private static int Row(FtxMonitor mon, int block, FtxCandidate c) =>
        ((block * mon.TimeOsr + c.TimeSub) * mon.FreqOsr + c.FreqSub) * mon.NumBins + c.FreqOffset;

    /// <summary>Places whose Costas blocks stand out from their neighbours in time and frequency, best first.</summary>
    private static IEnumerable<FtxCandidate> Candidates(FtxMonitor mon, bool ft4)
    {
        int nt = ft4 ? 4 : 8, nn = FtxEncoder.SymbolCount(ft4);
        var list = new List<FtxCandidate>();
        var c = new FtxCandidate();
        for (c.TimeSub = 0; c.TimeSub < mon.TimeOsr; c.TimeSub++)
        for (c.FreqSub = 0; c.FreqSub < mon.FreqOsr; c.FreqSub++)
        for (c.TimeOffset = -10; c.TimeOffset < mon.NumBlocks - nn + 10; c.TimeOffset++)
        for (c.FreqOffset = 0; c.FreqOffset + nt <= mon.NumBins; c.FreqOffset++)
        {
            int sum = 0, count = 0;
            for (int s = 0; s < nn; s++)
            {
                int tone = FtxEncoder.SyncTone(ft4, s), block = c.TimeOffset + s;
                if (tone < 0 || block < 0 || block >= mon.NumBlocks) continue;
                int p = Row(mon, block, c) + tone, v = mon.Mag[p];
                if (tone > 0) { sum += v - mon.Mag[p - 1]; count++; }
                if (tone < nt - 1) { sum += v - mon.Mag[p + 1]; count++; }
                if (block > 0 && s > 0 && FtxEncoder.SyncTone(ft4, s - 1) >= 0) { sum += v - mon.Mag[Row(mon, block - 1, c) + tone]; count++; }
                if (block + 1 < mon.NumBlocks && FtxEncoder.SyncTone(ft4, s + 1) >= 0) { sum += v - mon.Mag[Row(mon, block + 1, c) + tone]; count++; }
            }
            if (count > 0 && sum / count >= MinScore) { c.Score = (short)(sum / count); list.Add(c); }
        }
        return list.OrderByDescending(x => x.Score).Take(MaxCandidates);
    }

    /// <summary>
    /// Fraction of a frequency step (-0.5..0.5) by which the sync tones' peak lies off the
    /// candidate: a parabola through their summed magnitudes one step below, at and above.
    /// </summary>
    private static double Interpolate(FtxMonitor mon, FtxCandidate c, bool ft4)
    {
        var y = new double[3];
        int step = c.FreqOffset * mon.FreqOsr + c.FreqSub;
        for (int k = -1; k <= 1; k++)
        {
            var d = c;
            d.FreqOffset = (short)((step + k) / mon.FreqOsr);
            d.FreqSub = (byte)((step + k) % mon.FreqOsr);
            if (step + k < 0 || d.FreqOffset + (ft4 ? 4 : 8) > mon.NumBins) return 0;
            for (int s = 0; s < FtxEncoder.SymbolCount(ft4); s++)
            {
                int tone = FtxEncoder.SyncTone(ft4, s), block = c.TimeOffset + s;
                if (tone >= 0 && block >= 0 && block < mon.NumBlocks) y[k + 1] += mon.Mag[Row(mon, block, d) + tone];
            }
        }
        double den = y[0] - 2 * y[1] + y[2];
        return den < 0 ? Math.Clamp(0.5 * (y[0] - y[2]) / den, -0.5, 0.5) : 0;
    }

    /// <summary>Log-likelihood ratios (positive = 0) of the 174 code bits, scaled to variance 24.</summary>
    private static float[] SoftBits(FtxMonitor mon, FtxCandidate c, bool ft4)
    {
        int bps = ft4 ? 2 : 3, nt = 1 << bps, k = 0;
        int[] gray = ft4 ? FtxEncoder.Ft4Gray : FtxEncoder.Ft8Gray;
        var llr = new float[174];
        for (int s = 0; s < FtxEncoder.SymbolCount(ft4); s++)
        {
            if (FtxEncoder.SyncTone(ft4, s) >= 0) continue;
            int block = c.TimeOffset + s;
            if (block >= 0 && block < mon.NumBlocks)
            {
                int p = Row(mon, block, c);
                for (int b = 0; b < bps; b++)
                {
                    float max0 = float.MinValue, max1 = float.MinValue;
                    for (int v = 0; v < nt; v++)
                    {
                        float m = mon.Mag[p + gray[v]] / 2f;
                        if (((v >> (bps - 1 - b)) & 1) == 0) max0 = Math.Max(max0, m); else max1 = Math.Max(max1, m);
                    }
                    llr[k + b] = max0 - max1;
                }
            }
            k += bps;
        }
        double mean = llr.Average(), var = llr.Average(x => x * x) - mean * mean;
        float scale = var > 0 ? (float)Math.Sqrt(24 / var) : 0;
        for (int i = 0; i < 174; i++) llr[i] *= scale;
        return llr;
    }

    /// <summary>Sum-product decoding; true when every parity check holds. Errors = bits changed from the hard decisions.</summary>
    private static bool Ldpc(float[] llr, out byte[] cw, out int errors)
    {
        var r = new float[Checks.Length, 7];
        var total = new float[174];
        var t = new float[7];
        var bits = cw = new byte[174];
        errors = 0;
        for (int iter = 0; iter <= Iterations; iter++)
        {
            Array.Copy(llr, total, 174);
            for (int m = 0; m < Checks.Length; m++)
                for (int i = 0; i < Checks[m].Length; i++) total[Checks[m][i]] += r[m, i];
            for (int n = 0; n < 174; n++) cw[n] = (byte)(total[n] < 0 ? 1 : 0);
            if (Checks.All(row => row.Sum(n => bits[n]) % 2 == 0))
            {
                for (int n = 0; n < 174; n++) if ((llr[n] < 0 ? 1 : 0) != cw[n]) errors++;
                return true;
            }
            for (int m = 0; m < Checks.Length; m++)
            {
                int d = Checks[m].Length;
                for (int i = 0; i < d; i++) t[i] = MathF.Tanh((total[Checks[m][i]] - r[m, i]) / 2);
                for (int i = 0; i < d; i++)
                {
                    float prod = 1;
                    for (int j = 0; j < d; j++) if (j != i) prod *= t[j];
                    r[m, i] = 2 * MathF.Atanh(Math.Clamp(prod, -0.999999f, 0.999999f));
                }
            }
        }
        return false;
    }

    /// <summary>Mean noise power of one magnitude cell, from the median of the whole slot.</summary>
    private static double NoisePower(FtxMonitor mon)
    {
        var hist = new int[256];
        int n = mon.NumBlocks * mon.BlockStride, half = n / 2, sum = 0, v = 0;
        for (int i = 0; i < n; i++) hist[mon.Mag[i]]++;
        while (v < 255 && (sum += hist[v]) < half) v++;
        // Noise power per cell is exponential, whose median is ln 2 times its mean.
        return Math.Pow(10, (v / 2.0 - 120) / 10) / Math.Log(2);
    }

    /// <summary>SNR in 2500 Hz: signal power at the sent tones over the noise of one cell, whose bandwidth is 0.75 / symbol period.</summary>
    private static int Snr(FtxMonitor mon, FtxCandidate c, int[] tones, double noise)
    {
        double sig = 0;
        int count = 0;
        for (int s = 0; s < tones.Length; s++)
        {
            int block = c.TimeOffset + s;
            if (block < 0 || block >= mon.NumBlocks) continue;
            sig += Math.Pow(10, (mon.Mag[Row(mon, block, c) + tones[s]] / 2.0 - 120) / 10);
            count++;
        }
        double ratio = Math.Max(sig / Math.Max(count, 1) / noise - 1, 1e-3);
        return (int)Math.Clamp(Math.Round(10 * Math.Log10(ratio * 0.0003 / mon.SymbolPeriod)), -30, 49);
    }
}
