using System;

namespace RttyStation.Core.Dsp;

/// <summary>
/// Tracking tone detector. Mixes the input with a complex local oscillator, runs a sliding
/// rectangular average over the window, and reports I/Q, magnitude, and a real band-pass value.
/// </summary>
public sealed class ToneFilter
{
    private readonly double[] _re;
    private readonly double[] _im;
    private readonly int _length;
    private readonly double _sampleRate;
    private double _phaseInc;
    private double _phase;

    // Running (recursive) sums of re[] and im[]: each sample only subtracts the value it overwrites,
    // so the per-sample cost is O(1) — otherwise a long HF symbol window makes this O(window) and the
    // CPU scales with the symbol length (i.e. with speed). Re-summed every window to bound drift.
    private double _sumRe;
    private double _sumIm;
    private int _index;

    public ToneFilter(double frequency, double sampleRate, double windowSeconds)
    {
        // The window is at least 4 samples long.
        _length = Math.Max(4, (int)Math.Round(windowSeconds * sampleRate));
        _re = new double[_length];
        _im = new double[_length];
        _sampleRate = sampleRate;
        Frequency = frequency;
        _phaseInc = 2.0 * Math.PI * frequency / sampleRate;
    }

    /// <summary>Currently tuned centre frequency in Hz.</summary>
    public double Frequency { get; private set; }

    /// <summary>Sweep the local oscillator to <paramref name="frequency"/>. The phase accumulator keeps
    /// running (only the increment changes) so the tone is continuous — no glitch on a retune.</summary>
    public void Retune(double frequency)
    {
        Frequency = frequency;
        // The window is not cleared on a retune, so products mixed at the old frequency stay in
        // the average for up to one window.
        _phaseInc = 2.0 * Math.PI * frequency / _sampleRate;
    }

    /// <summary>In-phase component of the most recent window.</summary>
    public double Re { get; private set; }

    /// <summary>Quadrature component of the most recent window.</summary>
    public double Im { get; private set; }

    /// <summary>Carrier magnitude of the most recent window. <see cref="Re"/>/<see cref="Im"/>/<see cref="Magnitude"/>
    /// are only meaningful once at least one full window of samples has been processed.</summary>
    public double Magnitude { get; private set; }

    /// <summary>Real-valued band-pass output: projection of each sample onto the LO at this instant.</summary>
    public double BandPass { get; private set; }

    public void Process(double x)
    {
        double c = Math.Cos(_phase);
        double s = Math.Sin(_phase);

        double reIn = x * c;
        // Mixing with cos - j·sin shifts a tone at Frequency down to DC, where the rectangular
        // average keeps it.
        double imIn = -x * s;

        // The value about to be overwritten is subtracted before it is replaced, so the running
        // sums always cover exactly the window.
        _sumRe += reIn - _re[_index];
        _sumIm += imIn - _im[_index];
        _re[_index] = reIn;
        _im[_index] = imIn;
        if (++_index == _length)
        {
            _index = 0;
            // Re-sum once per window to stop the recursion's rounding drift; amortized O(1)/sample.
            double sr = 0, si = 0;
            for (int i = 0; i < _length; i++) { sr += _re[i]; si += _im[i]; }
            _sumRe = sr;
            _sumIm = si;
        }

        // Scaling by 2/length makes a sine of amplitude A at Frequency read a Magnitude of about A
        // once the window is full.
        double scale = 2.0 / _length;
        double re = _sumRe * scale;
        double im = _sumIm * scale;
        Re = re;
        Im = im;
        Magnitude = Math.Sqrt(re * re + im * im);
        // Re·cos − Im·sin rebuilds the in-band component as a real signal in step with the input.
        BandPass = re * c - im * s;

        _phase += _phaseInc;
        // Wrapping keeps the phase small, so Math.Cos and Math.Sin do not lose precision over long
        // runs.
        if (_phase > 2.0 * Math.PI) _phase -= 2.0 * Math.PI;
    }
}
