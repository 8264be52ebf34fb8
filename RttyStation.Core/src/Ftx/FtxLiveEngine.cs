/*
 * Turns a continuous audio stream into timed FTx slot decodes. ProcessAudio optionally decimates
 * the input to 12 kHz and stamps each sample with a UTC time, taken from the wall clock or from a
 * virtual file clock. FeedSample then cuts that timeline into slots of 7.5 s for Ft4 or 15 s
 * otherwise, and fills one of two alternating monitors block by block. Once enough blocks are in,
 * StartDecode runs the shared decoder on a pool thread and raises SlotDecoded. Timing and monitor
 * state is guarded by _lock, and decodes are serialized by _decodeLock.
 */
using System.Diagnostics;

namespace RttyStation.Core.Ftx;

/// <summary>
/// Partial is true when the slot was joined more than 0.3 s after its start, so its opening stretch
/// was filled with silence.
/// </summary>
public sealed record FtxSlotResult(FtxProtocol Protocol, DateTime SlotStartUtc,
                                   IReadOnlyList<FtxDecoded> Messages,
                                   double DecodeMilliseconds, bool Partial);

public sealed class FtxLiveEngine : IFtxLiveEngine
{
    /// <summary>
    /// Slot indices are floor(seconds since this epoch / slot length), so slots line up with whole
    /// multiples of the slot length in UTC.
    /// </summary>
    private static readonly DateTime Epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public const int DecodeRate = 12000;

    private readonly Func<DateTime> _utcNow;
    private readonly object _lock = new();
    /// <summary>
    /// Number of decode tasks in flight; Decoding reads it without taking the lock.
    /// </summary>
    private int _pending;
    private readonly FtxDecoder _decoder = new();
    private readonly object _decodeLock = new();

    private FtxProtocol _protocol;
    private int _inputRate;
    private int _factor;
    private Decimator? _decimator;

    /// <summary>
    /// Two monitors alternate, so one can still be decoding while the next slot fills the other.
    /// </summary>
    private FtxMonitor[] _monitors = Array.Empty<FtxMonitor>();
    private readonly bool[] _monitorBusy = new bool[2];
    private int _monitorRate;
    private int _current;

    private float[] _block = Array.Empty<float>();
    private int _blockFill;

    /// <summary>
    /// The sentinel makes the first sample of any timeline look like a new slot and call StartSlot.
    /// </summary>
    private long _slotIndex = long.MinValue;
    private bool _anchored;

    /// <summary>
    /// Sample k after anchoring is stamped _t0 + k / _monitorRate.
    /// </summary>
    private double _t0;
    private long _count;

    private bool _collecting;
    private bool _partial;
    /// <summary>
    /// Number of monitor blocks to collect before a slot is decoded.
    /// </summary>
    private int _decodeBlocks;

    // Offline playback: when set, slot times come from the virtual file
    // position instead of the wall clock.
    private double? _virtualStart;

    /// <summary>
    /// Subtracted from the wall clock so sample stamps reflect when the audio was captured, not
    /// when it was processed.
    /// </summary>
    public double AudioLatencySeconds { get; set; } = 0.02;
    public bool Decoding => _pending > 0;

    public event Action<FtxSlotResult>? SlotDecoded;

    public FtxLiveEngine(FtxProtocol protocol, int inputSampleRate, Func<DateTime> utcNow)
    {
        _utcNow = utcNow;
        Configure(protocol, inputSampleRate);
    }

    public FtxProtocol Protocol { get { lock (_lock) return _protocol; } }
    public double SlotSeconds => Protocol == FtxProtocol.Ft4 ? 7.5 : 15.0;
    public FtxCallsignHashTable Callsigns => _decoder.Callsigns;

    /// <summary>
    /// Rebuilds the rate chain and both monitors and drops any slot in progress; the next sample
    /// starts a fresh slot.
    /// </summary>
    public void Configure(FtxProtocol protocol, int inputSampleRate)
    {
        lock (_lock)
        {
            _protocol = protocol;
            _inputRate = inputSampleRate;
            // Examples: 48000 gives factor 4 with a decimator; 12000 gives factor 1 and no
            // decimator; 44100 does not divide evenly, so the monitors run at 44100 directly.
            if (inputSampleRate % DecodeRate == 0)
            {
                _factor = inputSampleRate / DecodeRate;
                _monitorRate = DecodeRate;
                _decimator = _factor > 1 ? new Decimator(_factor, inputSampleRate) : null;
            }
            else
            {
                _factor = 1;
                _monitorRate = inputSampleRate;
                _decimator = null;
            }

            _monitors = new[] { NewMonitor(protocol), NewMonitor(protocol) };
            _current = 0;
            _block = new float[_monitors[0].BlockSize];
            _blockFill = 0;
            // Seconds of signal to gather per slot, converted to blocks via the monitor's symbol
            // period and capped at MaxBlocks.
            double total = protocol == FtxProtocol.Ft4 ? 6.3 : 14.0;
            _decodeBlocks = Math.Min(_monitors[0].MaxBlocks, (int)(total / _monitors[0].SymbolPeriod));
            _anchored = false;
            _slotIndex = long.MinValue;
            _collecting = false;
        }
    }

    private FtxMonitor NewMonitor(FtxProtocol protocol) =>
        new(protocol, _monitorRate, 200f, 3000f, 2, 2);

    /// <summary>
    /// Maps file position 0 to the start of the current wall-clock slot; for example, with now =
    /// 1000 s and 15 s slots, the virtual start is 990 s.
    /// </summary>
    public void UseFileClock()
    {
        lock (_lock)
        {
            double nowSec = (_utcNow() - Epoch).TotalSeconds;
            double slotSec = _protocol == FtxProtocol.Ft4 ? 7.5 : 15.0;
            // slot index relative to t=0: align audio position 0 to current slot start
            _virtualStart = Math.Floor(nowSec / slotSec) * slotSec;
            _anchored = false;
            _slotIndex = long.MinValue;
        }
    }

    public void UseRealClock()
    {
        lock (_lock)
        {
            _virtualStart = null;
            _anchored = false;
            _slotIndex = long.MinValue;
        }
    }

    /// <summary>
    /// Takes audio at the input rate, decimates it to the monitor rate, stamps each sample with
    /// its slot time (file position or wall clock, as Jt65LiveEngine does) and feeds the monitors.
    /// </summary>
    public void ProcessAudio(ReadOnlySpan<float> input)
    {
        // The decode task takes this lock too, in its finally block, so _pending and the busy
        // flags stay consistent.
        lock (_lock)
        {
            if (input.Length == 0) return;
            ReadOnlySpan<float> samples = input;
            if (_decimator is not null)
            {
                // The decimator's phase carries over between calls, so one output beyond
                // input.Length / _factor is possible; 4801 samples at factor 4 can give up to
                // 1201.
                var decimated = new float[input.Length / _factor + 1];
                samples = decimated.AsSpan(0, _decimator.Process(input, decimated));
            }
            int n = samples.Length;
            if (n == 0) return;
            if (_virtualStart is double vs)
            {
                // On the file clock the timeline is anchored once and then advances by sample count.
                if (!_anchored) { _t0 = vs; _count = 0; _anchored = true; }
            }
            else
            {
                // Wall-clock time of this block's first sample; re-anchored only on a drift over 0.1 s.
                double estT0 = (_utcNow() - Epoch).TotalSeconds - AudioLatencySeconds - (n - 1.0) / _monitorRate;
                // Compares the predicted time of this block's first sample with the fresh
                // estimate; jitter under 0.1 s keeps the sample-count timeline unbroken.
                if (!_anchored || Math.Abs(_t0 + _count / (double)_monitorRate - estT0) > 0.1)
                {
                    _t0 = estT0;
                    _count = 0;
                    _anchored = true;
                }
            }
            foreach (float x in samples) FeedSample(x, _t0 + _count++ / (double)_monitorRate);
        }
    }

    private void FeedSample(float sample, double t)
    {
        double slotSec = _protocol == FtxProtocol.Ft4 ? 7.5 : 15.0;
        // Example: t = 1003.2 with 15 s slots gives slot 66 and a position of 13.2 s into that
        // slot.
        long slot = (long)Math.Floor(t / slotSec);
        if (slot != _slotIndex)
        {
            StartSlot(slot, t - slot * slotSec);
        }
        if (!_collecting) return;

        _block[_blockFill++] = sample;
        if (_blockFill < _block.Length) return;
        _blockFill = 0;

        FtxMonitor mon = _monitors[_current];
        mon.Process(_block);
        // After the decode starts, _collecting stays false, so the rest of the slot's samples are
        // dropped until the next slot begins.
        if (mon.NumBlocks >= _decodeBlocks)
        {
            _collecting = false;
            StartDecode(mon, _slotIndex * slotSec, _partial);
        }
    }

    private void StartSlot(long slot, double positionInSlot)
    {
        _slotIndex = slot;
        // Flips between monitor 0 and monitor 1.
        _current = (_current + 1) % _monitors.Length;
        FtxMonitor mon = _monitors[_current];
        if (_monitorBusy[_current])
        {
            // Decode of this slot hasn't finished yet: replace its monitor
            // instance rather than wiping data the decoder is reading.
            mon = NewMonitor(_protocol);
            _monitors[_current] = mon;
            _monitorBusy[_current] = false;
        }
        mon.Reset();
        _blockFill = 0;

        _partial = positionInSlot > 0.3;

        // Joining mid-slot: skip ahead so the decode stays aligned.
        int skipSamples = (int)Math.Round(positionInSlot * _monitorRate);
        int skipBlocks = skipSamples / mon.BlockSize;
        _collecting = skipBlocks < _decodeBlocks - 10;
        if (!_collecting) return;

        var zero = new float[mon.BlockSize];
        // Zero blocks advance the monitor's block count so later blocks keep their true position
        // in the slot.
        for (int b = 0; b < skipBlocks; b++)
        {
            mon.Process(zero);
        }
        // The partial first block starts at the remainder offset, with its leading part cleared to
        // silence.
        _blockFill = skipSamples % mon.BlockSize;
        Array.Clear(_block);
    }

    private void StartDecode(FtxMonitor mon, double slotStartSeconds, bool partial)
    {
        int index = Array.IndexOf(_monitors, mon);
        // Marks the monitor busy so that StartSlot replaces it instead of resetting it while the
        // decoder reads it.
        if (index >= 0) _monitorBusy[index] = true;
        // Protocol and slot start are captured now, because the fields can change before the task
        // runs.
        var protocol = _protocol;
        var slotStart = Epoch.AddTicks((long)Math.Round(slotStartSeconds * TimeSpan.TicksPerSecond));
        _pending++;
        Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();
            List<FtxDecoded> messages;
            try
            {
                // The decoder and its callsign table are shared, so only one decode runs at a
                // time.
                lock (_decodeLock)
                {
                    messages = _decoder.Decode(mon);
                }
            }
            catch
            {
                // A failed decode is reported as an empty slot rather than an exception on the
                // pool thread.
                messages = new List<FtxDecoded>();
            }
            finally
            {
                lock (_lock)
                {
                    // Clears the flag only if this monitor still occupies its position; if
                    // StartSlot swapped in a new instance, the flag belongs to that one.
                    if (index >= 0 && index < _monitorBusy.Length && ReferenceEquals(_monitors[index], mon))
                        _monitorBusy[index] = false;
                    _pending--;
                }
            }
            // Raised on the pool thread outside both locks, so handlers may call back into the
            // engine.
            SlotDecoded?.Invoke(new FtxSlotResult(protocol, slotStart, messages,
                                                  sw.Elapsed.TotalMilliseconds, partial));
        });
    }

    /// <summary>
    /// A 64-tap Hamming-windowed sinc low-pass filter that outputs one filtered sample per _factor
    /// inputs.
    /// </summary>
    private sealed class Decimator
    {
        private readonly int _factor;
        private readonly float[] _taps;
        private readonly float[] _history;
        private int _pos;
        private int _phase;

        public Decimator(int factor, int inputRate)
        {
            _factor = factor;
            // Normalized cutoff in cycles per input sample, for example 0.09375 at 48000 Hz.
            double fc = 4500.0 / inputRate;   // 4.5 kHz cutoff ahead of the 12 kHz output
            _taps = new float[64];
            double sum = 0;
            for (int n = 0; n < 64; n++)
            {
                // Taps are centred at 31.5, which makes the filter symmetric across its 64 taps.
                double m = n - 31.5;
                double h = m == 0 ? 2 * fc : Math.Sin(2 * Math.PI * fc * m) / (Math.PI * m);
                double w = 0.54 - 0.46 * Math.Cos(2 * Math.PI * n / 63);
                _taps[n] = (float)(h * w);
                sum += _taps[n];
            }
            // Scales the taps to sum to 1, giving unity gain at DC.
            for (int n = 0; n < 64; n++) _taps[n] = (float)(_taps[n] / sum);
            _history = new float[64];
        }

        public int Process(ReadOnlySpan<float> input, Span<float> output)
        {
            int count = 0;
            int n = _taps.Length;

            foreach (float x in input)
            {
                _history[_pos] = x;
                _pos = (_pos + 1) % n;
                // _phase persists across calls, so output spacing stays exact across buffer
                // boundaries.
                if (++_phase >= _factor)
                {
                    _phase = 0;
                    float acc = 0;
                    // After each write, _pos points at the oldest sample, so this loop walks the
                    // history from oldest to newest.
                    int idx = _pos;
                    for (int i = 0; i < n; i++)
                    {
                        acc += _taps[i] * _history[idx];
                        if (++idx == n) idx = 0;
                    }
                    output[count++] = acc;
                }
            }

            return count;
        }
    }
}
