using RttyStation.Core;

namespace RttyStation.App;

/// <summary>Hands out the next keying element: its level and its length; false when none is left.</summary>
public delegate bool NextElement(out bool mark, out double length);

/// <summary>
/// RTTY elements (mark or space, length in bits) as phase-continuous AFSK at full scale: the tone
/// TxMonitor makes, without its noise. Reverse swaps the tones as there. The part of a sample an
/// element leaves over is carried into the next one, so the timing does not drift.
/// </summary>
public sealed class AfskElementSynth
{
    private readonly NextElement _next;
    private readonly double _samplesPerBit, _markStep, _spaceStep;
    private double _phase, _fraction, _step;
    private int _left;
    private bool _done;

    public AfskElementSynth(RttySettings settings, int sampleRate, NextElement next)
    {
        _next = next;
        _samplesPerBit = sampleRate / settings.BaudRate;
        double mark = settings.Reverse ? settings.SpaceFrequency : settings.MarkFrequency;
        double space = settings.Reverse ? settings.MarkFrequency : settings.SpaceFrequency;
        _markStep = 2 * Math.PI * mark / sampleRate;
        _spaceStep = 2 * Math.PI * space / sampleRate;
    }

    /// <summary>Fills up to count samples; fewer, and then 0, once the elements have run out.</summary>
    public int Read(float[] buffer, int offset, int count)
    {
        int n = 0;
        while (n < count)
        {
            if (_left == 0)
            {
                if (_done || !_next(out bool mark, out double bits)) { _done = true; break; }
                double total = bits * _samplesPerBit + _fraction;
                _left = (int)total;
                _fraction = total - _left;
                _step = mark ? _markStep : _spaceStep;
                continue;
            }
            buffer[offset + n++] = (float)Math.Sin(_phase);
            // Only the step follows the tone; the phase runs on across mark/space changes.
            _phase += _step;
            if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;
            _left--;
        }
        return n;
    }
}
