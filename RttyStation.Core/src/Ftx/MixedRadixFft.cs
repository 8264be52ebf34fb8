namespace RttyStation.Core.Ftx;

/// <summary>
/// Mixed-radix FFT of an arbitrary length, for real (float) input.
///
/// The length is factored KISS-FFT style (radix 4 first, then 2, 3, 5, 7, ...), so lengths that are
/// not a power of two get an exact transform. Unnormalised forward transform; all n complex bins
/// are written to re/im, which must hold at least n values.
/// </summary>
public sealed class MixedRadixFft
{
    private readonly int _n;
    private readonly int[] _factors;
    private readonly double[] _twRe;
    private readonly double[] _twIm;
    private readonly double[] _outRe;
    private readonly double[] _outIm;

    public MixedRadixFft(int n)
    {
        _n = n;
        // A single table of the n-th roots of unity serves every stage; all lookups are taken
        // modulo n.
        _twRe = new double[n];
        _twIm = new double[n];
        for (int i = 0; i < n; i++)
        {
            var angle = -2 * Math.PI * i / n;
            _twRe[i] = Math.Cos(angle);
            _twIm[i] = Math.Sin(angle);
        }

        // Factor into (radix, subtransform-length) pairs, as KISS FFT does.
        var factors = new List<int>();
        int rem = n;
        int radix = 4;
        while (rem > 1)
        {
            while (rem % radix != 0)
            {
                // Trial radices run 4, 2, 3, 5, 7, 9, ... Once radix² exceeds the remainder, the
                // remainder itself is used. Example: n = 12 gives factors [4,3, 3,1].
                radix = radix == 4 ? 2 : (radix == 2 ? 3 : radix + 2);
                if (radix * radix > rem) radix = rem;
            }
            rem /= radix;
            factors.Add(radix);
            factors.Add(rem);
        }
        _factors = factors.ToArray();

        _outRe = new double[n];
        _outIm = new double[n];
    }

    public int Length => _n;

    public void ForwardReal(ReadOnlySpan<float> input, double[] re, double[] im)
    {
        // Each call overwrites the instance's internal buffers, so one instance serves one
        // transform at a time.
        Work(input, 0, 1, 0, 0);
        Array.Copy(_outRe, re, _n);
        Array.Copy(_outIm, im, _n);
    }

    private void Work(ReadOnlySpan<float> input, int inOffset, int stride, int outOffset, int stage)
    {
        int p = _factors[stage * 2];
        int m = _factors[stage * 2 + 1];

        // At the last stage, p input samples taken stride apart become length-1 transforms in
        // place.
        if (m == 1)
        {
            for (int i = 0; i < p; i++)
            {
                _outRe[outOffset + i] = input[inOffset + i * stride];
                _outIm[outOffset + i] = 0;
            }
        }
        else
        {
            for (int i = 0; i < p; i++)
                Work(input, inOffset + i * stride, stride * p, outOffset + i * m, stage + 1);
        }

        // The sub-transforms must be complete before this stage combines them.
        Butterfly(outOffset, stride, p, m);
    }

    // Combine p sub-transforms of length m into one transform of length p*m. The radix-p kernel is
    // a direct O(p^2) DFT per column.
    private void Butterfly(int offset, int fstride, int p, int m)
    {
        // The buffers are sized by the radix, so a large prime factor of n means a large stack
        // buffer and an O(p²) kernel.
        Span<double> reIn = stackalloc double[p];
        Span<double> imIn = stackalloc double[p];
        for (int k = 0; k < m; k++)
        {
            for (int j = 0; j < p; j++)
            {
                int idx = offset + k + j * m;
                int twIndex = (j * k * fstride) % _n;
                double r = _outRe[idx], im = _outIm[idx], wr = _twRe[twIndex], wi = _twIm[twIndex];
                reIn[j] = r * wr - im * wi;
                imIn[j] = r * wi + im * wr;
            }
            for (int n = 0; n < p; n++)
            {
                double sumRe = 0, sumIm = 0;
                for (int j = 0; j < p; j++)
                {
                    // fstride·p·m equals n at every stage, so index j·n·m·fstride selects
                    // e^(−2πi·j·n/p).
                    int twIndex = (j * n * m * fstride) % _n;
                    sumRe += reIn[j] * _twRe[twIndex] - imIn[j] * _twIm[twIndex];
                    sumIm += reIn[j] * _twIm[twIndex] + imIn[j] * _twRe[twIndex];
                }
                _outRe[offset + k + n * m] = sumRe;
                _outIm[offset + k + n * m] = sumIm;
            }
        }
    }
}
