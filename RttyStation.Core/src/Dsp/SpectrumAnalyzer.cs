using System;

namespace RttyStation.Core.Dsp;

/// <summary>
/// Waterfall spectrum analyzer. Accumulates samples and, at a fixed frame rate, emits one row of
/// magnitudes (in dB) covering 0..<see cref="MaxFrequency"/>. Rows are emitted through
/// <see cref="RowReady"/> so the UI can draw the waterfall without any FFT math itself.
/// </summary>
public sealed class SpectrumAnalyzer
{
    private readonly float[] _ring;
    private readonly double[] _window;
    private readonly double[] _re;
    private readonly double[] _im;
    private readonly int _hop;
    private int _write;
    private int _sinceLast;
    private long _total;

    public SpectrumAnalyzer(int sampleRate, double maxFrequency = 3000.0,
        int fftSize = 8192, int framesPerSecond = 25)
    {
        SampleRate = sampleRate;
        FftSize = fftSize;
        _ring = new float[fftSize];
        _window = Fft.HannWindow(fftSize);
        _re = new double[fftSize];
        _im = new double[fftSize];
        // At least 256 samples between rows. At 48000 Hz and 25 frames per second a row comes
        // every 1920 samples.
        _hop = Math.Max(256, sampleRate / framesPerSecond);

        BinHz = (double)sampleRate / fftSize;
        // Bins stop at Nyquist. At 48000 Hz with 8192 points a bin is about 5.86 Hz, so 3000 Hz
        // needs 512 bins.
        Bins = Math.Min(fftSize / 2, (int)Math.Ceiling(maxFrequency / BinHz));
        MaxFrequency = Bins * BinHz; // what a full row actually spans
    }

    public int SampleRate { get; }
    public int FftSize { get; }
    public double BinHz { get; }
    public int Bins { get; }
    /// <summary>The frequency the last bin of a row corresponds to (== <c>Bins × BinHz</c>), so the
    /// waterfall axis can be drawn to match the drawn row.</summary>
    public double MaxFrequency { get; }

    /// <summary>Raised with a fresh dB row at the analyzer's frame rate.</summary>
    public event Action<float[]>? RowReady;

    public void Process(ReadOnlySpan<float> samples)
    {
        foreach (float s in samples)
        {
            _ring[_write] = s;
            _write = (_write + 1) % _ring.Length;
            _total++;
            // No row is produced until the ring has filled once, so the first FFT never sees the
            // zeros the ring starts with.
            if (++_sinceLast >= _hop && _total >= _ring.Length)
            {
                _sinceLast = 0;
                var row = ComputeRow();
                // Each row is a new array, so a subscriber may keep it.
                RowReady?.Invoke(row);
            }
        }
    }

    private float[] ComputeRow()
    {
        int n = FftSize;
        // Linearize the ring (oldest first) into the FFT buffers.
        for (int i = 0; i < n; i++)
        {
            // _write is the next slot to overwrite, which makes it the oldest sample.
            _re[i] = _ring[(_write + i) % n] * _window[i];
            _im[i] = 0;
        }
        Fft.Forward(_re, _im);

        var row = new float[Bins];
        // Scale so a full-scale 1.0 sine reads ~0 dB (window coherent gain 0.5).
        double scale = 2.0 / (n * 0.5);
        for (int k = 0; k < Bins; k++)
        {
            double mag = Math.Sqrt(_re[k] * _re[k] + _im[k] * _im[k]) * scale;
            // The 1e-9 floor keeps the log finite on silence, where the row reads -180 dB.
            row[k] = (float)(20.0 * Math.Log10(mag + 1e-9));
        }
        return row;
    }
}
