using System.Collections.Concurrent;
using RttyStation.Core.Dsp;

namespace RttyStation.Core.Hell;

/// <summary>
/// Hell receiver: the carrier at <see cref="Frequency"/> is mixed to baseband and its level is
/// averaged over each half-pixel of the mode; every 14 half-pixels make one tape column, bottom
/// first, as bytes 0 (background) to 255 (full dot). The receiver free-runs at the mode's rate;
/// the tape prints each column twice, so a glyph shows whole at any vertical phase.
/// </summary>
public sealed class HellReceiver
{
    private const int MaxColumns = 4000;

    private readonly double _decay;
    private readonly BasebandMixer _mixer;
    private readonly byte[] _column = new byte[HellFont.Rows];
    private int _row;
    private double _peak, _floor;

    public HellReceiver(int sampleRate, HellMode mode, double centerHz)
    {
        Mode = mode;
        Frequency = centerHz;
        double samplesPerPixel = sampleRate / (2 * HellModes.Baud(mode));
        _mixer = new BasebandMixer(sampleRate, samplesPerPixel, samplesPerPixel);
        // The level references follow the signal over about three seconds.
        _decay = 1.0 / (3 * 2 * HellModes.Baud(mode));
    }

    public HellMode Mode { get; }
    public double Frequency { get; private set; }

    /// <summary>Brightness gain of the tape, 0.5 to 4.</summary>
    public double Gain { get; set; } = 1;

    /// <summary>Carrier peak over the noise floor, in dB.</summary>
    public double SignalDb => Math.Clamp(20 * Math.Log10((_peak + 1e-9) / (_floor + 1e-9)), 0, 60);

    /// <summary>When true, incoming audio is ignored — a transmitting radio must not feed its own decoder.</summary>
    public bool Hold { get; set; }

    /// <summary>Received tape columns of 14 bytes, bottom first, queued for the tape to draw.</summary>
    public ConcurrentQueue<byte[]> Columns { get; } = new();

    public void SetFrequency(double hz) => Frequency = hz;

    public void Process(float[] samples) => Process(samples.AsSpan());

    public void Process(ReadOnlySpan<float> samples)
    {
        if (Hold) return;
        foreach (float s in samples)
            if (_mixer.Step(s, Frequency))
                Pixel(Math.Sqrt(_mixer.SumRe * _mixer.SumRe + _mixer.SumIm * _mixer.SumIm) * 2 / _mixer.Length);
    }

    private void Pixel(double level)
    {
        _peak = level > _peak ? level : _peak * (1 - _decay);
        _floor = level < _floor ? level : _floor + (level - _floor) * _decay;
        double v = 255 * Gain * (level - _floor) / (_peak - _floor + 1e-9);
        _column[_row] = (byte)Math.Clamp(v, 0, 255);
        if (++_row < HellFont.Rows) return;
        _row = 0;
        if (Columns.Count < MaxColumns) Columns.Enqueue((byte[])_column.Clone());
    }
}
