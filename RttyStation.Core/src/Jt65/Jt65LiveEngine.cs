/*
 * Resamples incoming audio to 11025 Hz and timestamps each sample on a 60 s grid. A slot is
 * recorded into a fixed buffer only if its first 1.5 s are seen, and a full buffer is copied,
 * decoded on a thread-pool task and reported through SlotDecoded. Timestamps come from the
 * injected clock minus latency, or, after UseFileClock, from a start that advances only by sample
 * count. _lock guards capture state, and the decoder lock serializes decodes.
 */
using RttyStation.Core.Ftx;
using RttyStation.Core.Wspr;

namespace RttyStation.Core.Jt65;

/// <summary>Continuous JT65 decoding on a fixed 60 s grid at 11025 Hz. A slot is
/// captured only when its start is seen, then decoded in the background.</summary>
public sealed class Jt65LiveEngine : IFtxLiveEngine
{
    const int Rate = 11025, Period = 60;
    static readonly DateTime Epoch = DateTime.UnixEpoch;

    public FtxProtocol Protocol => FtxProtocol.Jt65;
    public int Submode { get; }
    public FtxCallsignHashTable Callsigns => _decoder.Callsigns;
    /// <summary>
    /// _pending rises in StartDecode, which runs under _lock from ProcessAudio, and falls in the
    /// task's finally block.
    /// </summary>
    public bool Decoding => _pending > 0;

    public double AudioLatencySeconds { get; set; } = 0.02;
    public event Action<FtxSlotResult>? SlotDecoded;

    readonly Func<DateTime> _utcNow;
    readonly WsprLiveEngine.Resampler _resampler;
    readonly Jt65Decoder _decoder;
    readonly object _lock = new();
    int _pending;
    readonly float[] _buffer;
    long _slot = long.MinValue;
    bool _collecting;
    bool _anchored;
    double _t0;
    long _count;
    double? _virtualStart;

    string? _ctxMy, _ctxHis, _ctxGrid;
    double? _rx;

    public Jt65LiveEngine(int submode, int inputSampleRate, Func<DateTime> utcNow)
    {
        _utcNow = utcNow;
        Submode = submode;
        _resampler = new WsprLiveEngine.Resampler(inputSampleRate, Rate);
        _decoder = new Jt65Decoder(submode);
        _buffer = new float[(int)((1 + Jt65Mode.Duration + 2) * Rate)];
    }

    public void SetContext(double rxFrequency, string? myCall, string? hisCall, string? hisGrid)
    {
        lock (_lock) { _rx = rxFrequency; _ctxMy = myCall; _ctxHis = hisCall; _ctxGrid = hisGrid; }
    }

    public void UseFileClock()
    {
        lock (_lock)
        {
            double now = (_utcNow() - Epoch).TotalSeconds;
            // Rounds down to a period boundary, e.g. now = 125 s gives 120 s, so file audio starts
            // exactly at a slot start.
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
            List<float> rs = _resampler.Process(input);
            int n = rs.Count;
            if (n == 0) return;

            if (_virtualStart is double vs)
            {
                if (!_anchored) { _t0 = vs; _count = 0; _anchored = true; }
            }
            else
            {
                // Time of this block's first sample: now, less latency, less the span of the other
                // n − 1 samples; for n = 1103 that is 1102 / 11025 ≈ 0.1 s.
                double estT0 = (_utcNow() - Epoch).TotalSeconds - AudioLatencySeconds - (n - 1.0) / Rate;
                double lineT0 = _t0 + _count / (double)Rate;
                // Sample counting continues from the old anchor unless it has drifted over 100 ms
                // from the estimate, so small clock jitter does not shift sample positions.
                if (!_anchored || Math.Abs(lineT0 - estT0) > 0.1)
                {
                    _t0 = estT0;
                    _count = 0;
                    _anchored = true;
                }
            }

            for (int i = 0; i < n; i++)
            {
                double t = _t0 + _count / (double)Rate;
                _count++;
                long slot = (long)Math.Floor(t / Period);
                if (slot != _slot)
                {
                    _slot = slot;
                    // A slot joined more than 1.5 s late is skipped; clearing first leaves
                    // positions before the first written sample as zeros.
                    _collecting = t - slot * Period < 1.5;
                    if (_collecting) Array.Clear(_buffer);
                }

                if (_collecting)
                {
                    int index = (int)Math.Round((t - slot * Period) * Rate);
                    if (index < 0) continue;
                    // Past the buffer end the slot is decoded once; its later samples are dropped
                    // until the slot changes.
                    if (index >= _buffer.Length)
                    {
                        _collecting = false;
                        StartDecode(slot);
                    }
                    else _buffer[index] = rs[i];
                }
            }
        }
    }

    void StartDecode(long slot)
    {
        // The clone lets the next slot reuse _buffer; context is copied while the caller still
        // holds _lock.
        var audio = (float[])_buffer.Clone();
        DateTime start = Epoch.AddSeconds(slot * Period);
        double? rx = _rx;
        string? my = _ctxMy, his = _ctxHis, grid = _ctxGrid;
        _pending++;
        Task.Run(() =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var decodeds = new List<FtxDecoded>();
            try
            {
                lock (_decoder)
                {
                    _decoder.RxFrequency = rx;
                    _decoder.SetQsoContext(my, his, grid);
                    foreach (Jt65Decoded d in _decoder.Decode(audio))
                    {
                        // Any non-default result from Encode counts as failure, and the decode is
                        // kept with an empty message.
                        if (FtxMessage.Encode(d.Text, null, out FtxMessage message) != default)
                            message = new FtxMessage();
                        decodeds.Add(new FtxDecoded(d.Text, d.Snr, d.Dt, d.FrequencyHz,
                                                    d.FromExpected ? 1 : 0, message));
                    }
                }
            }
            catch { /* keep whatever decoded before the failure */ }
            finally { lock (_lock) _pending--; }
            // Raised on the task thread outside both locks, even after an exception, with whatever
            // decoded before it.
            SlotDecoded?.Invoke(new FtxSlotResult(FtxProtocol.Jt65, start, decodeds,
                                                  sw.Elapsed.TotalMilliseconds, false));
        });
    }
}
