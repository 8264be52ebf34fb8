/*
 * Runs a Q65 receive pass on 12000 S/s audio and returns the decoded messages. Decode first calls
 * ComputeSpectra, which rebuilds the shared fields _spec, _bLo and _nb. FindCandidates then scores
 * bin/lag pairs against the sync pattern, and TryDecode turns each pair into 63 symbol probability
 * rows, decodes them by belief propagation and checks the result by log-likelihood. The AP list
 * that TryDecode falls back on is filled only by SetQsoContext and stays in place across Decode
 * calls until SetQsoContext is called again, so it must be set before Decode for AP decoding to
 * happen. Every bin index inside a decode pass is relative to _bLo.
 */
using RttyStation.Core.Ftx;

namespace RttyStation.Core.Q65;

/// <summary>
/// FromExpected is true when the message was picked from the AP list rather than found by belief
/// propagation.
/// </summary>
public sealed record Q65Decoded(string Text, int Snr, double Dt, double FrequencyHz, FtxMessage Message, bool FromExpected = false);

/// <summary>Q65 decoder: sync search over noise-normalized spectra, tone
/// probabilities and belief-propagation decoding, with small time/frequency
/// refinement and AP list decoding near the receive frequency.</summary>
public sealed class Q65Decoder
{
    const int Rate = 12000;
    const int Osr = 2;
    /// <summary>
    /// Spectra are taken every quarter symbol, so channel symbol n of a block starting at spectrum
    /// j is spectrum j + 4n.
    /// </summary>
    const int StepsPerSymbol = 4;

    readonly int _period;
    readonly int _submode;
    readonly int _nsps;
    readonly int _nfft;      // FFT length: 2 * Nsps
    readonly int _step;      // spectrum step: Nsps / 4
    readonly int _mode;      // 2^submode
    /// <summary>
    /// For example, period 15 gives Nsps 1800, Nfft 3600 and bins 3.33 Hz apart, which is half the
    /// 6.67 Hz baud; one tone step of submode A is therefore two bins.
    /// </summary>
    readonly double _df;     // 12000 / Nfft

    // Spectra state
    int _bLo = 0;            // first retained FFT bin
    int _nb;                 // retained bin count
    float[][] _spec = Array.Empty<float[]>(); // normalized power, [spectrum][bin]

    /// <summary>
    /// Each entry holds the message text, its 13 payload symbols and its 63 transmitted data
    /// symbols, in the order of the probability rows.
    /// </summary>
    readonly List<(string Text, int[] Info, int[] Tx)> _apList = new();

    public FtxCallsignHashTable Callsigns { get; } = new();

    public double MinFrequency { get; set; } = 200;
    public double MaxFrequency { get; set; } = 3000;
    public double RxTolerance { get; set; } = 50;
    public int MaxCandidates { get; set; } = 20;
    public int MaxIterations { get; set; } = 60;
    public double SyncThreshold { get; set; } = 4.5;
    public double LlhMargin { get; set; } = 70;   // most-likely vs random-guess log-likelihood
    public double ApMargin { get; set; } = 45;    // best AP hypothesis vs random-guess log-likelihood
    public double MetricScale { get; set; } = 1.0;
    public double? RxFrequency { get; set; }
    public double SnrCorrection { get; set; }

    /// <summary>
    /// The period must be 15, 30, 60, 120 or 300, or Q65Mode.Nsps throws; submode is clamped to
    /// A..E.
    /// </summary>
    public Q65Decoder(int period, int submode)
    {
        _period = period;
        _submode = Math.Clamp(submode, 0, 4);
        _mode = 1 << _submode;
        _nsps = Q65Mode.Nsps(period);
        _nfft = _nsps * 2;
        _step = _nsps / StepsPerSymbol;
        _df = (double)Rate / _nfft;
    }

    public List<Q65Decoded> Decode(float[] audio)
    {
        List<Q65Decoded> decodes = new();
        ComputeSpectra(audio);
        // No spectra are produced when the audio is shorter than one symbol or the retained band
        // is empty.
        if (_spec.Length == 0) return decodes;

        List<(int Bin, int J0)> candidates = FindCandidates();
        var seen = new List<byte[]>();
        foreach (var (bin, j0) in candidates)
        {
            if (!TryDecode(bin, j0, out int[] msg13, out int fineBin, out int fineJ, out double snr, out bool ap)) continue;

            byte[] payload = Q65Code.Payload(msg13);
            // Candidates arrive best-scored first, so when neighbouring candidates yield the same
            // payload, only the first is reported.
            if (seen.Any(p => p.AsSpan().SequenceEqual(payload))) continue;
            var msg = new FtxMessage();
            payload.CopyTo(msg.Payload, 0);
            if (msg.Decode(Callsigns, out string text) != FtxMessageRc.Ok || string.IsNullOrWhiteSpace(text)) continue;

            // A payload is marked as seen only after its text decodes, so a failed text decode
            // does not block a later candidate with the same payload.
            seen.Add(payload);
            // For example, period 15 with step 450 and fineJ 24 gives 24*450/12000 = 0.9 s, minus
            // the 0.5 s nominal start, so dt is 0.4.
            double dt = fineJ * _step / (double)Rate - Q65Mode.StartOffset(_period);
            double freq = (_bLo + fineBin) * _df;
            decodes.Add(new Q65Decoded(text, (int)Math.Round(snr), Math.Round(dt, 1), Math.Round(freq), msg, ap));
        }
        Callsigns.Cleanup(10);
        return decodes;
    }

    // ------------------------------------------------------------------
    // Spectral front end: power spectra of Nsps-long frames zero-padded to
    // Nfft, every Nsps/4 samples, normalized per bin by a robust noise level.
    // ------------------------------------------------------------------

    void ComputeSpectra(float[] audio)
    {
        double bandwidth = Q65Mode.Bandwidth(_period, _submode);
        // The band runs from four bins below MinFrequency (never bin 0) up to MaxFrequency plus a
        // full signal bandwidth plus 4*mode+4 bins, capped below the Nyquist bin.
        _bLo = Math.Max(1, (int)Math.Floor(MinFrequency / _df) - 4);
        int bHi = Math.Min(_nfft / 2 - 1, (int)Math.Ceiling((MaxFrequency + bandwidth) / _df) + 4 * _mode + 4);
        _nb = bHi - _bLo + 1;
        // For example, 15 s of audio (180000 samples) with Nsps 1800 and step 450 gives
        // (180000-1800)/450+1 = 397 spectra.
        int nSpectra = audio.Length >= _nsps ? (audio.Length - _nsps) / _step + 1 : 0;
        _spec = new float[nSpectra][];
        if (nSpectra == 0 || _nb <= 0)
        {
            _spec = Array.Empty<float[]>();
            return;
        }

        var fft = new MixedRadixFft(_nfft);
        float[] frame = new float[_nfft];
        double[] re = new double[_nfft];
        double[] im = new double[_nfft];
        for (int n = 0; n < nSpectra; n++)
        {
            Array.Clear(frame);
            // Only the first Nsps samples are filled; the rest of the Nfft frame stays zero, which
            // is the zero-padding.
            Array.Copy(audio, n * _step, frame, 0, _nsps);
            fft.ForwardReal(frame, re, im);
            float[] row = new float[_nb];
            for (int w = 0; w < _nb; w++)
            {
                int k = _bLo + w;
                // Power, not magnitude, is stored, so the later sums are energies.
                row[w] = (float)(re[k] * re[k] + im[k] * im[k]);
            }
            _spec[n] = row;
        }

        // Per-bin noise level: mean of the entries not above three times the bin's mean.
        double[] noise = new double[_nb];
        for (int w = 0; w < _nb; w++)
        {
            double sum = 0;
            for (int n = 0; n < nSpectra; n++) sum += _spec[n][w];
            double mean = sum / nSpectra;
            // Clipping at three times the mean keeps signal-bearing spectra out of the noise
            // estimate: for values 1, 1, 1 and 13 the mean is 4, the clip level is 12, 13 is
            // dropped and the noise is 1.
            double clip = 3 * mean;
            double kept = 0;
            int count = 0;
            for (int n = 0; n < nSpectra; n++)
            {
                if (_spec[n][w] <= clip)
                {
                    kept += _spec[n][w];
                    count++;
                }
            }
            // When nothing is kept, the plain mean is used, floored at 1e-20 to avoid a later
            // division by zero.
            noise[w] = count > 0 && kept > 0 ? kept / count : Math.Max(mean, 1e-20);
        }

        // Running mean of the noise level over about +-20 Hz (at least 4 bins).
        double[] smooth = new double[_nb];
        // At period 15 (3.33 Hz bins), 20/df is 6, so each window spans up to 13 bins.
        int half = Math.Max(4, (int)(20 / _df));
        double run = 0;
        int lo = 0, hi = -1;
        for (int w = 0; w < _nb; w++)
        {
            int from = Math.Max(0, w - half);
            int to = Math.Min(_nb - 1, w + half);
            while (hi < to) run += noise[++hi];
            while (lo < from) run -= noise[lo++];
            // lo and hi only move forward, so the window sum is updated in one pass; the window is
            // shorter at the band edges and is averaged over its actual size.
            smooth[w] = run / (hi - lo + 1);
        }

        for (int w = 0; w < _nb; w++)
        {
            // Dividing by the smaller of the bin's own noise and twice the local average stops a
            // bin with a steady carrier from being over-attenuated; after scaling, noise-only
            // entries are about 1.
            float scale = (float)(1 / Math.Max(Math.Min(noise[w], smooth[w] * 2), 1e-20));
            for (int n = 0; n < nSpectra; n++) _spec[n][w] *= scale;
        }
    }

    /// <summary>
    /// Both calls are needed to build the list, and an empty one disables AP decoding. Up to 109
    /// texts are formed: the standard replies, the grid forms when the grid has at least four
    /// characters, and signed reports from -30 to +20.
    /// </summary>
    public void SetQsoContext(string? myCall, string? hisCall, string? hisGrid)
    {
        _apList.Clear();
        if (string.IsNullOrWhiteSpace(myCall) || string.IsNullOrWhiteSpace(hisCall)) return;
        string my = myCall.Trim().ToUpperInvariant(), his = hisCall.Trim().ToUpperInvariant();
        var cands = new List<string> { $"{my} {his}", $"{my} {his} RRR", $"{my} {his} RR73", $"{my} {his} 73", $"CQ {his}" };
        if (!string.IsNullOrWhiteSpace(hisGrid))
        {
            string g = hisGrid.Trim().ToUpperInvariant();
            if (g.Length >= 4) { cands.Add($"{my} {his} {g[..4]}"); cands.Add($"CQ {his} {g[..4]}"); }
        }
        for (int n = -30; n <= 20; n++)
        {
            // The format gives a sign and two digits, for example -05 or +12, and +00 for zero.
            string rpt = n.ToString("+00;-00", System.Globalization.CultureInfo.InvariantCulture);
            cands.Add($"{my} {his} {rpt}");
            cands.Add($"{my} {his} R{rpt}");
        }
        foreach (string t in cands)
        {
            // Texts that fail to encode are dropped without error.
            if (FtxMessage.Encode(t, null, out var msg) != FtxMessageRc.Ok) continue;
            int[] info = Q65Code.MessageSymbols(msg.Payload);
            _apList.Add((t, info, Q65Code.Encode(info)));
        }
    }

    // ------------------------------------------------------------------
    // Synchronization: correlate every start lag with the 22 sync tones
    // and keep robustly normalized local maxima.
    // ------------------------------------------------------------------

    /// <summary>Summed power of <paramref name="w"/> bins starting at
    /// <paramref name="b"/> in spectrum <paramref name="j"/>; zero outside the data.</summary>
    float Tone(int j, int b, int w)
    {
        // Spectra outside the data count as zero, and bins outside the retained range are skipped,
        // so a tone sum near an edge is partial.
        if (j < 0 || j >= _spec.Length) return 0;
        float[] s = _spec[j]; float sum = 0;
        for (int i = 0; i < w; i++) { int idx = b + i; if (idx >= 0 && idx < _nb) sum += s[idx]; }
        return sum;
    }

    List<(int Bin, int J0)> FindCandidates()
    {
        // For period 15: j0Nom = round(0.5*12000/450) = 13, j0Lo = max(0, 13-27) = 0, and j0Hi =
        // 13+40 = 53, so lags from about 1 s early to 1.5 s late are searched.
        int j0Nom = (int)Math.Round(Q65Mode.StartOffset(_period) * Rate / _step);
        int j0Lo = Math.Max(0, j0Nom - (int)Math.Round(Rate / (double)_step));
        int j0Hi = j0Nom + (int)Math.Round((_period >= 60 ? 2.5 : 1.5) * Rate / _step);
        // This is the last start lag whose 85th symbol still falls inside the spectra.
        int lastBlock = _spec.Length - 1 - (Q65Code.ChannelSymbols - 1) * StepsPerSymbol;
        j0Hi = Math.Min(j0Hi, lastBlock);
        // When the range is empty, a single lag is tried: the nominal one, clamped into the data.
        if (j0Hi < j0Lo) j0Hi = j0Lo = Math.Max(0, Math.Min(j0Nom, lastBlock));

        int fMinB = Math.Max(0, (int)Math.Round(MinFrequency / _df) - _bLo);
        int fMaxB = Math.Min(_nb - 1, (int)Math.Round(MaxFrequency / _df) - _bLo);
        if (fMaxB <= fMinB) return new List<(int, int)>();

        int nb = fMaxB - fMinB + 1;
        var sync = new double[nb];
        var bestJ = new int[nb];
        Array.Fill(sync, double.MinValue);

        // Sync sums over 1, mode and 4*mode bins per tone.
        int[] widths = _mode > 1 ? new[] { 1, _mode, 4 * _mode } : new[] { 1 };
        var perBin = new double[nb];
        var perBinLag = new int[nb];
        foreach (int width in widths)
        {
            for (int b = fMinB; b <= fMaxB; b++)
            {
                // bStart centres the summed width on b; width 4 covers b-1 through b+2.
                double best = double.MinValue; int bestJj = j0Lo, bStart = b - (width - 1) / 2;
                for (int jj = j0Lo; jj <= j0Hi; jj++)
                {
                    double s = 0;
                    for (int n = 0; n < Q65Code.ChannelSymbols; n++)
                    {
                        float p = Tone(jj + n * StepsPerSymbol, bStart, width);
                        // The data weight is 22/63, so a flat spectrum of power p scores 22p -
                        // (22/63)(63p) = 0; only power concentrated on the sync bin at the sync
                        // times scores positive.
                        s += Q65Code.IsSync(n) ? p : -0.3492063492063492 * p;
                    }
                    if (s > best) { best = s; bestJj = jj; }
                }
                perBin[b - fMinB] = best; perBinLag[b - fMinB] = bestJj;
            }

            // Robust z-score: median and scaled median absolute deviation.
            double[] sorted = (double[])perBin.Clone();
            Array.Sort(sorted);
            double median = sorted[sorted.Length / 2];
            double[] deviations = sorted.Select(v => Math.Abs(v - median)).OrderBy(v => v).ToArray();
            // 1.4826 scales the median absolute deviation to a Gaussian standard deviation, and
            // the 1e-9 floor guards against a flat band.
            double sigma = Math.Max(deviations[deviations.Length / 2] * 1.4826, 1e-9);
            for (int i = 0; i < nb; i++)
            {
                double z = (perBin[i] - median) / sigma;
                // Each bin keeps its best z-score over all widths, together with the lag found at
                // that width.
                if (z > sync[i]) { sync[i] = z; bestJ[i] = perBinLag[i]; }
            }
        }

        // A bin is a peak unless a neighbour within this many bins has a strictly higher score, so
        // equal neighbours both survive.
        int separation = Math.Max(2, 2 * _mode);
        var found = new List<(double Score, int Bin, int J0)>();
        for (int i = 0; i < sync.Length; i++)
        {
            int bin = fMinB + i;
            double freq = (_bLo + bin) * _df;
            bool nearRx = RxFrequency is double rx && Math.Abs(freq - rx) <= RxTolerance;
            // Near the receive frequency the threshold drops to 70 percent, for example 4.5
            // becomes 3.15.
            if (sync[i] < (nearRx ? SyncThreshold * 0.7 : SyncThreshold)) continue;
            bool isPeak = true;
            for (int o = Math.Max(0, i - separation); o <= Math.Min(sync.Length - 1, i + separation); o++)
            {
                if (o != i && sync[o] > sync[i]) { isPeak = false; break; }
            }
            // The +100 bonus ranks near-receive candidates ahead of all others before the
            // MaxCandidates cut.
            if (isPeak) found.Add((sync[i] + (nearRx ? 100 : 0), bin, bestJ[i]));
        }
        return found.OrderByDescending(c => c.Score).Take(MaxCandidates).Select(c => (c.Bin, c.J0)).ToList();
    }

    // ------------------------------------------------------------------
    // Decoding: try nearby bins, lags and summation widths; fall back to
    // the AP list near the receive frequency.
    // ------------------------------------------------------------------

    bool TryDecode(int bin, int j0, out int[] msg13, out int fineBin, out int fineJ, out double snr, out bool ap)
    {
        msg13 = Array.Empty<int>();
        fineBin = bin;
        fineJ = j0;
        snr = -30;
        ap = false;

        var widths = new List<int>();
        // Submode A tries widths 1 and 2; submode C (mode 4) tries 1, 2, 4, 8 and 16.
        for (int w = 1; w <= (_mode == 1 ? 2 : 4 * _mode); w *= 2) widths.Add(w);
        int[] binOffsets = { 0, -1, 1 };
        int[] lagOffsets = { 0, -1, 1 };
        var trials = new List<(int Bin, int J, int W)>();
        foreach (int w in widths)
            foreach (int dj in lagOffsets)
                foreach (int db in binOffsets)
                    trials.Add((bin + db, j0 + dj, w));

        foreach (var (b, j, w) in trials)
        {
            if (!BuildProbabilities(b, j, w, out double[][] s3, out double[][] prob) || !DecodeBp(prob, out msg13)) continue;
            int[] tx = Q65Code.Encode(msg13);
            // A belief-propagation result must fit the received probabilities by at least
            // LlhMargin above a random guess, or it is rejected.
            if (Llh(prob, tx) - RandomLlh(prob) < LlhMargin) continue;
            fineBin = b;
            fineJ = j;
            snr = Snr(s3, tx, w);
            return true;
        }

        double freq = (_bLo + bin) * _df;
        // The AP fallback needs a non-empty list, a receive frequency, and the candidate bin (not
        // the trial bin) within RxTolerance of it.
        if (_apList.Count == 0 || RxFrequency is not double rx || Math.Abs(freq - rx) > RxTolerance) return false;

        foreach (var (b, j, w) in trials)
        {
            if (!BuildProbabilities(b, j, w, out double[][] s3, out double[][] prob)) continue;
            double random = RandomLlh(prob);
            double best = double.MinValue;
            int bestIdx = -1;
            for (int i = 0; i < _apList.Count; i++)
            {
                double llh = Llh(prob, _apList[i].Tx);
                if (llh > best) { best = llh; bestIdx = i; }
            }
            // The best-fitting AP message must still beat a random guess by ApMargin.
            if (bestIdx < 0 || best - random < ApMargin) continue;
            msg13 = _apList[bestIdx].Info;
            fineBin = b;
            fineJ = j;
            snr = Snr(s3, _apList[bestIdx].Tx, w);
            ap = true;
            return true;
        }
        return false;
    }

    /// <summary>Per data symbol: the 64 tone energies (normalized to their
    /// mean) and the matching soft-max probabilities.</summary>
    bool BuildProbabilities(int b, int j0, int w, out double[][] s3, out double[][] prob)
    {
        // Tones are one baud apart and bins are half a baud, so one tone step is 2*mode bins.
        int spacing = 2 * _mode;   // tone spacing in bins
        int shift = -(w - 1) / 2;
        s3 = new double[Q65Code.DataSymbols][];
        prob = new double[Q65Code.DataSymbols][];
        int d = 0;
        double total = 0;
        for (int n = 0; n < Q65Code.ChannelSymbols; n++)
        {
            if (Q65Code.IsSync(n)) continue;
            double[] row = new double[Q65Code.Q];
            int j = j0 + n * StepsPerSymbol;
            for (int k = 0; k < Q65Code.Q; k++)
            {
                // The sync tone sits at bin b, and symbol value k is sent as tone k+1 above it,
                // matching the +1 offset that Q65Code.Tones adds.
                row[k] = Tone(j, b + spacing * (k + 1) + shift, w);
                total += row[k];
            }
            s3[d++] = row;
        }
        double mean = total / (Q65Code.DataSymbols * Q65Code.Q);
        // An all-zero block, for example one lying wholly outside the spectra, is rejected.
        if (mean <= 0) return false;

        double gain = MetricScale / Math.Sqrt(w);
        for (int i = 0; i < Q65Code.DataSymbols; i++)
        {
            double[] row = s3[i];
            double max = 0;
            for (int k = 0; k < Q65Code.Q; k++)
            {
                row[k] /= mean;
                max = Math.Max(max, row[k]);
            }
            double[] p = new double[Q65Code.Q];
            double sum = 0;
            for (int k = 0; k < Q65Code.Q; k++)
            {
                // Subtracting the row maximum keeps Exp from overflowing, and the -85 floor keeps
                // every probability nonzero. With gain 1, an energy 8 below the maximum gets a
                // relative weight of exp(-8), about 0.00034.
                p[k] = Math.Exp(Math.Max(gain * (row[k] - max), -85));
                sum += p[k];
            }
            for (int k = 0; k < Q65Code.Q; k++) p[k] /= sum;
            prob[i] = p;
        }
        return true;
    }

    /// <summary>Expands the 63 received symbols to the full 65-symbol
    /// codeword with uniform probabilities for the two untransmitted CRC
    /// symbols, then runs belief propagation.</summary>
    bool DecodeBp(double[][] prob, out int[] msg13)
    {
        double[][] full = new double[Q65Code.N][];
        // Received rows 0..12 map to codeword symbols 0..12, and rows 13..62 map to symbols
        // 15..64; symbols 13 and 14 are the untransmitted CRC symbols.
        for (int i = 0; i < Q65Code.MsgSymbols; i++) full[i] = prob[i];
        full[13] = Enumerable.Repeat(1.0 / Q65Code.Q, Q65Code.Q).ToArray();
        full[14] = Enumerable.Repeat(1.0 / Q65Code.Q, Q65Code.Q).ToArray();
        for (int i = 0; i < Q65Code.NC; i++) full[Q65Code.K + i] = prob[Q65Code.MsgSymbols + i];
        return Q65Bp.Decode(full, MaxIterations, out msg13);
    }

    static double Llh(double[][] prob, int[] tx)
    {
        double sum = 0;
        for (int i = 0; i < Q65Code.DataSymbols; i++)
            sum += Math.Log(Math.Max(prob[i][tx[i]], 1e-36));
        return sum;
    }

    static double RandomLlh(double[][] prob)
    {
        double sum = 0;
        for (int i = 0; i < Q65Code.DataSymbols; i++)
        {
            double symbolSum = 0;
            for (int k = 0; k < Q65Code.Q; k++)
                symbolSum += Math.Log(Math.Max(prob[i][k], 1e-36));
            // This is the log-likelihood expected from a uniformly random symbol sequence,
            // averaged symbol by symbol.
            sum += symbolSum / Q65Code.Q;
        }
        return sum;
    }

    double Snr(double[][] s3, int[] tx, int w)
    {
        double sum = 0;
        for (int i = 0; i < Q65Code.DataSymbols; i++) sum += s3[i][tx[i]];
        // Energies are normalized to mean 1, so the average energy on the decoded tones minus 1
        // measures the signal excess, floored at 0.003.
        double ratio = Math.Max(sum / Q65Code.DataSymbols - 1, 0.003) * w;
        // For example, an average of 11 with w = 1 and Nsps 1800 gives 10*log10(10*4.8/1800),
        // about -15.7 dB before the correction.
        return Math.Clamp(10 * Math.Log10(ratio * 4.8 / _nsps) + SnrCorrection, -35, 25);
    }
}
