namespace RttyStation.Core.Dsp;

/// <summary>
/// Analisi spettrale a risoluzione fine per l'autosintonia: media i modelli quadrati di
/// bin da ~5.9 Hz sulla sottobanda benigna e misura il contrasto alle due frequenze
/// attese. Con 20-30 Hz di errore sui toni la separazione diventa incerta e
/// l'auto-shift sceglie coppie errate.
/// </summary>
public static class AutoTune
{
    public sealed record Result(double LowToneHz, double HighToneHz, double ContrastDb);

    /// <returns>Coppia di toni con contrasto medio su frame FFT da 8192 campioni, oppure
    /// null se l'audio o la banda non bastano per l'analisi.</returns>
    public static Result? Find(ReadOnlySpan<float> samples, int sampleRate,
                               double shift, double minHz = 300, double maxHz = 3000)
    {
        // One frame is 8192 samples, so each bin is sampleRate/8192 wide. At 48000 Hz that is
        // about 5.86 Hz.
        const int n = 8192;
        if (samples.Length < n) return null; // audio insufficiente per un frame completo

        // avanzamento 50% e Hann: senza Hann i lobi laterali coprono l'intera banda
        var window = Fft.HannWindow(n);
        var power = new double[n / 2];
        var re = new double[n];
        var im = new double[n];
        int frames = 0;
        // Frames overlap by half. Power is summed rather than averaged, because only relative
        // levels between bins are compared.
        for (int pos = 0; pos + n <= samples.Length; pos += n / 2)
        {
            for (int i = 0; i < n; i++) { re[i] = samples[pos + i] * window[i]; im[i] = 0; }
            Fft.Forward(re, im);
            for (int k = 0; k < n / 2; k++) power[k] += re[k] * re[k] + im[k] * im[k];
            frames++;
        }

        double bw = sampleRate / (double)n;
        // The shift is snapped to whole bins. For example, 170 Hz at 5.86 Hz per bin rounds to 29
        // bins.
        int shiftBins = (int)Math.Round(shift / bw);
        // Starting at bin 2 keeps k-2 in range, since ArgMaxIn can pick bestK-1 and Parabolic then
        // reads one bin below it. The upper bound does the same for the high tone plus two bins.
        int lo = Math.Max(2, (int)(minHz / bw));
        int hi = Math.Min(n / 2 - 3 - shiftBins, (int)(maxHz / bw) - shiftBins);
        if (hi <= lo) return null;

        // miglior coppia tra quelle che si distanziano esattamente di `shift`
        double best = 0;
        int bestK = -1;
        for (int k = lo; k <= hi; k++)
        {
            double lowPeak = Peak(power, k);
            double highPeak = Peak(power, k + shiftBins);
            // Weighting the weaker tone by four stops a single strong carrier from beating a
            // balanced pair.
            double score = Math.Min(lowPeak, highPeak) * 4 + lowPeak + highPeak; // premia basso valore minimo + livello di coppia
            // Ties keep the lowest k. Because best starts at 0, an all-zero spectrum leaves bestK
            // at -1.
            if (score > best) { best = score; bestK = k; }
        }
        if (bestK < 0) return null;

        // contrasto: picco della coppia scelta rispetto alla mediana di potenza della banda
        var sorted = power[new Range(lo, hi + shiftBins)].OrderBy(v => v).ToArray();
        double median = sorted[sorted.Length / 2];
        // Contrast uses the weaker of the two peaks. The 1e-20 floor avoids dividing by a zero
        // median.
        double contrast = 10 * Math.Log10(Math.Min(Peak(power, bestK), Peak(power, bestK + shiftBins))
                                          / Math.Max(median, 1e-20));

        // Peak may have drawn its value from a neighbour, so the true maximum is searched within
        // ±1 bin before interpolating.
        int kLow = ArgMaxIn(power, bestK - 1, bestK + 1);
        int kHigh = ArgMaxIn(power, bestK + shiftBins - 1, bestK + shiftBins + 1);
        return new Result(Parabolic(power, kLow) * bw, Parabolic(power, kHigh) * bw, contrast);
    }

    private static double Peak(double[] power, int k) => Math.Max(power[k], Math.Max(power[k - 1], power[k + 1]));

    private static int ArgMaxIn(double[] power, int from, int to)
    {
        int best = from;
        for (int i = from + 1; i <= to; i++) if (power[i] > power[best]) best = i;
        return best;
    }

    /// <summary>Interpolazione quadratica del picco.</summary>
    private static double Parabolic(double[] power, int k)
    {
        double a = power[k - 1], b = power[k], c = power[k + 1];
        double den = a - 2 * b + c;
        // Three equal bins give den 0 and return the integer bin. When b is the largest of the
        // three, the offset stays within ±0.5 bin.
        return den == 0 ? k : k + 0.5 * (a - c) / den;
    }
}
