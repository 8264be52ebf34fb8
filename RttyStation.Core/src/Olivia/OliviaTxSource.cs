using System.Collections.Concurrent;
using RttyStation.Core.Tx;

namespace RttyStation.Core.Olivia;

/// <summary>
/// Olivia/Contestia encoder.
///
/// Queued text is taken bits-per-symbol characters at a time and encoded as a block
/// of Walsh-Hadamard codewords, whose symbols go out as tones, each a raised-cosine
/// burst two symbols long overlapping its neighbours by a symbol. In Contestia, line
/// feeds are sent as carriage returns.
/// </summary>
public sealed class OliviaTxSource : IAudioTextSource, ITextTxQueue
{
    /// <summary>The end-of-transmission marker, ETX. (Queue it to end a leg.)</summary>
    public const char EndMarker = '\u0003';

    private readonly int _sampleRate;
    private readonly double _hop;
    private readonly int _burst;

    /// <summary>The raised-cosine burst shape, two symbols long.</summary>
    private readonly double[] _window;

    /// <summary>Absolute sample number of <see cref="_buffer"/>[0].</summary>
    private long _bufferStart;
    private long _readPos;
    private long _symbolIndex;

    private int[] _block = Array.Empty<int>();
    private int _blockPos;
    private double _phase;
    private double _lastFreq;

    private bool _started;
    private bool _ending;
    private bool _flushed;
    /// <summary>
    /// Set by Abort, which may run on a different thread from Read.
    /// </summary>
    private volatile bool _abort;
    private bool _endRequested;
    private readonly ConcurrentQueue<char> _chars = new();
    private readonly Random _random = new();
    private readonly List<double> _buffer = new();

    public OliviaTxSource(OliviaMode mode, double centerHz, int sampleRate)
    {
        Mode = mode;
        Frequency = centerHz;
        _sampleRate = sampleRate;
        _hop = sampleRate * mode.SymbolSeconds;
        // Hann bursts two symbols long, starting one symbol apart, add up to a near-constant
        // envelope.
        _burst = (int)Math.Round(2 * _hop);     // each hop overlaps its neighbours by a symbol either way

        _window = new double[_burst];
        for (int i = 0; i < _burst; i++)
        {
            _window[i] = (1.0 - Math.Cos(2 * Math.PI * i / _burst)) / 2;
        }
    }

    public OliviaMode Mode { get; }

    public double Frequency { get; }

    public double Amplitude { get; set; } = 0.3;

    /// <summary>
    /// Raised as each character is taken from the queue into a block.
    /// </summary>
    public event Action<char>? CharacterSent;

    public bool Finished { get; private set; }

    public int Pending => _chars.Count;

    public bool EndedNormally => _endRequested && !_abort;

    public void Enqueue(char c) => _chars.Enqueue(c);

    public void Enqueue(string text)
    {
        foreach (char c in text) _chars.Enqueue(c);
    }

    /// <summary>
    /// The marker queues behind pending text, so that text goes out first.
    /// </summary>
    public void RequestEnd() => _chars.Enqueue(EndMarker);

    public void ClearPending()
    {
        // This also removes a queued end marker.
        while (_chars.TryDequeue(out _)) { }
    }

    public void Start() => _started = true;

    public void Abort() => _abort = true;

    public int Read(float[] buffer, int offset, int count)
    {
        for (int i = 0; i < count; i++)
        {
            if (!_started || Finished)
            {
                buffer[offset + i] = 0;
                continue;
            }

            // Abort drops the rest of the current block. Bursts already in the buffer still play
            // out before Finished is set.
            if (_abort && !_ending)
            {
                _ending = true;
                _block = Array.Empty<int>();
            }

            while (_readPos >= NextSymbolStart() && !_flushed) AddSymbol();

            long bufferIndex = _readPos - _bufferStart;
            buffer[offset + i] = bufferIndex < _buffer.Count
                ? (float)(Amplitude * _buffer[(int)bufferIndex])
                : 0f;
            _readPos++;

            if (_flushed && _readPos - _bufferStart >= _buffer.Count) Finished = true;

            // Trimming runs after the symbol loop, so every later symbol starts at or after the
            // new _bufferStart and bufferOffset stays non-negative.
            if (_readPos - _bufferStart > 8192)
            {
                int drop = (int)(_readPos - _bufferStart);
                _buffer.RemoveRange(0, drop);
                _bufferStart += drop;
            }
        }
        return count;
    }

    /// <summary>The rounded symbol boundaries keep the clock drift-free.</summary>
    private long SymbolStart(long j) => (long)Math.Round(j * _hop);

    /// <summary>
    /// Example, 44100 Hz and Olivia 8/250: 1411.2 samples per symbol, so symbols start at 0, 1411,
    /// 2822, 4234.
    /// </summary>
    private long NextSymbolStart() => SymbolStart(_symbolIndex);

    private void AddSymbol()
    {
        if (_blockPos >= _block.Length)
        {
            if (_ending || !NextBlock())
            {
                _flushed = true;
                return;
            }
        }

        int tone = _block[_blockPos++];
        double freq = Mode.ToneFrequency(Frequency, tone);

        // Each burst continues the phase the previous tone reached after one symbol,
        // turned a random quarter turn either way.
        long start = SymbolStart(_symbolIndex);
        // The first burst has _lastFreq 0 and gets only the random quarter turn.
        _phase += 2 * Math.PI * _lastFreq * _hop / _sampleRate
                + (_random.Next(2) == 0 ? Math.PI / 2 : -Math.PI / 2);
        _lastFreq = freq;
        double step = 2 * Math.PI * freq / _sampleRate;

        int bufferOffset = (int)(start - _bufferStart);
        while (_buffer.Count < bufferOffset + _burst) _buffer.Add(0);

        for (int i = 0; i < _burst; i++)
        {
            _buffer[bufferOffset + i] += _window[i] * Math.Cos(_phase + step * i);
        }

        _symbolIndex++;
    }

    /// <summary>Fetches the next block of text and encodes it, false when there is nothing left to send.</summary>
    private bool NextBlock()
    {
        // Once the marker has been read, no further block is made, even if more text was queued
        // after it.
        if (_endRequested) return false;

        int bits = Mode.BitsPerSymbol;

        // Up to bits-per-symbol characters form a block; the end marker stops it.
        var block = new char[bits];
        int len = 0;

        while (len < bits && _chars.TryDequeue(out char c))
        {
            if (c == EndMarker)
            {
                _endRequested = true;
                break;
            }
            // Raised on dequeue, before the character's tones are played.
            CharacterSent?.Invoke(c);
            // Contestia maps LF to code 0, which the decoder drops. It therefore goes out as CR,
            // which the receiver turns into a line break.
            block[len++] = c == '\n' && Mode.Contestia ? '\r' : c;
        }

        // An empty queue without an end marker still yields a block of code-0 characters, so the
        // signal keeps going while idle.
        if (len == 0 && _endRequested) return false;

        _block = OliviaCodec.EncodeBlock(Mode, block.AsSpan(0, len));
        _blockPos = 0;
        return true;
    }
}
