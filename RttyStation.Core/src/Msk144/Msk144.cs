using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using RttyStation.Core.Ftx;

namespace RttyStation.Core.Msk144;

/// <summary>
/// Shared MSK144 code used by the decoder and test-signal generator.
/// </summary>
public static class Msk144Code
{
    /// <summary>Supported T/R period lengths in seconds.</summary>
    public static readonly int[] Periods = { 15, 30 };

    public const int SampleRate = 12000;
    public const int FrameBits = 144;
    public const int SamplesPerBit = 6;
    public const int FrameSamples = FrameBits * SamplesPerBit;
    public const double LowToneHz = 1000.0;
    public const double CenterHz = 1500.0;

    /// <summary>The 8-bit sync word, sent twice in every frame.</summary>
    public static readonly byte[] SyncWord = { 0, 1, 1, 1, 0, 0, 1, 0 };

    /// <summary>The 13-bit CRC (poly 0x15D7), computed over 77 message bits padded with zeros to 96 bits.</summary>
    public static int Crc13(ReadOnlySpan<byte> bits77)
    {
        int reg = 0;
        // The 77 bits are followed by 19 zeros, making 96 shifts. The top bit is read before the
        // shift, so the 13-bit register is reduced by 0x15D7 whenever a one leaves it.
        for (int i = 0; i < 96; i++)
        {
            int bit = i < 77 ? bits77[i] : 0;
            int top = (reg >> 12) & 1;
            reg = ((reg << 1) | bit) & 0x1FFF;
            if (top != 0) reg ^= 0x15D7;
        }
        return reg;
    }

    /// <summary>True if the 90-bit codeword (77 message + 13 CRC) carries a good CRC.</summary>
    public static bool CrcOk(ReadOnlySpan<byte> cw)
    {
        int crc = Crc13(cw[..77]);
        for (int i = 0; i < 13; i++)
            if (cw[77 + i] != ((crc >> (12 - i)) & 1)) return false;
        return true;
    }

    /// <summary>77 message bits (MSB first) of a big-endian payload.</summary>
    public static byte[] PayloadBits(byte[] payload)
    {
        var bits = new byte[77];
        for (int i = 0; i < 77; i++)
            bits[i] = (byte)((payload[i >> 3] >> (7 - (i & 7))) & 1);
        return bits;
    }

    /// <summary>Pack 77 message bits into a 10-byte payload, MSB first.</summary>
    public static byte[] BitsToPayload(ReadOnlySpan<byte> bits77)
    {
        var p = new byte[10];
        for (int i = 0; i < 77; i++)
            if (bits77[i] != 0) p[i >> 3] |= (byte)(0x80 >> (i & 7));
        return p;
    }

    /// <summary>
    /// Build the 144-bit MSK144 frame bits for a payload: the 8-bit sync word, the first 48 codeword bits,
    /// the sync word again, then the remaining 80 codeword bits.
    /// </summary>
    public static byte[] FrameBitsFor(byte[] payload)
    {
        var bits90 = new byte[90];
        PayloadBits(payload).CopyTo(bits90, 0);
        int crc = Crc13(bits90.AsSpan(0, 77));
        for (int i = 0; i < 13; i++) bits90[77 + i] = (byte)((crc >> (12 - i)) & 1);
        // The encoded result must supply at least 128 bits: 48 go before the second sync word and
        // 80 after it.
        byte[] code = Msk144Ldpc.Encode(bits90);

        var bits = new byte[FrameBits];
        SyncWord.CopyTo(bits, 0);
        Array.Copy(code, 0, bits, 8, 48);
        SyncWord.CopyTo(bits, 56);
        Array.Copy(code, 48, bits, 64, 80);
        return bits;
    }

    /// <summary>
    /// Map 144 frame bits to per-bit tone choices (0 = low tone, 1 = high tone) by comparing each bit of a pair
    /// with its predecessor and with the first bit of the next pair (wrapping at the end of the frame).
    /// </summary>
    public static byte[] Tones(byte[] frameBits)
    {
        var tones = new byte[FrameBits];
        for (int n = 1; n <= 72; n++)
        {
            int seq1 = frameBits[2 * n - 2];
            int seq2 = frameBits[2 * n - 1];
            // For the last pair (n = 72), index 144 wraps to 0, the first sync bit.
            int seq0 = frameBits[(2 * n) % FrameBits];
            tones[2 * n - 2] = (seq2 == seq1) ? (byte)0 : (byte)1;
            tones[2 * n - 1] = (seq2 == seq0) ? (byte)1 : (byte)0;
        }
        return tones;
    }

    /// <summary>Synthesize the MSK144 waveform: phase-continuous tone steering, 6 samples per bit at 12 kHz, raised-cosine ramps at both ends.</summary>
    public static float[] Synthesize(byte[] tones, double seconds, int sampleRate, double lowToneHz = LowToneHz)
    {
        // For example, 15 s at 12 kHz is 180000 samples, and the 144 tones repeat every 864
        // samples.
        long total = (long)(seconds * sampleRate);
        var x = new float[total];
        double ph = 0; double rate = (double)SamplesPerBit / SampleRate;   // seconds per bit
        // This is 36 samples at 12 kHz.
        int ramp = Math.Max(1, (int)(0.003 * sampleRate));        // ~3 ms shaping
        for (long n = 0; n < total; n++)
        {
            long bit = (long)(n / (rate * sampleRate));
            int useHigh = tones[bit % FrameBits];
            // The high tone is lowToneHz + 1000 Hz, which is 2000 Hz by default. Accumulating the
            // phase keeps it continuous across tone changes.
            ph += 2 * Math.PI * (lowToneHz + 1000.0 * useHigh) / sampleRate;
            if (ph > 2 * Math.PI) ph -= 2 * Math.PI;
            double env = n < ramp ? 0.5 - 0.5 * Math.Cos(Math.PI * n / ramp)
                       : (n >= total - ramp ? 0.5 - 0.5 * Math.Cos(Math.PI * (total - 1 - n) / ramp) : 1.0);
            x[n] = (float)(Math.Sin(ph) * env);
        }
        return x;
    }
}

/// <summary>One MSK144-decoded message.</summary>
public sealed record Msk144Decoded(string Text, int Snr, double Time, double FrequencyHz, int Frames, FtxMessage Message);

/// <summary>
/// MSK144 decoder. The audio is mixed down to complex baseband around 1500 Hz, strong "ping" regions are located
/// from per-frame power, and each region is searched for the frequency offset and the best sync alignments.
/// Soft bits are summed coherently over one or more frames, then LDPC-decoded and checked as an FTx message.
/// Callers supply audio via <see cref="Decode(float[])"/> and receive one <see cref="Msk144Decoded"/> per
/// distinct message found in the buffer.
/// </summary>
public sealed class Msk144Decoder
{
    private const int Fs = Msk144Code.SampleRate;
    private const int Nspm = Msk144Code.FrameSamples;            // 864, one 144-bit frame
    private const int Step = Nspm / 4;                            // 216, a quarter-frame scan hop

    /// <summary>Frequency-search half-width in Hz around the 1500 Hz centre.</summary>
    public double Tolerance { get; set; } = 100.0;

    /// <summary>Frame power, as a multiple of the noise floor, above which a frame counts as part of a ping.</summary>
    public double PingThreshold { get; set; } = 1.25;

    /// <summary>Max LDPC iterations per soft decode, and the hard-error count at which a decode is rejected.</summary>
    public int MaxIterations { get; set; } = 20;
    public int MaxHardErrors { get; set; } = 17;

    public FtxCallsignHashTable Callsigns { get; } = new();

    // Noise power estimate of the last decoded buffer, used for the SNR report.
    private double _sigma2 = 1.0;

    /// <summary>Half-sine pulse shape over 12 samples.</summary>
    private static readonly double[] Pp = Enumerable.Range(0, 12).Select(i => Math.Sin(i * Math.PI / 12)).ToArray();

    /// <summary>42-sample complex reference for the 8-bit sync word: even bits on the real axis, odd bits on the imaginary axis.</summary>
    private static readonly Complex[] SyncTemplate = BuildTemplate();

    /// <summary>Decode all MSK144 messages in <paramref name="audio"/>.</summary>
    public List<Msk144Decoded> Decode(float[] audio)
    {
        var results = new List<Msk144Decoded>();
        // 1728 samples is 0.144 s at 12 kHz.
        if (audio.Length < 2 * Nspm) return results;           // need at least two full frames to search

        var c = Baseband(audio);                               // complex signal centred at 1500 Hz
        // Noise power estimate over 4096-sample frames, taken as the median over bins outside the tone band.
        _sigma2 = RawNoiseVariance(audio);
        // For example, 12000 samples give (12000 − 864) / 216 + 1 = 52 frames at quarter-frame
        // spacing, the last ending at sample 11880.
        int frames = (c.Length - Nspm) / Step + 1;
        var powPerFrame = new double[frames];
        for (int k = 0; k < frames; k++)
        {
            double p = 0;
            for (int j = 0; j < Nspm; j++) p += c[k * Step + j].Magnitude * c[k * Step + j].Magnitude;
            powPerFrame[k] = p / Nspm;
        }
        var sorted = (double[])powPerFrame.Clone();
        Array.Sort(sorted);
        // This takes the value one third up the sorted list, so a buffer mostly full of pings
        // still gets a floor from its quieter frames. The 1e-20 minimum keeps the threshold
        // positive on silence.
        double noiseFloor = Math.Max(sorted[sorted.Length / 3], 1e-20);

        // ----- Candidate analysis windows --------------------------------------------------
        // Runs of frames above PingThreshold × the noise floor, widened by a frame before and two after,
        // at most 30 of them, strongest first; the whole buffer is tried last.
        var pingRegions = new List<(int start, int end, double metric)>();
        for (int k = 0; k < frames; k++)
        {
            if (powPerFrame[k] < PingThreshold * noiseFloor) continue;
            int start = k;
            double peak = powPerFrame[k];
            while (k + 1 < frames && powPerFrame[k + 1] >= PingThreshold * noiseFloor)
            {
                k++;
                peak = Math.Max(peak, powPerFrame[k]);
            }
            // Each region starts one frame before the first frame over threshold and ends two
            // frames after the last one's start, clamped to the buffer.
            pingRegions.Add((Math.Max(0, start * Step - Nspm), Math.Min(c.Length, k * Step + 2 * Nspm), peak));
        }
        // The whole-buffer region is appended after Take(30), so it is always tried.
        var regions = pingRegions.OrderByDescending(r => r.metric).Take(30).ToList();
        regions.Add((0, c.Length, 0));                         // whole-period fallback

        foreach (var reg in regions)
        {
            int rStart = reg.start, rEnd = reg.end;
            // 906 samples are one frame plus the 42-sample sync template.
            if (rEnd - rStart < Nspm + 42) continue;           // need a frame plus a sync sliver
            var r = TryRegion(c, rStart, rEnd, noiseFloor);
            // Regions run strongest first and the fallback last, so for repeated text the earliest
            // region's result is the one kept.
            if (r != null && !results.Any(x => x.Text == r.Text)) results.Add(r);
        }
        return results;
    }

    /// <summary>
    /// Noise power of the raw sample stream: Hann-windowed 4096-point DFTs are averaged over all full frames,
    /// the bins between 300–800 Hz and 2200–2800 Hz (outside the MSK tones) are collected, and their median is
    /// scaled by the window's power sum.
    /// </summary>
    private static double RawNoiseVariance(float[] x)
    {
        const int framelen = 4096;

        var re = new double[framelen]; var im = new double[framelen];
        var noisePow = new double[framelen / 2];
        int used = 0;

        for (int k = 0; k + framelen <= x.Length; k += framelen)
        {
            for (int n = 0; n < framelen; n++)
            {
                double w = 0.5 - 0.5 * Math.Cos(2 * Math.PI * n / framelen);
                re[n] = x[k + n] * w; im[n] = 0;
            }
            Fft(re, im);
            for (int i = 0; i < framelen / 2; i++) noisePow[i] += re[i] * re[i] + im[i] * im[i];
            used++;
        }

        // Audio shorter than 4096 samples yields a noise power of 1.
        if (used == 0) return 1;
        double df = Fs / (double)framelen;  // each DFT bin in Hz
        var stats = new List<double>();
        for (int i = 0; i < framelen / 2; i++)
        {
            double f = i * df;
            // At 12000 / 4096 ≈ 2.93 Hz per bin, each band holds about 170 bins.
            if (f >= 300 && (f <= 800 || (f >= 2200 && f <= 2800))) stats.Add(noisePow[i] / used);
        }
        stats.Sort();
        return stats[stats.Count / 2] / 1536.0;       // 4096 × 3/8, the Hann window's power sum
    }

    /// <summary>Start sample, within the frame, of the half-sine pulse carrying bit <paramref name="k"/> (1-based).</summary>
    private static int PulseStart(int k) => ((6 * (k - 2)) % Nspm + Nspm) % Nspm;

    /// <summary>42-sample complex reference for the sync word: each sync bit contributes ±pp on its pulse,
    /// on the real axis for even bits and on the imaginary axis for odd bits.</summary>
    private static Complex[] BuildTemplate()
    {
        // This reads Pp, so Pp has to stay declared above SyncTemplate, because static field
        // initializers run in textual order.
        var t = new Complex[42];
        for (int i = 1; i <= 8; i++)
        {
            double cs = 2 * Msk144Code.SyncWord[i - 1] - 1;
            int startLoc = PulseStart(i);
            for (int j = 0; j < 12; j++)
            {
                int ib = (startLoc + j) % Nspm;
                // Only samples 0–41 are kept. Bit 1 contributes just its wrapped tail (samples
                // 0–5), and bit 8, which starts at 36, contributes only its first six samples.
                if (ib >= 0 && ib < 42) t[ib] += (i % 2 == 0) ? new Complex(cs * Pp[j], 0) : new Complex(0, cs * Pp[j]);
            }
        }
        return t;
    }

    // ---------------------------------------------------------------------------------------
    //  Baseband: shift 1500 Hz to zero, then low-pass.
    // ---------------------------------------------------------------------------------------

    private static Complex[] Baseband(float[] x)
    {
        int n = x.Length;
        var shifted = new Complex[n];
        double w = Math.PI / 4;
        // π/4 rad per sample at 12 kHz is 1500 Hz, so the centre lands at DC and the 1000/2000 Hz
        // tones at ±500 Hz.
        for (int i = 0; i < n; i++) shifted[i] = new Complex(x[i] * Math.Cos(w * i), -x[i] * Math.Sin(w * i));
        // FIR low-pass with 1100 Hz cutoff, 63 taps, Hamming window.
        var filtered = new Complex[n];
        int half = Lowpass.Length / 2;
        for (int i = 0; i < n; i++)
        {
            var acc = Complex.Zero;
            for (int j = 0; j < Lowpass.Length; j++)
            {
                int k = i + j - half;
                if (k >= 0 && k < n) acc += shifted[k] * Lowpass[j];
            }
            filtered[i] = 2 * acc;                     // x2 restores the amplitude lost by the mix-down
        }
        return filtered;
    }

    /// <summary>Low-pass prototype: 63 taps, Hamming window, 1100 Hz cutoff, unity DC gain.</summary>
    private static readonly double[] Lowpass = BuildLowpass();

    private static double[] BuildLowpass()
    {
        const double fcut = 1100.0 / Fs;               // normalized to the sample rate
        var h = new double[63];
        double s = 0;
        for (int i = 0; i < 63; i++)
        {
            double t = i - 31;
            double sinc = t == 0 ? 2 * fcut : Math.Sin(2 * Math.PI * fcut * t) / (Math.PI * t);
            // The Hamming window spans 62 intervals and is symmetric about tap 31.
            h[i] = sinc * (0.54 - 0.46 * Math.Cos(2 * Math.PI * i / 62));
            s += h[i];
        }
        for (int i = 0; i < 63; i++) h[i] /= s;
        return h;
    }

    // ---------------------------------------------------------------------------------------
    //  Per-window analysis: frequency estimate, best sync alignments, and soft bits over frame sets.
    // ---------------------------------------------------------------------------------------

    private Msk144Decoded TryRegion(Complex[] c, int start, int end, double noise)
    {
        int len = end - start;
        double fOffset = EstimateOffset(c, start, len);

        var r = new Complex[len];
        for (int i = 0; i < len; i++)
        {
            double ang = -2 * Math.PI * fOffset * i / Fs;
            r[i] = c[start + i] * new Complex(Math.Cos(ang), Math.Sin(ang));   // frequency-corrected working array
        }

        int lagCount = len - Nspm;
        if (lagCount <= 0) return null;

        // Sync correlation at every lag: both sync slivers of the frame (bits 0 and 56).
        var corr0 = new double[lagCount];
        // Keeping lag below len − 864 keeps the second sliver's reads, up to lag + 377, inside r.
        for (int lag = 0; lag < lagCount; lag++)
        {
            Complex p1 = Complex.Zero, p2 = Complex.Zero;
            for (int k = 0; k < 42; k++)
            {
                var tc = Complex.Conjugate(SyncTemplate[k]);
                p1 += r[lag + k] * tc;                                          // first sync
                p2 += r[lag + 56 * Msk144Code.SamplesPerBit + k] * tc;         // second sync at bit 56
            }
            corr0[lag] = p1.Magnitude + p2.Magnitude;
        }

        // Up to six best lags, at least 10 samples apart.
        var bestLags = new List<int>();
        foreach (int t in Enumerable.Range(0, lagCount).OrderByDescending(i => corr0[i]))
        {
            // A lag within 10 samples of one already chosen belongs to the same peak.
            if (bestLags.Any(p => Math.Abs(p - t) < 10)) continue;
            bestLags.Add(t);
            if (bestLags.Count >= 6) break;
        }

        foreach (int lag in bestLags)
        {
            // All whole frames in the window that are aligned with this lag.
            int first = lag;
            while (first - Nspm >= 0) first -= Nspm;
            var starts = new List<int>();
            for (int f = first; f + Nspm <= len; f += Nspm) starts.Add(f);

            var framePower = starts.ToDictionary(f => f, f =>
            {
                double p = 0;
                for (int j = 0; j < Nspm; j++) p += r[f + j].Magnitude * r[f + j].Magnitude;
                return p / Nspm;
            });
            var byPower = starts.OrderByDescending(f => framePower[f]).ToList();

            // Frame sets to try: the lag itself, the three strongest frames alone, the 2..4 strongest together,
            // the frames above noise, and all frames.
            var sets = new List<List<int>> { new List<int> { lag } };
            foreach (int f in byPower.Take(3))
                if (f != lag) sets.Add(new List<int> { f });
            // With fewer than four frames, the growing sets stop at the frame count.
            for (int n = 2; n <= Math.Min(4, byPower.Count); n++) sets.Add(byPower.Take(n).ToList());
            var strong = starts.Where(f => framePower[f] > 1.1 * noise).ToList();
            if (strong.Count > 4) sets.Add(strong);
            if (starts.Count > 4) sets.Add(starts);

            foreach (var set in sets)
            {
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    // Attempts 0–2 give shifts −1, 0, +1 with flat phase; attempts 3–5 repeat the
                    // shifts with a linear phase.
                    int shift = attempt % 3 - 1;                                  // -1, 0, +1 sample
                    var frameStarts = set.Select(f => f + shift).Where(f => f >= 0 && f + Nspm <= len).ToList();
                    var soft = SoftBits(r, frameStarts, attempt >= 3, out int badSync);
                    if (soft == null || badSync > 4) continue;

                    var llr = new float[128];
                    // RMS normalisation keeps the LLR scale independent of signal level and of how
                    // many frames were summed. An all-zero sum is skipped.
                    double rms = Math.Sqrt(soft.Average(v => v * v));
                    if (rms <= 0) continue;
                    // The LLRs skip sync bits 0–7 and 56–63, leaving 48 + 80 = 128 codeword values
                    // in the order FrameBitsFor laid them out.
                    for (int i = 0; i < 48; i++) llr[i] = (float)(2 * (soft[8 + i] / rms) / 0.36);
                    for (int i = 0; i < 80; i++) llr[48 + i] = (float)(2 * (soft[64 + i] / rms) / 0.36);

                    if (!Msk144Ldpc.Decode(llr, MaxIterations, out byte[] cw, out int hardErrors) || hardErrors >= MaxHardErrors)
                        continue;

                    var msg = new FtxMessage();
                    Msk144Code.BitsToPayload(cw.AsSpan(0, 77)).CopyTo(msg.Payload, 0);
                    // A payload that fails FTx decoding or yields blank text is dropped, and the
                    // next attempt runs.
                    if (msg.Decode(Callsigns, out string text) != default || string.IsNullOrWhiteSpace(text)) continue;

                    double energy = 0;
                    int count = 0;
                    foreach (int f in set)
                    {
                        for (int j = 0; j < Nspm; j++)
                        {
                            energy += r[f + j].Magnitude * r[f + j].Magnitude;
                            count++;
                        }
                    }
                    double signal = energy / Math.Max(count, 1) - 0.7333 * _sigma2;
                    // Flooring the signal at 1e-12 keeps a negative estimate computable; the
                    // result is clamped to −15…30 dB.
                    int snr = (int)Math.Round(Math.Clamp(10 * Math.Log10(Math.Max(signal, 1e-12) / (0.8333 * _sigma2)) + 1, -15, 30));
                    double time = (start + set[0]) / (double)Fs;
                    return new Msk144Decoded(text, snr, Math.Round(time, 1), Math.Round(Msk144Code.CenterHz + fOffset), set.Count, msg);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Frequency offset estimate: squaring the MSK signal produces lines at ±1000 Hz + 2·offset, so the offset
    /// within ±Tolerance that maximises the power at both lines wins.
    /// </summary>
    private double EstimateOffset(Complex[] c, int start, int len)
    {
        int n = 1;
        while (n < Math.Min(len, 16384)) n <<= 1;
        // n is the next power of two at or above min(len, 16384), but at least 4096. For example,
        // 3000 samples give 4096, while 20000 give 16384 and only their first 16384 samples are
        // transformed.
        n = Math.Max(n, 4096);

        var re = new double[n]; var im = new double[n];
        for (int i = 0; i < Math.Min(len, n); i++)
        {
            var sq = c[start + i] * c[start + i];
            re[i] = sq.Real;
            im[i] = sq.Imaginary;
        }
        Fft(re, im);

        double df = (double)Fs / n;
        double best = -1, bestOffset = 0;
        // The search steps half a bin; at n = 4096 a bin is about 2.93 Hz, so steps are about 1.46
        // Hz.
        for (double f = -Tolerance; f <= Tolerance; f += df / 2)
        {
            double p = Mag(re, im, (1000 + 2 * f) / df, n) + Mag(re, im, (-1000 + 2 * f) / df, n);
            if (p > best)
            {
                best = p;
                bestOffset = f;
            }
        }
        return bestOffset;
    }

    private static double Mag(double[] re, double[] im, double bin, int n)
    {
        int k = (int)Math.Round(bin);
        // Negative bins wrap into the top half of the FFT, where negative frequencies sit.
        k = (k % n + n) % n;
        return re[k] * re[k] + im[k] * im[k];
    }

    /// <summary>
    /// Coherent soft bits summed over the given frame starts. The carrier phase is taken from the two sync slivers;
    /// with <paramref name="linearPhase"/> a phase slope between them is also tracked. <paramref name="badSync"/>
    /// is the larger count of wrong hard bits in the two sync words.
    /// </summary>
    private static double[] SoftBits(Complex[] r, List<int> frames, bool linearPhase, out int badSync)
    {
        // 99 makes a null result fail the caller's badSync > 4 test as well.
        badSync = 99;
        if (frames.Count == 0) return null;

        var soft = new double[144];
        foreach (int f0 in frames)
        {
            Complex s1 = Complex.Zero, s2 = Complex.Zero;
            for (int k = 0; k < 42; k++)
            {
                var tc = Complex.Conjugate(SyncTemplate[k]);
                s1 += r[f0 + k] * tc;
                // 336 = 56 × 6 is the start of the second sync word; its 42-sample window ends at
                // sample 377, inside the frame.
                s2 += r[f0 + 336 + k] * tc;
            }

            double phase = s1.Phase;
            double dphi = s2.Phase - phase;
            while (dphi > Math.PI) dphi -= 2 * Math.PI;
            while (dphi < -Math.PI) dphi += 2 * Math.PI;
            double slope = dphi / 336;
            if (!linearPhase)
            {
                phase = (s1 + s2).Phase;
                slope = 0;
            }
            // With a phase slope, the phase taken from s1 belongs to the centre of the first
            // sliver, sample 21. Without one, the combined phase of both slivers is applied flat.
            double refSample = linearPhase ? 21 : 0;

            for (int bit = 1; bit <= 144; bit++)
            {
                // PulseStart(1) is 858, so bit 1's pulse wraps round the frame end to samples
                // 858–863 and 0–5. Bit 2 starts at 0 and bit 3 at 6, so adjacent 12-sample pulses
                // overlap by six samples.
                int q = PulseStart(bit);
                double acc = 0;
                for (int t = 0; t < 12; t++)
                {
                    int u = (q + t) % Nspm;
                    double ph = phase + slope * (u - refSample);
                    Complex w = r[f0 + u] * Complex.FromPolarCoordinates(1, -ph);
                    // Even 1-based bits are read on the real axis and odd ones on the imaginary
                    // axis, as in BuildTemplate. A soft value at or above zero means bit 1.
                    acc += (bit % 2 == 0 ? w.Real : w.Imaginary) * Pp[t];
                }
                soft[bit - 1] += acc;
            }
        }

        int bad1 = 0, bad2 = 0;
        for (int i = 0; i < 8; i++)
        {
            int h1 = soft[i] >= 0 ? 1 : 0;
            int h2 = soft[56 + i] >= 0 ? 1 : 0;
            if (h1 != Msk144Code.SyncWord[i]) bad1++;
            if (h2 != Msk144Code.SyncWord[i]) bad2++;
        }
        badSync = Math.Max(bad1, bad2);
        return soft;
    }

    /// <summary>In-place radix-2 complex FFT (length must be a power of two).</summary>
    private static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            // j counts in bit-reversed order, and each pair is swapped once when i < j.
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        // The butterflies need a power-of-two length; both callers use 4096 or a larger power of
        // two.
        for (int size = 2; size <= n; size <<= 1)
        {
            double ang = -2 * Math.PI / size;
            for (int s = 0; s < n; s += size)
            {
                for (int k = 0; k < size / 2; k++)
                {
                    double wr = Math.Cos(ang * k), wi = Math.Sin(ang * k);
                    int a = s + k, b = a + size / 2;
                    double tr = re[b] * wr - im[b] * wi;
                    double ti = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - tr;
                    im[b] = im[a] - ti;
                    re[a] += tr;
                    im[a] += ti;
                }
            }
        }
    }
}
