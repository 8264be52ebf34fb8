using System.Collections.Concurrent;
using RttyStation.Core.Tx;

namespace RttyStation.Core.Hell;

/// <summary>
/// Hell transmitter for the <see cref="HellMode"/> variants: each character of the
/// <see cref="HellFont"/> goes out column by column, bottom to top, as an on/off keyed carrier,
/// one half-pixel at a time at twice the mode's <see cref="HellModes.Baud"/>. The keying edges
/// are ramped over a quarter of a half-pixel to keep the signal narrow. With nothing queued,
/// blank columns keep the tape moving.
/// </summary>
public sealed class HellTxSource : IAudioTextSource, ITextTxQueue
{
    /// <summary>A character on the queue that ends the transmission after one blank column.</summary>
    public const char EndMarker = '\u0003';

    private readonly int _sampleRate;
    private readonly double _samplesPerPixel, _ramp;
    private readonly ConcurrentQueue<char> _chars = new();
    private readonly Queue<bool> _pixels = new();
    private double _phase, _envelope;
    private long _sample, _pixelEnd, _pixelIndex;
    private bool _on, _started, _ending;
    private volatile bool _abort;

    public HellTxSource(HellMode mode, double hz, int sampleRate)
    {
        Frequency = hz;
        _sampleRate = sampleRate;
        _samplesPerPixel = sampleRate / (2 * HellModes.Baud(mode));
        _ramp = Math.Max(1, _samplesPerPixel / 4);
    }

    public double Frequency { get; }
    public double Amplitude { get; set; } = 0.3;

    /// <summary>True once the last column has gone out, or the transmission was aborted.</summary>
    public bool Finished { get; private set; }

    public int Pending => _chars.Count;

    /// <summary>Fires for each character as it is taken from the queue for sending.</summary>
    public event Action<char>? CharacterSent;

    public void Enqueue(char c) => _chars.Enqueue(c);
    public void RequestEnd() => _chars.Enqueue(EndMarker);
    public void ClearPending() { while (_chars.TryDequeue(out _)) { } }
    public void Start() => _started = true;

    /// <summary>Stops at the next half-pixel.</summary>
    public void Abort() => _abort = true;

    public int Read(float[] buffer, int offset, int count)
    {
        for (int i = 0; i < count; i++)
        {
            if (!_started || Finished || (_sample >= _pixelEnd && !NextPixel()))
            {
                Finished |= _started;
                buffer[offset + i] = 0f;
                continue;
            }
            _envelope = Math.Clamp(_envelope + (_on ? 1 : -1) / _ramp, 0, 1);
            buffer[offset + i] = (float)(Amplitude * _envelope * Math.Sin(_phase));
            _phase += 2 * Math.PI * Frequency / _sampleRate;
            if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;
            _sample++;
        }
        return count;
    }

    private bool NextPixel()
    {
        if (_abort) return false;
        if (_pixels.Count == 0)
        {
            if (_ending) return false;
            if (!_chars.TryDequeue(out char c)) AddColumn(' ', 0);
            else if (c == EndMarker) { _ending = true; AddColumn(' ', 0); }
            else
            {
                CharacterSent?.Invoke(c);
                for (int col = 0; col < HellFont.CellColumns; col++) AddColumn(c, col);
            }
        }
        _on = _pixels.Dequeue();
        _pixelEnd = (long)Math.Round(++_pixelIndex * _samplesPerPixel);
        return true;
    }

    private void AddColumn(char c, int column)
    {
        foreach (bool p in HellFont.Column(c, column)) _pixels.Enqueue(p);
    }
}
