/*
 * Computes an in-place radix-2 forward DFT by reordering the input into bit-reversed order, then
 * merging butterflies in stages of doubling length. HannWindow builds a symmetric window for use
 * before the transform.
 */
namespace RttyStation.Core.Dsp;

/// <summary>
/// FFT radix-2 in-place, in doppia precisione: serve per l'autosintonia, che con
/// risoluzione di pochi Hz accumula per ore e sommerebbe l'errore dei float a 24 bit.
/// </summary>
public static class Fft
{
    public static void Forward(Span<double> re, Span<double> im)
    {
        int n = re.Length;
        // Both spans must have the same power-of-two length; n = 0 also passes, and the loops then
        // leave the spans unchanged.
        if (n != im.Length || (n & (n - 1)) != 0)
            throw new ArgumentException("La lunghezza deve essere una potenza di 2.");

        for (int i = 1, j = 0; i < n; i++)
        {
            // Increments j as a bit-reversed counter, e.g. with n = 8 and i = 3 (011), j becomes 6
            // (110).
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            // The i < j test swaps each pair once; a second swap would undo it.
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }

        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = -2 * Math.PI / len;
            double wRe = Math.Cos(ang), wIm = Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                double cr = 1, ci = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = i + k + len / 2;
                    double tRe = re[b] * cr - im[b] * ci;
                    double tIm = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tRe; im[b] = im[a] - tIm;
                    re[a] += tRe; im[a] += tIm;
                    // The twiddle advances by complex multiplication; nr keeps the new real part
                    // because ci still needs the old cr.
                    double nr = cr * wRe - ci * wIm;
                    ci = cr * wIm + ci * wRe;
                    cr = nr;
                }
            }
        }
    }

    public static double[] HannWindow(int n)
    {
        var w = new double[n];
        // Dividing by n - 1 makes both endpoints zero.
        for (int i = 0; i < n; i++)
            w[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1));
        return w;
    }
}
