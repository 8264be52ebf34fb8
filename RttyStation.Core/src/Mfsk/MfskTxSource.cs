using System.Collections.Concurrent;
using RttyStation.Core.Fec;
using RttyStation.Core.Tx;

namespace RttyStation.Core.Mfsk;

/// <summary> An MFSK transmit audio source feeding the audio output. </summary>
public sealed partial class MfskTxSource : IAudioTextSource, ITextTxQueue
{
    /// <summary>Queued to end the transmission.</summary>
    public const char EndMarker = '\u0003';

    public event Action<char>? CharacterSent;

    private const int PreambleSymbols = 8;
    private const int FlushBits = 100;
    private readonly int _sampleRate;
    private readonly double _samplesPerSymbol;

    public double Amplitude { get; set; } = 0.3;
    private double _phase;
    private double _toneFreq;
    private long _sampleInSymbolEnd;
    private long _sample;
    private long _symbolIndex;
    private bool _started;
    private bool _endRequested;   // EndMarker reached in the queue and the flushing begins.
    private bool _flushing;
    private int _flushLeft;
    private volatile bool _abort;     // Stop without the normal end.
    public MfskMode Mode { get; }
    public double Frequency { get; }
    public bool Finished { get; private set; }

    /// <summary> Characters that are still queued. </summary>
    public int Pending => _chars.Count;

    /// <summary> Did the transmission reach its normal end without an abort? </summary>
    public bool EndedNormally => _endRequested && !_abort;

    private readonly ConcurrentQueue<char> _chars = new();
    private readonly ConvolutionalCode _code = new(MfskMode.Poly1, MfskMode.Poly2);
    private readonly DiagonalInterleaver _interleaver = new(MfskMode.BitsPerSymbol, MfskMode.InterleaveDepth, true);
    private readonly Queue<int> _codedBits = new();
    private readonly Queue<int> _tones = new();
    private int _leadInChars = 10;

    public MfskTxSource(MfskMode mode, double centerHz, int sampleRate)
    {
        Mode = mode;
        Frequency = centerHz;
        _sampleRate = sampleRate;
        _samplesPerSymbol = sampleRate * mode.SymbolSeconds;
        // Preamble of tone-0 symbols.
        for (int i = 0; i < PreambleSymbols; i++) _tones.Enqueue(0);
    }

    public void Enqueue(char c) => _chars.Enqueue(c);

    public void Enqueue(string text)
    {
        foreach (char c in text) _chars.Enqueue(c);
    }

    /// <summary>
    /// The marker goes behind the text already queued, so that text is sent before the end.
    /// </summary>
    public void RequestEnd() => _chars.Enqueue(EndMarker);

    /// <summary> Removes the non-transmitted characters from the queue.</summary>
    public void ClearPending()
    {
        // This also removes a queued EndMarker.
        while (_chars.TryDequeue(out _)) { }
    }
    public void Start() => _started = true;

    /// <summary>
    /// Stops immediately.
    /// </summary>
    public void Abort() => _abort = true;

    public int Read(float[] buffer, int offset, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Silence is written before Start and after the end.
            if (!_started || Finished)
            {
                buffer[offset + i] = 0f;
                continue;
            }
            // When no symbol follows, the rest of the buffer is zeroed. The full count is still
            // returned.
            if (_sample >= _sampleInSymbolEnd) { if (!NextSymbol()) { for (int j = i; j < count; j++) buffer[offset + j] = 0f; Finished = true; break; } }
            buffer[offset + i] = (float)(Amplitude * Math.Sin(_phase));
            // The phase carries across symbols, so tone changes have no phase jumps.
            _phase += 2.0 * Math.PI * _toneFreq / _sampleRate;
            // Wrapping keeps the phase small, which preserves sine precision over long
            // transmissions.
            if (_phase > 2.0 * Math.PI) _phase -= 2.0 * Math.PI;
            _sample++;
        }
        return count;
    }

    private bool NextSymbol()
    {
        // Abort is seen only at symbol boundaries, so the current symbol is finished first.
        if (_abort) return false;
        while (_tones.Count == 0)
        {
            if (!FillTones()) return false;
        }
        _toneFreq = Mode.ToneFrequency(Frequency, _tones.Dequeue());
        _symbolIndex++;
        // At 44100 Hz MFSK16 has 2822.4 samples per symbol, so the symbols end at 2822, 5645 and
        // 8467.
        _sampleInSymbolEnd = (long)Math.Round(_symbolIndex * _samplesPerSymbol);   // No accumulating errors in the rounding.
        return true;
    }

    /// <summary>
    /// Encodes until four coded bits are ready and queues their tone: ten NUL characters of
    /// lead-in, then the queued text (NUL while idle); after the end marker one NUL ends the last
    /// character and FlushBits zero bits push it through the interleaver and the receiver's
    /// Viterbi decoder. False once the flush is sent.
    /// </summary>
    private bool FillTones()
    {
        while (_codedBits.Count < MfskMode.BitsPerSymbol)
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
        Span<double> group = stackalloc double[MfskMode.BitsPerSymbol];
        for (int i = 0; i < group.Length; i++) group[i] = _codedBits.Dequeue();
        _interleaver.Process(group);
        int weight = 0;
        foreach (double b in group) weight = (weight << 1) | (b > 0.5 ? 1 : 0);
        _tones.Enqueue(MfskMode.WeightToTone(weight));
        return true;
    }

    /// <summary>
    /// Varicode → convolutional encoding of one character.
    /// </summary>
    private void EncodeChar(int code)
    {
        foreach (char b in MfskVaricode.Encode(code)) EncodeBit(b == '1' ? 1 : 0);
    }

    private void EncodeBit(int bit)
    {
        // Each data bit becomes two coded bits, in the order the interleaver expects.
        var (g1, g2) = _code.Encode(bit);
        _codedBits.Enqueue(g1);            //Type 1/2: G1 then G2
        _codedBits.Enqueue(g2);
    }
}
