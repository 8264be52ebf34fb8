namespace RttyStation.Core.Wspr;

/// <summary>Outcome of one finished 2-minute WSPR period.</summary>
public sealed record WsprPeriodResult(
    DateTime PeriodStartUtc,
    IReadOnlyList<WsprSpot> Spots,
    double DecodeMilliseconds);

/// <summary>
/// Continuous WSPR operation: audio in, decodes out.
///
/// UTC anchoring is audio-driven: a chunk is placed so its last sample sits
/// <see cref="AudioLatencySeconds"/> before now, then the clock advances sample
/// by sample at 12 kHz. When that clock strays more than 0.1 s from the PC
/// clock, it is re-anchored.
///
/// Decoding runs on a background task so the audio path never stalls.
/// </summary>
public sealed class WsprLiveEngine
{
    public const double PeriodSeconds = 120.0;

    /// <summary>Seconds of a period that are collected before decoding starts.</summary>
    private const double DecodeAt = 114.0;

    private const int Rate = 12000;

    private static readonly DateTime Epoch = DateTime.UnixEpoch;

    private readonly object _lock = new();
    private int _pending;
    private readonly Func<DateTime> _utcNow;
    private readonly Resampler _resampler;

    /// <summary>
    /// Holds exactly DecodeAt × Rate samples (114 × 12000). Reaching its end is what triggers the
    /// decode, so the size and DecodeAt must stay in step.
    /// </summary>
    private readonly float[] _buffer = new float[1_368_000];   // 114 s
    private long _period = long.MinValue;
    private bool _collecting;

    private bool _anchored;
    private double _t0;
    private long _count;
    private double? _virtualStart;

    /// <summary>Latency of the audio input behind UTC, in seconds.</summary>
    public double AudioLatencySeconds { get; set; } = 0.02;

    public event Action<WsprPeriodResult>? PeriodDecoded;
    public bool Decoding => _pending > 0;

    public WsprLiveEngine(int inputSampleRate, Func<DateTime> utcNow)
    {
        _utcNow = utcNow;
        _resampler = new Resampler(inputSampleRate, Rate);
    }

    /// <summary>
    /// Drive the 2-minute period from the media file's own timeline instead of
    /// the wall clock. Periods then fall at multiples of 120 s from the file's
    /// start, which is what you want when replaying one: the start is aligned to
    /// a boundary here, and the anchor re-derives position from each block's
    /// length, so playback speed does not matter.
    /// </summary>
    public void UseFileClock()
    {
        lock (_lock)
        {
            var now = (_utcNow() - Epoch).TotalSeconds;
            // Rounds down to a 120 s boundary, so 1000 s becomes 960 s.
            _virtualStart = Math.Floor(now / PeriodSeconds) * PeriodSeconds;
            _anchored = false;
            // Forces the first resampled sample to start a fresh period.
            _period = long.MinValue;
        }
    }

    public void ProcessAudio(ReadOnlySpan<float> input)
    {
        lock (_lock)
        {
            if (input.Length == 0) return;
            var resampled = _resampler.Process(input);
            var n = resampled.Count;
            if (n == 0) return;

            if (_virtualStart is { } v)
            {
                // File-driven: position is simply where this sample falls on the
                // file's own 120 s grid, so it cannot drift.
                if (!_anchored)
                {
                    _t0 = v;
                    _count = 0;
                    _anchored = true;
                }
            }
            else
            {
                // UTC of this chunk's first sample: now, less the input latency, less the chunk's
                // own span. A 1200-sample chunk puts it about 0.1 s before now minus latency.
                var backUtc = (_utcNow() - Epoch).TotalSeconds - AudioLatencySeconds - (n - 1) / (double)Rate;
                var projected = _t0 + _count / (double)Rate;
                // Small jitter is absorbed by counting samples. Only the first chunk, or a gap of
                // more than 0.1 s, resets the anchor.
                if (!_anchored || Math.Abs(projected - backUtc) > 0.1)
                {
                    _t0 = backUtc;
                    _count = 0;
                    _anchored = true;
                }
            }

            for (var i = 0; i < n; i++)
            {
                var t = _t0 + _count / (double)Rate;
                _count++;

                var period = (long)Math.Floor(t / PeriodSeconds);
                if (period != _period) StartPeriod(period, t - period * PeriodSeconds);

                if (_collecting)
                {
                    var pos = (int)Math.Round((t - period * PeriodSeconds) * Rate);
                    if (pos < 0) continue;
                    // The first sample at or past 114 s ends collection and starts one decode, and
                    // the last 6 s of the period are ignored. If audio stops earlier, that period
                    // is never decoded.
                    if (pos >= _buffer.Length)
                    {
                        _collecting = false;
                        StartDecode(period);
                    }
                    else _buffer[pos] = resampled[i];
                }
            }
        }
    }

    private void StartPeriod(long period, double position)
    {
        _period = period;
        _collecting = position < 4.0;   // only a period joined within its first 4 s
        // Cleared so that any stretch missed before joining reads as silence rather than the
        // previous period's audio.
        if (_collecting) Array.Clear(_buffer, 0, _buffer.Length);
    }

    private void StartDecode(long period)
    {
        // A copy is needed because the next period clears and refills _buffer while this decode
        // may still be running.
        var audio = (float[])_buffer.Clone();
        var start = Epoch.AddSeconds(period * PeriodSeconds);
        _pending++;
        _ = Task.Run(() =>
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            List<WsprSpot> spots;
            // A decoder failure is reported as a period with no spots. Decoding is cleared before
            // the event fires unless another decode is pending.
            try { spots = new WsprDecoder().Decode(audio); }
            catch { spots = []; }
            finally { lock (_lock) _pending--; }
            // Raised on a thread-pool thread, outside _lock.
            PeriodDecoded?.Invoke(new WsprPeriodResult(start, spots, stopwatch.Elapsed.TotalMilliseconds));
        });
    }

    /// <summary>
    /// Fractional-step linear resampler with an optional FIR low-pass when the
    /// input rate is above the output rate (band-limit then decimate).
    /// float in/out.
    /// </summary>
    internal sealed class Resampler
    {
        private readonly double _step;
        private readonly float[]? _taps;
        private readonly float[] _history;
        private int _pos;
        private double _phase;
        private float _prev;
        private readonly List<float> _out = [];

        public Resampler(int inputRate, int outputRate)
        {
            _step = inputRate / (double)outputRate;

            if (inputRate > outputRate)
            {
                // Hamming-windowed sinc, cut off at 4.8 kHz.
                var cutoff = 4800.0 / inputRate;
                const int n = 63;
                _taps = new float[n];
                double sum = 0;
                for (var i = 0; i < n; i++)
                {
                    double x = i - (n - 1) / 2.0;
                    double v = x == 0 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * x) / (Math.PI * x);
                    _taps[i] = (float)(v * (0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (n - 1))));
                    sum += _taps[i];
                }
                // Scales the taps to sum to 1, so the filter passes DC at unity gain.
                for (var i = 0; i < n; i++) _taps[i] = (float)(_taps[i] / sum);
            }

            _history = new float[_taps?.Length ?? 1];
        }

        public List<float> Process(ReadOnlySpan<float> input)
        {
            _out.Clear();
            foreach (var raw in input)
            {
                float filtered = raw;
                if (_taps is not null)
                {
                    _history[_pos] = raw;
                    _pos = (_pos + 1) % _taps.Length;
                    float acc = 0;
                    // After the write, _pos points at the oldest sample. The taps are symmetric,
                    // so walking from oldest to newest gives the same sum.
                    var ix = _pos;
                    for (var k = 0; k < _taps.Length; k++)
                    {
                        acc += _taps[k] * _history[ix];
                        if (++ix == _taps.Length) ix = 0;
                    }
                    filtered = acc;
                }

                // _phase is the fractional position of the next output between _prev and this
                // sample. It carries across calls, so at 48 kHz exactly one output is made per
                // four inputs.
                while (_phase <= 1.0)
                {
                    _out.Add((float)(_prev + (filtered - _prev) * _phase));
                    _phase += _step;
                }
                _phase -= 1.0;
                _prev = filtered;
            }
            // The same list is returned each call and cleared on the next one, so it must be
            // consumed first.
            return _out;
        }
    }
}
