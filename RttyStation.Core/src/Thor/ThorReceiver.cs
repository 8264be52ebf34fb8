using System.Collections.Concurrent;
using System.Text;
using RttyStation.Core.Fec;
using RttyStation.Core.Mfsk;

namespace RttyStation.Core.Thor;

/// <summary>
/// Ricevitore THOR. Una finestra lunga un simbolo scorre a hop di 1/8 di simbolo;
/// a ogni hop si calcola l'energia su una griglia di frequenze a passi di ¼ di
/// spaziatura, da due toni sotto il primo a due toni sopra l'ultimo. L'offset di
/// lettura si sceglie con un punteggio di sharpness smussato. Ciascuna delle 8 fasi
/// ha il proprio percorso di deinterleaving, Viterbi e Varicode; in uscita arriva
/// solo la fase più nitida, a squelch aperto.
/// </summary>
public sealed partial class ThorReceiver
{
    private const int Quarter = 4;        // passi di ¼ di spaziatura
    private const int SearchTones = 2;    // toni di ricerca oltre i bordi
    /// <summary>
    /// There are 17 read offsets, covering two spacings below to two spacings above nominal in
    /// quarter steps. Index 8 is nominal.
    /// </summary>
    private const int Offsets = 2 * SearchTones * Quarter + 1;
    private const int PhaseCount = 8;

    /// <summary>Sharpness tipica del solo rumore: sotto questo valore la qualità è zero.</summary>
    private const double NoiseSharpness = 0.18;

    /// <summary>Finestra di un simbolo; hop di 1/8 di simbolo.</summary>
    private readonly int _window;
    private readonly double _hop;
    private readonly int _gridCount, _toneStep;
    private readonly double[] _cos, _sin;
    private readonly float[] _ring;
    private int _ringPos;
    private long _samples;
    private double _nextHopAt;

    private readonly double[] _offsetScore = new double[Offsets];
    /// <summary>
    /// Reading starts at the middle offset, which is 0 Hz.
    /// </summary>
    private int _offset = SearchTones * Quarter;
    private readonly PhaseDecoder[] _phases = new PhaseDecoder[PhaseCount];
    private int _selected, _candidate, _candidateHops;
    private bool _open;

    private long _hopIndex;

    public ThorReceiver(int sampleRate, ThorMode mode, double centerHz)
    {
        Mode = mode;
        Frequency = centerHz;
        // Griglia di Goertzel a passi di ¼ di spaziatura, da due toni sotto il
        // primo a due toni sopra l'ultimo.
        _window = (int)Math.Round(sampleRate * mode.SymbolSeconds);
        // At 11025 Hz, THOR 11 gives a 1024-sample window and a 128-sample hop. At 8000 Hz the
        // window is 743 and the hop 92.875, kept fractional so hops do not drift.
        _hop = _window / (double)PhaseCount;
        _ring = new float[_window];
        _toneStep = Quarter;
        // This gives (17 + 4) × 4 + 1 = 85 bins. Tone u at offset k reads bin 4u + k; the largest
        // index, 4 × 17 + 16 = 84, is the last bin.
        _gridCount = (ThorMode.Tones - 1 + 2 * SearchTones) * Quarter + 1;
        // There is one window of cos and sin per bin, which is 85 × 1024 values each at THOR 11
        // and 11025 Hz.
        _cos = new double[_gridCount * _window];
        _sin = new double[_gridCount * _window];
        double f0 = mode.ToneFrequency(centerHz, 0) - SearchTones * mode.Spacing; // griglia Goertzel
        for (int j = 0; j < _gridCount; j++)
        {
            double f = f0 + j * mode.Spacing / Quarter;
            for (int n = 0; n < _window; n++)
            {
                double w = 2 * Math.PI * f * n / sampleRate;
                _cos[j * _window + n] = Math.Cos(w);
                _sin[j * _window + n] = Math.Sin(w);
            }
        }
        for (int p = 0; p < PhaseCount; p++)
            _phases[p] = new PhaseDecoder();
        // The first hop waits until the ring holds a whole window.
        _nextHopAt = _window; // primo campione completo
    }

    public ThorMode Mode { get; }
    public double Frequency { get; }

    /// <summary>Se vero, i campioni in arrivo vengono ignorati.</summary>
    public bool Hold { get; set; }

    /// <summary>Qualità di decodifica [0,1] della fase scelta, ricavata dalla sua sharpness.</summary>
    public double Quality => Score(_phases[_selected].Sharpness);

    /// <summary>Offset di lettura attualmente scelto, in Hz rispetto alla frequenza nominale.</summary>
    public double OffsetHz => (_offset - SearchTones * Quarter) * Mode.Spacing / Quarter;

    private readonly StringBuilder _secondary = new();

    /// <summary>Testo secondario decodificato (ultimi 40 caratteri); vuoto se non c'è nulla.</summary>
    public string SecondaryText { get { lock (_secondary) return _secondary.ToString(); } }

    /// <summary>Soglia di qualità oltre la quale il testo decodificato va in uscita.</summary>
    public double Squelch { get; set; } = 0.15;

    /// <summary>
    /// Example: a sharpness of 0.59 gives (0.59 − 0.18) / 0.82 = 0.5. Noise spread evenly over 18
    /// tones, about 0.056, gives 0.
    /// </summary>
    private static double Score(double sharpness)
        => Math.Clamp((sharpness - NoiseSharpness) / (1 - NoiseSharpness), 0, 1);

    private const int MuteSymbols = 54; // simboli muti dopo l'apertura dello squelch
    private int _muteHops;

    /// <summary>Caratteri decodificati, nell'ordine di trasmissione (riempita dal thread audio).</summary>
    public ConcurrentQueue<char> ReceivedChars { get; } = new();

    /// <summary>Accoda i campioni audio nell'anello e a ogni hop calcola un nuovo passo di decodifica.</summary>
    public void Process(ReadOnlySpan<float> samples)
    {
        // While held, samples are neither stored nor counted, so the ring resumes from its old
        // contents.
        if (Hold) return;
        foreach (float x in samples)
        {
            _ring[_ringPos] = x;
            if (++_ringPos == _window) _ringPos = 0;
            _samples++;
            if (_samples >= _nextHopAt)
            {
                // The fractional hop accumulates, so hops average exactly one eighth of a window.
                _nextHopAt += _hop;
                AddHop();
            }
        }
    }

    public void Process(float[] samples) => Process(samples.AsSpan());

    private void AddHop()
    {
        var e = new double[_gridCount];
        // _ringPos is the next write slot, which holds the oldest sample, so table index n lines
        // up with sample order.
        int p = _ringPos; // il più vecchio: ring[p] + ring[p-1 ...]
        for (int j = 0; j < _gridCount; j++)
        {
            double c = 0, s = 0;
            int tab = j * _window;
            int idx = p;
            for (int n = 0; n < _window; n++)
            {
                float v = _ring[idx];
                c += v * _cos[tab + n];
                s += v * _sin[tab + n];
                if (++idx == _window) idx = 0;
            }
            // The energy c² + s² does not depend on the signal's phase within the window.
            e[j] = c * c + s * s;
        }

        // Punteggio smussato per ogni offset di lettura; si cambia offset solo se
        // un altro supera quello corrente di oltre il 5%.
        for (int offset = 0; offset < Offsets; offset++)
            _offsetScore[offset] = 0.97 * _offsetScore[offset] + 0.03 * Sharpness(e, offset);
        // A weight of 0.03 averages over roughly 33 hops, which is about four symbols.
        int best = _offset;
        for (int offset = 0; offset < Offsets; offset++)
            if (_offsetScore[offset] > _offsetScore[best] * 1.05) best = offset;
        _offset = best;

        var t = new double[ThorMode.Tones]; // energia dei toni all'offset di lettura scelto
        for (int u = 0; u < t.Length; u++)
            t[u] = e[u * _toneStep + _offset];

        // Ogni hop alimenta a turno uno degli 8 decodificatori di fase.
        int phase = (int)(_hopIndex++ % PhaseCount);
        // Each phase gets one hop in eight, so it sees one symbol per symbol period, each at its
        // own eighth-of-a-symbol timing.
        _phases[phase].AddSymbol(t, _offset);

        // Fase più nitida: la si adotta dopo PhaseCount conferme da candidata.
        int bestPhase = 0;
        for (int i = 1; i < PhaseCount; i++)
            if (_phases[i].Sharpness > _phases[bestPhase].Sharpness) bestPhase = i;

        // The counter restarts whenever the leader changes. A switch needs the same phase to lead
        // for 8 consecutive hops, one symbol.
        if (bestPhase == _selected) _candidateHops = 0;
        else if (bestPhase == _candidate) { if (++_candidateHops >= PhaseCount) { _selected = bestPhase; _candidateHops = 0; } }
        else { _candidate = bestPhase; _candidateHops = 1; }

        bool letSymbol = Score(_phases[_selected].Sharpness) >= Squelch;
        // After each opening, 54 × 8 = 432 hops are muted.
        if (letSymbol && !_open) _muteHops = MuteSymbols * PhaseCount; // all'apertura le code contengono ancora rumore
        _open = letSymbol;
        if (_muteHops > 0) { _muteHops--; letSymbol = false; }
        // Tutte le code vengono svuotate; in uscita solo la fase scelta a squelch aperto.
        for (int i = 0; i < _phases.Length; i++)
        {
            // Every queue is drained on every hop, including muted and unselected phases. A phase
            // switch or squelch opening therefore never releases a backlog.
            while (_phases[i].Output.TryDequeue(out var ch))
            {
                if (i != _selected || !letSymbol) continue;
                if (ch.Secondary)
                {
                    lock (_secondary)
                    {
                        _secondary.Append(ch.Char);
                        // Only the last 40 characters are kept. The lock matches the one in
                        // SecondaryText.
                        if (_secondary.Length > 40) _secondary.Remove(0, _secondary.Length - 40);
                    }
                }
                else ReceivedChars.Enqueue(ch.Char);
            }
        }
    }

    /// <summary>
    /// Rapporto tra l'energia del tono più forte e quella totale dei toni per un
    /// dato offset di lettura.
    /// </summary>
    private double Sharpness(double[] energy, int offset)
    {
        // The tiny starting total keeps silence from dividing by zero, so all-zero energy gives 0.
        double peak = 0, total = 1e-20;
        for (int tone = 0; tone < ThorMode.Tones; tone++)
        {
            double v = energy[tone * _toneStep + offset];
            total += v;
            if (v > peak) peak = v;
        }
        return peak / total;
    }

    // Un decodificatore per fase: deinterleaver, Viterbi e Varicode MFSK.
    private sealed partial class PhaseDecoder
    {
        private readonly DiagonalInterleaver _deinterleaver = new(ThorMode.BitsPerSymbol, ThorMode.InterleaveDepth, false);
        private readonly ConvolutionalCode _viterbi = new(ThorMode.Poly1, ThorMode.Poly2);
        private int _previousPos = int.MinValue;
        private double? _pending;
        private readonly StringBuilder _bits = new();
        private bool _afterCr;

        /// <summary>
        /// One symbol window: the strongest tone, its step from the previous one as a nibble (as
        /// in DominoEX), the nibble's four bits weighted by the tone's sharpness (an invalid step
        /// gives four erasures), then de-interleaving, Viterbi and Varicode.
        /// </summary>
        public void AddSymbol(double[] tones, int offsetQuarters)
        {
            int peak = 0;
            double strongest = 0, sum = 1e-20;
            for (int t = 0; t < tones.Length; t++)
            {
                sum += tones[t];
                if (tones[t] > strongest) { strongest = tones[t]; peak = t; }
            }
            LastSharpness = strongest / sum;
            Sharpness = 0.85 * Sharpness + 0.15 * LastSharpness;
            int pos = peak * Quarter + offsetQuarters;
            int previous = _previousPos;
            _previousPos = pos;
            if (previous == int.MinValue) return;

            int nibble = (((int)Math.Round((pos - previous) / (double)Quarter) - 2) % ThorMode.Tones + ThorMode.Tones) % ThorMode.Tones;
            Span<double> soft = stackalloc double[ThorMode.BitsPerSymbol];
            if (nibble < 16)
                for (int b = 0; b < soft.Length; b++)
                    soft[b] = ((nibble >> (soft.Length - 1 - b)) & 1) == 1 ? LastSharpness : -LastSharpness;
            _deinterleaver.Process(soft);
            foreach (double s in soft)
            {
                if (_pending is not { } first) { _pending = s; continue; }
                _pending = null;
                int bit = _viterbi.Decode(first, s);
                if (bit >= 0) AddBit(bit);
            }
        }

        private void AddBit(int bit)
        {
            _bits.Append(bit == 1 ? '1' : '0');
            int n = _bits.Length;
            if (n >= 3 && _bits[n - 1] == '1' && _bits[n - 2] == '0' && _bits[n - 3] == '0')
            {
                // Separatore "00" seguito dall'inizio del carattere successivo:
                // si decodificano i bit precedenti.
                int sym = MfskVaricode.Decode(_bits.ToString(0, n - 1));
                // The decoded string keeps the trailing "00", and the final 1 starts the next
                // character.
                _bits.Clear().Append('1');
                // Codes the table cannot decode are dropped without output.
                if (sym >= 0) Emit(sym);
            }
            else if (n > 16)
            {
                // Sequenza troppo lunga per un carattere: scartata.
                _bits.Clear();
            }
        }

        private void Emit(int code)
        {
            // CR followed by LF yields one newline; a lone LF gives one and LF LF gives two.
            if (code == 0x0D) { Output.Enqueue((false, '\n')); _afterCr = true; }
            else if (code == 0x0A) // LF subito dopo un CR: a capo già emesso
            {
                if (!_afterCr) Output.Enqueue((false, '\n'));
                _afterCr = false;
            }
            else
            {
                _afterCr = false;
                // Backspace passes through, while other controls below 0x20 and DEL are dropped.
                if (code == 0x08) Output.Enqueue((false, '\b'));
                else if (code >= 0x20 && code != 0x7F) Output.Enqueue((false, (char)code));
            }
        }

        public double Sharpness { get; private set; }
        public double LastSharpness { get; private set; }

        /// <summary>Caratteri decodificati da questa fase (secondario, carattere).</summary>
        public Queue<(bool Secondary, char Char)> Output { get; } = new();
    }
}
