/*
 * Turns incoming audio into MSK144 decodes, one slot period at a time. ProcessAudio resamples the
 * input to 12 kHz and anchors a timeline: for file playback it starts at the period boundary
 * stored by UseFileClock, and otherwise at the wall clock. It then places each sample in its
 * slot's buffer by time. When a slot's buffer is full, StartDecode copies it and decodes on the
 * thread pool, then raises SlotDecoded. Engine state is guarded by _lock, and the decoder by a
 * lock on itself.
 */
using RttyStation.Core.Ftx;
using RttyStation.Core.Wspr;

namespace RttyStation.Core.Msk144;

/// <summary> The MSK144 <see cref="IFtxLiveEngine"/> engine. Accepts audio of any sample rate, resamples
/// it to 12kHz, buffers it into the active slot and decodes with <see cref="Msk144Decoder"/>.
/// </summary>
public sealed class Msk144LiveEngine : IFtxLiveEngine
{
    private const int Rate = 12000;
    private readonly int Period;
    private readonly Func<DateTime> _utcNow;
    private readonly WsprLiveEngine.Resampler _resampler;
    private readonly Msk144Decoder _decoder;
    private readonly float[] _buffer;

    private bool _collecting;
    private bool _anchored;
    private double _t0;
    private long _count;
    private long _slot = long.MinValue;

    // file-clock state.
    private double? _virtualStart;
    private string _ctxMy = "", _ctxHis = "", _ctxGrid = "";
    private double? _rx;
    private readonly object _lock = new();
    private int _pending;

    public double AudioLatencySeconds { get; set; } = 0.02;
    private static readonly DateTime Epoch = DateTime.UnixEpoch;

    public Msk144LiveEngine(int period, int inputSampleRate, Func<DateTime> utcNow)
    {
        _utcNow = utcNow;
        Period = period;
        _resampler = new WsprLiveEngine.Resampler(inputSampleRate, Rate);
        _decoder = new Msk144Decoder();
        // The buffer holds the period minus 0.15 s of 12 kHz samples, so a 15 s period gives about
        // 178200 samples.
        _buffer = new float[(int)((period - 0.15) * Rate)];
    }

    public event Action<FtxSlotResult>? SlotDecoded;
    public FtxProtocol Protocol => FtxProtocol.Msk144;
    public FtxCallsignHashTable Callsigns => _decoder.Callsigns;
    public bool Decoding => _pending > 0;

    public void SetContext(double rxFrequency, string myCall, string hisCall, string hisGrid)
    {
        lock (_lock) { _rx = rxFrequency; _ctxMy = myCall; _ctxHis = hisCall; _ctxGrid = hisGrid; }
    }

    public void UseFileClock()
    {
        lock (_lock)
        {
            double now = (_utcNow() - Epoch).TotalSeconds;
            // This aligns the virtual timeline to a period boundary. For example, 1000007 s with a
            // 15 s period floors to 66667 periods, which is 1000005 s.
            _virtualStart = Math.Floor(now / Period) * Period;
            _anchored = false;
            _slot = long.MinValue;
        }
    }

    public void UseRealClock()
    {
        lock (_lock) { _virtualStart = null; _anchored = false; _slot = long.MinValue; }
    }

    public void ProcessAudio(ReadOnlySpan<float> input)
    {
        lock (_lock)
        {
            if (input.Length == 0) return;
            var resampled = _resampler.Process(input);
            int m = resampled.Count;
            if (m == 0) return;

            if (_virtualStart is double v) { if (!_anchored) { _t0 = v; _count = 0; _anchored = true; } }
            else
            {
                // This estimates the time of the batch's first resampled sample, so that its last
                // sample falls at the current time minus the latency.
                double wall = (_utcNow() - Epoch).TotalSeconds - AudioLatencySeconds - (m - 1.0) / Rate;
                // The timeline is re-anchored when the sample-counted time drifts more than 0.1 s
                // from the wall clock, for example after a gap in the input.
                if (!_anchored || Math.Abs((_t0 + _count / (double)Rate) - wall) > 0.1)
                { _t0 = wall; _count = 0; _anchored = true; }
            }

            for (int j = 0; j < m; j++)
            {
                double t = _t0 + _count / (double)Rate; _count++;
                long slot = (long)Math.Floor(t / Period);
                if (slot != _slot)
                {
                    _slot = slot;
                    // Collection starts only if the first sample seen in a slot is within its
                    // first second. A slot joined later than that is skipped until the next slot
                    // begins.
                    _collecting = (t - slot * (double)Period) < 1.0;
                    if (_collecting) Array.Clear(_buffer);
                }
                if (!_collecting) continue;
                int idx = (int)Math.Round((t - slot * (double)Period) * Rate);
                if (idx < 0) continue;
                // The first sample past the buffer's end starts the decode. Clearing _collecting
                // makes this happen only once per slot.
                if (idx >= _buffer.Length) { _collecting = false; StartDecode(slot); continue; }
                _buffer[idx] = resampled[j];
            }
        }
    }

    private void StartDecode(long slot)
    {
        // The buffer and context are copied here because the next slot clears and overwrites
        // _buffer while the decode runs.
        var audio = (float[])_buffer.Clone();
        var start = Epoch.AddSeconds(slot * Period);
        var rx = _rx;
        var my = _ctxMy; var his = _ctxHis; var grid = _ctxGrid;
        // This runs under _lock, since ProcessAudio holds it, and the matching decrement in
        // finally takes the same lock.
        _pending++;
        _ = Task.Run(() =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var list = new List<FtxDecoded>();
            try
            {
                lock (_decoder)
                {
                    foreach (var d in _decoder.Decode(audio))
                        list.Add(new FtxDecoded(d.Text, d.Snr, d.Time, d.FrequencyHz, d.Frames, d.Message));
                }
            }
            catch { }
            finally { lock (_lock) _pending--; }
            // Raised on a thread-pool thread even if decoding threw, with whatever results were
            // gathered; Decoding is already false by then unless another decode is pending.
            SlotDecoded?.Invoke(new FtxSlotResult(FtxProtocol.Msk144, start, list, sw.Elapsed.TotalMilliseconds, false));
        });
    }
}
