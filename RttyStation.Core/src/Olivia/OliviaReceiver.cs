using System.Collections.Concurrent;

namespace RttyStation.Core.Olivia;

/// <summary>
/// Olivia/Contestia receiver.
///
/// The signal is analysed every half symbol over a two symbol raised-cosine window,
/// on a frequency grid a quarter of a tone spacing fine. At every hop the block that
/// would end there is turned into per bit log-likelihood ratios at each grid offset
/// and handed to the soft Walsh-Hadamard decoder; the best candidate that no
/// neighbour beats is emitted.
/// </summary>
public sealed class OliviaReceiver
{
    /// <summary>Grid steps per tone spacing; the search tries offsets of up to one spacing either way.</summary>
    private const int OffsetSteps = 4;

    private readonly int _sampleRate;
    private readonly OliviaMode _mode;
    private readonly double _hop;
    private readonly int _window;

    private readonly double[] _cos, _sin;        // [grid][window position]
    private readonly int _gridCount;
    private readonly float[] _ring;
    private int _ringPos;
    private long _samples;

    private double _nextHopAt;
    private long _hopIndex;
    private readonly List<double[]> _energies = new();   // per hop: energy on each grid bin
    private long _energiesStart;
    private readonly List<Candidate> _candidates = new();
    /// <summary>How many candidates at the front of the list have already been judged.</summary>
    private int _judgedCount;
    private bool _afterCr;
    /// <summary>
    /// Far enough below any hop that the first candidate passes the spacing test without the
    /// subtraction overflowing.
    /// </summary>
    private long _lastEmittedHop = long.MinValue / 2;

    public OliviaReceiver(int sampleRate, OliviaMode mode, double centerHz)
    {
        _sampleRate = sampleRate;
        _mode = mode;
        Frequency = centerHz;

        // This is samples per symbol; a hop is half of it and may be fractional. Example, 8000 Hz
        // and Olivia 8/250: 256 samples per symbol, hop 128, window 512.
        double samplesPerSymbol = sampleRate * mode.SymbolSeconds;
        _hop = samplesPerSymbol / 2;
        _window = (int)Math.Round(2 * samplesPerSymbol);      // two symbols
        _ring = new float[_window];

        // A grid a quarter of a tone spacing fine, reaching one spacing beyond the
        // outer tones on either side.
        _gridCount = OffsetSteps * (mode.Tones - 1) + 2 * OffsetSteps + 1;
        _cos = new double[_gridCount * _window];
        _sin = new double[_gridCount * _window];

        // Grid bin 0 sits one tone spacing below the lowest tone.
        double flow0 = mode.ToneFrequency(centerHz, 0) - mode.Spacing;
        for (int bin = 0; bin < _gridCount; bin++)
        {
            double f = flow0 + bin * mode.Spacing / OffsetSteps;
            for (int j = 0; j < _window; j++)
            {
                // A Hann window across the two-symbol ring.
                double win = (1.0 - Math.Cos(2 * Math.PI * j / _window)) / 2;
                double w = 2 * Math.PI * f * j / sampleRate;
                _cos[bin * _window + j] = win * Math.Cos(w);
                _sin[bin * _window + j] = win * Math.Sin(w);
            }
        }

        // The first hop waits until the ring is full.
        _nextHopAt = _window;
    }

    public OliviaMode Mode => _mode;

    public double Frequency { get; }

    /// <summary>
    /// Whether to ignore incoming samples, e.g. while the station's own transmitter
    /// is keyed.
    /// </summary>
    public bool Hold { get; set; }

    /// <summary>
    /// Minimum block score to emit, as a fraction of the gap between the
    /// noise baseline and a perfect block (see <see cref="Score"/>).
    /// </summary>
    public double Squelch { get; set; } = 0.22;

    /// <summary>
    /// The score of the last emitted block.
    /// </summary>
    public double Quality { get; private set; }

    /// <summary>The grid offset of the last emitted block, in Hz.</summary>
    public double OffsetHz { get; private set; }

    public int BlocksDecoded { get; private set; }

    public ConcurrentQueue<char> ReceivedChars { get; } = new();

    /// <summary>Every settled block decode, above the squelch or not.</summary>
    public event Action<OliviaBlock>? BlockFound;

    public void Process(ReadOnlySpan<float> samples)
    {
        // Held samples are dropped without advancing the sample count, so the hop timeline simply
        // pauses.
        if (Hold) return;

        foreach (float s in samples)
        {
            _ring[_ringPos] = s;
            if (++_ringPos == _window) _ringPos = 0;
            _samples++;

            // _nextHopAt stays fractional, so hops do not drift when a hop is not a whole number
            // of samples.
            if (_samples >= _nextHopAt)
            {
                _nextHopAt += _hop;
                AddHop();
            }
        }
    }

    public void Process(float[] samples) => Process(samples.AsSpan());

    private void AddHop()
    {
        var energies = new double[_gridCount];
        for (int bin = 0; bin < _gridCount; bin++)
        {
            double re = 0, im = 0;
            int g = bin * _window;
            // After the last write, _ringPos points at the oldest sample, which lines the ring up
            // with position 0 of the tables.
            int p = _ringPos;       // oldest sample
            for (int i = 0; i < _window; i++)
            {
                float x = _ring[p];
                re += x * _cos[g + i];
                im += x * _sin[g + i];
                if (++p == _window) p = 0;
            }
            energies[bin] = re * re + im * im;
        }

        _energies.Add(energies);
        long hop = _hopIndex++;

        TryBlocks(hop);

        // Keep only what the next block could still need.
        int keep = 2 * _mode.SymbolsPerBlock + 4;
        if (_energies.Count > keep)
        {
            int drop = _energies.Count - keep;
            _energies.RemoveRange(0, drop);
            _energiesStart += drop;
        }

        EmitSettled(hop);
    }

    /// <summary>Tries every fine offset of the grid against the block ending at this hop.</summary>
    private void TryBlocks(long hop)
    {
        int n = _mode.SymbolsPerBlock;
        int bits = _mode.BitsPerSymbol;
        int M = _mode.Tones;

        // One symbol is two hops: block symbol k is taken from hop - 2(N-1-k).
        long block = hop - 2L * (n - 1);
        // No block can end here until enough history has built up.
        if (block < _energiesStart) return;

        Candidate? best = null;
        var soft = new double[n][];
        for (int k = 0; k < n; k++) soft[k] = new double[bits];
        var tone = new double[M];

        for (int off = -OffsetSteps; off <= OffsetSteps; off++)
        {
            // Read each symbol's tone energies at this offset and turn them into
            // per bit log-likelihood ratios over the Gray-coded tone numbers.
            for (int k = 0; k < n; k++)
            {
                double[] e = _energies[(int)(block + 2L * k - _energiesStart)];
                // The tiny floor keeps silence from dividing by zero.
                double sum = 1e-30;
                for (int m = 0; m < M; m++) { tone[m] = e[OffsetSteps + OffsetSteps * m + off]; sum += tone[m]; }

                for (int j = 0; j < bits; j++)
                {
                    // The 1e-12 floors keep the logarithm finite when one side has no energy.
                    double p1 = 1e-12, p0 = 1e-12;
                    for (int s = 0; s < M; s++)
                    {
                        // The encoder sends value s as tone Gray(s), so the tone energy is read
                        // through Gray(s) to weigh each bit of s.
                        double w = tone[OliviaCodec.Gray(s)] / sum;
                        if (((s >> j) & 1) != 0) p1 += w; else p0 += w;
                    }
                    // Clamping to ±8 stops one confident symbol from outweighing the rest of the
                    // codeword.
                    soft[k][j] = Math.Clamp(Math.Log(p1 / p0), -8, 8);
                }
            }

            var decoded = OliviaCodec.DecodeBlock(_mode, soft);
            // Strict comparison keeps the lowest offset on a tie.
            if (best == null || decoded.Quality > best.Block.Quality) best = new Candidate(hop, off, decoded);
        }

        if (best != null) _candidates.Add(best);
    }

    /// <summary>
    /// Emits a candidate once nothing better can turn up for it: it must beat every
    /// candidate within one block length either side of it, and lie nearly a block
    /// after the last emitted one. Such a candidate is reported through
    /// <see cref="BlockFound"/>, and its text is queued if it clears the squelch.
    /// </summary>
    private void EmitSettled(long hop)
    {
        int span = _mode.SymbolsPerBlock;
        // Candidates arrive one per hop, in hop order. One is judged only after span hops have
        // followed it, which is half a block at two hops per symbol.
        while (_judgedCount < _candidates.Count && _candidates[_judgedCount].Hop + span <= hop)
        {
            var next = _candidates[_judgedCount];
            bool localBest = true;
            foreach (var c in _candidates)
            {
                if (c.Hop > next.Hop + span) break;
                // The test is strictly greater, so an equal neighbour does not block it; the
                // spacing test then keeps both from being emitted.
                if (c.Hop >= next.Hop - span && c.Block.Quality > next.Block.Quality) { localBest = false; break; }
            }

            // 2N-2 hops is one block less one symbol, which allows slight timing slip between
            // consecutive blocks.
            if (localBest && next.Hop - _lastEmittedHop >= 2L * _mode.SymbolsPerBlock - 2)
            {
                // The block is reported even below the squelch, but only blocks that clear it move
                // _lastEmittedHop. A weak decode therefore never blocks a later, better one.
                BlockFound?.Invoke(next.Block);
                if (Score(next.Block) >= Squelch)
                {
                    _lastEmittedHop = next.Hop;
                    Quality = Score(next.Block);
                    OffsetHz = next.Offset * _mode.Spacing / OffsetSteps;
                    BlocksDecoded++;
                    foreach (char c in next.Block.Text)
                    {
                        Emit(c);
                    }
                }
            }

            _judgedCount++;
        }

        // Older candidates can no longer neighbour any pending one.
        _judgedCount -= _candidates.RemoveAll(x => x.Hop < hop - 2 * _mode.SymbolsPerBlock);
    }

    /// <summary>The block quality that noise alone reaches in this mode.</summary>
    private double NoiseBaseline => _mode.Contestia ? 0.466 + 0.216 / _mode.BitsPerSymbol : 0.360 + 0.183 / _mode.BitsPerSymbol;

    /// <summary>
    /// Where a block's quality sits between the noise baseline and a perfect block, so
    /// that the squelch means the same whichever mode is decoding.
    /// </summary>
    private double Score(OliviaBlock block)
    {
        // Example, Olivia 8/250: baseline 0.36 + 0.183/3 = 0.421, so the default squelch 0.22
        // needs a quality of about 0.548.
        return Math.Clamp((block.Quality - NoiseBaseline) / (1.0 - NoiseBaseline), 0, 1);
    }

    private void Emit(char c)
    {
        // A block can come out as CR LF; collapse the pair into one line break.
        if (c == '\r') { ReceivedChars.Enqueue('\n'); _afterCr = true; return; }
        // Only an LF directly after a CR is dropped; a lone LF passes through.
        if (c == '\n' && _afterCr) { _afterCr = false; return; }
        _afterCr = false;
        ReceivedChars.Enqueue(c);
    }

    private sealed record Candidate(long Hop, int Offset, OliviaBlock Block);
}
