namespace RttyStation.Core.Imaging;

/// <summary>Streaming FM demodulator: complex mix to baseband, FIR low-pass, decimate
/// to an integer rate near 12 kHz, then instantaneous frequency from the phase of
/// successive products (numerically better than differentiating the unwrapped
/// phase). The defaults center the filter on the SSTV pass-band.</summary>
public sealed class FmDemodulator
{
    readonly double _center, _dPhase, _hzPerRadian;
    readonly float[] _taps;
    readonly float[] _bufI, _bufQ;
    int _pos;
    double _ncoPhase;
    readonly int _decimation;
    int _decimCount;
    /// <summary>
    /// _prevI starts at 1 so the first product is not zero.
    /// </summary>
    double _decimRe, _decimIm, _prevI = 1.0, _prevQ;

    public int SampleRate { get; }
    public double OutputRate { get; }
    /// <summary>Tone amplitude of the most recent decimated sample.</summary>
    public double Level { get; private set; }

    public FmDemodulator(int sampleRate, double centerHz = 1900, double halfBandwidthHz = 1100)
    {
        SampleRate = sampleRate;
        _center = centerHz;
        _dPhase = 2 * Math.PI * centerHz / sampleRate;
        _hzPerRadian = sampleRate / (2 * Math.PI);
        // E.g. 48000 Hz decimates by 4, 44100 Hz by 4 to 11025 Hz, and 11025 Hz by 1.
        _decimation = Math.Max(1, (int)Math.Round(sampleRate / 12000.0));
        OutputRate = (double)sampleRate / _decimation;

        // Hamming-windowed sinc, length proportional to the rate; DC gain 1.
        int n = (int)Math.Round(sampleRate / 48000.0 * 96) | 1;
        _taps = new float[n];
        double fc = halfBandwidthHz / sampleRate;
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            double k = i - (n - 1) / 2.0;
            double sinc = k == 0 ? 2 * fc : Math.Sin(2 * Math.PI * fc * k) / (Math.PI * k);
            double win = 0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (n - 1));
            _taps[i] = (float)(sinc * win);
            sum += _taps[i];
        }
        for (int i = 0; i < n; i++) _taps[i] = (float)(_taps[i] / sum);
        // Each sample is written twice, so taps always read one contiguous window starting at
        // _pos.
        _bufI = new float[n * 2];
        _bufQ = new float[n * 2]; // mirrored for a branch-free dot product
    }

    public void Process(ReadOnlySpan<float> input, List<float> output)
    {
        int n = _taps.Length;
        foreach (var x in input)
        {
            // Mix to baseband (e^{-jwt}).
            double c = Math.Cos(_ncoPhase), s = Math.Sin(_ncoPhase);
            _ncoPhase += _dPhase;
            // Wrapping keeps the phase small so cos and sin stay precise.
            if (_ncoPhase > 2 * Math.PI) _ncoPhase -= 2 * Math.PI;
            _bufI[_pos] = _bufI[_pos + n] = (float)(x * c);
            _bufQ[_pos] = _bufQ[_pos + n] = (float)(-x * s);
            _pos = (_pos + 1) % n;

            double i = 0, q = 0;
            for (int k = 0; k < n; k++)
            {
                float tap = _taps[k];
                i += tap * _bufI[_pos + k];
                q += tap * _bufQ[_pos + k];
            }

            // Summing conj(prev)·cur over the decimation span averages the per-sample phase step.
            // At 48 kHz, 0.1 rad gives about 764 Hz above centre.
            _decimRe += i * _prevI + q * _prevQ; // conj(prev) * cur
            _decimIm += q * _prevI - i * _prevQ;
            _prevI = i;
            _prevQ = q;
            if (++_decimCount == _decimation)
            {
                // atan2 limits the output to ±SampleRate/2 around the centre.
                double hz = _center + Math.Atan2(_decimIm, _decimRe) * _hzPerRadian;
                output.Add((float)hz);
                _decimRe = _decimIm = 0;
                _decimCount = 0;
                Level = Math.Sqrt(i * i + q * q);
            }
        }
    }
}
