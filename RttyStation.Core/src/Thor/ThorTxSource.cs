using RttyStation.Core.Fec;
using RttyStation.Core.Mfsk;
using RttyStation.Core.Tx;

namespace RttyStation.Core.Thor;

/// <summary>
/// THOR transmit audio source. Encodes queued characters through the THOR
/// chain — varicode, K=7 convolutional FEC, diagonal interleaver — and plays
/// one tone per symbol at the mode's symbol rate, including a lead-in run of
/// character 0 and a flush of zero-bits before the end of transmission.
/// </summary>
public sealed partial class ThorTxSource : IAudioTextSource, ITextTxQueue
{
    /// <summary>End-of-transmission marker (0x03).</summary>
    public const char EndMarker = '\u0003';

    private const int FlushBits = 100;

    private readonly int _sampleRate;
    private readonly double _samplesPerSymbol;
    private readonly ConvolutionalCode _code = new(ThorMode.Poly1, ThorMode.Poly2);
    private readonly DiagonalInterleaver _interleaver = new(ThorMode.BitsPerSymbol, ThorMode.InterleaveDepth, true);
    private readonly Queue<int> _codedBits = new();

    private int _tone;
    private double _phase, _toneFreq;
    private long _sample;          // absolute sample counter
    private long _symbolEnd;       // sample index where the current symbol ends
    private long _symbolIndex;     // total symbols emitted
    private bool _started;
    private bool _endRequested;
    private bool _flushing;        // end seen — emitting the flush
    private int _flushLeft;        // flush bits remaining
    private volatile bool _abort;

    private readonly System.Collections.Concurrent.ConcurrentQueue<char> _chars = new();

    // Transmit preamble: a run of zero characters fills the diagonal
    // interleaver before the first real character, otherwise the first
    // characters are garbled at the receiver.
    private int _leadInChars = 10;

    /// <inheritdoc />
    public event Action<char>? CharacterSent;

    public ThorMode Mode { get; }
    public double Frequency { get; }          // audio center frequency (mark)
    public bool Finished { get; private set; }
    public int Pending => _chars.Count;
    public bool EndedNormally => _endRequested && !_abort;

    /// <summary>Tx amplitude, 0..1.</summary>
    public double Amplitude { get; set; } = 0.3;

    public ThorTxSource(ThorMode mode, double centerHz, int sampleRate)
    {
        Mode = mode;
        Frequency = centerHz;
        _sampleRate = sampleRate;
        // Kept fractional rather than truncated, e.g. 8000 Hz × 0.128 s gives 1024 samples, but
        // other rates need not divide evenly.
        _samplesPerSymbol = sampleRate * mode.SymbolSeconds;
    }

    /// <inheritdoc />
    public void Enqueue(char c) => _chars.Enqueue(c);

    /// <inheritdoc />
    public void RequestEnd() => _chars.Enqueue(EndMarker);

    /// <inheritdoc />
    public void ClearPending()
    {
        // Also discards a queued end marker, so a cleared source will not end by itself.
        while (_chars.TryDequeue(out _)) { }
    }

    /// <summary>Queues a string for transmission, one character at a time.</summary>
    public void Enqueue(string text)
    {
        foreach (var c in text)
            _chars.Enqueue(c);
    }

    /// <summary>Arms the source. Until armed (or once finished) Read emits silence.</summary>
    public void Start() => _started = true;

    /// <summary>Cut the transmission immediately, mid-symbol (abort path).</summary>
    public void Abort()
    {
        // Volatile because it may be set from a thread other than the one calling Read.
        _abort = true;
    }

    /// <inheritdoc />
    public int Read(float[] buffer, int offset, int count)
    {
        for (int i = 0; i < count; i++)
        {
            if (!_started || Finished)
            {
                buffer[offset + i] = 0f;
                continue;
            }
            // _symbolEnd starts at 0, so the first armed sample fetches a symbol; once NextSymbol
            // reports nothing left, Finished latches and every later sample is silence.
            if (_sample >= _symbolEnd && !NextSymbol())
            {
                Finished = true;
                buffer[offset + i] = 0f;
                continue;
            }
            buffer[offset + i] = (float)(Amplitude * Math.Sin(_phase));
            _phase += 2 * Math.PI * _toneFreq / _sampleRate;
            // Wrapping keeps the phase small so Math.Sin stays precise over long transmissions;
            // one subtraction suffices while the tone is below the sample rate.
            if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;
            _sample++;
        }
        // Always reports the full count, padding with silence before Start and after Finished, so
        // the caller never sees a short read.
        return count;
    }

    /// <summary>
    /// Starts the next symbol: encodes until four coded bits are ready (ten NUL characters of
    /// lead-in, then the queued text, NUL while idle; after the end marker one NUL ends the last
    /// character and FlushBits zero bits push it through), interleaves them and steps the tone by
    /// 2 + the nibble around the 18-tone ring. False on abort or once the flush is sent.
    /// </summary>
    private bool NextSymbol()
    {
        if (_abort) return false;
        while (_codedBits.Count < ThorMode.BitsPerSymbol)
        {
            if (_flushing)
            {
                if (_flushLeft-- <= 0) return false;
                EncodeBit(0);
            }
            else if (_leadInChars > 0) { _leadInChars--; EncodeChar(0); }
            else if (!_chars.TryDequeue(out char c)) EncodeChar(0);
            else if (c == EndMarker)
            {
                _endRequested = _flushing = true;
                _flushLeft = FlushBits;
                EncodeChar(0);
            }
            else
            {
                CharacterSent?.Invoke(c);
                // A newline goes out as CR LF; anything beyond 255 as '?'.
                EncodeChar(c == '\n' ? '\r' : c > 255 ? '?' : c);
                if (c == '\n') EncodeChar('\n');
            }
        }
        Span<double> group = stackalloc double[ThorMode.BitsPerSymbol];
        for (int i = 0; i < group.Length; i++) group[i] = _codedBits.Dequeue();
        _interleaver.Process(group);
        int nibble = 0;
        foreach (double b in group) nibble = (nibble << 1) | (b > 0.5 ? 1 : 0);
        _tone = (_tone + 2 + nibble) % ThorMode.Tones;
        _toneFreq = Mode.ToneFrequency(Frequency, _tone);
        _symbolIndex++;
        _symbolEnd = (long)Math.Round(_symbolIndex * _samplesPerSymbol);
        return true;
    }

    /// <summary>Varicode-encode a character and queue its bits for FEC.</summary>
    private void EncodeChar(int code)
    {
        foreach (var ch in MfskVaricode.Encode(code))
            EncodeBit(ch == '1' ? 1 : 0);
    }

    private void EncodeBit(int bit)
    {
        // Each data bit yields two coded bits, queued in order.
        var (b1, b2) = _code.Encode(bit);
        _codedBits.Enqueue(b1);
        _codedBits.Enqueue(b2);
    }
}
