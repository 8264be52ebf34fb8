/*
 * Turns queued text into a stream of RTTY keying elements, each a mark or space level with a
 * length in bit times, which the transmit side pulls one at a time through Next. Text goes into a
 * concurrent character queue from any thread. Next drains that queue through a phase machine:
 * Start sets Preamble, which emits a mark hold and two LTRS codes; Sending encodes characters or
 * idles on LTRS; EndMarker adds a mark tail, after which Next finishes. Both the end of the tail
 * and Abort end in Done and raise Completed.
 */
using System.Collections.Concurrent;
using RttyStation.Core.Baudot;

namespace RttyStation.Core.Tx;

/// <summary>Accoda i caratteri da trasmettere e produce "elementi" (livello + bit):
/// preambolo (LTRS iniziali), caratteri, fine trasmissione.
/// Thread-safe: Enqueue può arrivare da UI e rete mentre il trasmettitore gira.</summary>
public sealed class TxController : ITextTxQueue
{
    enum Phase { Idle, Preamble, Sending, Tail, Done }

    /// <summary>
    /// Travels in the same queue as the text, so everything queued before it is sent first. An ETX
    /// character inside queued text also ends the transmission.
    /// </summary>
    public const char EndMarker = '\u0003';   // metti in coda per terminare dopo lo svuotamento

    /// <summary>
    /// Code 31 has all five data bits set. It is sent as the letters shift in the preamble and as
    /// filler when the queue is empty.
    /// </summary>
    private const int LtrsCode = 31;

    private readonly RttySettings _settings;
    private readonly BaudotEncoder _encoder;
    private readonly ConcurrentQueue<char> _chars = new();
    /// <summary>
    /// Unlike _chars, this queue, _codes and the encoder are used without locks, so Start and Next
    /// must not run at the same time.
    /// </summary>
    private readonly Queue<(bool mark, double bits)> _elements = new();
    private readonly List<int> _codes = new();
    private volatile Phase _phase = Phase.Idle;
    private volatile bool _abort;

    public TxController(RttySettings settings)
    {
        _settings = settings.Clone();
        _encoder = new BaudotEncoder(_settings.Table);
    }

    public double BaudRate => _settings.BaudRate;
    public double PreambleSeconds { get; set; } = 0.25;
    public double TailSeconds { get; set; } = 0.15;
    public RttySettings Settings => _settings.Clone();
    public bool IsActive => _phase is Phase.Preamble or Phase.Sending or Phase.Tail;
    public int Pending => _chars.Count;

    /// <summary>Ogni carattere reso al momento di inviarlo.</summary>
    public event Action<char>? CharacterSent;
    /// <summary>Inizio di ogni elemento della trasmissione: livello e durata in bit.</summary>
    public event Action<bool, double>? ElementStarted;
    public event Action? Completed;

    public void Enqueue(char c) => _chars.Enqueue(c);

    public void Enqueue(string text)
    {
        foreach (char c in text) _chars.Enqueue(c);
    }

    public void RequestEnd() => _chars.Enqueue(EndMarker);

    public void ClearPending()
    {
        while (_chars.TryDequeue(out _)) { }
    }

    public void Start()
    {
        // The character queue is not cleared here, so text queued before Start is sent in the new
        // transmission.
        _abort = false;
        _elements.Clear();
        _encoder.Reset();
        _phase = Phase.Preamble;
    }

    public void Abort()
    {
        // This only sets a flag. Keying stops on the next Next call.
        _abort = true;
        ClearPending();
    }

    /// <summary>Prossimo elemento da ricodificare. Ritorna false alla fine.</summary>
    public bool Next(out bool mark, out double bits)
    {
        mark = true;
        bits = 0;
        // An abort takes effect only while a transmission is active. Queued elements are dropped,
        // so the current character is cut off mid-frame.
        if (_abort && IsActive)
        {
            _elements.Clear();
            Finish();
            return false;
        }

        while (_elements.Count == 0)
        {
            switch (_phase)
            {
                case Phase.Idle:
                case Phase.Done:
                    return false;

                case Phase.Preamble:
                    // MARK per PreambleSeconds + LTRS + LTRS
                    _elements.Enqueue((true, PreambleSeconds * _settings.BaudRate));
                    // At 45.45 baud a PreambleSeconds of 0.25 gives a mark hold of about 11.4
                    // bits, followed by two full LTRS frames.
                    AddCode(LtrsCode);
                    AddCode(LtrsCode);
                    // Keeps the encoder's shift state in step with the LTRS codes just added to
                    // the element queue.
                    _encoder.ForceLetters();
                    _phase = Phase.Sending;
                    break;

                case Phase.Sending:
                    if (_chars.TryDequeue(out var ch))
                    {
                        if (ch == EndMarker)
                        {
                            _elements.Enqueue((true, TailSeconds * _settings.BaudRate));
                            _phase = Phase.Tail;
                        }
                        else
                        {
                            _codes.Clear();
                            _encoder.EncodeChar(ch, _codes);
                            // Characters the encoder produces no codes for are skipped and are not
                            // reported through CharacterSent.
                            if (_codes.Count > 0)
                            {
                                foreach (int code in _codes) AddCode(code);
                                CharacterSent?.Invoke(ch == '\r' ? '\n' : ch);
                            }
                        }
                    }
                    else
                    {
                        // buffer vuoto: tasto su LTRS per non inceppare lo stato RX della macchina
                        AddCode(LtrsCode);
                        _encoder.ForceLetters();
                    }
                    break;

                case Phase.Tail:
                    Finish();
                    return false;
            }
        }

        // The loop exits only after at least one element has been queued, so the dequeue always
        // succeeds.
        var e = _elements.Dequeue();
        mark = e.mark;
        bits = e.bits;
        ElementStarted?.Invoke(mark, bits);
        return true;
    }

    private void AddCode(int code)
    {
        // Code 3 (binary 00011) gives a space start bit, then mark, mark, space, space, space,
        // then a mark stop of StopBits length. Each frame lasts 6 bits plus StopBits.
        _elements.Enqueue((false, 1));                       // Start
        for (int i = 0; i < 5; i++)
            _elements.Enqueue(((code >> i & 1) != 0, 1));    // dati LSB prima
        _elements.Enqueue((true, _settings.StopBits));       // Stop
    }

    private void Finish()
    {
        // Done is terminal: Next keeps returning false until Start resets the phase. Completed
        // runs on the thread that called Next.
        _phase = Phase.Done;
        Completed?.Invoke();
    }
}
