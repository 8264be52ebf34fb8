using RttyStation.Core.Q65;

namespace RttyStation.Core.Jt65;

/// <summary>Reordering between the sent symbol order and the Karn Reed–Solomon
/// codeword order, and errors-and-erasures decoding of the RS(63,12) codeword.</summary>
public static class Jt65Rs
{
    const int A0 = 63;

    /// <summary>Sent order (as encvec) → Karn order.</summary>
    public static int[] SentToKarn(ReadOnlySpan<int> sent)
    {
        var c = new int[A0];
        // Sent order holds 51 parity symbols and then the 12 message symbols. Karn order reverses
        // each group and puts the message first.
        for (int i = 0; i < 12; i++) c[i] = sent[A0 - i - 1];
        for (int j = 0; j < 51; j++) c[12 + j] = sent[50 - j];
        return c;
    }

    /// <summary>Sent index → Karn index.</summary>
    public static int KarnIndexOfSent(int idx)
        => idx < 51 ? 12 + (50 - idx) : A0 - 1 - idx;

    /// <summary>Karn → 12-symbol message.</summary>
    public static int[] MessageFromKarn(ReadOnlySpan<int> c)
    {
        var d = new int[12];
        for (int i = 0; i < 12; i++) d[i] = c[11 - i];
        return d;
    }

    /// <summary>GF(64) products, index a·64 + b, built from <see cref="Q65Code.Mul"/>.</summary>
    static readonly byte[] Product = BuildProducts();

    static byte[] BuildProducts()
    {
        var p = new byte[64 * 64];
        for (int a = 1; a < 64; a++)
            for (int b = 1; b < 64; b++) p[a << 6 | b] = (byte)Q65Code.Mul(a, b);
        return p;
    }

    static int Mul(int a, int b) => Product[a << 6 | b];

    /// <summary>α^e for any non-negative exponent.</summary>
    static int Alpha(int e) => Q65Code.Exp[e % A0];

    /// <summary>
    /// Errors-and-erasures decoding of a Karn-order codeword (index k holds the coefficient of
    /// x^(62-k)) in place. <paramref name="erasures"/> are distinct Karn indices of symbols known to
    /// be unreliable; 2·errors + erasures ≤ 51 can be corrected. Returns the number of symbols
    /// corrected, or -1 when the word cannot be decoded.
    /// </summary>
    public static int Decode(int[] karnCodeword, int[] erasures)
    {
        const int nroots = Jt65Code.Parity;
        int[] c = karnCodeword;
        var s = Syndromes(c);
        if (s is null) return 0;
        int rho = erasures.Length;
        if (rho > nroots) return -1;

        // Errata locator, started as the erasure locator Π(1 + X·x) with X = α^(62-k).
        var lambda = new int[nroots + 1];
        lambda[0] = 1;
        for (int e = 0; e < rho; e++)
        {
            int x = Alpha(A0 - 1 - erasures[e]);
            for (int i = e + 1; i > 0; i--) lambda[i] ^= Mul(lambda[i - 1], x);
        }
        // Berlekamp–Massey over the syndromes, seeded with the erasure locator.
        var b = (int[])lambda.Clone();
        var t = new int[nroots + 1];
        int el = rho;
        for (int r = rho + 1; r <= nroots; r++)
        {
            int discr = 0;
            for (int i = 0; i < r; i++) discr ^= Mul(lambda[i], s[r - 1 - i]);
            if (discr == 0) { ShiftUp(b, r); continue; }
            t[0] = lambda[0];
            for (int i = 1; i <= r; i++) t[i] = lambda[i] ^ Mul(discr, b[i - 1]);
            if (2 * el <= r + rho - 1)
            {
                el = r + rho - el;
                int inv = Alpha(A0 - Q65Code.Log[discr]);
                for (int i = 0; i <= r; i++) b[i] = Mul(lambda[i], inv);
            }
            else ShiftUp(b, r);
            (lambda, t) = (t, lambda);
        }
        int deg = nroots;
        while (deg > 0 && lambda[deg] == 0) deg--;
        if (deg == 0) return -1;

        // Chien search: position k is in error when Λ(α^-(62-k)) = Λ(α^(k+1)) is zero.
        var locs = new List<int>(deg);
        for (int k = 0; k < A0 && locs.Count <= deg; k++)
            if (Eval(lambda, deg, Alpha(k + 1)) == 0) locs.Add(k);
        if (locs.Count != deg) return -1;

        // Forney: Y = X^(1-Fcr)·Ω(1/X) / Λ'(1/X), with Ω = S·Λ mod x^deg.
        var omega = new int[deg];
        for (int i = 0; i < deg; i++)
            for (int j = 0; j <= i; j++) omega[i] ^= Mul(lambda[j], s[i - j]);
        foreach (int k in locs)
        {
            int xInv = Alpha(k + 1), xInv2 = Mul(xInv, xInv);
            int num = Eval(omega, deg - 1, xInv), den = 0;
            // Λ' keeps the odd terms: Σ λ_i·xInv^(i-1) for odd i.
            for (int i = deg - (deg + 1) % 2; i >= 1; i -= 2) den = Mul(den, xInv2) ^ lambda[i];
            if (den == 0) return -1;
            if (num == 0) continue;
            // X^(1-Fcr) = xInv^(Fcr-1).
            int logY = Q65Code.Log[num] - Q65Code.Log[den] + (Jt65Code.Fcr - 1) * Q65Code.Log[xInv];
            c[k] ^= Alpha(logY + 2 * A0);
        }
        return Syndromes(c) is null ? locs.Count : -1;
    }

    /// <summary>The 51 syndromes r(α^(3+j)), or null when all are zero.</summary>
    static int[]? Syndromes(int[] c)
    {
        var s = new int[Jt65Code.Parity];
        bool any = false;
        for (int j = 0; j < s.Length; j++)
        {
            int v = 0, root = Alpha(Jt65Code.Fcr + j);
            foreach (int sym in c) v = Mul(v, root) ^ sym;
            s[j] = v;
            any |= v != 0;
        }
        return any ? s : null;
    }

    /// <summary>p(x) for a polynomial of degree <paramref name="deg"/>.</summary>
    static int Eval(int[] p, int deg, int x)
    {
        int v = 0;
        for (int i = deg; i >= 0; i--) v = Mul(v, x) ^ p[i];
        return v;
    }

    /// <summary>Multiplies p (degree below <paramref name="n"/>) by x.</summary>
    static void ShiftUp(int[] p, int n)
    {
        for (int i = n; i > 0; i--) p[i] = p[i - 1];
        p[0] = 0;
    }
}
