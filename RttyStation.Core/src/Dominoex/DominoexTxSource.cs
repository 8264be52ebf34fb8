using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using RttyStation.Core.Tx;

namespace RttyStation.Core.Dominoex;

/// <summary>
/// Continuous Varicode DominoEX transmitter. Each symbol is a single tone for one symbol period,
/// and the oscillator phase runs on across tone changes, so there is no phase break at a tone change.
/// </summary>
public sealed class DominoexTxSource : IAudioTextSource, ITextTxQueue
{
    /// <summary>A character on the queue that ends the transmission with the mode's tail.</summary>
    public const char EndMarker = '\u0003';

    private const int LeadInChars = 10;   // secondary spaces sent before the text
    private const int TailChars = 2;      // secondary spaces sent after the end marker

    private readonly int _sampleRate;
    private readonly double _samplesPerSymbol;
    private readonly string _idleText;
    private int _idlePos;

    /// <summary>
    /// Tone 0 is the reference the first symbol steps from.
    /// </summary>
    private int _tone;
    private double _phase;
    private double _toneFreq;
    private long _sample;
    private long _symbolEnd;
    private long _symbolIndex;
    private bool _started;
    private bool _endRequested;
    /// <summary>
    /// Volatile, so an Abort from another thread is seen by Read.
    /// </summary>
    private volatile bool _abort;

    private readonly ConcurrentQueue<char> _chars = new();
    private readonly Queue<int> _nibbles = new();
    private int _leadIn = LeadInChars;
    /// <summary>
    /// -1 means the tail has not started.
    /// </summary>
    private int _tail = -1;

    public double Amplitude { get; set; } = 0.3;

    public DominoexTxSource(DominoexMode mode, double centerHz, int sampleRate, string idleText = "")
    {
        Mode = mode;
        Frequency = centerHz;
        _sampleRate = sampleRate;
        _samplesPerSymbol = sampleRate * mode.SymbolSeconds;
        // Idle text is never empty: a blank value becomes a single space, so the modulo on its
        // length is safe.
        _idleText = string.IsNullOrWhiteSpace(idleText) ? " " : idleText.Trim().ToUpperInvariant() + " ";
    }

    public DominoexMode Mode { get; }
    public double Frequency { get; }

    /// <summary>True once the transmission has stopped: the tail has run out, or it was aborted.</summary>
    public bool Finished { get; private set; }

    public int Pending => _chars.Count;

    /// <summary>True when the transmission ended through the end marker rather than <see cref="Abort"/>.</summary>
    public bool EndedNormally => _endRequested && !_abort;

    /// <summary>Fires for each character as it is taken from the queue for encoding.</summary>
    public event Action<char>? CharacterSent;

    public void Enqueue(char c) => _chars.Enqueue(c);
    public void Enqueue(string text) { foreach (var c in text) _chars.Enqueue(c); }
    public void RequestEnd() => _chars.Enqueue(EndMarker);

    public void ClearPending()
    {
        while (_chars.TryDequeue(out _)) { }
    }

    public void Start() => _started = true;

    /// <summary>Stop the transmission at the next symbol boundary, without the tail.
    /// Not reversible; the source is done.</summary>
    public void Abort() => _abort = true;

    public int Read(float[] buffer, int offset, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Before Start and after Finished the source fills silence and still reports count
            // samples.
            if (!_started || Finished)
            {
                buffer[offset + i] = 0f;
                continue;
            }

            // New symbols are fetched only at a symbol boundary, which is why Abort and the end of
            // the tail take effect there.
            if (_sample >= _symbolEnd && !NextSymbol())
            {
                Finished = true;
                buffer[offset + i] = 0f;
                continue;
            }

            buffer[offset + i] = (float)(Amplitude * Math.Sin(_phase));
            // Only the increment follows the tone. The phase carries on across tone changes.
            _phase += 2.0 * Math.PI * _toneFreq / _sampleRate;
            if (_phase > 2.0 * Math.PI) _phase -= 2.0 * Math.PI;
            _sample++;
        }

        return count;
    }

    private bool NextSymbol()
    {
        if (_abort) return false;
        if (_nibbles.Count == 0 && !FillNibbles()) return false;
        _tone = DominoexMode.NextTone(_tone, _nibbles.Dequeue());
        _toneFreq = Mode.ToneFrequency(Frequency, _tone);
        _symbolIndex++;
        // Symbol ends come from index × fractional length, rounded, so there is no cumulative
        // drift. At 48000 Hz, DominoEX 11 ends at 4458, 8916, 13375 and so on.
        _symbolEnd = (long)Math.Round(_symbolIndex * _samplesPerSymbol);
        return true;
    }

    private bool FillNibbles()
    {
        if (_tail >= 0)
        {
            // With TailChars = 2, two spaces are sent, and the third call ends the transmission.
            if (_tail-- == 0) return false;
            AddNibbles(DominoexVaricode.EncodeSecondary(32));
            return true;
        }

        // The lead-in always goes before any queued text.
        if (_leadIn > 0)
        {
            _leadIn--;
            AddNibbles(DominoexVaricode.EncodeSecondary(32));
            return true;
        }

        if (_chars.TryDequeue(out char c))
        {
            if (c == EndMarker)
            {
                _endRequested = true;
                _tail = TailChars;
                // The first tail character follows the end marker at once. Anything queued after
                // the marker is never sent.
                return FillNibbles();
            }
            // Raised inside Read, so handlers run on the thread that pulls audio.
            CharacterSent?.Invoke(c);
            // A newline goes out as CR followed by LF; anything beyond 255 is sent as '?'.
            int code = c == '\n' ? '\r' : c > 255 ? '?' : c;
            AddNibbles(DominoexVaricode.EncodePrimary(code));
            if (c == '\n')
                AddNibbles(DominoexVaricode.EncodePrimary('\n'));
        }
        else
        {
            // With nothing queued, the idle text cycles as secondary characters.
            AddNibbles(DominoexVaricode.EncodeSecondary(_idleText[_idlePos]));
            _idlePos = (_idlePos + 1) % _idleText.Length;
        }
        return true;
    }

    /// <summary>Queues the nibbles of one encoded character.</summary>
    private void AddNibbles(int[] nibbles)
    {
        foreach (int nibble in nibbles) _nibbles.Enqueue(nibble);
    }
}
