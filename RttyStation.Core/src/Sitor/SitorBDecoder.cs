using System.Collections.Concurrent;
using RttyStation.Core.Dsp;

namespace RttyStation.Core.Sitor;

/// <summary>
/// Decoder SITOR-B / NAVTEX (FEC): filtra i due toni, campiona ogni bit con un
/// clock che insegue le transizioni FSK, si sincronizza sulla ripetizione FEC
/// (stesso simbolo 35 bit dopo) e decodifica usando entrambe le copie, con
/// correzione di un bit sulle parole a 7 bit.
/// SITOR-A/ARQ (niente fasi, sincronia sovrapposta) non è implementato.
/// </summary>
public sealed class SitorBDecoder
{
    /// <summary>
    /// With tail = Count − Window, the sync search starts 35 bits in, so every lookup 35 bits back
    /// stays inside the list.
    /// </summary>
    private const int Window = 147;                            // 21 simboli da 7 bit
    private readonly double _sampleRate, _baud;
    private ToneFilter _mark, _space;
    private double _markBase, _spaceBase, _appliedOffset;
    /// <summary>
    /// This is read once at the start of each Process call, so a whole block is filtered with one
    /// offset.
    /// </summary>
    private volatile float _wantedOffset;
    private readonly double _samplesPerBit;

    private readonly List<float> _bits = new();
    private int _polarity = 1;            // +1 o –1: convenzione mark/space scelta in sincronizzazione
    private double _bitPos;
    private double _rateAdj;
    /// <summary>
    /// Each transition pulls the clock 2% of the way toward its target. The rate term reacts far
    /// more slowly, and only once locked.
    /// </summary>
    private const double PhaseGain = 0.02, RateGain = 0.00002;
    private float _lastD;
    private bool _synced;
    private int _cursor;
    private bool _figs;
    private int _errors;
    private double _quality;

    public ConcurrentQueue<char> ReceivedChars { get; } = new();

    public SitorBDecoder(double sampleRate, double markHz, double spaceHz, double baud = 100.0)
    {
        _sampleRate = sampleRate;
        _baud = baud;
        _samplesPerBit = sampleRate / baud;
        _markBase = markHz;
        _spaceBase = spaceHz;
        // un filtro per tono, integrato su un periodo di bit
        _mark = new ToneFilter(markHz, sampleRate, 1.0 / baud);
        _space = new ToneFilter(spaceHz, sampleRate, 1.0 / baud);
    }

    public bool Synced => _synced;
    public long CharactersDecoded { get; private set; }
    public long CharacterErrors { get; private set; }

    /// <summary>Sposta i filtri verso un offset stimato (Hz rispetto ai toni nominali);
    /// viene applicato al blocco successivo se differisce di almeno 1 Hz.</summary>
    public void FollowOffset(double offsetHz) => _wantedOffset = (float)offsetHz;

    /// <summary>Offset effettivamente applicato ai filtri.</summary>
    public double OffsetHz => _appliedOffset;

    /// <summary>Ribasa i filtri sui toni realmente rilevati.</summary>
    public void SetTones(double markHz, double spaceHz)
    {
        _markBase = markHz;
        _spaceBase = spaceHz;
        _appliedOffset = 0;
        _wantedOffset = 0;
        _mark = new ToneFilter(markHz, _sampleRate, 1.0 / _baud);
        _space = new ToneFilter(spaceHz, _sampleRate, 1.0 / _baud);
        Resync();
    }

    public void Process(ReadOnlySpan<float> samples)
    {
        double offset = _wantedOffset;
        // Retuning only for changes of 1 Hz or more keeps small jitter in the estimate from
        // disturbing the filters.
        if (Math.Abs(offset - _appliedOffset) >= 1.0)
        {
            _appliedOffset = offset;
            _mark.Retune(_markBase + offset);
            _space.Retune(_spaceBase + offset);
        }

        foreach (float s in samples)
        {
            _mark.Process(s);
            _space.Process(s);
            double m = _mark.Magnitude, sp = _space.Magnitude;
            float d = (float)(m - sp);            // positivo ⇒ mark
            if ((d > 0) != (_lastD > 0))
            {
                // transizione: riallinea la fase del clock di bit
                double err = _bitPos - _samplesPerBit / 2.0;
                _bitPos -= PhaseGain * err;
                // The rate correction is clamped to ±1% of the nominal bit rate.
                if (_synced) _rateAdj = Math.Clamp(_rateAdj - RateGain * err / _samplesPerBit, -0.01, 0.01);
            }
            _lastD = d;

            _bitPos += 1.0 + _rateAdj;
            if (_bitPos >= _samplesPerBit)
            {
                _bitPos -= _samplesPerBit;
                // The stored value is the soft difference d, not a hard bit; its magnitude later
                // weighs the corrections.
                AddBit(d);
            }
        }
    }

    /// <summary>
    /// Bits and cursor are kept, so the next AddBit starts a new sync search over the latest
    /// window.
    /// </summary>
    private void Resync() { _synced = false; _errors = 0; _figs = false; }

    private int Code(int index)
    {
        int c = 0;
        for (int k = 0; k < 7; k++)
            if (_bits[index + k] * _polarity > 0) c |= 1 << k;
        return c;
    }

    private void AddBit(float value)
    {
        _bits.Add(value);
        if (!_synced && _bits.Count >= Window) TrySync();
        while (_synced && _cursor + 7 <= _bits.Count)
        {
            DecodeAt(_cursor);
            // Data and repeat streams interleave every 7 bits. Stepping 14 stays on one stream,
            // and DecodeAt pairs each symbol with its copy 35 bits earlier.
            _cursor += 14;      // un simbolo ogni 14 bit (ripetizione e dato alternano)
        }
        if (_bits.Count > 4000)
        {
            int cut = _bits.Count - Window - 50;
            // While locked, 40 bits before the cursor are kept so the copy at cursor − 35 stays
            // available. The cursor moves back by the cut.
            if (_synced) cut = Math.Min(cut, _cursor - 40);
            if (cut > 0) { _bits.RemoveRange(0, cut); _cursor -= cut; }
        }
    }

    /// <summary>
    /// Cerca, per entrambe le polarità e per ogni fase di bit nella finestra,
    /// l'allineamento con più simboli validi e più coincidenze tra un simbolo e
    /// la sua ripetizione 35 bit prima; aggancia se il punteggio arriva a 9.
    /// </summary>
    private void TrySync()
    {
        int tail = _bits.Count - Window;
        int bestScore = 0, bestStart = -1, bestPolarity = 1;
        const int lo = 35;
        const int hi = 49;
        foreach (int polarity in new[] { 1, -1 })
        {
            _polarity = polarity;
            // Fourteen starting offsets cover every phase of the 14-bit period.
            for (int j = lo; j < hi; j++)
            {
                int score = 0, repeats = 0;
                for (int idx = tail + j; idx + 7 <= _bits.Count; idx += 14)
                {
                    int c = Code(idx);
                    if (!Ccir476.IsValid(c)) continue;
                    score++;
                    // stesso simbolo 35 bit prima, esclusi i segnali di fasatura
                    if (Code(idx - 35) == c && c != 15 && c != 102)
                        repeats++;
                    else if (c == 15 && Code(idx - 7) == 102) // coppia di segnali di fasatura
                        repeats++;
                }
                // At least two repeat matches are required, and strict > keeps the earliest
                // candidate on a tie.
                if (repeats >= 2 && score + repeats > bestScore) { bestScore = score + repeats; bestStart = tail + j; bestPolarity = polarity; }
            }
        }
        // This restores the best polarity even when lock fails, since the loop leaves it at −1.
        _polarity = bestPolarity;
        if (bestStart >= 0 && bestScore >= 9)
        {
            _synced = true; _cursor = bestStart; _errors = 0; _quality = 1.0;
        }
    }

    private void DecodeAt(int i)
    {
        int a = Code(i);
        int b = i >= 35 ? Code(i - 35) : -1;
        bool va = Ccir476.IsValid(a), vb = Ccir476.IsValid(b);
        // This is a running average starting at 1.0. Five symbols in a row with neither copy valid
        // bring it to 0.59 and drop lock; four give 0.656.
        _quality = 0.9 * _quality + 0.1 * ((va || vb) ? 1 : 0);
        if (_quality < 0.65) { Resync(); return; }       // perso il segnale: si prepara ad agganciare il prossimo

        int value;
        if (va && vb && a != b)
        {
            // le due copie non concordano: tiene quella con le barre più forti
            value = Confidence(i) >= Confidence(i - 35) ? a : b;
        }
        else if (va) value = a;
        else if (vb) value = b;
        else value = i >= 35 ? Combined(i) : FlipWeakest(i);

        if (value < 0)
        {
            // simbolo non recuperabile ma in fase: segna e va avanti
            Emit('_');
            CharacterErrors++;
            // Each good symbol cancels one error, and more than six net errors force a new sync.
            if (++_errors > 6) Resync();
            return;
        }
        _errors = Math.Max(0, _errors - 1);

        switch (value)
        {
            case 90: _figs = false; return;              // cambio lettere
            case 54: _figs = true; return;               // cambio cifre
            case 15: case 51: case 102: case 106: return; // segnali di servizio
        }

        char c = (_figs ? Ccir476.Figures : Ccir476.Letters)[value];
        if (c == '_') return;
        if (c == '\r') return;                       // CR ignorato
        if (c == '\a') return;                       // BEL non trasferito nel testo
        Emit(c);
    }

    /// <summary>Confidenza del simbolo = somma delle ampiezze dei suoi 7 bit.</summary>
    private float Confidence(int i)
    {
        float s = 0;
        for (int k = 0; k < 7; k++) s += Math.Abs(_bits[i + k]);
        return s;
    }

    /// <summary>Somma il simbolo con la sua copia 35 bit prima e, se resta un solo
    /// bit fuori posto, inverte il più debole.</summary>
    private int Combined(int i)
    {
        Span<float> s = stackalloc float[7];
        int cur = 0, weight = 0;
        for (int k = 0; k < 7; k++)
        {
            s[k] = (_bits[i + k] + _bits[i - 35 + k]) * _polarity;
            if (s[k] > 0) { cur |= 1 << k; weight++; }
        }
        if (weight is 4) return cur;                 // quattro uni: parola già accettata
        if (weight is not (3 or 5)) return FlipWeakest(i);
        int flip = -1; float best = float.MaxValue;
        for (int k = 0; k < 7; k++)
            if (weight == 5 == s[k] > 0 && Math.Abs(s[k]) < best) { best = Math.Abs(s[k]); flip = k; }
        int fixedC = cur ^ (1 << flip);
        return Ccir476.IsValid(fixedC) ? fixedC : FlipWeakest(i);
    }

    private int FlipWeakest(int i)
    {
        int ones = 0;
        for (int k = 0; k < 7; k++) if (_bits[i + k] * _polarity > 0) ones++;
        if (ones is not (3 or 5)) return -1;         // correggibile solo con un bit errato
        int flip = -1; float best = float.MaxValue;
        for (int k = 0; k < 7; k++)
        {
            float v = _bits[i + k] * _polarity;
            bool bit = v > 0;
            if ((ones == 5) == bit && Math.Abs(v) < best) { best = Math.Abs(v); flip = k; }
        }
        int c = Code(i) ^ (1 << flip);
        return Ccir476.IsValid(c) ? c : -1;
    }

    private void Emit(char c)
    {
        ReceivedChars.Enqueue(c);
        CharactersDecoded++;
    }
}
