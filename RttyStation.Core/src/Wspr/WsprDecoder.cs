using System.Numerics;
using RttyStation.Core.Dsp;

namespace RttyStation.Core.Wspr;

/// <summary>
/// Decodes the WSPR transmissions in one period: 114 s of 12 kHz audio starting at the period's
/// start. The 1400–1600 Hz band is taken down to a 375 Hz complex baseband; candidates are peaks
/// of the average spectrum; each is synchronised against the sync vector in time, frequency and
/// drift, then its soft symbols are de-interleaved and run through a Fano sequential decoder.
/// </summary>
public sealed class WsprDecoder
{
    private const int InputRate = 12000;
    private const int Rate = 375;                  // baseband rate: 12000 / 32
    private const int Sps = 256;                   // samples per symbol at 375 Hz
    private const double CentreHz = 1500;
    private const double HalfBinHz = Rate / 512.0; // spectrogram bin: half a tone spacing
    private const int MaxBin = 150;                // spectrogram keeps ±110 Hz around the centre
    private const int MaxCentre = 137;             // candidate centres within ±100 Hz
    private const int MaxCandidates = 40;
    private const double FanoDelta = 2.0;
    private const int FanoMaxCycles = 400_000;

    /// <summary>10·log10(2500 Hz / bin bandwidth): from power per 1.46 Hz bin to SNR in 2500 Hz.</summary>
    private static readonly double BandwidthDb = 10 * Math.Log10(2500 / WsprCodec.ToneSpacingHz);

    /// <summary>cos(2πm/256): tone k at sample n reads (k·n) mod 256; the sine reads three quarters on.</summary>
    private static readonly double[] Twiddle = Enumerable.Range(0, Sps).Select(m => Math.Cos(2 * Math.PI * m / Sps)).ToArray();

    private double[] _bbRe = [], _bbIm = [];
    private float[,] _ps = new float[0, 0];

    /// <summary>Decodes one period's audio (12 kHz, first sample at the period's start).</summary>
    public List<WsprSpot> Decode(float[] audio)
    {
        (_bbRe, _bbIm) = Downconvert(audio);
        int steps = Math.Max(0, (_bbRe.Length - Sps) / (Sps / 2) + 1);
        _ps = Spectrogram(steps);

        var all = new float[steps * (2 * MaxBin + 1)];
        Buffer.BlockCopy(_ps, 0, all, 0, all.Length * sizeof(float));
        Array.Sort(all);
        double noise = all.Length == 0 ? 1 : Math.Max(all[all.Length / 2] / Math.Log(2), 1e-30);

        var spots = new List<WsprSpot>();
        foreach (int c in Candidates(steps))
        {
            if (spots.Any(s => Math.Abs(s.AudioHz - CentreHz - c * HalfBinHz) < 4)) continue;
            var (t0, f0, drift) = Synchronise(c, steps);
            var p = Demodulate(t0, f0, drift);
            var bits = Fano(SoftMetrics(p));
            if (bits is null || WsprCodec.Unpack(bits) is not { } message) continue;
            if (spots.Any(s => s.Message == message)) continue;

            var symbols = WsprCodec.Encode(message);
            double signal = 0;
            for (int i = 0; i < WsprCodec.SymbolCount; i++) signal += p[i, symbols[i]];
            double snr = 10 * Math.Log10(Math.Max(signal / WsprCodec.SymbolCount / noise - 1, 1e-3)) - BandwidthDb;
            spots.Add(new WsprSpot(message, Math.Round(snr), Math.Round(t0 / (double)Rate - 1.0, 1) + 0.0,
                Math.Round(CentreHz + f0, 1), (int)Math.Round(drift)));
        }
        return spots;
    }

    /// <summary>The 1500 ± 187.5 Hz band as complex samples at 375 Hz: one long FFT, keep the
    /// band's bins, inverse FFT.</summary>
    private static (double[] Re, double[] Im) Downconvert(float[] audio)
    {
        const int n = 1 << 21, m = n / (InputRate / Rate);
        var re = new double[n];
        var im = new double[n];
        int len = Math.Min(audio.Length, n);
        for (int i = 0; i < len; i++) re[i] = audio[i];
        Fft.Forward(re, im);

        int k0 = (int)(CentreHz * n / InputRate);
        var bre = new double[m];
        var bim = new double[m];
        for (int j = -m / 2; j < m / 2; j++)
        {
            // Conjugating before and after a forward FFT gives the inverse.
            bre[(j + m) % m] = re[k0 + j];
            bim[(j + m) % m] = -im[k0 + j];
        }
        Fft.Forward(bre, bim);
        int count = (len + 31) / 32;
        return (bre[..count], bim[..count].Select(v => -v).ToArray());
    }

    /// <summary>Power per half-symbol step and half-tone bin (index MaxBin is the 1500 Hz centre),
    /// each from one symbol's length of samples.</summary>
    private float[,] Spectrogram(int steps)
    {
        var ps = new float[steps, 2 * MaxBin + 1];
        var re = new double[512];
        var im = new double[512];
        for (int k = 0; k < steps; k++)
        {
            Array.Clear(re);
            Array.Clear(im);
            Array.Copy(_bbRe, k * Sps / 2, re, 0, Sps);
            Array.Copy(_bbIm, k * Sps / 2, im, 0, Sps);
            Fft.Forward(re, im);
            for (int b = -MaxBin; b <= MaxBin; b++)
            {
                int ix = (b + 512) % 512;
                ps[k, b + MaxBin] = (float)(re[ix] * re[ix] + im[ix] * im[ix]);
            }
        }
        return ps;
    }

    /// <summary>Centres (in half-tone bins from 1500 Hz) where the time-averaged power of four
    /// tones peaks clearly above the noise, strongest first.</summary>
    private List<int> Candidates(int steps)
    {
        var avg = new double[2 * MaxBin + 1];
        for (int k = 0; k < steps; k++)
            for (int b = 0; b < avg.Length; b++) avg[b] += _ps[k, b];

        var sum = new double[2 * MaxCentre + 1];
        for (int c = -MaxCentre; c <= MaxCentre; c++)
            sum[c + MaxCentre] = avg[MaxBin + c - 3] + avg[MaxBin + c - 1] + avg[MaxBin + c + 1] + avg[MaxBin + c + 3];
        var sorted = sum.Order().ToArray();
        double floor = Math.Max(sorted[sorted.Length * 3 / 10], 1e-30);

        var peaks = new List<(int Centre, double Level)>();
        for (int i = 1; i < sum.Length - 1; i++)
            if (sum[i] > sum[i - 1] && sum[i] >= sum[i + 1] && sum[i] > 1.08 * floor)
                peaks.Add((i - MaxCentre, sum[i]));
        return peaks.OrderByDescending(p => p.Level).Take(MaxCandidates).Select(p => p.Centre).ToList();
    }

    /// <summary>Start sample, baseband centre frequency (Hz) and drift (Hz over the message) that
    /// best match the sync vector: a coarse search on the spectrogram, then finer steps on the
    /// baseband samples.</summary>
    private (int T0, double F0, double Drift) Synchronise(int centre, int steps)
    {
        double best = double.MinValue;
        int bestLag = 0, bestC = centre, bestDrift = 0;
        for (int c = centre - 1; c <= centre + 1; c++)
            for (int drift = -4; drift <= 4; drift++)
                for (int lag = -4; lag <= 12; lag++)
                {
                    double num = 0, den = 1e-30;
                    for (int i = 0; i < WsprCodec.SymbolCount; i++)
                    {
                        int k = lag + 2 * i;
                        if (k < 0 || k >= steps) continue;
                        int b = MaxBin + c + (int)Math.Round(drift * (i - 80.5) / 161.0);
                        double p0 = _ps[k, b - 3], p1 = _ps[k, b - 1], p2 = _ps[k, b + 1], p3 = _ps[k, b + 3];
                        num += (WsprCodec.Sync[i] == 1 ? 1 : -1) * (p1 + p3 - p0 - p2);
                        den += p0 + p1 + p2 + p3;
                    }
                    if (num / den > best) (best, bestLag, bestC, bestDrift) = (num / den, lag, c, drift);
                }

        int t0 = bestLag * Sps / 2;
        double f0 = bestC * HalfBinHz, dr = bestDrift * HalfBinHz;
        t0 += (int)Refine(s => SyncMetric(Demodulate(t0 + (int)s, f0, dr)), 64, 16);
        f0 += Refine(x => SyncMetric(Demodulate(t0, f0 + x, dr)), 0.45, 0.15);
        dr += Refine(x => SyncMetric(Demodulate(t0, f0, dr + x)), 1, 0.5);
        t0 += (int)Refine(s => SyncMetric(Demodulate(t0 + (int)s, f0, dr)), 12, 4);
        return (t0, f0, dr);
    }

    /// <summary>The offset in [−span, span] (by step) that maximises the metric.</summary>
    private static double Refine(Func<double, double> metric, double span, double step)
    {
        double best = double.MinValue, bestX = 0;
        for (int i = -(int)Math.Round(span / step); i * step <= span + 1e-9; i++)
        {
            double v = metric(i * step);
            if (v > best) (best, bestX) = (v, i * step);
        }
        return bestX;
    }

    /// <summary>Correlation of the four tone powers with the sync vector, normalised by total power.</summary>
    private static double SyncMetric(double[,] p)
    {
        double num = 0, den = 1e-30;
        for (int i = 0; i < WsprCodec.SymbolCount; i++)
        {
            num += (WsprCodec.Sync[i] == 1 ? 1 : -1) * (p[i, 1] + p[i, 3] - p[i, 0] - p[i, 2]);
            den += p[i, 0] + p[i, 1] + p[i, 2] + p[i, 3];
        }
        return num / den;
    }

    /// <summary>Power of each of the four tones in each symbol, for a start sample, centre
    /// frequency and linear drift.</summary>
    private double[,] Demodulate(int t0, double f0, double drift)
    {
        var p = new double[WsprCodec.SymbolCount, 4];
        Span<double> re = stackalloc double[4], im = stackalloc double[4];
        for (int i = 0; i < WsprCodec.SymbolCount; i++)
        {
            // Mixing by tone 0 puts tone k at k cycles per symbol.
            double f = f0 + drift * (i - 80.5) / 161.0 - 1.5 * WsprCodec.ToneSpacingHz;
            double dwr = Math.Cos(2 * Math.PI * f / Rate), dwi = -Math.Sin(2 * Math.PI * f / Rate), wr = 1, wi = 0;
            re.Clear();
            im.Clear();
            for (int n = 0, t = t0 + i * Sps; n < Sps; n++, t++)
            {
                if ((uint)t < (uint)_bbRe.Length)
                {
                    double xr = _bbRe[t] * wr - _bbIm[t] * wi, xi = _bbRe[t] * wi + _bbIm[t] * wr;
                    for (int k = 0; k < 4; k++)
                    {
                        double c = Twiddle[(k * n) & (Sps - 1)], s = -Twiddle[(k * n + 3 * Sps / 4) & (Sps - 1)];
                        re[k] += xr * c - xi * s;
                        im[k] += xr * s + xi * c;
                    }
                }
                (wr, wi) = (wr * dwr - wi * dwi, wr * dwi + wi * dwr);
            }
            for (int k = 0; k < 4; k++) p[i, k] = re[k] * re[k] + im[k] * im[k];
        }
        return p;
    }

    /// <summary>Fano branch metrics per coder output bit (de-interleaved): [p, b] is
    /// log2(2·P(bit = b)) − 1/2, from the amplitude difference of the two tones a data bit chooses
    /// between, scaled to a log-likelihood ratio.</summary>
    private static double[,] SoftMetrics(double[,] p)
    {
        var y = new double[WsprCodec.SymbolCount];
        for (int i = 0; i < y.Length; i++)
        {
            int s = WsprCodec.Sync[i];
            y[i] = Math.Sqrt(p[i, s + 2]) - Math.Sqrt(p[i, s]);
        }
        double m2 = y.Average(v => v * v) + 1e-30, mu = y.Average(Math.Abs);
        double sigma2 = Math.Max(m2 - mu * mu, 0.05 * m2);

        var metric = new double[WsprCodec.SymbolCount, 2];
        for (int q = 0; q < y.Length; q++)
        {
            double llr = Math.Clamp(2 * mu * y[WsprCodec.Order[q]] / sigma2, -30, 30);
            metric[q, 1] = 0.5 - Math.Log2(1 + Math.Exp(-llr));
            metric[q, 0] = 0.5 - Math.Log2(1 + Math.Exp(llr));
        }
        return metric;
    }

    /// <summary>Fano sequential decoding of the K=32 code: the 81 input bits, or null when the
    /// search gives up.</summary>
    private static byte[]? Fano(double[,] metric)
    {
        const int nBits = WsprCodec.CodedBits, dataBits = 50;
        var state = new uint[nBits + 1];
        var gamma = new double[nBits + 1];
        var branch = new double[nBits, 2];   // [d, 0] best branch metric, [d, 1] second best
        var bestBit = new uint[nBits];
        var tried = new int[nBits];          // 0: on the best branch, 1: on the second

        void Branches(int d)
        {
            double Metric(uint bit)
            {
                uint r = (state[d] << 1) | bit;
                return metric[2 * d, BitOperations.PopCount(r & WsprCodec.Poly1) & 1]
                     + metric[2 * d + 1, BitOperations.PopCount(r & WsprCodec.Poly2) & 1];
            }
            double m0 = Metric(0);
            if (d >= dataBits) { (branch[d, 0], branch[d, 1], bestBit[d]) = (m0, double.NegativeInfinity, 0); return; }
            double m1 = Metric(1);
            (branch[d, 0], branch[d, 1], bestBit[d]) = m1 > m0 ? (m1, m0, 1u) : (m0, m1, 0u);
        }

        int d = 0;
        double threshold = 0;
        Branches(0);
        for (int cycle = 0; cycle < FanoMaxCycles; cycle++)
        {
            double next = gamma[d] + branch[d, tried[d]];
            if (next >= threshold)
            {
                // On a first visit the threshold is raised as far as the new metric allows.
                if (gamma[d] < threshold + FanoDelta)
                    while (next >= threshold + FanoDelta) threshold += FanoDelta;
                state[d + 1] = (state[d] << 1) | (bestBit[d] ^ (uint)tried[d]);
                gamma[++d] = next;
                if (d == nBits)
                {
                    var bits = new byte[nBits];
                    for (int i = 0; i < nBits; i++) bits[i] = (byte)(state[i + 1] & 1);
                    return bits;
                }
                Branches(d);
                tried[d] = 0;
                continue;
            }
            // Look back: step back while the previous node stays above the threshold, then try its
            // second branch; where no step back is allowed, lower the threshold.
            while (true)
            {
                if (d > 0 && gamma[d - 1] >= threshold)
                {
                    d--;
                    if (tried[d] == 0 && d < dataBits) { tried[d] = 1; break; }
                }
                else
                {
                    threshold -= FanoDelta;
                    tried[d] = 0;
                    break;
                }
            }
        }
        return null;
    }
}
