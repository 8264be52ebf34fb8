using System.Collections.Concurrent;
using RttyStation.Core.Dsp;

namespace RttyStation.Core.Psk;

/// <summary>
/// BPSK receiver for the <see cref="PskMode"/> speeds. The audio is mixed to baseband at
/// <see cref="Frequency"/> plus the AFC offset and averaged over one symbol. The baseband is read
/// 16 times per symbol; the reading with the most energy on average is the symbol centre, where
/// each symbol is compared with the one before: the same phase is a 1, a reversal a 0. Varicode
/// characters end at "00".
/// </summary>
public sealed class PskDemodulator
{
    private const int Sub = 16;
    private const int MaxPhasePoints = 1000;

    private readonly double _baud;
    private readonly BasebandMixer _mixer;
    private readonly double[] _energy = new double[Sub];
    private int _best;
    private double _prevRe, _prevIm, _quality, _level;
    private long _sub, _lastDecision;
    private int _code;
    private bool _afterCr;

    public PskDemodulator(int sampleRate, PskMode mode, double centerHz)
    {
        Mode = mode;
        Frequency = centerHz;
        _baud = PskModes.Baud(mode);
        _mixer = new BasebandMixer(sampleRate, sampleRate / _baud, sampleRate / _baud / Sub);
    }

    public PskMode Mode { get; }

    /// <summary>The tuned carrier; the receiver listens on it plus <see cref="AfcOffsetHz"/>.</summary>
    public double Frequency { get; private set; }

    /// <summary>How far the AFC has followed the signal from <see cref="Frequency"/>, in Hz.</summary>
    public double AfcOffsetHz { get; private set; }

    /// <summary>Minimum <see cref="Quality"/> (0-100) for characters to reach the output.</summary>
    public double SquelchLevel { get; set; } = 20;

    /// <summary>How cleanly the symbols fall on 0° or 180°, 0-100; noise stays near zero.</summary>
    public double Quality => Math.Clamp(_quality * 100, 0, 100);

    public bool Squelched => Quality < SquelchLevel;

    /// <summary>When true, incoming audio is ignored — a transmitting radio must not feed its own decoder.</summary>
    public bool Hold { get; set; }

    /// <summary>One point per symbol for the phase scope: the symbol turned by the phase of the one before.</summary>
    public ConcurrentQueue<(float, float)> PhasePoints { get; } = new();

    /// <summary>Decoded characters, queued for the consumer to drain.</summary>
    public ConcurrentQueue<char> ReceivedChars { get; } = new();

    public int CharactersDecoded { get; private set; }

    /// <summary>Tunes to a new carrier and resets the AFC.</summary>
    public void SetFrequency(double hz)
    {
        Frequency = hz;
        AfcOffsetHz = 0;
    }

    public void Process(float[] samples) => Process(samples.AsSpan());

    public void Process(ReadOnlySpan<float> samples)
    {
        if (Hold) return;
        // The mixer brings the carrier to DC; its one-symbol running sum filters it.
        foreach (float s in samples)
            if (_mixer.Step(s, Frequency + AfcOffsetHz))
                SubSample(_mixer.SumRe / _mixer.Length, _mixer.SumIm / _mixer.Length);
    }

    private void SubSample(double re, double im)
    {
        int bin = (int)(_sub++ % Sub);
        _energy[bin] = 0.9 * _energy[bin] + 0.1 * (re * re + im * im);
        // A decision at the centre bin, at least half a symbol after the last one, so a move of
        // the centre across the bin wrap neither doubles nor drops a symbol for long.
        if (bin != _best || _sub - _lastDecision < Sub / 2) return;
        _lastDecision = _sub;
        for (int b = 0; b < Sub; b++) if (_energy[b] > _energy[_best] * 1.05) _best = b;

        double dRe = re * _prevRe + im * _prevIm, dIm = im * _prevRe - re * _prevIm;
        double prevMag = Math.Sqrt(_prevRe * _prevRe + _prevIm * _prevIm);
        _prevRe = re;
        _prevIm = im;
        double d2 = dRe * dRe + dIm * dIm, energy = re * re + im * im;
        if (d2 <= 0) return;
        // A symbol 9 dB under the running level is a carrier gone: no bit, and the quality drops fast.
        _level = 0.95 * _level + 0.05 * energy;
        if (energy < _level / 8) { _quality = 0.9 * _quality - 0.1; _code = 0; return; }
        // cos 2θ is 1 on both BPSK points and averages zero on noise.
        _quality = 0.9 * _quality + 0.1 * (dRe * dRe - dIm * dIm) / d2;
        if (PhasePoints.Count < MaxPhasePoints) PhasePoints.Enqueue(((float)(dRe / prevMag), (float)(dIm / prevMag)));
        if (Quality > 25)
        {
            // The doubled angle drops the modulation; what is left is the turn per symbol.
            double turn = Math.Atan2(2 * dRe * dIm, dRe * dRe - dIm * dIm) / 2;
            AfcOffsetHz = Math.Clamp(AfcOffsetHz + 0.05 * turn * _baud / (2 * Math.PI), -_baud / 2, _baud / 2);
        }
        Bit(dRe > 0);
    }

    private void Bit(bool one)
    {
        _code = (_code << 1) | (one ? 1 : 0);
        if ((_code & 3) == 0)
        {
            if (_code >> 2 is var code and > 0 && !Squelched && PskVaricode.Decode(code) is { } c) Emit(c);
            _code = 0;
        }
        // No code is longer than 10 bits: a longer run is noise, kept out of the table's range.
        else if (_code >= 1 << 12) _code = 1 << 12 | (_code & 3);
    }

    private void Emit(char c)
    {
        // CR ends a line; an LF right after it is dropped.
        bool afterCr = _afterCr;
        _afterCr = c == '\r';
        if (c == '\r' || (c == '\n' && !afterCr)) c = '\n';
        else if (c == '\n' || (c < ' ' && c != '\b') || c == 127) return;
        ReceivedChars.Enqueue(c);
        CharactersDecoded++;
    }
}
