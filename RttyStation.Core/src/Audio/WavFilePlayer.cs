/*
 * Feeds a decoded WAV to listeners in blocks of about 40 ms on a background task, paced against a
 * stopwatch so delivery follows real time divided by the speed factor. Start cancels any earlier
 * run; Stop and Dispose cancel the current one, and Finished is raised only by a run that is still
 * current when it ends.
 */
using System.Diagnostics;

namespace RttyStation.Core.Audio;

/// <summary>Riproduce un WAV come se fosse audio di ricezione in tempo reale.</summary>
public sealed class WavFilePlayer : IDisposable
{
    private CancellationTokenSource? _cts;

    public bool IsPlaying => _cts != null;

    /// <summary>Campioni mono, consegnati al ritmo della velocità di riproduzione scelta.</summary>
    public event Action<float[]>? SamplesAvailable;
    public event Action? Finished;

    public void Start(WavFile.WavData wav, bool loop = false, double speed = 1.0)
    {
        Stop();
        var cts = new CancellationTokenSource();
        _cts = cts;
        // SampleRate / 25 is 40 ms, e.g. 1920 samples at 48 kHz; the 256 floor keeps blocks usable
        // at low rates.
        int block = Math.Max(256, wav.SampleRate / 25);          // 40 ms

        _ = Task.Run(async () =>
        {
            try
            {
                do
                {
                    var clock = Stopwatch.StartNew();
                    int pos = 0;
                    while (pos < wav.Samples.Length && !cts.IsCancellationRequested)
                    {
                        int n = Math.Min(block, wav.Samples.Length - pos);
                        // Each block is a new array, so a listener may keep it after the call.
                        SamplesAvailable?.Invoke(wav.Samples.AsSpan(pos, n).ToArray());

                        // Pacing: aspetta che il "tempo reale" raggiunga i campioni già passati
                        double due = (pos + n) / (double)wav.SampleRate / speed - clock.Elapsed.TotalSeconds;
                        // due is the stream time at the end of this block minus elapsed wall time;
                        // e.g. 48 kHz at speed 2 after 1920 samples gives 0.02 s minus elapsed,
                        // and a late block is sent without waiting.
                        if (due > 0) await Task.Delay(TimeSpan.FromSeconds(due), cts.Token);
                        pos += block;
                    }
                } while (loop && wav.Samples.Length > 0 && !cts.IsCancellationRequested);
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Comparing with _cts keeps a stopped or replaced run from clearing its
                // successor's source or raising Finished.
                if (_cts == cts) { _cts = null; Finished?.Invoke(); }
            }
        });
    }

    public void Stop()
    {
        var cts = _cts;
        _cts = null;
        cts?.Cancel();
    }

    public void Dispose() => Stop();
}
