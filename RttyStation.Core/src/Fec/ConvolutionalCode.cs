using System.Numerics;

namespace RttyStation.Core.Fec;

/// <summary>
/// Rate-1/2 constraint-length-7 convolutional code with Viterbi decoding.
///
/// Polynomial convention: the encoder keeps the last 7 input bits with the newest in bit 0, and each
/// output bit is the parity of that register masked by its polynomial.
///
/// The decoder uses hard transitions with soft path metrics: each branch scores Σ ±llr, so a
/// half-dead frame is still ranked by LLR magnitude instead of collapsing into Hamming ties.
/// Survivor decisions are kept per stage, and each output bit comes from tracing back
/// TracebackLength stages (45 unless set) from the best state.
/// </summary>
public sealed class ConvolutionalCode
{
    public const int K = 7;
    /// <summary>
    /// Six prior input bits give 64 states, which is exactly one bit per state in a ulong survivor
    /// word.
    /// </summary>
    private const int States = 1 << (K - 1);

    public int Poly1 { get; }
    public int Poly2 { get; }

    // Encoder: branch labels indexed by (state << 1) | input bit, state = K-1 PRIOR input bits.
    private readonly byte[] _out1 = new byte[1 << K];
    private readonly byte[] _out2 = new byte[1 << K];

    private int _encState;
    private readonly int _traceback;

    // Viterbi state: metric per state, the next stage's metrics, and one survivor word per stage
    // holding, for each state, the top bit of the predecessor that won it.
    private readonly double[] _metric = new double[States];
    private readonly double[] _next = new double[States];
    private readonly List<ulong[]> _history = new();

    public ConvolutionalCode(int poly1, int poly2)
    {
        Poly1 = poly1;
        Poly2 = poly2;
        for (int branch = 0; branch < (1 << K); branch++)
        {
            // The branch index is the full 7-bit register, newest bit at bit 0, so the parity
            // follows the polynomial directly.
            _out1[branch] = (byte)Parity(branch & poly1);
            _out2[branch] = (byte)Parity(branch & poly2);
        }
    }

    public ConvolutionalCode(int poly1, int poly2, int traceback) : this(poly1, poly2)
    {
        _traceback = traceback;
    }

    /// <summary>Number of stages traced back before a bit is emitted.</summary>
    public int TracebackLength => _traceback <= 0 ? 45 : _traceback;

    private static int Parity(int x) => BitOperations.PopCount((uint)x) & 1;

    public void ResetEncoder()
    {
        _encState = 0;
    }

    /// <summary>Shift one input bit into the encoder and return its two output bits.</summary>
    public (int, int) Encode(int bit)
    {
        // The encoder keeps all 7 register bits, so _encState is the branch index itself. Only the
        // low bit of the input is used.
        _encState = ((_encState << 1) | (bit & 1)) & ((1 << K) - 1);
        return (_out1[_encState], _out2[_encState]);
    }

    public void ResetDecoder()
    {
        // Every state starts at an equal metric, so the decoder does not assume the encoder
        // started at state 0.
        Array.Fill(_metric, 0);
        _history.Clear();
    }

    /// <summary>
    /// Feed one soft-decision symbol. Positive LLR means "1 is more likely" (same convention as
    /// ft8_lib). Returns the decoded input bit once the traceback window is full, else -1.
    /// </summary>
    public int Decode(double soft1, double soft2)
    {
        var survivor = new ulong[1];
        Array.Fill(_next, double.NegativeInfinity);

        for (int prior = 0; prior < States; prior++)
        {
            double pathMetric = _metric[prior];
            if (double.IsNegativeInfinity(pathMetric)) continue;

            for (int bit = 0; bit <= 1; bit++)
            {
                int branch = (prior << 1) | bit;
                // The next state is the newest six input bits; the bit shifted out is bit K−2 of
                // the prior state.
                int ns = branch & (States - 1);

                double score = (_out1[branch] == 1 ? soft1 : -soft1)
                             + (_out2[branch] == 1 ? soft2 : -soft2);
                double candidate = pathMetric + score;

                // The comparison is strict, so on a tie the lower-numbered predecessor, tried
                // first, keeps the survivor.
                if (candidate > _next[ns])
                {
                    _next[ns] = candidate;
                    // Only the predecessor's dropped top bit is stored. Together with the current
                    // state, that is enough to rebuild the predecessor.
                    if (((prior >> (K - 2)) & 1) == 1) survivor[0] |= 1UL << ns;
                    else survivor[0] &= ~(1UL << ns);
                }
            }
        }

        double best = double.NegativeInfinity;
        int bestState = 0;
        for (int s = 0; s < States; s++)
        {
            if (_next[s] > best) { best = _next[s]; bestState = s; }
        }

        // Normalise so metrics stay bounded over a long frame.
        for (int s = 0; s < States; s++) _metric[s] = _next[s] - best;

        _history.Add(survivor);

        int window = TracebackLength;
        // The first TracebackLength calls return −1. After that, each call returns the bit fed
        // TracebackLength calls earlier; with 45, the 46th call returns the first bit.
        if (_history.Count <= window) return -1;

        // Trace back TracebackLength stages from the best end state to recover the oldest input.
        int state = bestState;
        for (int i = _history.Count - 1; i > _history.Count - 1 - window; i--)
        {
            int decision = (int)((_history[i][0] >> state) & 1);
            // This rebuilds the predecessor by shifting the state right and restoring its top bit
            // from the stored decision.
            state = (state >> 1) | (decision << (K - 2));
        }

        int decoded = state & 1;

        // Drop history that can no longer influence output.
        if (_history.Count > 4 * window)
            _history.RemoveRange(0, _history.Count - 2 * window);

        return decoded;
    }
}
