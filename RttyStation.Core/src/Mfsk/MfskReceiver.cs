using System.Collections.Concurrent;
using System.Text;
using RttyStation.Core.Fec;
using static RttyStation.Core.Mfsk.MfskMode;

namespace RttyStation.Core.Mfsk;

/// <summary> Receiver for one MFSK signal. </summary>
/// <remarks>
/// The symbol timing (which ¼ of a symbol to take) and the exact tone frequency are both unknown.
/// Spectra are taken every quarter symbol on a quarter-tone grid; the frequency offset with the
/// sharpest spectrum is tracked, one decoder runs per quarter-symbol phase and the sharpest
/// phase is the one whose text is output.
/// </remarks>
public sealed partial class MfskReceiver
{
    private const int Quarter = 4;
    private const int SearchTones = 2;
    /// <summary>
    /// Offsets of ±2 tones in quarter-tone steps: 2·2·4 + 1 = 17 candidates.
    /// </summary>
    private const int Offsets = 2 * SearchTones * Quarter + 1;   // 17
    private readonly int _sampleRate;
    private readonly int _window;
    private readonly double _hop;
    private readonly int _gridCount;
    private readonly double[] _cos, _sin;
    private readonly float[] _ring;
    private int _ringPos;
    private long _samples;
    private double _nextHopAt;
    private readonly double[] _offsetScore = new double[Offsets];
    /// <summary>
    /// Index 8 is the zero shift.
    /// </summary>
    private int _offset = SearchTones * Quarter;                 // start at no-shift
    private long _hopIndex;
    private int _selected;                                    // phase being decoded
    private bool _open;
    private int _muteHops;
    private const int MuteSymbols = 54;
    private const double NoiseSharpness = 0.20;



    private readonly PhaseDecoder[] _phases = new PhaseDecoder[Quarter];

    public MfskReceiver(int sampleRate, MfskMode mode, double centerHz)
    {
        _sampleRate = sampleRate;
        Mode = mode;
        Frequency = centerHz;
        // One symbol long. For MFSK16 at 8000 Hz that is 512 samples, with a hop of 128.
        _window = (int)Math.Round(sampleRate * mode.SymbolSeconds);
        _hop = _window / (double)Quarter;
        _ring = new float[_window];

        // (15 + 2·2)·4 + 1 = 77 bins. The highest one read is 15·4 + 16 = 76.
        _gridCount = ((Tones - 1) + 2 * SearchTones) * Quarter + 1;   // 77
        _cos = new double[_gridCount * _window];
        _sin = new double[_gridCount * _window];

        // The grid starts two tone spacings below tone 0, so every offset has all 16 tones.
        double fStart = mode.ToneFrequency(centerHz, 0) - SearchTones * mode.Spacing;
        for (int g = 0; g < _gridCount; g++)
        {
            double f = fStart + g * mode.Spacing / Quarter;
            for (int k = 0; k < _window; k++)
            {
                double a = 2.0 * Math.PI * f * k / sampleRate;
                _cos[g * _window + k] = Math.Cos(a);
                _sin[g * _window + k] = Math.Sin(a);
            }
        }

        for (int p = 0; p < Quarter; p++) _phases[p] = new PhaseDecoder();
        // The first spectrum is taken only after one full window of audio.
        _nextHopAt = _window;
    }

    public MfskMode Mode { get; }
    public double Frequency { get; }
    public bool Hold { get; set; }

    public double Squelch { get; set; } = 0.25;

    /// <summary>Signal quality of the selected phase, 0 to 1.</summary>
    public double Quality => Score(_phases[_selected].Sharpness);


    /// <summary>Current estimate of the signal's frequency offset from the declared center, in Hz.</summary>
    public double OffsetHz => (_offset - SearchTones * Quarter) * Mode.Spacing / Quarter;

    /// <summary>
    /// Normalizes the sharpness to a 0–1 range, where 0 is noise level and 1 is a single clean tone.
    /// </summary>
    private static double Score(double sharpness) => Math.Clamp((sharpness - NoiseSharpness) / (1.0 - NoiseSharpness), 0.0, 1.0);

    public ConcurrentQueue<char> ReceivedChars { get; } = new();

    /// <summary>
    /// Native-rate mono audio.
    /// </summary>
    public void Process(ReadOnlySpan<float> samples)
    {
        // While held, audio is dropped entirely and neither the ring nor the timing advances.
        if (Hold) return;
        foreach (float s in samples)
        {
            _ring[_ringPos] = s;
            if (++_ringPos == _window) _ringPos = 0;
            _samples++;
            // _nextHopAt is fractional, so the average hop stays exact when the window is not
            // divisible by 4.
            if (_samples >= _nextHopAt)
            {
                _nextHopAt += _hop;
                AddHop();
            }
        }
    }

    public void Process(float[] samples) => Process(new ReadOnlySpan<float>(samples));

    private void AddHop()
    {
        //Energy spectrum of this hop.
        var energy = new double[_gridCount];
        for (int g = 0; g < _gridCount; g++)
        {
            double re = 0, im = 0;
            int baseIdx = g * _window;
            for (int k = 0; k < _window; k++)
            {
                // _ringPos points at the oldest sample, so k = 0 is the oldest.
                float s = _ring[(_ringPos + k) % _window];
                re += s * _cos[baseIdx + k];
                im += s * _sin[baseIdx + k];
            }
            energy[g] = re * re + im * im;
        }

        for (int o = 0; o < Offsets; o++)
            _offsetScore[o] = 0.97 * _offsetScore[o] + 0.03 * Sharpness(energy, o);
        int best = _offset;
        for (int o = 0; o < Offsets; o++)
            if (_offsetScore[o] > _offsetScore[best] * 1.05) best = o;
        _offset = best;
        var symbol = new double[Tones];
        for (int t = 0; t < Tones; t++) symbol[t] = energy[t * Quarter + _offset];

        // Hops rotate through the four phases, so each decoder gets one spectrum per symbol at its
        // own quarter-symbol timing.
        int phase = (int)(_hopIndex++ % Quarter);
        _phases[phase].AddSymbol(symbol);

        int chosen = _selected;
        for (int p = 0; p < Quarter; p++)
            if (_phases[p].Sharpness > _phases[chosen].Sharpness * 1.10)
                chosen = p;
        _selected = chosen;

        bool open = Score(_phases[_selected].Sharpness) >= Squelch;
        // MuteSymbols of 54 is 216 hops.
        if (open && !_open) _muteHops = Quarter * MuteSymbols; // mute while the decoder pipeline fills
        _open = open;
        if (_muteHops > 0) _muteHops--;

        for (int p = 0; p < Quarter; p++)
        {
            // Every phase is drained each hop, so unselected phases don't build a backlog that
            // would appear on switching.
            while (_phases[p].Output.TryDequeue(out char c))
                if (p == _selected && open && _muteHops == 0) ReceivedChars.Enqueue(c);
        }
    }

    /// <summary>This decodes a phase.</summary>
    private sealed partial class PhaseDecoder
    {
        private readonly DiagonalInterleaver _deinterleaver = new(BitsPerSymbol, InterleaveDepth, false);
        private readonly ConvolutionalCode _viterbi = new(Poly1, Poly2, 45);
        public Queue<char> Output { get; } = new();      // Decoded characters.
        public double Sharpness { get; private set; }
        private double? _pending;
        private readonly StringBuilder _bits = new();   // Undecided Varicode-bit tail.
        private bool _afterCr;

        /// <summary>
        /// One symbol's tone energies: four soft bits from the Gray-coded tones (positive = 1),
        /// de-interleaved and fed pairwise to the Viterbi decoder.
        /// </summary>
        public void AddSymbol(double[] energy)
        {
            double peak = 0, sum = 1e-20;
            foreach (double e in energy) { sum += e; peak = Math.Max(peak, e); }
            Sharpness = 0.85 * Sharpness + 0.15 * (peak / sum);

            Span<double> soft = stackalloc double[BitsPerSymbol];
            for (int b = 0; b < BitsPerSymbol; b++)
            {
                // Bit b of the weight, most significant first: the strongest tone with it set
                // against the strongest without.
                int mask = 1 << (BitsPerSymbol - 1 - b);
                double one = 0, zero = 0;
                for (int t = 0; t < Tones; t++)
                    if ((ToneToWeight(t) & mask) != 0) one = Math.Max(one, energy[t]);
                    else zero = Math.Max(zero, energy[t]);
                soft[b] = (one - zero) / (one + zero + 1e-20);
            }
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
            // "00" followed by the next code's leading '1' ends a character.
            if (n >= 3 && _bits[n - 1] == '1' && _bits[n - 2] == '0' && _bits[n - 3] == '0')
            {
                int code = MfskVaricode.Decode(_bits.ToString(0, n - 1));
                _bits.Clear().Append('1');               // The '1' starts the next code.
                if (code >= 0) Emit(code);
                return;
            }
            // More than 16 bits without a separator cannot be a code, so they are discarded.
            if (n > 16) _bits.Clear();   // too long -> garbage so reset.
        }

        private void Emit(int code)
        {
            // CR gives a newline, and an LF right after it is dropped, so CRLF, CR or LF each give
            // one newline.
            if (code == 13) { Output.Enqueue('\n'); _afterCr = true; return; }
            if (code == 10) { if (!_afterCr) Output.Enqueue('\n'); _afterCr = false; return; }
            _afterCr = false;
            if (code == 8) { Output.Enqueue('\b'); return; }
            // Control codes other than CR, LF and backspace are dropped, and so is DEL.
            if (code >= 32 && code != 127) Output.Enqueue((char)code);
        }
    }



    /// <summary>
    /// Normalized peak-to-total energy: ≈ 1 for a single clean tone, 
    /// ≈ 1/Tones for a flat noisy spectrum.
    /// </summary>
    private static double Sharpness(double[] energy, int offset)
    {
        // The tiny start value keeps silence from dividing by zero; silence then scores 0.
        double max = 0, sum = 1e-20;
        for (int t = 0; t < Tones; t++)
        {
            double e = energy[t * Quarter + offset];
            sum += e;
            if (e > max) max = e;
        }
        // The result runs from 1/16 for a flat spectrum to 1. With NoiseSharpness 0.20, a
        // sharpness of 0.6 scores 0.5.
        return max / sum;
    }
}
