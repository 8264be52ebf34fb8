namespace RttyStation.Core.Imaging;

/// <summary>
/// FM discriminator for SSTV: shifts the subcarrier (1900 Hz by default, set by the center argument) to DC with a local
/// oscillator, picks the center out with a FIR low-pass and decimates to about 12 kHz, then takes the instantaneous
/// frequency from successive complex samples by using the demodulated I/Q components (atan2). No external SSTV libraries
/// are used. The filter removes the 2x component of the mixing, so the discriminator is not confused by the
/// high-frequency image of the center tone.
/// </summary>
public sealed class FmDemodulator
{
    private readonly double _center, _dPhase;
    private readonly float[] _taps;
    private readonly float[] _bufI, _bufQ;
    private int _pos;
    private double _ncoPhase;
    private double _prevQ;
    private readonly int _decimation;
    private int _decimCount;
    private double _decimRe, _decimIm, _prevI = 1.0;
    private readonly double _hzPerRadian;

    public FmDemodulator(int sampleRate, double centerHz = 1900, double halfBandwidthHz = 1100)
    {
        SampleRate = sampleRate;
        _center = centerHz;
        _dPhase = 2 * Math.PI * centerHz / sampleRate;
        // Scaled by the input rate, not OutputRate, because each conjugate product is a
        // per-input-sample phase step.
        _hzPerRadian = sampleRate / (2 * Math.PI);

        // 48000 Hz gives 4 (12000 out), 44100 gives 4 (11025 out), and 8000 gives 1.
        _decimation = Math.Max(1, (int)Math.Round(sampleRate / 12000.0));
        OutputRate = sampleRate / (double)_decimation;

        // Linear-phase FIR low-pass with a Hamming window. Length is proportional to the sample rate and always odd.
        int length = ((int)Math.Round(sampleRate / 48000.0 * 96)) | 1;
        _taps = new float[length];
        // Cutoff in cycles per sample. The centre tap of the windowed sinc is 2·fc.
        double fc = halfBandwidthHz / sampleRate;
        double sum = 0;
        for (int i = 0; i < length; i++)
        {
            double x = i - (length - 1) / 2.0;
            double ideal = x == 0 ? 2 * fc : Math.Sin(2 * Math.PI * fc * x) / (Math.PI * x);
            double w = 0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (length - 1));
            _taps[i] = (float)(ideal * w);
            sum += _taps[i];
        }
        for (int i = 0; i < length; i++) _taps[i] = (float)(_taps[i] / sum); // unity DC gain

        // Each sample is written at _pos and _pos+n, so the last n samples always sit contiguously
        // from _pos.
        _bufI = new float[length * 2];
        _bufQ = new float[length * 2];
    }

    public int SampleRate { get; }

    /// <summary>Decimated output rate (about 12 kHz, depending on the sample rate).</summary>
    public double OutputRate { get; }

    /// <summary>Envelope amplitude of the filtered baseband at the last output sample.</summary>
    public double Level { get; private set; }

    /// <summary>Processes input PCM samples and appends instantaneous frequencies (Hz) to the output at OutputRate.</summary>
    public void Process(ReadOnlySpan<float> input, List<float> output)
    {
        int n = _taps.Length;
        foreach (float x in input)
        {
            // 1) Mixing: shifting the center tone to DC with local oscillator (NCO).
            double cos = Math.Cos(_ncoPhase), sin = Math.Sin(_ncoPhase);
            _ncoPhase += _dPhase;
            // Keeping the phase below 2π avoids precision loss as it grows.
            if (_ncoPhase > 2 * Math.PI) _ncoPhase -= 2 * Math.PI;
            _bufI[_pos] = _bufI[_pos + n] = (float)(x * cos);
            // Mixing with -sin selects the upper sideband, so a tone above centre gives a positive
            // phase step.
            _bufQ[_pos] = _bufQ[_pos + n] = (float)(-x * sin);
            // After the advance, _pos is the oldest sample and _pos+n-1 the newest.
            _pos = (_pos + 1) % n;

            // 2/3) FIR low-pass at sequential indices (the buffer is doubled so that all taps can be added contiguously without modulo).
            double i = 0, q = 0;
            for (int k = 0; k < n; k++)
            {
                float tap = _taps[k];
                i += tap * _bufI[_pos + k];
                q += tap * _bufQ[_pos + k];
            }

            // 4) Conjugate product with the previous filtered sample (differential phase); sum over the decimation window and take its angle.
            _decimRe += i * _prevI + q * _prevQ;
            _decimIm += q * _prevI - i * _prevQ;
            _prevI = i;
            _prevQ = q;
            if (++_decimCount == _decimation)
            {
                output.Add((float)(_center + Math.Atan2(_decimIm, _decimRe) * _hzPerRadian));
                _decimRe = _decimIm = 0;
                _decimCount = 0;
                // Level is updated only when an output sample is produced.
                Level = Math.Sqrt(i * i + q * q);
            }
        }
    }
}
