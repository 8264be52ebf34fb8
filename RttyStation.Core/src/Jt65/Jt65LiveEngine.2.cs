/*
 * ProcessAudio does all its work under one lock. It resamples each chunk, gives every resampled
 * sample an absolute time (anchor _t0 plus a running sample count), and stores it in the slot
 * buffer at its offset from the slot start. When an offset runs past the buffer end, StartDecode
 * copies the buffer and the QSO context from SetContext and decodes that copy on a background
 * task, which locks the decoder itself. UseFileClock and UseRealClock clear the anchor and the
 * current slot, so the next chunk re-anchors and starts a fresh slot.
 */
using RttyStation.Core.Ftx;
using RttyStation.Core.Wspr;

namespace RttyStation.Core.Jt65;

/// <summary>
/// JT65 live engine. Incoming audio is resampled to 11025 Hz and collected into 60 s slots. A slot is only
/// collected when its first sample falls within 1.5 s of the slot start. Once the slot buffer is full, the audio
/// is decoded on a background task and the result is raised through <see cref="SlotDecoded"/>. Slot timestamps
/// come from absolute 60 s epoch boundaries; <see cref="UseFileClock"/> switches to virtual time from the first
/// sample (WAV playback).
/// </summary>
public sealed class Jt65LiveEngine : IFtxLiveEngine
{
    private const int Rate = 11025;
    private const int Period = 60;

    public event Action<FtxSlotResult>? SlotDecoded;

    public FtxProtocol Protocol => FtxProtocol.Jt65;
    public int Submode { get; }
    public FtxCallsignHashTable Callsigns => _decoder.Callsigns;
    public bool Decoding { get; private set; }

    /// <summary>Audio-card → sample timestamp delay (s). Realtime only.</summary>
    public double AudioLatencySeconds { get; set; } = 0.020;

    private static readonly DateTime Epoch = DateTime.UnixEpoch;

    private readonly Func<DateTime> _utcNow;
    private readonly WsprLiveEngine.Resampler _resampler;
    private readonly Jt65Decoder _decoder;
    private readonly float[] _buffer;
    private readonly object _lock = new();

    private bool _collecting;
    /// <summary>
    /// long.MinValue makes the first sample's slot differ, so the slot setup runs for it.
    /// </summary>
    private long _slot = long.MinValue;
    private bool _anchored;
    private double _t0;
    /// <summary>
    /// Number of samples placed since the anchor; a sample's time is _t0 + _count / Rate.
    /// </summary>
    private long _count;
    private double? _virtualStart;

    // QSO context handed to the decoder when a slot is decoded
    private string? _ctxMy, _ctxHis, _ctxGrid;
    private double? _rx;

    public Jt65LiveEngine(int submode, int inputSampleRate, Func<DateTime> utcNow)
    {
        _utcNow = utcNow;
        Submode = submode;
        _resampler = new WsprLiveEngine.Resampler(inputSampleRate, Rate);
        _decoder = new Jt65Decoder(submode);
        // Holds Jt65Mode.Duration plus 3 seconds of samples at 11025 Hz; the decode starts when a
        // sample's offset from the slot start reaches this length.
        _buffer = new float[(int)((1 + Jt65Mode.Duration + 2) * Rate)];
    }

    public void SetContext(double rxFrequency, string? myCall, string? hisCall, string? hisGrid)
    {
        lock (_lock)
        {
            _rx = rxFrequency;
            (_ctxMy, _ctxHis, _ctxGrid) = (myCall, hisCall, hisGrid);
        }
    }

    public void UseFileClock()
    {
        lock (_lock)
        {
            double now = (_utcNow() - Epoch).TotalSeconds;
            // Rounds down to the 60 s boundary, so file audio starts exactly at a slot start; for
            // example, a clock of 125 s gives 120 s.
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
            var rs = _resampler.Process(input);
            int n = rs.Count;
            if (n == 0) return;

            double t0;
            if (_virtualStart is double vs)
            {
                t0 = vs;
                // In file mode, time is anchored once and then advances only by sample count,
                // whatever the wall clock does.
                if (!_anchored) { _t0 = t0; _count = 0; _anchored = true; }
            }
            else
            {
                // Estimated time of this chunk's first sample: the clock, minus latency, minus the
                // span of the n-1 later samples; for example, n = 1103 puts it about 0.1 s before
                // the last one.
                double last = (_utcNow() - Epoch).TotalSeconds - AudioLatencySeconds - (n - 1) / (double)Rate;
                double sampleT = _t0 + _count / (double)Rate;
                // Re-anchors only when the running timestamp drifts more than 0.1 s from the clock
                // estimate, so small callback jitter does not move samples within the buffer.
                if (!_anchored || Math.Abs(sampleT - last) > 0.1) { _t0 = last; _count = 0; _anchored = true; }
            }

            for (int i = 0; i < n; i++)
            {
                double t = _t0 + _count / (double)Rate;
                _count++;
                long slot = (long)Math.Floor(t / Period);
                if (slot != _slot)
                {
                    _slot = slot;
                    // A slot is collected only if it is entered within 1.5 s of its start; a slot
                    // joined later is skipped until the next boundary.
                    _collecting = (t - slot * Period) < 1.5;
                    if (_collecting) Array.Clear(_buffer);
                }
                if (!_collecting) continue;
                // Offset in samples from the slot start; for example, t = slot start + 2 s gives
                // 22050.
                int idx = (int)Math.Round((t - slot * Period) * Rate);
                if (idx < 0) continue;
                // Clearing _collecting makes the decode fire once per slot; the slot's remaining
                // samples are ignored until the slot number changes.
                if (idx >= _buffer.Length) { _collecting = false; StartDecode(slot); continue; }
                _buffer[idx] = rs[i];
            }
        }
    }

    private void StartDecode(long slot)
    {
        // The clone and the copied context fields let the next slot overwrite _buffer while this
        // copy is decoded.
        var audio = (float[])_buffer.Clone();
        var start = Epoch.AddSeconds(slot * Period);
        double? rx = _rx;
        string? my = _ctxMy, his = _ctxHis, grid = _ctxGrid;
        Decoding = true;
        _ = Task.Run(() =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var list = new List<FtxDecoded>();
            try
            {
                // RxFrequency and the QSO context are set on the shared decoder before Decode, so
                // the lock keeps overlapping decodes from mixing their settings.
                lock (_decoder)
                {
                    _decoder.RxFrequency = rx;
                    _decoder.SetQsoContext(my, his, grid);
                    foreach (var d in _decoder.Decode(audio))
                    {
                        // A decode whose text does not re-encode still gets reported, with an
                        // empty FtxMessage.
                        FtxMessage msg = FtxMessage.Encode(d.Text, null, out var m) == FtxMessage.PackStatus.OK ? m : new FtxMessage();
                        list.Add(new FtxDecoded(d.Text, d.Snr, d.Dt, d.FrequencyHz, d.FromExpected ? 1 : 0, msg));
                    }
                }
            }
            catch { }
            finally { Decoding = false; }
            // Runs on the background task after the try block, so the event fires even if decoding
            // throws, carrying whatever decodes were collected before the throw.
            SlotDecoded?.Invoke(new FtxSlotResult(FtxProtocol.Jt65, start, list, sw.Elapsed.TotalMilliseconds, false));
        });
    }
}
