using System.Collections.Concurrent;
using RttyStation.Core.Tx;

namespace RttyStation.Core.Psk;

/// <summary>
/// BPSK transmitter for the <see cref="PskMode"/> speeds. A 0 bit reverses the carrier phase, the
/// envelope passing through zero on a raised cosine over the symbol; a 1 bit keeps the phase. The
/// text goes out in varicode with "00" after each character; a preamble of reversals comes first,
/// and after the end marker a postamble of steady carrier that fades out over the last symbol.
/// </summary>
public sealed class PskTxSource : IAudioTextSource, ITextTxQueue
{
    /// <summary>A character on the queue that ends the transmission with the postamble.</summary>
    public const char EndMarker = '\u0003';

    private readonly int _sampleRate;
    private readonly double _samplesPerSymbol;
    private readonly int _ambleSymbols;
    private readonly ConcurrentQueue<char> _chars = new();
    private readonly Queue<bool> _bits = new();
    private double _phase;
    private long _sample, _symbolStart, _symbolEnd, _symbolIndex;
    /// <summary>Carrier sign before and after the current symbol; a fade ends on silence.</summary>
    private double _from = 1, _to = 1;
    private bool _fade, _started;
    private int _preamble;
    /// <summary>-1 until the end marker; then the postamble symbols still to send.</summary>
    private int _postamble = -1;
    private volatile bool _abort;

    public PskTxSource(PskMode mode, double hz, int sampleRate)
    {
        Frequency = hz;
        _sampleRate = sampleRate;
        double baud = PskModes.Baud(mode);
        _samplesPerSymbol = sampleRate / baud;
        // About one second of preamble and postamble at every speed (32 symbols at PSK31).
        _ambleSymbols = _preamble = (int)(baud * 32 / 31.25);
    }

    public double Frequency { get; }
    public double Amplitude { get; set; } = 0.3;

    /// <summary>True once the postamble has run out, or the transmission was aborted.</summary>
    public bool Finished { get; private set; }

    public int Pending => _chars.Count;

    /// <summary>Fires for each character as it is taken from the queue for encoding.</summary>
    public event Action<char>? CharacterSent;

    public void Enqueue(char c) => _chars.Enqueue(c);
    public void RequestEnd() => _chars.Enqueue(EndMarker);
    public void ClearPending() { while (_chars.TryDequeue(out _)) { } }
    public void Start() => _started = true;

    /// <summary>Stops at the next symbol boundary, without the postamble.</summary>
    public void Abort() => _abort = true;

    public int Read(float[] buffer, int offset, int count)
    {
        for (int i = 0; i < count; i++)
        {
            if (!_started || Finished || (_sample >= _symbolEnd && !NextSymbol()))
            {
                Finished |= _started;
                buffer[offset + i] = 0f;
                continue;
            }
            // Raised-cosine step from the old sign to the new one across the symbol.
            double t = (_sample - _symbolStart) / (double)(_symbolEnd - _symbolStart);
            double shape = 0.5 + 0.5 * Math.Cos(Math.PI * t);
            double envelope = _fade ? _from * shape : _to + (_from - _to) * shape;
            buffer[offset + i] = (float)(Amplitude * envelope * Math.Sin(_phase));
            _phase += 2 * Math.PI * Frequency / _sampleRate;
            if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;
            _sample++;
        }
        return count;
    }

    private bool NextSymbol()
    {
        if (_abort || _fade) return false;
        _from = _to;
        if (_symbolIndex == 0) _from = 0;                 // the first symbol fades the carrier in
        else
        {
            if (_bits.Count == 0) FillBits();
            if (_bits.Count == 0) _fade = true;           // postamble done: fade out the carrier
            else if (!_bits.Dequeue()) _to = -_from;      // a 0 bit is a phase reversal
        }
        _symbolStart = _symbolEnd;
        _symbolEnd = (long)Math.Round(++_symbolIndex * _samplesPerSymbol);
        return true;
    }

    private void FillBits()
    {
        if (_postamble >= 0)
        {
            if (_postamble-- > 0) _bits.Enqueue(true);
            return;
        }
        if (_preamble > 0) { _preamble--; _bits.Enqueue(false); return; }
        if (!_chars.TryDequeue(out char c))
        {
            // Idle: reversals, that is "00" with no character between.
            _bits.Enqueue(false);
            _bits.Enqueue(false);
            return;
        }
        if (c == EndMarker)
        {
            _postamble = _ambleSymbols;
            FillBits();
            return;
        }
        CharacterSent?.Invoke(c);
        // A newline goes out as CR LF.
        foreach (char ch in c == '\n' ? "\r\n" : c.ToString())
        {
            foreach (char b in PskVaricode.Encode(ch)) _bits.Enqueue(b == '1');
            _bits.Enqueue(false);
            _bits.Enqueue(false);
        }
    }
}
