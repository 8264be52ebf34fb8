using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Text;

namespace RttyStation.Core.Dominoex;

/// <summary>
/// Receiver for any <see cref="DominoexMode"/>. Each hop, the last <see cref="DominoexMode.SymbolSeconds"/>
/// of audio is correlated against a grid of frequencies a quarter of a tone spacing apart, and the best
/// of 17 quarter offsets is tracked as the alignment of the tone grid.
///
/// <para>Hops come eight times per symbol. Hops eight apart share a phase, so eight
/// <see cref="PhaseDecoder"/>s run in parallel, one on each phase; each turns tone steps into Varicode
/// nibbles and words. Only the phase with the sharpest tones reaches the output, selected with
/// hysteresis, and only while the squelch is open.</para>
/// </summary>
public sealed class DominoexReceiver
{
    /// <summary>
    /// Grid steps are a quarter of a tone spacing. The 17 offsets span 16 quarters, that is
    /// ±SearchTones tone spacings around the nominal alignment.
    /// </summary>
    private const int Quarter = 4, SearchTones = 2, Offsets = 17;
    private const int PhaseCount = 8;
    private const double NoiseSharpness = 0.18;

    private readonly int _window;
    private readonly double _hop;
    private readonly int _gridCount, _toneStep;
    private readonly double[] _cos, _sin;
    private readonly float[] _ring;
    private readonly PhaseDecoder[] _phases = new PhaseDecoder[PhaseCount];
    private readonly StringBuilder _secondary = new();

    /// <summary>
    /// Offset 8 is the centre of the search, where tone 0 of the grid lies exactly on the mode's
    /// tone 0.
    /// </summary>
    private int _ringPos, _selected, _candidate, _candidateHops, _offset = 8;
    private long _samples, _hopIndex;
    private double _nextHopAt;
    private readonly double[] _offsetScore = new double[Offsets];
    private bool _open;
    private int _muteHops;
    private const int MuteSymbols = 6;

    public DominoexReceiver(int sampleRate, DominoexMode mode, double centerHz)
    {
        Mode = mode;
        Frequency = centerHz;
        // The window is one symbol long. For DominoEX 11 at 48000 Hz that is 4458 samples.
        _window = (int)Math.Round(sampleRate * mode.SymbolSeconds);
        // The hop stays fractional (4458 / 8 = 557.25). _nextHopAt accumulates it, so the hops do
        // not drift against the symbol rate.
        _hop = _window / (double)PhaseCount;
        _ring = new float[_window];

        _toneStep = Quarter;
        // (18 − 1) × 4 + 17 = 85 grid frequencies, each with a window-long cos and sin table.
        _gridCount = (DominoexMode.Tones - 1) * Quarter + Offsets;
        _cos = new double[_gridCount * _window];
        _sin = new double[_gridCount * _window];
        double firstOffset = mode.ToneFrequency(centerHz, 0) - SearchTones * mode.Spacing;
        for (int g = 0; g < _gridCount; g++)
        {
            double f = firstOffset + g * mode.Spacing / Quarter;
            for (int n = 0; n < _window; n++)
            {
                double w = 2.0 * Math.PI * f * n / sampleRate;
                _cos[g * _window + n] = Math.Cos(w);
                _sin[g * _window + n] = Math.Sin(w);
            }
        }

        for (int p = 0; p < PhaseCount; p++) _phases[p] = new PhaseDecoder();
        // The first hop comes once the ring holds a full window, then eight per symbol.
        _nextHopAt = _window;
    }

    public DominoexMode Mode { get; }
    public double Frequency { get; }

    /// <summary>When true, incoming audio is ignored — a transmitting radio must not feed its own decoder.</summary>
    public bool Hold { get; set; }

    /// <summary>Confidence that the current signal is being received; noise scores low by construction.</summary>
    public double Quality => Score(_phases[_selected].Sharpness);

    /// <summary>Offset of the aligned grid from the centre frequency, in Hz.</summary>
    public double OffsetHz => (_offset - Offsets / 2) * Mode.Spacing / Quarter;

    /// <summary>The last 40 decoded secondary characters.</summary>
    public string SecondaryText { get { lock (_secondary) return _secondary.ToString(); } }

    /// <summary>Tone sharpness → a 0..1 score, zero at the noise level.</summary>
    private static double Score(double sharpness) =>
        Math.Clamp((sharpness - NoiseSharpness) / (1 - NoiseSharpness), 0, 1);
    public double Squelch { get; set; } = 0.25;

    /// <summary>Decoded characters, queued for the consumer to drain.</summary>
    public ConcurrentQueue<char> ReceivedChars { get; } = new();

    public void Process(ReadOnlySpan<float> samples)
    {
        // Samples are dropped without advancing _samples. After Hold clears, the ring still holds
        // audio from before the hold until one window has passed.
        if (Hold) return;
        foreach (float s in samples)
        {
            _ring[_ringPos] = s;
            if (++_ringPos == _window) _ringPos = 0;
            _samples++;
            if (_samples >= _nextHopAt)
            {
                _nextHopAt += _hop;
                AddHop();
            }
        }
    }

    public void Process(float[] samples) => Process(samples.AsSpan());

    // ---------------------------------------------------------------- hop processing

    private void AddHop()
    {
        // Window energy for every grid frequency; each of the 17 offsets is scored by how sharply
        // one tone stands out among the tones read at that offset.
        var energy = new double[_gridCount];
        for (int g = 0; g < _gridCount; g++)
        {
            double re = 0, im = 0;
            // Reading starts at _ringPos, the oldest sample, so table index p lines up with sample
            // age.
            int row = g * _window, p = 0, pos = _ringPos;
            for (; p < _window; p++)
            {
                float s = _ring[pos];
                re += s * _cos[row + p];
                im += s * _sin[row + p];
                if (++pos == _window) pos = 0;
            }
            energy[g] = re * re + im * im;
        }
        for (int o = 0; o < Offsets; o++)
            _offsetScore[o] = 0.97 * _offsetScore[o] + 0.03 * Sharpness(energy, o);
        int best = _offset;
        // An offset replaces the current one only when its score is more than 5% higher, so the
        // alignment does not flicker between neighbours.
        for (int o = 0; o < Offsets; o++) if (_offsetScore[o] > _offsetScore[best] * 1.05) best = o;
        _offset = best;

        // The tone signature of this hop: the aligned grid, read in tone steps.
        var tones = new double[DominoexMode.Tones];
        // Tones are four grid steps apart, starting at the chosen offset.
        for (int t = 0; t < tones.Length; t++) tones[t] = energy[t * _toneStep + _offset];

        // Each decoder receives every eighth hop, that is one window per symbol at a fixed phase.
        int turn = (int)(_hopIndex++ % PhaseCount);
        _phases[turn].AddSymbol(tones, _offset);
        int selected = 0;
        for (int p = 1; p < PhaseCount; p++)
            if (_phases[p].Sharpness > _phases[selected].Sharpness) selected = p;
        // The selected phase changes only after the same candidate has won eight hops in a row,
        // one symbol's worth.
        if (selected == _selected) _candidateHops = 0;
        else if (selected == _candidate) { if (++_candidateHops >= PhaseCount) { _selected = selected; _candidateHops = 0; } }
        else { _candidate = selected; _candidateHops = 1; }
        var phase = _phases[_selected];
        // The averaged sharpness and the latest symbol must both pass, so a single weak symbol
        // closes the squelch.
        bool open = Score(phase.Sharpness) >= Squelch && Score(phase.LastSharpness) >= Squelch;
        // Each time the squelch opens, output stays muted for six symbols (48 hops).
        if (open && !_open) _muteHops = PhaseCount * MuteSymbols;
        _open = open;
        if (_muteHops > 0) { _muteHops--; open = false; }

        // Only the selected phase of a good symbol reaches the output — the whole point of running
        // eight. The others keep converting, and their output is dropped.
        for (int p = 0; p < PhaseCount; p++)
        {
            var q = _phases[p];
            // Every queue is drained each hop, even when its output is dropped. A phase that
            // becomes selected later therefore does not release stale text.
            while (q.Output.TryDequeue(out var c))
            {
                if (p != _selected || !open) continue;
                if (c.Secondary)
                    lock (_secondary) { _secondary.Append(c.Value); if (_secondary.Length > 40) _secondary.Remove(0, _secondary.Length - 40); }
                else ReceivedChars.Enqueue(c.Value);
            }
        }
    }

    /// <summary>Peak tone over window energy, <paramref name="offset"/> being the grid index of tone 0.
    /// Tone spacing is a multiple of the grid spacing, so reading tone steps samples one
    /// member of each grid.</summary>
    private double Sharpness(double[] energy, int offset)
    {
        // The small floor keeps the ratio finite on silence.
        double peak = 0, sum = 1e-20;
        for (int t = 0; t < DominoexMode.Tones; t++)
        {
            double e = energy[t * _toneStep + offset];
            sum += e;
            if (e > peak) peak = e;
        }
        return peak / sum;
    }

    // ---------------------------------------------------------------- per-phase grammar

    /// <summary>Decodes one phase: the strongest tone of each symbol, the step from the previous
    /// tone as a nibble, and nibbles into Varicode words.</summary>
    private sealed class PhaseDecoder
    {
        /// <summary>
        /// This sentinel marks that no symbol has been seen yet. The first symbol only records its
        /// position.
        /// </summary>
        private int _previousPos = int.MinValue;
        private readonly List<int> _nibbles = [];
        private bool _afterCr;
        public double Sharpness { get; private set; }
        public double LastSharpness { get; private set; }
        public Queue<(bool Secondary, char Value)> Output { get; } = new();

        /// <summary>One symbol window: the tone signature and the alignment it was read at.</summary>
        public void AddSymbol(double[] tones, int offsetQuarters)
        {
            int peak = 0;
            double strongest = 0, sum = 1e-20;
            for (int t = 0; t < tones.Length; t++)
            {
                sum += tones[t];
                if (tones[t] > strongest) { strongest = tones[t]; peak = t; }
            }
            Sharpness = 0.85 * Sharpness + 0.15 * (strongest / sum);
            LastSharpness = strongest / sum;
            // Positions are counted in quarter steps, so a change of alignment between symbols
            // still rounds to whole tone steps.
            int pos = peak * Quarter + offsetQuarters;   // quarter steps since tone 0

            if (_previousPos != int.MinValue)
            {
                // Same arithmetic as DominoexMode.Nibble, with rounding. For example, positions 40
                // then 52 give 3 tones, so nibble 1.
                int delta = (((int)Math.Round((pos - _previousPos) / (double)Quarter) - 2) % DominoexMode.Tones + DominoexMode.Tones) % DominoexMode.Tones;
                // 16 and 17 are not nibbles. The partial word is discarded.
                if (delta >= 16) _nibbles.Clear();   // not a valid step
                else AddNibble(delta);
            }
            _previousPos = pos;
        }

        private void AddNibble(int nibble)
        {
            // A nibble below 8 starts a new word, so the one collected so far is complete.
            if (nibble < 8 && _nibbles.Count > 0)
            {
                if (DominoexVaricode.Decode(_nibbles) is { } word)
                    Emit(word.Item1, word.Item2);
                _nibbles.Clear();
            }
            // A word has to start with a nibble below 8.
            if (nibble >= 8 && _nibbles.Count == 0) return;   // noise between words
            _nibbles.Add(nibble);
            if (_nibbles.Count > 3) _nibbles.Clear();         // no word is longer — errored stream
        }

        private void Emit(bool secondary, int code)
        {
            // CR and LF each end a line; an LF right after a CR is dropped.
            if (secondary) { if (code is >= 32 and not 127) Output.Enqueue((true, (char)code)); return; }
            // CR always ends a line. A following LF is then swallowed through _afterCr.
            if (code == 13) { Output.Enqueue((false, '\n')); _afterCr = true; return; }
            if (code == 10) { if (!_afterCr) Output.Enqueue((false, '\n')); _afterCr = false; return; }
            _afterCr = false;
            if (code == 8) Output.Enqueue((false, '\b'));
            else if (code is >= 32 and not 127) Output.Enqueue((false, (char)code));
        }
    }
}
