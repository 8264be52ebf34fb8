using RttyStation.Core.Baudot;

namespace RttyStation.Core.Dsp;

/// <summary>
/// Diagnostica del singolo carattere: ci serve per misurare se, a parità di audio,
/// un cambio di demodulatore fa emergere caratteri che finora risultavano zoppicanti.
/// </summary>
public sealed record CharacterDiagnostics(double TimeSeconds, int Code, bool StopOk,
                                          double[] Soft, List<(int Bit, double OffsetPercent)> TransitionOffsets);

/// <summary>
/// Demodulatore RTTY: mark/space → filtri passa-banda stretti → inviluppo →
/// decisione con soglia adattativa → sincronizzazione 1+5+1 bit.
/// </summary>
public sealed class RttyDemodulator
{
    private readonly RttySettings _settings;
    private readonly Baudot.BaudotDecoder _baudot;
    private readonly ToneFilter _mark;
    private readonly ToneFilter _space;
    private readonly double _samplesPerBit;
    private readonly List<double> _trace = new();
    private readonly double[] _soft = new double[7];
    private readonly int _scopeDecimation; // 1 caratteristica ogni N campioni per lo scope

    // AGC: inviluppi rapidi (attacco ~T/4) e noise floor lenti (tracciano il minimo,
    // ~48 T in salita) per calcolare un SNR indipendente dalla dinamica dei toni.
    private double _markEnv, _spaceEnv;
    private double _markNoise, _spaceNoise;

    // Sincronizzatore di bit
    private enum RxState { Idle, StartBit, DataBits, StopBit }
    private RxState _state = RxState.Idle;
    private double _counter;
    private bool _prevBit = true;
    private int _bitIndex;
    private int _code;

    private int _scopeCounter;
    private double _snrSmoothed;

    // Retroazione di fase: posizione del campione di decisione rispetto al tempo
    // d'arrivo dei bit — vedi UpdateSamplingPhase.
    private long _sampleIndex;
    private long _charStartSample;
    private double _lastDecision;
    private double _phaseCorrection;

    // AFC: correla la fase istantanea dei filtri a distanza di N campioni (~T/4) per
    // stimare l'errore di frequenza.
    private readonly double _markBase, _spaceBase;
    private readonly int _afcLag;
    private readonly double[] _mHistRe, _mHistIm, _sHistRe, _sHistIm;
    private int _afcIndex;
    private readonly double _afcGain;

    // Stima SNR: potenza media del filtro vincente (segnale + rumore) e del perdente
    // (solo rumore). Vedi UpdateSnr.
    private double _strongPow, _weakPow;

    private double _decisionNorm = 1e-12; // normalizzazione per i valori soft

    public ScopeBuffer Scope { get; } = new ScopeBuffer(8192);

    public RttyDemodulator(RttySettings settings, int sampleRate)
    {
        // The settings are copied, so later edits by the caller do not reach a running
        // demodulator. The Settings getter also hands out a copy.
        _settings = settings.Clone();
        SampleRate = sampleRate;
        // This can be fractional, for example 48000/45.45 ≈ 1056.1. The counters are doubles, so
        // the fraction carries from bit to bit.
        _samplesPerBit = sampleRate / _settings.BaudRate;

        double windowSeconds = 1.0 / _settings.BaudRate; // un passabasso larga usata come inviluppo, non come rifiuto canale

        // With Reverse set, the frequencies are swapped so that _mark always follows the logical
        // mark tone.
        double markF = _settings.Reverse ? _settings.SpaceFrequency : _settings.MarkFrequency;
        double spaceF = _settings.Reverse ? _settings.MarkFrequency : _settings.SpaceFrequency;
        _markBase = markF; _spaceBase = spaceF;
        _mark = new ToneFilter(markF, sampleRate, windowSeconds);
        _space = new ToneFilter(spaceF, sampleRate, windowSeconds);

        _baudot = new Baudot.BaudotDecoder(_settings);
        _scopeDecimation = 1;

        // A quarter bit, at least 1 sample. At 1056 samples per bit the lag is 264.
        _afcLag = Math.Max(1, (int)(_samplesPerBit / 4));
        _mHistRe = new double[_afcLag]; _mHistIm = new double[_afcLag];
        _sHistRe = new double[_afcLag]; _sHistIm = new double[_afcLag];
        // guadagno dell'anello AFC: 1/(0.3·sampleRate)
        _afcGain = 1.0 / (0.3 * sampleRate);
    }

    public int SampleRate { get; }
    public RttySettings Settings => _settings.Clone();

    /// <summary>Carattere ITA2 ricevuto (già decodificato; gestisce gli shift).</summary>
    public event Action<char>? CharacterReceived;

    /// <summary>Codice grezzo a 5 bit, prima della decodifica LTRS/FIGS.</summary>
    public event Action<int>? CodeReceived;

    /// <summary>
    /// Diagnostica per carattere. Valori soft normalizzati per il segnale dei 7 bit
    /// accettati, più lo scostamento della transizione di ciascun bit rispetto al bordo
    /// atteso in percentuale di bit.
    /// Costruisce un array e una lista per carattere: si attiva con EnableDiagnostics.
    /// </summary>
    public event Action<CharacterDiagnostics>? CharacterDiagnosed;

    public bool EnableDiagnostics { get; set; }

    /// <summary>SNR stimato dal rapporto tra le potenze del filtro vincente e del perdente.</summary>
    public double SnrDb => _snrSmoothed;

    /// <summary>Correzione AFC corrente in Hz.</summary>
    public double AfcOffsetHz { get; private set; }

    /// <summary>Frequenza effettiva del filtro mark dopo la correzione AFC.</summary>
    public double CurrentMarkHz => _mark.Frequency;

    /// <summary>
    /// Correzione di fase del campione di decisione in percentuale del bit:
    /// positiva se il campione viene posticipato.
    /// </summary>
    public double SamplingCorrectionPercent => _phaseCorrection / _samplesPerBit * 100.0;

    public void ResetAfc() { AfcOffsetHz = 0; _mark.Retune(_markBase); _space.Retune(_spaceBase); }

    /// <summary>
    /// A SquelchDb of zero or below disables squelch.
    /// </summary>
    public bool Squelched => _settings.SquelchDb > 0 && _snrSmoothed < _settings.SquelchDb;

    public long CharactersDecoded { get; private set; }
    public long FramingErrors { get; private set; }

    public void Process(ReadOnlySpan<float> samples)
    {
        foreach (var s in samples)
            ProcessSample(s);
    }

    /// <summary>
    /// One-pole average with a time constant of n samples. With n = 1 it jumps straight to x.
    /// </summary>
    private static double DecayAvg(double avg, double x, double n) => avg + (x - avg) / n;

    private void ProcessSample(double x)
    {
        _mark.Process(x);
        _space.Process(x);

        double m = _mark.Magnitude;   // ampiezza del filtro mark
        double s = _space.Magnitude;

        if (++_scopeCounter >= _scopeDecimation)
        {
            _scopeCounter = 0;
            Scope.Add(new ScopePoint((float)_mark.BandPass, (float)_space.BandPass));
        }

        // Inviluppi con attacco rapido ~T/4 e noise floor lenti ~48 T: il rapporto
        // picco/piedistallo dà un SNR indipendente dalla dinamica dei toni.
        double env = _samplesPerBit;
        // At 1056 samples per bit, the envelope rises over about 264 samples and falls over about
        // 16900. The noise floor falls over 264 and rises over about 50700, so it follows the
        // minimum.
        _markEnv = DecayAvg(_markEnv, m, m > _markEnv ? env / 4 : env * 16);
        _spaceEnv = DecayAvg(_spaceEnv, s, s > _spaceEnv ? env / 4 : env * 16);
        _markNoise = DecayAvg(_markNoise, m, m < _markNoise ? env / 4 : env * 48);
        _spaceNoise = DecayAvg(_spaceNoise, s, s < _spaceNoise ? env / 4 : env * 48);

        // Decisione: soglia adattativa (ATC ottimale) oppure differenza semplice
        double diff;
        if (_settings.Atc == AtcMode.Optimal)
        {
            // Clamping between floor and envelope stops an impulse above the envelope from
            // dominating the decision.
            double mm = Math.Clamp(m, Math.Min(_markNoise, _markEnv), Math.Max(_markNoise, _markEnv));
            double ss = Math.Clamp(s, Math.Min(_spaceNoise, _spaceEnv), Math.Max(_spaceNoise, _spaceEnv));
            double markSig = _markEnv - _markNoise;
            double spaceSig = _spaceEnv - _spaceNoise;
            // Each tone's excess over its floor is weighted by that tone's amplitude, so a faded
            // tone counts less. The last term recentres the threshold when the tones differ in
            // strength.
            diff = (mm - _markNoise) * markSig - (ss - _spaceNoise) * spaceSig
                   - 0.25 * (markSig * markSig - spaceSig * spaceSig);
        }
        else
        {
            diff = m - s;
        }

        // SNR and AFC update on every sample, including while idle.
        UpdateSnr(m, s);
        if (_settings.Afc) UpdateAfc(m, s);

        // normalizzazione per i valori soft: EMA del valore assoluto della decisione
        _decisionNorm = DecayAvg(_decisionNorm, Math.Abs(diff), _samplesPerBit * 8);
        _lastDecision = diff;

        if (_state != RxState.Idle)
            _trace.Add(diff);

        // Only a positive decision is mark (1); exactly zero counts as space.
        RunStateMachine(diff > 0);
        _sampleIndex++;
    }

    // SNR dal rapporto tra la potenza media del filtro vincente e quella del perdente,
    // mediate su ~8 bit. Continua a misurare anche durante il silenziamento, per
    // uscirne subito quando il segnale ritorna.
    private void UpdateSnr(double m, double s)
    {
        double strong = Math.Max(m, s);   // il vincente ha potenza del segnale + rumore
        double weak = Math.Min(m, s);  // il perdente ha solo potenza di rumore

        double n = _samplesPerBit * 8;  // media su ~8 bit
        _strongPow = DecayAvg(_strongPow, strong * strong, n);
        _weakPow = DecayAvg(_weakPow, weak * weak, n);

        // E[mark] / noise ≈ (strongPow - weakPow) / weakPow - 1, limitato in basso a -20 dB.
        double ratio = (_strongPow - _weakPow) / Math.Max(_weakPow, 1e-20) - 1.0;
        // A ratio of 0.01 or less reports -20 dB.
        _snrSmoothed = 10 * Math.Log10(Math.Max(ratio, 0.01));
    }

    /// <summary>
    /// Correlazione tra la fase del filtro vincente all'istante corrente e quella di N
    /// campioni fa: la differenza di fase divisa per 2πN dà l'errore di frequenza.
    /// </summary>
    private void UpdateAfc(double m, double s)
    {
        int i = _afcIndex;
        double mOldRe = _mHistRe[i], mOldIm = _mHistIm[i], sOldRe = _sHistRe[i], sOldIm = _sHistIm[i];
        _mHistRe[i] = _mark.Re;   _mHistIm[i] = _mark.Im;
        _sHistRe[i] = _space.Re;  _sHistIm[i] = _space.Im;
        // The entry read before overwriting is exactly _afcLag samples old. The history keeps
        // updating even when the checks below return early.
        _afcIndex = (i + 1) % _afcLag;

        // Sotto 4 dB di SNR la fase dei filtri è quella del rumore.
        if (_snrSmoothed < 4) return;

        // Solo il filtro vincente: il perdente contribuisce alla deriva di fase.
        bool markStrong = m > s;
        double strongEnv = markStrong ? _markEnv : _spaceEnv;
        if ((markStrong ? m : s) < 0.7 * strongEnv) return; // filtro al minimo: fase incerta

        double re, im, oRe, oIm;
        if (markStrong) { re = _mark.Re; im = _mark.Im; oRe = mOldRe; oIm = mOldIm; }
        else            { re = _space.Re; im = _space.Im; oRe = sOldRe; oIm = sOldIm; }

        double dRe = re * oRe + im * oIm;   // Re(z_now · conj(z_old))
        double dIm = im * oRe - re * oIm;
        if (dRe == 0 && dIm == 0) return;

        // Phase divided by 2π·lag gives cycles per sample. The unambiguous range is
        // ±SampleRate/(2·lag), for example about ±91 Hz at 48 kHz with a lag of 264.
        double errorHz = Math.Atan2(dIm, dRe) * SampleRate / (2 * Math.PI * _afcLag);
        double range = _settings.AfcRangeHz;
        // Applied every sample, a constant error is absorbed with a time constant of about 0.3 s.
        // Retuning both filters by the same offset keeps the shift fixed.
        AfcOffsetHz = Math.Clamp(AfcOffsetHz + errorHz * _afcGain, -range, range);
        _mark.Retune(_markBase + AfcOffsetHz);
        _space.Retune(_spaceBase + AfcOffsetHz);
    }

    // ---------------------------------------------------------------- synchronizer

    private void RunStateMachine(bool bit)
    {
        switch (_state)
        {
            case RxState.Idle:
                if (_prevBit && !bit)           // passaggio da mark a space: inizio start-bit
                {
                    _state = RxState.StartBit;
                    // A phase correction of at most ±0.4 bit keeps this start between 0.1 and 0.9
                    // bit. The same delay then applies to all seven decisions.
                    _counter = _samplesPerBit * 0.5 + _phaseCorrection; // campione a metà bit più la correzione di fase
                    _charStartSample = _sampleIndex;
                    _trace.Clear();
                    _trace.Add(_lastDecision);
                }
                break;

            case RxState.StartBit:
                if (--_counter <= 0)
                {
                    _soft[0] = _lastDecision / _decisionNorm;
                    // Adding instead of assigning keeps the leftover fraction, so timing does not
                    // drift across the frame.
                    if (!bit) { _state = RxState.DataBits; _bitIndex = 0; _code = 0; _counter += _samplesPerBit; }
                    else _state = RxState.Idle;  // start invalido
                }
                break;

            case RxState.DataBits:
                if (--_counter <= 0)
                {
                    _soft[1 + _bitIndex] = _lastDecision / _decisionNorm;
                    // Bits arrive least significant first.
                    if (bit) _code |= 1 << _bitIndex;
                    _counter += _samplesPerBit;
                    if (++_bitIndex == 5) _state = RxState.StopBit;
                }
                break;

            case RxState.StopBit:
                if (--_counter <= 0)
                {
                    _soft[6] = _lastDecision / _decisionNorm;

                    // Transitions are measured for framing errors too, so diagnostics cover every
                    // character.
                    var offsets = MeasureTransitions();
                    // La fase di campionamento si aggiorna solo sui caratteri con stop bit valido.
                    bool commit = _settings.AdaptiveSampling && bit;
                    if (commit) UpdateSamplingPhase(offsets);

                    if (EnableDiagnostics)
                        CharacterDiagnosed?.Invoke(new CharacterDiagnostics(
                            (double)_charStartSample / SampleRate, _code, bit, (double[])_soft.Clone(), offsets));

                    if (bit) EmitCode(_code);
                    else FramingErrors++;
                    _state = RxState.Idle;
                }
                break;
        }
        _prevBit = bit;
    }

    /// <summary>
    /// Scostamento percentuale del fronte più vicino al bordo atteso per ciascun bit
    /// che cambia valore rispetto al precedente.
    /// </summary>
    private List<(int Bit, double OffsetPercent)> MeasureTransitions()
    {
        var seq = new bool[7];
        seq[0] = false; // start
        for (int i = 0; i < 5; i++) seq[1 + i] = (_code >> i & 1) != 0;
        seq[6] = true;  // stop

        var offsets = new List<(int Bit, double OffsetPercent)>();
        for (int i = 1; i < 7; i++)
        {
            if (seq[i] == seq[i - 1]) continue;
            // Trace index 0 is the sample where the start edge was detected, so the edge into bit
            // i is expected at i bits.
            double expected = i * _samplesPerBit;
            // Starting at 1 lets j-1 index the trace. The window is cut at the end of the trace,
            // which stops near the middle of the stop bit.
            int from = (int)Math.Max(1, expected - _samplesPerBit / 2);
            int to = (int)Math.Min(_trace.Count - 1, expected + _samplesPerBit / 2);
            int best = -1;
            double bestDist = double.MaxValue;
            for (int j = from; j <= to; j++)
            {
                bool prev = _trace[j - 1] > 0, cur = _trace[j] > 0;
                if (prev == cur) continue;
                double d = Math.Abs(j - expected);
                if (d < bestDist) { bestDist = d; best = j; }
            }
            if (best >= 0)
                offsets.Add((i, (best - expected) / _samplesPerBit * 100));
        }
        return offsets;
    }

    /// <summary>
    /// Confronta lo scostamento medio dei fronti verso 1 con quello dei fronti verso 0
    /// e sposta gradualmente il campione di decisione.
    /// </summary>
    private void UpdateSamplingPhase(List<(int Bit, double OffsetPercent)> offsets)
    {
        if (_snrSmoothed < 4) return; // sui fronti del rumore puro la misura ballerebbe
        var seq = new bool[7];
        for (int i = 0; i < 5; i++) seq[1 + i] = (_code >> i & 1) != 0;
        seq[6] = true;
        double posSum = 0, negSum = 0;
        int posCount = 0, negCount = 0; // senza fronti a 0 la loro media vale 0
        foreach (var (bit, ofs) in offsets)
        {
            if (seq[bit]) { posSum += ofs; posCount++; }
            else { negSum += ofs; negCount++; }
        }
        if (posCount == 0) return; // senza fronti a 1 non si può spostare il campione
        // Half the gap between the mean offsets of edges into 1 and edges into 0, converted from
        // percent to samples. With +10% and -10% this is 10%, about 106 samples at 1056 per bit.
        double stateDiff = 0.5 * (posSum / posCount - negSum / Math.Max(negCount, 1)) / 100.0 * _samplesPerBit;
        double limit = _samplesPerBit * 0.4; // limite: ±40% del bit
        // Each committed character moves the correction 10% of the way toward the new estimate.
        _phaseCorrection = Math.Clamp(_phaseCorrection + 0.1 * (stateDiff - _phaseCorrection), -limit, limit);
    }

    private void EmitCode(int code)
    {
        // While squelched, codes never reach the Baudot decoder, so its shift state does not
        // change. Framing errors are still counted.
        if (Squelched) return;
        CodeReceived?.Invoke(code);
        if (_baudot.Decode(code) is { } ch)
        {
            CharactersDecoded++;
            CharacterReceived?.Invoke(ch);
        }
    }
}
