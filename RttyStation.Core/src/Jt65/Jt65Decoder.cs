/*
 * Decodes JT65 signals from one block of 11025 Hz audio, or 12 kHz audio resampled first. Decode
 * restarts the time-budget clock and builds whitened power spectra over time. FindCandidates ranks
 * sync-correlation peaks; for each peak, TryDecode turns tone powers into per-symbol probabilities
 * with Build and passes them to SoftRs for RS decoding with erasures. Near RxFrequency, if that
 * fails, it matches against the expected messages prepared by SetQsoContext. FindShorthand then
 * scans the same spectra for two-tone shorthand messages. Every pass reads _spec, _bLo and _nb, so
 * ComputeSpectra must run before any of them.
 */
using RttyStation.Core.Ftx;

namespace RttyStation.Core.Jt65;

/// <summary>One JT65 decode. <paramref name="FromExpected"/> marks an a-priori (expected QSO
/// message) decode, <paramref name="Shorthand"/> an RO/RRR/73 shorthand message.</summary>
public sealed record Jt65Decoded(string Text, int Snr, double Dt, double FrequencyHz, bool FromExpected, bool Shorthand);

/// <summary>
/// JT65 decoder: 4096-sample symbol spectra (11025 Hz, zero-padded to 8192,
/// quarter-symbol steps), sync-pattern candidate search, soft-decision
/// RS(63,12) decoding with random erasures, a-priori decoding of the messages
/// expected in the current QSO, and shorthand message detection.
/// </summary>
public sealed class Jt65Decoder
{
    private const int Rate = 11025;
    private const int Nsps = 4096;
    private const int Osr = 2;
    /// <summary>
    /// Zero-padding each 4096-sample frame to 8192 points halves the bin width to Df = 11025/8192 ≈
    /// 1.346 Hz, so one tone width spans two spectrum bins.
    /// </summary>
    private const int Nfft = Nsps * Osr;
    private const int StepsPerSymbol = 4;
    /// <summary>
    /// Spectra are taken every 1024 samples (about 92.9 ms), four per symbol; every time index in
    /// this class counts these steps.
    /// </summary>
    private const int Step = Nsps / StepsPerSymbol;
    private const double Df = Rate / (double)Nfft;

    public double MinFrequency { get; set; } = 200;
    public double MaxFrequency { get; set; } = 2700;
    public double RxTolerance { get; set; } = 50;
    /// <summary>
    /// Only this many of the strongest sync peaks reach TryDecode.
    /// </summary>
    public int MaxCandidates { get; set; } = 20;
    /// <summary>
    /// Sync threshold in robust z-score units (median/MAD-normalized), lowered to 70% within
    /// RxTolerance of RxFrequency.
    /// </summary>
    public double SyncThreshold { get; set; } = 4.5;
    /// <summary>Scale applied to the normalized tone powers when forming symbol probabilities.</summary>
    public double MetricScale { get; set; } = 1.0;
    /// <summary>
    /// Exponent of the weight (1 - rank/63) used when drawing erasures; larger values push erasures
    /// harder towards the least reliable symbols.
    /// </summary>
    public double ErasureShape { get; set; } = 2.0;
    /// <summary>
    /// Soft-decode trials used in the second, long pass of TryDecode; the first pass uses 60.
    /// </summary>
    public int Trials { get; set; } = 8000;
    /// <summary>
    /// Checked once per candidate before the long pass, against the clock started by Decode, so one
    /// Decode call can overrun it by up to one candidate's long pass.
    /// </summary>
    public double TimeBudgetSeconds { get; set; } = 9.0;
    /// <summary>
    /// Restarted by every Decode call, so the budget applies to the whole block, not to each
    /// candidate.
    /// </summary>
    private System.Diagnostics.Stopwatch _clock = new();
    /// <summary>How much the codeword log-likelihood must beat the
    /// random-symbol baseline to accept a decode.</summary>
    public double LlhMargin { get; set; } = 110;
    /// <summary>
    /// A decoded codeword may differ from the per-symbol best guesses in at most this many of its
    /// 63 symbols.
    /// </summary>
    public int MaxHardErrors { get; set; } = 44;
    /// <summary>How much an a-priori message must beat the random-symbol baseline to be accepted.</summary>
    public double ApMargin { get; set; } = 50;
    /// <summary>dB offset added to the reported SNR.</summary>
    public double SnrCorrection { get; set; } = 1.0;
    public FtxCallsignHashTable Callsigns { get; } = new();
    /// <summary>Receive frequency; candidates near it get a lower sync threshold and a-priori decoding.</summary>
    public double? RxFrequency { get; set; }

    /// <summary>
    /// Submode as a power of two (1, 2 or 4); it multiplies tone spacing, guard widths and
    /// shorthand tone widths throughout.
    /// </summary>
    private readonly int _mode;
    /// <summary>
    /// First spectrum bin kept in _spec; all bin indices in _spec are relative to it.
    /// </summary>
    private int _bLo;
    private int _nb;
    /// <summary>
    /// Whitened power, indexed [time step][bin - _bLo]; empty when the audio is shorter than one
    /// symbol.
    /// </summary>
    private float[][] _spec = Array.Empty<float[]>();
    /// <summary>
    /// Fixed seed, so the erasure patterns depend only on the seed and on the SoftRs calls made
    /// before.
    /// </summary>
    private readonly Random _random = new(12345);
    /// <summary>
    /// Expected messages with their full 63-symbol codewords in transmitted order, tested as whole
    /// codewords in the a-priori pass.
    /// </summary>
    private readonly List<(string Text, int[] Sent)> _apList = new();

    public Jt65Decoder(int submode)
    {
        // Submodes outside 0..2 are clamped, so _mode is 1, 2 or 4.
        _mode = 1 << Math.Clamp(submode, 0, 2);
    }

    public void SetQsoContext(string myCall, string hisCall, string hisGrid)
    {
        // Cleared first, so a call with an empty call sign switches a-priori decoding off.
        _apList.Clear();
        if (string.IsNullOrWhiteSpace(myCall) || string.IsNullOrWhiteSpace(hisCall)) return;
        var me = myCall.Trim().ToUpperInvariant();
        var other = hisCall.Trim().ToUpperInvariant();
        var texts = new List<string>
        {
            $"{me} {other}",
            $"{me} {other} RRR",
            $"{me} {other} 73",
            $"CQ {other}"
        };
        if (!string.IsNullOrWhiteSpace(hisGrid) && hisGrid.Trim().Length >= 4)
        {
            var g4 = hisGrid.Trim().ToUpperInvariant()[..4];
            texts.Add($"{me} {other} {g4}");
            texts.Add($"CQ {other} {g4}");
        }
        // Adds both plain and R-prefixed reports from -01 to -30, giving up to 66 candidate texts
        // in all.
        for (int db = 1; db <= 30; db++)
        {
            texts.Add($"{me} {other} -{db:00}");
            texts.Add($"{me} {other} R-{db:00}");
        }
        foreach (var t in texts)
        {
            // Texts that Jt65Message.IsStandard rejects are dropped, because they cannot be packed
            // and encoded.
            if (!Jt65Message.IsStandard(t)) continue;
            var sent = Jt65Code.Encode(Jt65Message.Pack(t));
            _apList.Add((t, sent));
        }
    }

    public List<Jt65Decoded> Decode12k(float[] audio12k)
    {
        // Converts 12000 Hz input to the 11025 Hz rate that all spectra and timing here assume.
        var resampler = new Wspr.WsprLiveEngine.Resampler(12000, Rate);
        var audio = resampler.Process(audio12k).ToArray();
        return Decode(audio);
    }

    public List<Jt65Decoded> Decode(float[] audio)
    {
        var results = new List<Jt65Decoded>();
        _clock = System.Diagnostics.Stopwatch.StartNew();
        ComputeSpectra(audio);
        // Too little audio or an empty band gives an empty result, and the shorthand scan is
        // skipped as well.
        if (_spec.Length == 0) return results;
        var seenMsg = new HashSet<string>();
        foreach (var (bin, j0) in FindCandidates())
        {
            if (!TryDecode(bin, j0, out string text, out int fineBin, out int fineJ, out double snr, out bool ap))
                continue;
            // Regular decodes are deduplicated by text alone, so the same message found at a
            // second frequency is dropped.
            if (!seenMsg.Add(text)) continue;
            // The time offset is measured from a nominal start 1 s into the audio; for example,
            // fineJ = 11 gives 11·1024/11025 − 1 ≈ 0.02, reported as 0.0.
            double dt = fineJ * Step / (double)Rate - 1.0;
            results.Add(new Jt65Decoded(text, (int)Math.Round(snr), Math.Round(dt, 1), Math.Round((_bLo + fineBin) * Df), ap, false));
        }
        foreach (var sh in FindShorthand())
        {
            // Shorthand results are keyed by text plus frequency, so the same shorthand at two
            // frequencies is kept twice.
            if (seenMsg.Add(sh.Text + sh.FrequencyHz))
                results.Add(sh);
        }
        return results;
    }

    private void ComputeSpectra(float[] audio)
    {
        double df = Rate / (double)Nfft;
        // Four bins of margin below MinFrequency; with the default 200 Hz, 200/1.346 truncates to
        // 148, so _bLo is 144.
        _bLo = Math.Max(1, (int)(MinFrequency / df) - 4);
        // The upper edge is extended by the submode bandwidth plus 8 bins, so the data tones of a
        // signal whose sync lies at MaxFrequency still fall inside the stored range.
        int bHi = Math.Min(Nfft / 2 - 1, (int)((MaxFrequency + Jt65Mode.Bandwidth(Math.Max(0, (int)Math.Log2(_mode)))) / df) + 8);
        _nb = bHi - _bLo + 1;
        // One frame per 1024-sample step, as long as a full 4096-sample window fits.
        int nTimes = audio.Length >= Nsps ? (audio.Length - Nsps) / Step + 1 : 0;
        if (nTimes <= 0 || _nb <= 0) { _spec = Array.Empty<float[]>(); return; }
        _spec = new float[nTimes][];
        var fft = new MixedRadixFft(Nfft);
        var frame = new float[Nfft];
        var re = new double[Nfft];
        var im = new double[Nfft];
        for (int j = 0; j < nTimes; j++)
        {
            // The frame is cleared before each copy, which keeps the upper 4096 points at zero
            // padding.
            Array.Clear(frame);
            Array.Copy(audio, j * Step, frame, 0, Nsps);
            fft.ForwardReal(frame, re, im);
            var row = new float[_nb];
            for (int k = 0; k < _nb; k++)
            {
                int bin = _bLo + k;
                row[k] = (float)(re[bin] * re[bin] + im[bin] * im[bin]);
            }
            _spec[j] = row;
        }
        // whiten: per-bin floor estimate = mean of power lower than 3x mean over time,
        // capped at twice the 29-bin moving average of the floor.
        var floor = new double[_nb];
        for (int k = 0; k < _nb; k++)
        {
            double mean = 0;
            for (int j = 0; j < nTimes; j++) mean += _spec[j][k];
            mean /= nTimes;
            double sumQ = 0; int nQ = 0;
            for (int j = 0; j < nTimes; j++) if (_spec[j][k] <= 3 * mean) { sumQ += _spec[j][k]; nQ++; }
            // Averaging only the values up to three times the mean keeps strong signal periods out
            // of the noise estimate; if no such value exists, the plain mean is used, floored at
            // 1e-20.
            floor[k] = nQ > 0 && sumQ > 0 ? sumQ / nQ : Math.Max(mean, 1e-20);
        }
        const int halfWin = 14;
        var local = new double[_nb];
        double run = 0; int lo = 0; int hi = -1;
        for (int k = 0; k < _nb; k++)
        {
            // The 29-bin window shrinks at the band edges, and the running sum is updated by
            // adding and removing one bin at a time.
            int wl = Math.Max(0, k - halfWin), wh = Math.Min(_nb - 1, k + halfWin);
            while (hi < wh) run += floor[++hi];
            while (lo < wl) run -= floor[lo++];
            local[k] = run / (hi - lo + 1);
        }
        for (int k = 0; k < _nb; k++)
        {
            // Capping the floor at twice its local average stops a bin that holds a steady signal
            // from being divided down to noise level; after this step, noise power is close to 1
            // in every bin.
            float inv = (float)(1.0 / Math.Max(Math.Min(floor[k], 2 * local[k]), 1e-20));
            for (int j = 0; j < nTimes; j++) _spec[j][k] *= inv;
        }
    }

    // Power of a `w`-bin-wide tone starting at relative index `b` in spectrum `j`.
    private float Tone(int j, int b, int w)
    {
        // Time indices outside the spectra give zero power and bins outside the stored range are
        // skipped, so callers may probe past either edge.
        if (j < 0 || j >= _spec.Length) return 0;
        var row = _spec[j];
        float sum = 0;
        for (int i = 0; i < w; i++)
        {
            int idx = b + i;
            if (idx >= 0 && idx < _nb) sum += row[idx];
        }
        return sum;
    }

    private (int Lag0, int Lag1) LagRange()
    {
        double stepsPerSecond = Rate / (double)Step;
        // Nominal start is about 11 steps (1 s); the search runs from 1.5 s earlier, clipped at 0,
        // to 3 s later.
        int nominal = (int)Math.Round(stepsPerSecond); // 1 s nominal start
        int lag0 = Math.Max(0, nominal - (int)Math.Round(1.5 * stepsPerSecond));
        // The last lag still leaves room for all 126 symbols, which span 500 more steps.
        int maxLag = _spec.Length - 1 - 125 * StepsPerSymbol;
        int lag1 = Math.Min(nominal + (int)Math.Round(3.0 * stepsPerSecond), maxLag);
        // If the audio is too short for the window, the search collapses to one lag at the nominal
        // start or the latest possible lag.
        if (lag1 < lag0) { lag1 = lag0 = Math.Max(0, Math.Min(nominal, maxLag)); }
        return (lag0, lag1);
    }

    private List<(int Bin, int J0)> FindCandidates()
    {
        var (lag0, lag1) = LagRange();
        int bMin = Math.Max(0, (int)Math.Round(MinFrequency / Df) - _bLo);
        int bMax = Math.Min(_nb - 1, (int)Math.Round(MaxFrequency / Df) - _bLo);
        if (bMax <= bMin) return new();

        // Sync correlation for a single-bin tone and, for JT65B/C, a tone as
        // wide as the submode; each pass is normalized by its median and MAD
        // and the best z-score per bin is kept.
        int nb = bMax - bMin + 1;
        var best = new double[nb];
        var bestLag = new int[nb];
        Array.Fill(best, double.MinValue);
        int[] factors = _mode == 1 ? new[] { 1 } : new[] { 1, _mode };
        double[] scratch = new double[nb];
        int[] scratchLag = new int[nb];
        foreach (int spacingSpec in factors)
        {
            for (int b = bMin; b <= bMax; b++)
            {
                double bestSync = double.MinValue;
                int bestSyncLag = lag0;
                // Centers a wide tone on the bin; for width 4, it starts one bin lower.
                int bb = b - (spacingSpec - 1) / 2;
                for (int lag = lag0; lag <= lag1; lag++)
                {
                    double sum = 0;
                    for (int i = 0; i < 126; i++)
                    {
                        float tone = Tone(lag + i * StepsPerSymbol, bb, spacingSpec);
                        // Symbols flagged in the sync pattern add the tone power and the others
                        // subtract it, so only a correctly timed sync tone gives a large positive
                        // sum.
                        sum += Jt65Code.Sync[i] == 1 ? tone : -tone;
                    }
                    if (sum > bestSync) { bestSync = sum; bestSyncLag = lag; }
                }
                scratch[b - bMin] = bestSync;
                scratchLag[b - bMin] = bestSyncLag;
            }
            var sorted = (double[])scratch.Clone();
            Array.Sort(sorted);
            double med = sorted[sorted.Length / 2];
            var dev = sorted.Select(v => Math.Abs(v - med)).OrderBy(v => v).ToArray();
            // MAD times 1.4826 estimates a standard deviation, so each z-score is in noise-sigma
            // units; the 1e-9 floor avoids division by zero when most bins are equal.
            double mad = Math.Max(dev[dev.Length / 2] * 1.4826, 1e-9);
            for (int i = 0; i < nb; i++)
            {
                double z = (scratch[i] - med) / mad;
                if (z > best[i]) { best[i] = z; bestLag[i] = scratchLag[i]; }
            }
        }
        // A peak must not be exceeded within this many bins on either side (at least 2, or 4 per
        // submode unit); equal neighbours are both kept.
        int guardSpecs = Math.Max(2, 4 * _mode);
        var cand = new List<(double Sync, int Bin, int J0)>();
        for (int i = 0; i < nb; i++)
        {
            int b = bMin + i;
            double hz = (_bLo + b) * Df;
            double thresh = RxFrequency is not { } rx || Math.Abs(hz - rx) > RxTolerance
                ? SyncThreshold : SyncThreshold * 0.7;
            if (best[i] < thresh) continue;
            bool isLocalMax = true;
            for (int k = Math.Max(0, i - guardSpecs); k <= Math.Min(nb - 1, i + guardSpecs); k++)
            {
                if (k != i && best[k] > best[i]) { isLocalMax = false; break; }
            }
            // Adding 100 to the ranking key puts peaks within RxTolerance of RxFrequency ahead of
            // all others before the MaxCandidates cut.
            if (isLocalMax) cand.Add((best[i] + (RxFrequency is not null && Math.Abs(hz - RxFrequency.Value) <= RxTolerance ? 100 : 0), b, bestLag[i]));
        }
        return cand.OrderByDescending(c => c.Sync).Take(MaxCandidates).Select(c => (c.Bin, c.J0)).ToList();
    }

    private bool TryDecode(int bin, int j0, out string text, out int fineBin, out int fineJ, out double snr, out bool ap)
    {
        text = ""; fineBin = bin; fineJ = j0; snr = -30; ap = false;
        var spacings = new List<int>();
        // Tone widths 1, 2, … up to twice the submode, for example 1, 2, 4, 8 for submode 2.
        for (int s = 1; s <= 2 * _mode; s *= 2) spacings.Add(s);
        var shifts = new List<(int Bin, int J, int Spacing)>();
        foreach (int s in spacings)
            foreach (int j in new[] { 0, -1, 1 })
                foreach (int b in new[] { 0, -1, 1 })
                    shifts.Add((bin + b, j0 + j, s));

        // two passes: 60 soft-decode trials on every search point first, then,
        // if time remains, the full trial budget on the first three points.
        for (int pass = 0; pass < 2; pass++)
        {
            if (pass == 1 && _clock.Elapsed.TotalSeconds > TimeBudgetSeconds) break;
            var candidates = pass == 0 ? shifts : shifts.Take(3);
            foreach (var (b, j, s) in candidates)
            {
                if (!Build(b, j, s, out var x, out var prob)) continue;
                if (!SoftRs(prob, pass == 0 ? 60 : Trials, out var sent)) continue;
                // In sent order, the 12 message symbols occupy positions 51..62.
                int[] km = sent.AsSpan(51).ToArray();
                string msg = Jt65Message.Unpack(km);
                // An empty unpack result means the codeword does not form a valid message, and the
                // search continues.
                if (msg.Length == 0) continue;
                fineBin = b; fineJ = j; snr = Snr(x, sent, s);
                text = msg;
                return true;
            }
        }
        // A-priori pass near the receive frequency: the expected QSO message
        // set, accepted only when the whole-codeword probability model beats
        // random input by a margin.
        double bandCenter = (_bLo + bin) * Df;
        bool haveAp = _apList.Count > 0 &&
            RxFrequency is { } rxf && Math.Abs(bandCenter - rxf) <= RxTolerance;
        if (!haveAp) return false;
        foreach (var (b, j, s) in shifts)
        {
            if (!Build(b, j, s, out var x, out var prob)) continue;
            double llhRand = RandomLlh(prob);
            double bestLlh = double.MinValue; int bestIdx = -1;
            for (int i = 0; i < _apList.Count; i++)
            {
                double llh = Llh(prob, _apList[i].Sent);
                if (llh > bestLlh) { bestLlh = llh; bestIdx = i; }
            }
            // Only the best-matching expected message is tested, and it must beat the
            // random-symbol baseline by ApMargin.
            if (bestIdx < 0 || bestLlh - llhRand < ApMargin) continue;
            var msg = _apList[bestIdx];
            fineBin = b; fineJ = j; snr = Snr(x, msg.Sent, s); ap = true;
            text = msg.Text;
            return true;
        }
        return false;
    }

    // Per data symbol: 64 received tone powers, Gray-mapped to symbol values,
    // normalized, and turned into symbol probabilities.
    private bool Build(int b, int j0, int w, out double[][] x, out double[][] prob)
    {
        // Data tone v sits i0·(v+2) bins above the sync bin: tones are 2·_mode bins apart, and
        // value 0 sits two tone spacings above sync.
        int i0 = 2 * _mode;
        int col0 = -(w - 1) / 2;
        var raw = new double[63][];
        double total = 0;
        int nData = 0;
        for (int i = 0; i < 126; i++)
        {
            if (Jt65Code.Sync[i] == 1) continue;
            var mags = new double[64];
            int j = j0 + i * StepsPerSymbol;
            for (int v = 0; v < 64; v++)
            {
                mags[v] = Tone(j, b + i0 * (v + 2) + col0, w);
                total += mags[v];
            }
            raw[nData++] = mags;
        }
        x = new double[63][];
        prob = new double[63][];
        // normalize by the mean tone power over all 63 x 64 data-symbol bins.
        double baseline = total / 4032.0;
        if (baseline <= 0) return false;
        double scale = MetricScale / Math.Sqrt(w);
        for (int sym = 0; sym < 63; sym++)
        {
            // de-interleave: transpose of the 7 x 9 symbol matrix.
            int s = sym / 9 + 7 * (sym % 9);
            var mags = raw[sym];
            var xs = new double[64];
            var ps = new double[64];
            double peak = 0;
            // Value v takes its power from tone Gray(v), so neighbouring tones map to values that
            // differ in one bit.
            for (int v = 0; v < 64; v++) { xs[v] = mags[Jt65Code.Gray(v)] / baseline; peak = Math.Max(peak, xs[v]); }
            double sum = 0;
            // A softmax taken relative to the peak, so the largest tone gets exponent 0; clipping
            // at −85 keeps weak tones above zero before normalization.
            for (int v = 0; v < 64; v++) { ps[v] = Math.Exp(Math.Max(scale * (xs[v] - peak), -85)); sum += ps[v]; }
            for (int v = 0; v < 64; v++) ps[v] /= sum;
            x[s] = xs; prob[s] = ps;
        }
        return true;
    }

    // Soft-decode: the first trial uses no erasures, later trials erase a
    // growing or random number of symbols drawn with a bias towards the least
    // reliable ones. A result is accepted when its log-likelihood beats the
    // random baseline by LlhMargin and it differs from the hard decisions in
    // at most MaxHardErrors symbols.
    private bool SoftRs(double[][] prob, int trials, out int[] sent)
    {
        sent = Array.Empty<int>();
        var best = new int[63];
        var rel = new double[63];
        for (int s = 0; s < 63; s++)
        {
            int bi = 0; double bv = 0, sv = 0;
            for (int v = 0; v < 64; v++)
            {
                double p = prob[s][v];
                if (p > bv) { sv = bv; bv = p; bi = v; }
                else if (p > sv) sv = p;
            }
            best[s] = bi;
            // Reliability is the best probability minus the runner-up; byRel below orders symbols
            // from least to most reliable.
            rel[s] = bv * (1 - sv / Math.Max(bv, 1e-30));
        }
        double llhRand = RandomLlh(prob);
        int[] byRel = Enumerable.Range(0, 63).OrderBy(i => rel[i]).ToArray();
        int[] kar = Jt65Rs.SentToKarn(best);

        var erasures = new List<int>(51);
        var key = new double[63];
        var ranks = new int[63];
        for (int trial = 0; trial < trials; trial++)
        {
            erasures.Clear();
            if (trial > 0)
            {
                double alpha = ErasureShape;
                // Trials 1–26 erase 25 up to 50 symbols in turn; later trials pick a random count
                // from 25 to 50.
                int nEras = trial <= 26 ? 24 + trial : 25 + _random.Next(26);
                for (int k = 0; k < 63; k++)
                {
                    double y = Math.Pow(1 - k / 63.0, alpha) + 1e-6;
                    // Weighted sampling without replacement: the largest log(U)/weight keys mark
                    // the picks, and the weight falls with reliability rank, so taking the top
                    // keys after sorting mostly erases the least reliable symbols.
                    key[k] = Math.Log(_random.NextDouble() + 1e-300) / y;
                    ranks[k] = k;
                }
                Array.Sort(key, ranks);
                for (int k = 62; k >= 63 - nEras; k--) erasures.Add(Jt65Rs.KarnIndexOfSent(byRel[ranks[k]]));
            }
            var code = (int[])kar.Clone();
            int n = Jt65Rs.Decode(code, erasures.ToArray());
            // A negative return from Jt65Rs.Decode means this erasure pattern failed, and the next
            // trial is tried.
            if (n < 0) continue;
            var sentOrder = new int[63];
            // Converts the decoder's order back to sent order by reversing each part: the 12
            // message symbols go to 62..51 and the 51 parity symbols to 50..0.
            for (int i = 0; i < 12; i++) sentOrder[62 - i] = code[i];
            for (int i = 0; i < 51; i++) sentOrder[50 - i] = code[12 + i];
            double llh = Llh(prob, sentOrder) - llhRand;
            int hard = 0;
            for (int s = 0; s < 63; s++) if (sentOrder[s] != best[s]) hard++;
            if (llh >= LlhMargin && hard <= MaxHardErrors)
            {
                sent = sentOrder;
                return true;
            }
        }
        return false;
    }

    private static double Llh(double[][] prob, int[] sent)
    {
        double sum = 0;
        // Log-probability of the whole codeword, with each term floored at log(1e-36) so a zero
        // probability cannot give −∞.
        for (int s = 0; s < sent.Length; s++) sum += Math.Log(Math.Max(prob[s][sent[s]], 1e-36));
        return sum;
    }

    private static double RandomLlh(double[][] prob)
    {
        double llh = 0;
        foreach (var row in prob)
        {
            double logP = 0;
            for (int v = 0; v < 64; v++) logP += Math.Log(Math.Max(row[v], 1e-36));
            // Average log-probability over all 64 values, the expected score of a random symbol;
            // this is the baseline both margins are measured against.
            llh += logP / 64.0;
        }
        return llh;
    }

    private double Snr(double[][] x, int[] sent, int w)
    {
        double core = 0;
        for (int s = 0; s < sent.Length; s++) core += x[s][sent[s]];
        double mean = core / sent.Length;
        // mean normalized power of the decoded tones less the unit noise
        // floor, scaled from the bin width to a 2500 Hz reference bandwidth.
        double sigBins = Math.Max(mean - 1, 0.003) * w;
        const double toRmsPerHz = 5512.5 / 2500.0 / 4096.0;
        double snrHz = 2 * sigBins * toRmsPerHz;
        // For example, mean = 2 and w = 1 give snrHz = 2·2.205/4096 ≈ 0.00108, which is −29.7 dB,
        // plus 1 dB correction, or about −29.
        return Math.Clamp(10 * Math.Log10(snrHz) + SnrCorrection, -35, 25);
    }

    /// <summary>
    /// Shorthand messages: two tones alternating every four symbols, with a
    /// spacing of 2, 3 or 4 times ten tone widths for RO, RRR and 73.
    /// </summary>
    private List<Jt65Decoded> FindShorthand()
    {
        var found = new List<Jt65Decoded>();
        var (lag0, lag1) = LagRange();
        int bMin = Math.Max(0, (int)Math.Round(MinFrequency / Df) - _bLo);
        int bMax = Math.Min(_nb - 1, (int)Math.Round(MaxFrequency / Df) - _bLo);
        if (bMax < bMin) return found;
        int i0 = 2 * _mode;
        // Tone width in bins equals the submode factor, so it is 1, 2 or 4.
        int rows = Math.Max(1, _mode);
        var taps = new List<(double Metric, int Bin, int Lag, int Spacing)>();
        for (int spacingIndex = 2; spacingIndex <= 4; spacingIndex++)
        {
            // The tone separation in bins is i0 × 10 × spacingIndex, the tone width in bins times
            // 10 times the index.
            int spacing = i0 * 10 * spacingIndex;
            var perBin = new List<(double Metric, int Bin, int Lag)>();
            for (int b = bMin; b <= bMax; b++)
            {
                double best = double.MinValue;
                int bestLag = lag0;
                // Lags are tested in steps of two to halve the cost, so timing resolution here is
                // about 0.19 s.
                for (int lag = lag0; lag <= lag1; lag += 2)
                {
                    double sum = 0;
                    for (int i = 0; i < 126; i++)
                    {
                        int j = lag + i * StepsPerSymbol;
                        float p0 = Tone(j, b, rows), p1 = Tone(j, b + spacing, rows);
                        // The sign flips every four symbols, so the sum is large when the lower
                        // tone is present in symbols 0–3, 8–11, … and the upper tone in the rest.
                        sum += (i / 4) % 2 == 0 ? p0 - p1 : p1 - p0;
                    }
                    if (sum > best) { best = sum; bestLag = lag; }
                }
                perBin.Add((best, b, bestLag));
            }
            var sorted = perBin.Select(r => r.Metric).OrderBy(v => v).ToArray();
            double med = sorted[sorted.Length / 2];
            double mad = Math.Max(sorted.Select(v => Math.Abs(v - med)).OrderBy(v => v).ElementAt(sorted.Length / 2) * 1.4826, 1e-9);
            foreach (var r in perBin)
                taps.Add(((r.Metric - med) / mad, r.Bin, r.Lag, spacingIndex));
        }
        // Only z-scores above 9 are taken, from strongest to weakest, across all three spacings.
        foreach (var tap in taps.Where(t => t.Metric > 9).OrderByDescending(t => t.Metric))
        {
            double freq = (_bLo + tap.Bin) * Df;
            // A weaker detection within ten tone spacings of one already taken is skipped, so at
            // one frequency only the strongest spacing reports.
            if (found.Any(f => Math.Abs(f.FrequencyHz - freq) < 10 * Jt65Mode.ToneSpacing(0))) continue;
            // spacing index 2 = RO, 3 = RRR, 4 = 73.
            string text = tap.Spacing switch { 2 => "RO", 3 => "RRR", _ => "73" };
            // For example, a z-score of 100 gives 10 − 26 + 1 = −15 dB, and a score of 10 gives
            // −25 dB; results are clamped to −35..0.
            double db = Math.Clamp(10 * Math.Log10(tap.Metric / 10.0) - 26 + SnrCorrection, -35, 0);
            double dt = tap.Lag * Step / (double)Rate - 1.0;
            found.Add(new Jt65Decoded(text, (int)Math.Round(db), Math.Round(dt, 1), Math.Round(freq), false, true));
            // At most four shorthand messages are reported per block.
            if (found.Count >= 4) break;
        }
        return found;
    }
}
