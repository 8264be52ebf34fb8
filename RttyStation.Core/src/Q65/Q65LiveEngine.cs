using RttyStation.Core.Ftx;
using RttyStation.Core.Wspr;

namespace RttyStation.Core.Q65;

/// <summary>Continuous Q65 decoding on a fixed grid of T/R periods at 12000 Hz. A period is
/// captured only when its start is seen, then decoded in the background by
/// <see cref="Q65Decoder"/>.</summary>
public sealed class Q65LiveEngine : IFtxLiveEngine
{
    const int Rate = Q65Mode.SampleRate;
    static readonly DateTime Epoch = DateTime.UnixEpoch;

    public FtxProtocol Protocol => FtxProtocol.Q65;
    public FtxCallsignHashTable Callsigns => _decoder.Callsigns;
    public bool Decoding => _pending > 0;
    /// <summary>Delay from the sound card to the sample timestamps (s), real clock only.</summary>
    const double AudioLatencySeconds = 0.02;
    public event Action<FtxSlotResult>? SlotDecoded;

    readonly int _period;
    readonly Func<DateTime> _utcNow;
    readonly WsprLiveEngine.Resampler _resampler;
    readonly Q65Decoder _decoder;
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

    public Q65LiveEngine(int period, int submode, int inputSampleRate, Func<DateTime> utcNow)
    {
        _utcNow = utcNow;
        _period = period;
        _resampler = new WsprLiveEngine.Resampler(inputSampleRate, Rate);
        _decoder = new Q65Decoder(period, submode);
        // Covers the nominal start, the transmission and the decoder's late-start search
        // (2.5 s at most), but ends half a second before the next period.
        double seconds = Math.Min(period - 0.5, Q65Mode.StartOffset(period) + Q65Mode.Duration(period) + 2.5);
        _buffer = new float[(int)(seconds * Rate)];
    }

    public void SetContext(double rxFrequency, string? myCall, string? hisCall, string? hisGrid)
    {
        lock (_lock) { _rx = rxFrequency; _ctxMy = myCall; _ctxHis = hisCall; _ctxGrid = hisGrid; }
    }

    public void UseFileClock()
    {
        lock (_lock)
        {
            // File audio starts on the boundary of the current period.
            double now = (_utcNow() - Epoch).TotalSeconds;
            _virtualStart = Math.Floor(now / _period) * _period;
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
                // The file clock is anchored once and then advances by sample count only.
                if (!_anchored) { _t0 = vs; _count = 0; _anchored = true; }
            }
            else
            {
                // Wall-clock time of the block's first sample; re-anchors only on drift over 0.1 s.
                double estT0 = (_utcNow() - Epoch).TotalSeconds - AudioLatencySeconds - (n - 1.0) / Rate;
                if (!_anchored || Math.Abs(_t0 + _count / (double)Rate - estT0) > 0.1)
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
                long slot = (long)Math.Floor(t / _period);
                if (slot != _slot)
                {
                    _slot = slot;
                    // A period joined later than its nominal start offset is skipped.
                    _collecting = t - slot * _period < Q65Mode.StartOffset(_period);
                    if (_collecting) Array.Clear(_buffer);
                }
                if (!_collecting) continue;
                int index = (int)Math.Round((t - slot * _period) * Rate);
                if (index < 0) continue;
                if (index >= _buffer.Length) { _collecting = false; StartDecode(slot); }
                else _buffer[index] = rs[i];
            }
        }
    }

    void StartDecode(long slot)
    {
        // A copy, so the next period can reuse the buffer while this one decodes.
        var audio = (float[])_buffer.Clone();
        DateTime start = Epoch.AddSeconds(slot * _period);
        double? rx = _rx;
        string? my = _ctxMy, his = _ctxHis, grid = _ctxGrid;
        _pending++;
        Task.Run(() =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var decodeds = new List<FtxDecoded>();
            try
            {
                // One decode at a time on the shared decoder and its callsign table.
                lock (_decoder)
                {
                    _decoder.RxFrequency = rx;
                    _decoder.SetQsoContext(my, his, grid);
                    foreach (Q65Decoded d in _decoder.Decode(audio))
                        decodeds.Add(new FtxDecoded(d.Text, d.Snr, d.Dt, d.FrequencyHz,
                                                    d.FromExpected ? 1 : 0, d.Message));
                }
            }
            catch { /* keep whatever decoded before the failure */ }
            finally { lock (_lock) _pending--; }
            SlotDecoded?.Invoke(new FtxSlotResult(FtxProtocol.Q65, start, decodeds,
                                                  sw.Elapsed.TotalMilliseconds, false));
        });
    }
}
