/*
 * Passes each audio block to an RTTY demodulator and a spectrum analyzer, and publishes decoded
 * characters and spectrum rows through size-capped concurrent queues that another thread can
 * drain. Settings changes are stored under a lock and applied at the start of the next
 * ProcessAudio call, which builds a fresh demodulator, so the instance is replaced only there.
 * While the TX monitor flag is set, ProcessAudio only measures the input peak and ProcessTxMonitor
 * feeds the spectrum instead, with its own lock guarding the shared analyzer.
 */
using System.Collections.Concurrent;
using RttyStation.Core.Dsp;

namespace RttyStation.Core.Engine;

public sealed class ReceiverEngine {
    private readonly object _lock = new();
    private readonly object _spectrumLock = new();
    private RttySettings? _pending;
    private RttyStation.Core.Dsp.RttyDemodulator _demod;
    private readonly RttyStation.Core.Dsp.SpectrumAnalyzer _spectrum;
    private volatile bool _txMonitor;
    public ConcurrentQueue<char> ReceivedChars { get; } = new();
    public ConcurrentQueue<SpectrumRow> SpectrumRows { get; } = new();
    public ReceiverEngine(int sampleRate, RttySettings settings) {
        SampleRate = sampleRate;
        _demod = CreateDemodulator(settings);
        _spectrum = new RttyStation.Core.Dsp.SpectrumAnalyzer(sampleRate, 5000.0, 8192, 25);
        // Keeps at most 200 rows, dropping the oldest when the reader falls behind; each row
        // records whether the TX monitor was active when it was produced.
        _spectrum.RowReady += row => { SpectrumRows.Enqueue(new SpectrumRow(row, _txMonitor)); while (SpectrumRows.Count > 200) SpectrumRows.TryDequeue(out _); };
    }

    public int SampleRate { get; }
    public double SpectrumMaxFrequency => _spectrum.MaxFrequency;
    public int SpectrumBins => _spectrum.Bins;
    public double SpectrumBinHz => _spectrum.BinHz;
    public bool TxMonitorActive { get => _txMonitor; set => _txMonitor = value; }
    public RttySettings Settings => _demod.Settings;
    public double SnrDb => _demod.SnrDb;
    public bool Squelched => _demod.Squelched;
    public double AfcOffsetHz => _demod.AfcOffsetHz;
    public double CurrentMarkHz => _demod.CurrentMarkHz;
    public double SamplingCorrectionPercent => _demod.SamplingCorrectionPercent;
    public long FramingErrors => _demod.FramingErrors;
    public long CharactersDecoded => _demod.CharactersDecoded;
    public float InputPeak { get; private set; }

    /// <summary>
    /// Only the last call before the next ProcessAudio takes effect, because a newer value
    /// overwrites any still pending.
    /// </summary>
    public void UpdateSettings(RttySettings settings) { lock (_lock) _pending = settings.Clone(); }

    public void ProcessAudio(ReadOnlySpan<float> samples) {
        RttySettings? settings;
        lock (_lock) { settings = _pending; _pending = null; }
        // After the swap, every demodulator-backed property, such as FramingErrors or SnrDb, reads
        // from the new instance.
        if (settings is not null) _demod = CreateDemodulator(settings);
        float peak = 0f;
        foreach (float sample in samples) peak = Math.Max(peak, Math.Abs(sample));
        InputPeak = peak;
        // InputPeak is set before this check, so the input level is still reported during
        // transmit.
        if (_txMonitor) return;
        _demod.Process(samples);
        lock (_spectrumLock) _spectrum.Process(samples);
    }

    // Spectrum work is shared with normal receive and done by the TX write path which must not touch
    // the RTTY demodulator or the bounded receive-character queue.
    public void ProcessTxMonitor(ReadOnlySpan<float> samples) {
        if (!_txMonitor) return;
        lock (_spectrumLock) _spectrum.Process(samples);
    }

    public int CopyScope(Span<ScopePoint> destination) => _demod.Scope.CopyLatest(destination);

    private RttyStation.Core.Dsp.RttyDemodulator CreateDemodulator(RttySettings settings) {
        var demodulator = new RttyStation.Core.Dsp.RttyDemodulator(settings, SampleRate);
        // Caps the character queue at 5000 entries by discarding the oldest.
        demodulator.CharacterReceived += c => { ReceivedChars.Enqueue(c); while (ReceivedChars.Count > 5000) ReceivedChars.TryDequeue(out _); };
        return demodulator;
    }
}
