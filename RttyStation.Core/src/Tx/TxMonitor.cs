/*
 * Turns the keying elements it is given into an audible FSK tone with light noise, for local
 * listening and the scope display. AddElement only queues an element. A single background task
 * reads the channel in order, builds the samples, passes each buffer to the optional sink and
 * feeds mark and space filters whose outputs go to Scope. Dispose completes the channel, and the
 * task ends once the queued elements are done.
 */
using RttyStation.Core.Dsp;
using System.Threading.Channels;

namespace RttyStation.Core.Tx;

/// <summary>Genera il suono del tuo trasmettitore, con un po' di rumore, e alimenta
/// anche la visualizzazione. È un ascolto, non RF.</summary>
public sealed class TxMonitor : IDisposable
{
    const float Amplitude = 0.30f;
    const float NoiseLevel = 0.03f;

    private readonly Action<float[]>? _sink;
    private readonly int _sampleRate;
    private readonly double _samplesPerBit;
    private readonly double _markHz, _spaceHz;
    private readonly ToneFilter _markFilter, _spaceFilter;
    /// <summary>
    /// A fixed seed gives the same noise sequence on every run.
    /// </summary>
    private readonly Random _random = new(12345);
    private readonly Channel<(bool mark, double bits)> _queue =
        Channel.CreateUnbounded<(bool, double)>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Task _worker;
    private double _phase, _fraction;

    public ScopeBuffer Scope { get; } = new(8192);

    public TxMonitor(RttySettings settings, int sampleRate, Action<float[]>? sink)
    {
        _sink = sink;
        _sampleRate = sampleRate;
        // For example, 8000 Hz at 45.45 baud gives about 176.02 samples per bit.
        _samplesPerBit = sampleRate / settings.BaudRate;
        // Reverse swaps the two tones, and the filters follow the swapped frequencies.
        _markHz = settings.Reverse ? settings.SpaceFrequency : settings.MarkFrequency;
        _spaceHz = settings.Reverse ? settings.MarkFrequency : settings.SpaceFrequency;
        _markFilter = new ToneFilter(_markHz, sampleRate, 1.0 / settings.BaudRate);
        _spaceFilter = new ToneFilter(_spaceHz, sampleRate, 1.0 / settings.BaudRate);

        // generazione delle forme d'onda in un thread a parte
        _worker = Task.Run(async () =>
        {
            await foreach (var (mark, bits) in _queue.Reader.ReadAllAsync())
            {
                try { Generate(mark, bits); }
                catch { /* mai propagare eccezioni */ }
            }
        });
    }

    public void AddElement(bool mark, double bits)
        => _queue.Writer.TryWrite((mark, bits));

    public int SampleRate => _sampleRate;

    public void Dispose() => _queue.Writer.TryComplete();

    private void Generate(bool mark, double bits)
    {
        // The fractional sample left over is carried into the next element so timing does not
        // drift. At 176.02 samples per bit, a 1-bit element gives 176 samples and carries 0.02.
        double total = bits * _samplesPerBit + _fraction;
        int count = (int)total;
        _fraction = total - count;
        if (count <= 0) return;

        double freq = mark ? _markHz : _spaceHz;
        double step = 2 * Math.PI * freq / _sampleRate;
        var buf = new float[count];
        for (int i = 0; i < count; i++)
        {
            // The sum of three uniform values minus 1.5 is a rough bell curve in ±1.5, which
            // becomes ±0.045 after scaling.
            float noise = (float)(_random.NextDouble() + _random.NextDouble() + _random.NextDouble() - 1.5) * NoiseLevel;
            buf[i] = Amplitude * (float)Math.Sin(_phase) + noise;

            // alimenta anche la visualizzazione scope dello stesso tono (forme d'onda Mark e Space)
            _markFilter.Process(buf[i]); _spaceFilter.Process(buf[i]);
            Scope.Add(new ScopePoint((float)_markFilter.BandPass, (float)_spaceFilter.BandPass));

            // The phase carries across elements, so the tone changes with no phase jump.
            _phase += step;
            if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;
        }
        _sink?.Invoke(buf);
    }
}
