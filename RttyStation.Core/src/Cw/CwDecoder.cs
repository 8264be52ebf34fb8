using System.Collections.Concurrent;
using System.Text;
using RttyStation.Core.Dsp;

namespace RttyStation.Core.Cw;

/// <summary>
/// Morse receiver. The tone at <see cref="Frequency"/> is mixed to baseband and averaged over
/// 8 ms; each millisecond its level is compared with a threshold halfway between the tracked
/// peak and floor levels, giving key-down and key-up runs. The mean level of the key-down runs
/// over that of the key-up runs is <see cref="SignalDb"/>; while it is under the squelch, marks
/// are neither decoded nor measured. Marks are told apart as dots or
/// dashes at the midpoint of the two running lengths (or at two dots of <see cref="FixedWpm"/>);
/// a gap of two dots ends a character, five a word. While keyed, the AFC follows the tone's phase
/// drift. <see cref="Acquire"/> looks for the strongest tone in a span and tunes to it.
/// </summary>
public sealed class CwDecoder
{
    private const double TickMs = 1, WindowMs = 8, AcquireSeconds = 1, AfcRangeHz = 50;

    private readonly int _sampleRate;
    private readonly BasebandMixer _mixer;
    private readonly StringBuilder _code = new();
    private int _runTicks, _flipTicks;
    private double _prevRe, _prevIm;
    private double _centre, _peak, _floor, _markLevel, _spaceLevel, _dot = 60, _dash = 180;
    private bool _down, _wordDone = true;

    // Acquisition: Hann-windowed FFT blocks, their power summed over about a second.
    private readonly int _fftSize;
    private readonly double[] _block, _power;
    private int _blockFill, _blocksLeft;
    private double _acquireHz, _acquireSpan;

    public CwDecoder(int sampleRate, double centerHz)
    {
        _sampleRate = sampleRate;
        _centre = centerHz;
        _mixer = new BasebandMixer(sampleRate, sampleRate * WindowMs / 1000, sampleRate * TickMs / 1000);
        _fftSize = (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)(sampleRate / 8));
        _block = new double[_fftSize];
        _power = new double[_fftSize / 2];
    }

    /// <summary>The tone followed: the tuned or acquired frequency plus the AFC offset.</summary>
    public double Frequency => _centre + AfcOffsetHz;

    /// <summary>How far the AFC has moved from the last tuned or acquired frequency, in Hz.</summary>
    public double AfcOffsetHz { get; private set; }

    /// <summary>Below this <see cref="SignalDb"/> nothing is decoded.</summary>
    public double SquelchDb { get; set; } = 8;

    public bool Squelched => SignalDb < SquelchDb;

    /// <summary>Mean key-down level over mean key-up level, in dB; noise alone reads a few dB.</summary>
    public double SignalDb => Math.Clamp(20 * Math.Log10((_markLevel + 1e-6) / (_spaceLevel + 1e-6)), 0, 60);

    /// <summary>Receive speed in words a minute: fixed, or the speed measured from the marks.</summary>
    public double Wpm => FixedWpm > 0 ? FixedWpm : 1200 / Dot;

    /// <summary>A fixed receive speed in words a minute; 0 measures it from the signal.</summary>
    public double FixedWpm { get; set; }

    /// <summary>True while <see cref="Acquire"/> is still gathering audio.</summary>
    public bool Acquiring { get; private set; }

    /// <summary>Whether the last acquisition found a tone; null before the first.</summary>
    public bool? LastAcquireFound { get; private set; }

    /// <summary>When true, incoming audio is ignored — a transmitting radio must not feed its own decoder.</summary>
    public bool Hold { get; set; }

    /// <summary>Decoded characters, queued for the consumer to drain; a prosign comes as its tag.</summary>
    public ConcurrentQueue<char> ReceivedChars { get; } = new();

    public int CharactersDecoded { get; private set; }

    /// <summary>The dot length in ms, from the measured dot and dash averages.</summary>
    private double Dot => FixedWpm > 0 ? 1200 / FixedWpm : (_dot + _dash / 3) / 2;

    /// <summary>Starts the adaptive speed from <paramref name="wpm"/>.</summary>
    public void SeedWpm(int wpm)
    {
        _dot = 1200.0 / Math.Clamp(wpm, 5, 60);
        _dash = 3 * _dot;
    }

    /// <summary>Tunes to <paramref name="hz"/> at once, without a search; the AFC starts again.</summary>
    public void RetuneTo(double hz)
    {
        _centre = hz;
        AfcOffsetHz = 0;
        Acquiring = false;
    }

    /// <summary>Tunes to <paramref name="hz"/> and, over the next second of audio, looks within
    /// ±<paramref name="spanHz"/>/2 of it for the strongest tone, which it then tunes to.</summary>
    public void Acquire(double hz, double spanHz)
    {
        RetuneTo(hz);
        _acquireHz = hz;
        _acquireSpan = spanHz;
        Array.Clear(_power);
        _blockFill = 0;
        _blocksLeft = (int)Math.Ceiling(AcquireSeconds * _sampleRate / _fftSize);
        Acquiring = true;
    }

    public void Process(float[] samples) => Process(samples.AsSpan());

    public void Process(ReadOnlySpan<float> samples)
    {
        if (Hold) return;
        foreach (float s in samples)
        {
            if (Acquiring) AddAcquireSample(s);
            if (_mixer.Step(s, Frequency)) Tick(_mixer.SumRe / _mixer.Length, _mixer.SumIm / _mixer.Length);
        }
    }

    private void Tick(double re, double im)
    {
        double level = 2 * Math.Sqrt(re * re + im * im);
        // Fast attack, slow release: the peak falls over seconds, the floor rises so, and only
        // while the key is up, so a long run of dashes does not lift it.
        _peak = level > _peak ? _peak + 0.2 * (level - _peak) : _peak * (1 - 1 / 3000.0);
        if (level < _floor) _floor += 0.2 * (level - _floor);
        else if (!_down) _floor += (level - _floor) / 2000;
        bool down = level > _floor + (_peak - _floor) * (_down ? 0.4 : 0.6);
        if (down) _markLevel += 0.01 * (level - _markLevel);
        else _spaceLevel += 0.01 * (level - _spaceLevel);

        // Once the window lies wholly inside a mark, the phase turn per tick is the tone's offset.
        if (down && _down && _runTicks * TickMs > WindowMs)
        {
            double turn = Math.Atan2(im * _prevRe - re * _prevIm, re * _prevRe + im * _prevIm);
            double errorHz = turn / (2 * Math.PI * TickMs / 1000);
            AfcOffsetHz = Math.Clamp(AfcOffsetHz + 0.002 * errorHz, -AfcRangeHz, AfcRangeHz);
        }
        _prevRe = re;
        _prevIm = im;

        // A change of key state counts once it has held for a quarter of a dot; shorter dips in a
        // mark and spikes in a gap are part of the run around them.
        _runTicks++;
        if (down == _down) _flipTicks = 0;
        else if (++_flipTicks * TickMs >= 0.25 * Dot)
        {
            if (_down) Mark((_runTicks - _flipTicks) * TickMs);
            _down = down;
            _runTicks = _flipTicks;
            _flipTicks = 0;
        }
        if (_down) return;
        double gap = _runTicks * TickMs;
        if (_code.Length > 0 && gap > 2 * Dot) EndCharacter();
        else if (!_wordDone && gap > 5 * Dot)
        {
            _wordDone = true;
            if (!Squelched) Emit(" ");
        }
    }

    private void Mark(double ms)
    {
        if (Squelched) return;
        bool dash = FixedWpm > 0 ? ms > 2 * Dot : ms > (_dot + _dash) / 2;
        _code.Append(dash ? '-' : '.');
        if (FixedWpm > 0) return;
        // The one measured drags the other, so the dash stays two to four dots long.
        if (dash)
        {
            _dash = Math.Clamp(_dash + 0.3 * (ms - _dash), 3 * 1200 / 60.0, 3 * 1200 / 5.0);
            _dot = Math.Clamp(_dot, _dash / 4, _dash / 2);
        }
        else
        {
            _dot = Math.Clamp(_dot + 0.3 * (ms - _dot), 1200 / 60.0, 1200 / 5.0);
            _dash = Math.Clamp(_dash, 2 * _dot, 4 * _dot);
        }
    }

    private void EndCharacter()
    {
        if (!Squelched && Morse.Text.TryGetValue(_code.ToString(), out var text)) Emit(text);
        _code.Clear();
        _wordDone = false;
    }

    private void Emit(string text)
    {
        foreach (char c in text) ReceivedChars.Enqueue(c);
        CharactersDecoded++;
    }

    private void AddAcquireSample(float s)
    {
        _block[_blockFill++] = s;
        if (_blockFill < _fftSize) return;
        _blockFill = 0;
        var re = new double[_fftSize];
        var im = new double[_fftSize];
        var window = Fft.HannWindow(_fftSize);
        for (int i = 0; i < _fftSize; i++) re[i] = _block[i] * window[i];
        Fft.Forward(re, im);
        for (int k = 0; k < _power.Length; k++) _power[k] += re[k] * re[k] + im[k] * im[k];
        if (--_blocksLeft == 0) EndAcquire();
    }

    /// <summary>The strongest bin in the span counts as a tone when it stands 10 dB over the median
    /// bin of the audio band; its frequency is refined on a parabola through its neighbours.</summary>
    private void EndAcquire()
    {
        double binHz = (double)_sampleRate / _fftSize;
        int lo = Math.Max(1, (int)Math.Ceiling((_acquireHz - _acquireSpan / 2) / binHz));
        int hi = Math.Min(_power.Length - 2, (int)Math.Floor((_acquireHz + _acquireSpan / 2) / binHz));
        int peak = lo;
        for (int k = lo; k <= hi; k++) if (_power[k] > _power[peak]) peak = k;
        var band = _power[(int)(200 / binHz)..Math.Min(_power.Length, (int)(3000 / binHz))].Order().ToArray();
        bool found = hi >= lo && _power[peak] > 10 * band[band.Length / 2];
        if (found)
        {
            double a = _power[peak - 1], c = _power[peak + 1], curve = a - 2 * _power[peak] + c;
            _centre = (peak + (curve < 0 ? 0.5 * (a - c) / curve : 0)) * binHz;
            AfcOffsetHz = 0;
        }
        LastAcquireFound = found;
        Acquiring = false;
    }
}
