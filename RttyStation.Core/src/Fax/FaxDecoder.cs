using RttyStation.Core.Imaging;

namespace RttyStation.Core.Fax;

/// <summary>
/// WEFAX (HF radiofacsimile) receive: FM demodulation, start/stop tone detection for
/// automatic phasing, and conversion of each line into 0–255 greyscale (1500 Hz black,
/// 2300 Hz white).
///
/// Samples are read for each line at the line rate corrected by <see cref="ClockPpm"/> — important:
/// feeding fixed samples-per-line and drifting slowly out of phase makes successive lines
/// overlap and the picture distorts progressively towards the bottom.
///
/// Designed to be *called the same way* from manual, start-tone and phasing-line modes.
/// </summary>
public sealed class FaxDecoder
{
    /// <summary>Height safety cap: beyond that the operator almost certainly forgot to stop.</summary>
    public const int MaxLines = 4000;

    public int Lpm { get; set; } = 120;
    public int Ioc { get; set; } = 576;
    public bool Automatic { get; set; } = true;

    /// <summary>Receiver rate readjust (manual, ±ppm).</summary>
    public double ClockPpm { get; set; }

    /// <summary>
    /// Example: IOC 576 gives 1810 pixels and IOC 288 gives 905.
    /// </summary>
    public int Width => (int)Math.Round(Ioc * Math.PI);
    public bool Receiving => _state == State.Receiving;
    public bool Phasing => _state is State.StartTone or State.Phasing;
    public int Line => _line;

    /// <summary>Receiving has started; <c>automatic</c> is whether it was commanded by start tone.</summary>
    public event Action<bool>? ImageStarted;
    public event Action<int, byte[]>? LineDecoded;
    /// <summary>Receiving has ended; <c>fromStopTone</c> is whether it was ended by the stop tone.</summary>
    public event Action<bool>? ImageEnded;
    public event Action? StartToneDetected;

    private enum State
    {
        Idle,
        StartTone,
        Phasing,
        Receiving,
    }

    private readonly FmDemodulator _fm;
    private readonly double _rate;

    // Samples are only discarded once we are past the line being read, held in a buffer whose
    // index 0 is absolute sample `_vStart`.
    private long _vStart;
    private readonly List<float> _v = new();

    // A start or stop tone is confirmed by this many consecutive 0.1 s blocks.
    private const double ToneThreshold = 0.45;
    private const int ToneBlocks = 15;
    private readonly int _block;           // tone detection window, samples (0.1 s)
    private long _nextBlock;
    private int _startRun, _stopRun, _startIoc;

    private State _state = State.Idle;
    private long _phasingStart;
    private double _lineStart;             // absolute sample index where the current line starts (fractional)
    private int _line;
    private readonly List<float> _fresh = new();

    // Phasing state.
    private int _phasingLines;
    private int _pulseWidth;
    private double _background;
    private double _pulseContrast;
    private int _pulseStart = -1;

    public FaxDecoder(int sampleRate)
    {
        _fm = new FmDemodulator(sampleRate, 1900, 1100);
        _rate = _fm.OutputRate;
        _block = (int)Math.Round(_rate * 0.1);
        _nextBlock = _block;
    }

    /// <summary>
    /// Example: at an output rate of 8000 Hz and 120 LPM this is 4000 samples, and +10 ppm adds
    /// 0.04 samples per line.
    /// </summary>
    private double LineSamples => _rate * 60.0 / Lpm * (1.0 + ClockPpm / 1e6);

    public void StartManual() { EndImage(false); BeginImage(_vStart + _v.Count, false); }
    public void Stop() => EndImage(false);

    /// <summary>Shift phasing: slide the current line phase by a fraction of a line
    /// (shift until the picture is centred).</summary>
    public void ShiftLineStart(double fraction)
    {
        if (_state != State.Receiving) return;
        _lineStart += fraction * LineSamples;
    }

    public void Process(ReadOnlySpan<float> samples)
    {
        _fresh.Clear();
        _fm.Process(samples, _fresh);
        foreach (var f in _fresh)
            _v.Add((float)Math.Clamp((f - 1500f) / 800.0, -0.25, 1.25));
        long end = _vStart + _v.Count;

        // Blocks sit on absolute 0.1 s boundaries. A large input catches up on every block it
        // completed.
        while (_nextBlock <= end)
        {
            CheckTones(_nextBlock - _block);
            _nextBlock += _block;
        }
        if (_state == State.Phasing) TryPhasing();
        if (_state == State.Receiving) EmitLines();
        Trim();
    }

    /// <summary>Goertzel tone detection with a simple noise gate, rolling over blocks.</summary>
    private void CheckTones(long from)
    {
        // A block already dropped by Trim is skipped. Trim keeps the last checked block start, so
        // normally this does not happen.
        if (from < _vStart) return;
        int off = (int)(from - _vStart);
        double mean = 0; for (int i = 0; i < _block; i++) mean += _v[off + i];
        mean /= _block;
        double energy = 0; for (int i = 0; i < _block; i++) { double d = _v[off + i] - mean; energy += d * d; }
        // Below this variance, every ratio is 0, so silence or a steady carrier never counts as a
        // tone.
        bool active = energy / _block > 0.02;

        double Ratio(double hz)
        {
            if (!active) return 0;
            double w = 2 * Math.PI * hz / _rate, wr = 2 * Math.Cos(w), s1 = 0, s2 = 0;
            for (int i = 0; i < _block; i++) { double s0 = _v[off + i] - mean + wr * s1 - s2; s2 = s1; s1 = s0; }
            double p = s1 * s1 + s2 * s2 - wr * s1 * s2;
            // This is tone power over total AC power. A pure tone at hz gives about 1, and noise
            // gives a value well under the 0.45 threshold.
            return 2 * p / (_block * energy);
        }
        // The demodulated level alternates black and white at 300 or 675 Hz for start and 450 Hz
        // for stop.
        double r300 = Ratio(300), r675 = Ratio(675), rStop = Ratio(450);
        bool start = r300 > ToneThreshold || r675 > ToneThreshold, stop = rStop > ToneThreshold;

        if (start)
        {
            _startRun++;
            _startIoc = r675 > r300 ? 288 : 576;
        }
        else
        {
            // The first block without start after the tone begins the phasing lines.
            if (_state == State.StartTone && Automatic) { _state = State.Phasing; _phasingStart = from; _phasingLines = 0; }
            // A block without start tone also moves StartTone to Phasing, using this block's start
            // as the phasing origin.
            _startRun = 0;
        }
        _stopRun = stop ? _stopRun + 1 : 0;

        // Using == rather than >= fires once per run, after 1.5 s of tone. It does not re-fire
        // while the tone lasts or during StartTone.
        if (Automatic && _startRun == ToneBlocks && _state != State.StartTone)
        {
            EndImage(false);
            Ioc = _startIoc;
            _state = State.StartTone;
            StartToneDetected?.Invoke();
        }
        // A stop tone only ends an image that is actually being received.
        if (Automatic && _stopRun == ToneBlocks && _state == State.Receiving)
            EndImage(true);
    }

    private void TryPhasing()
    {
        double ls = LineSamples;
        int w = Width;
        long available = _vStart + _v.Count;

        if (_pulseStart < 0)
        {
            if (_phasingStart + ls * 9 >= available) return; // need 9 lines
            // Average per-pixel levels across 8 complete lines after the pulse.
            var avg = new double[w];
            for (int L = 1; L <= 8; L++)
            {
                var line = ReadLine(_phasingStart + L * ls, ls, w);
                for (int x = 0; x < w; x++) avg[x] += line[x] / 255.0 / 8;
            }
            var sorted = (double[])avg.Clone();
            Array.Sort(sorted);
            // The median level is taken as the background, so a pulse covering 5% of the line does
            // not shift it.
            _background = sorted[w / 2];
            // Example: width 1810 gives a pulse width of 91 pixels. The minimum of 3 covers narrow
            // widths.
            _pulseWidth = Math.Max(3, (int)Math.Round(0.05 * w));
            double best = -1;
            for (int x = 0; x < w; x++)
            {
                // The window wraps modulo w, so a pulse straddling the line end is still found.
                double s = 0; for (int p = 0; p < _pulseWidth; p++) s += avg[(x + p) % w];
                double d = Math.Abs(s / _pulseWidth - _background);
                if (d > best) { best = d; _pulseStart = x; }
            }
            // A weak best contrast, below 0.3 of full scale, falls back to phase 0.
            if (best < 0.3) _pulseStart = 0;   // no visible pulse: pulse is at the line start
            double pulseMean = 0; for (int p = 0; p < _pulseWidth; p++) pulseMean += avg[(_pulseStart + p) % w];
            _pulseContrast = pulseMean / _pulseWidth - _background;
            _phasingLines = 1;
        }

        // Synchronisation pulse of phasing line i: the start of the line containing the flag.
        double pulsePos(int i) => _phasingStart + _pulseStart * ls / w + i * ls;

        // Lines are re-anchored at the measured pulse, so each phasing line read starts with the
        // flag.
        while (true)
        {
            double p = pulsePos(_phasingLines);
            if (p + ls >= available) break; // next line not yet available
            var line = ReadLine(p, ls, w);
            double flagMean = 0, bodyMean = 0; int fn = 0, bn = 0;
            for (int x = 0; x < w; x++)
            {
                // Two pixels after the flag and two at the line end are excluded from the body to
                // avoid edge smear.
                if (x < _pulseWidth) { flagMean += line[x] / 255.0; fn++; }
                else if (x > _pulseWidth + 2 && x < w - 2) { bodyMean += line[x] / 255.0; bn++; }
            }
            flagMean /= Math.Max(1, fn);
            bodyMean /= Math.Max(1, bn);

            // A flag line needs a body near background and a flag that differs from the body in
            // the pulse's sign by over half the measured contrast.
            bool flag = Math.Abs(bodyMean - _background) < 0.15 &&
                        (flagMean - bodyMean) * Math.Sign(_pulseContrast) > 0.5 * Math.Abs(_pulseContrast);
            double phasingDuration = (p - _phasingStart) / _rate;
            // The first line without a flag, or 40 s of phasing, starts the image at that line's
            // phase.
            if (!flag || phasingDuration > 40)
            {
                // End of phasing: the image starts at this line.
                BeginImage(p, true);
                return;
            }
            _phasingLines++;
        }
    }

    private void BeginImage(double lineStart, bool automatic)
    {
        _lineStart = lineStart;
        _line = 0;
        // Clearing the pulse start makes the next phasing measure the pulse again.
        _pulseStart = -1;
        _state = State.Receiving;
        ImageStarted?.Invoke(automatic);
    }

    private void EndImage(bool fromStopTone)
    {
        bool was = _state == State.Receiving;
        _state = State.Idle;
        _pulseStart = -1;
        if (was) ImageEnded?.Invoke(fromStopTone);
    }

    /// <summary>Emit every complete line. Idempotent: we advance `_line` one at a time and
    /// read from the retained buffer by absolute sample position.</summary>
    private void EmitLines()
    {
        double ls = LineSamples;
        int w = Width;
        long available = _vStart + _v.Count;
        // A line is emitted only once its whole span is buffered. The state check stops the loop
        // after the MaxLines cap ends the image.
        while (_state == State.Receiving && _lineStart + (_line + 1) * ls < available)
        {
            LineDecoded?.Invoke(_line, ReadLine(_lineStart + _line * ls, ls, w));
            _line++;
            if (_line >= MaxLines) EndImage(false);
        }
    }

    private byte[] ReadLine(double start, double ls, int w)
    {
        var px = new byte[w];
        for (int x = 0; x < w; x++)
        {
            // Pixel x averages samples [a, b) with at least one sample. Samples outside the
            // retained buffer are ignored, and a pixel with none reads as black.
            long a = (long)Math.Round(start + ls * x / w);
            long b = (long)Math.Round(start + ls * (x + 1) / w);
            if (b <= a) b = a + 1;
            double sum = 0; int n = 0;
            for (long i = Math.Max(a, _vStart); i < b && i < _vStart + _v.Count; i++)
            { sum += _v[(int)(i - _vStart)]; n++; }
            px[x] = (byte)Math.Clamp(Math.Round((n > 0 ? sum / n : 0) * 255), 0, 255);
        }
        return px;
    }

    private void Trim()
    {
        // Trimming waits for 60 s of buffer. It then keeps the last 5 s, 1 s before the current
        // line or phasing start, and the next unchecked tone block.
        if (_v.Count < _rate * 60) return;
        long keep = _vStart + _v.Count - (long)(_rate * 5);
        if (_state == State.Receiving)
            keep = Math.Min(keep, (long)(_lineStart + _line * LineSamples) - (long)_rate);
        if (_state is State.StartTone or State.Phasing)
            keep = Math.Min(keep, _phasingStart - (long)_rate);
        keep = Math.Min(keep, _nextBlock - _block - 1);
        int drop = (int)Math.Clamp(keep - _vStart, 0, _v.Count);
        if (drop <= 0) return;
        _v.RemoveRange(0, drop);
        _vStart += drop;
    }
}
