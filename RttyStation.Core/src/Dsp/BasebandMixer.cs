namespace RttyStation.Core.Dsp;

/// <summary>
/// Mixes audio with cos − j·sin at a given frequency, which brings a carrier there to DC, and keeps
/// running sums of the products over a window of samples (a moving-average filter). The sums are
/// re-summed once per window so rounding does not build up. <see cref="Step"/> reports a tick every
/// tick step of samples (fractional steps are kept), at which the caller reads the sums.
/// </summary>
public sealed class BasebandMixer
{
    private readonly int _sampleRate;
    private readonly double _tickStep;
    private readonly double[] _re, _im;
    private int _index;
    private long _samples;
    private double _phase, _nextTickAt;

    /// <param name="windowSamples">Window length, rounded to whole samples, at least one.</param>
    public BasebandMixer(int sampleRate, double windowSamples, double tickStep)
    {
        _sampleRate = sampleRate;
        _tickStep = _nextTickAt = tickStep;
        _re = new double[Math.Max(1, (int)Math.Round(windowSamples))];
        _im = new double[_re.Length];
    }

    /// <summary>Window length in samples.</summary>
    public int Length => _re.Length;

    /// <summary>Sums of the in-phase and quadrature products over the window.</summary>
    public double SumRe { get; private set; }
    public double SumIm { get; private set; }

    /// <summary>Mixes one sample at <paramref name="hz"/>; true when a tick is due.</summary>
    public bool Step(float s, double hz)
    {
        double re = s * Math.Cos(_phase), im = -s * Math.Sin(_phase);
        _phase += 2 * Math.PI * hz / _sampleRate;
        if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;
        SumRe += re - _re[_index];
        SumIm += im - _im[_index];
        _re[_index] = re;
        _im[_index] = im;
        if (++_index == _re.Length)
        {
            _index = 0;
            SumRe = _re.Sum();
            SumIm = _im.Sum();
        }
        if (++_samples < _nextTickAt) return false;
        _nextTickAt += _tickStep;
        return true;
    }
}
