/*
 * Decodes a 65-symbol GF(64) codeword from per-symbol probability vectors by sum-product message
 * passing on a fixed graph that the static constructor builds once. Each iteration first updates
 * every check-to-variable message in the Walsh–Hadamard domain. It then combines each variable's
 * intrinsic vector with its incoming check messages into a posterior and outgoing extrinsic
 * messages. After every iteration, hard decisions on symbols 0..14 are tested against the CRC.
 * Messages live in per-call arrays; the static tables are only read.
 */
namespace RttyStation.Core.Q65;

/// <summary>Sum-product (belief propagation) decoder for the GF(64) Q65 code, fed with
/// per-symbol probabilities; stops when the CRC-12 of the decided message symbols matches.</summary>
public static class Q65Bp
{
    private const int Q = 64;
    /// <summary>
    /// Lowest probability kept after normalization, and the smallest divisor allowed when a check's
    /// own contribution is removed.
    /// </summary>
    private const double Floor = 1e-30;

    // Tanner graph: 65 variables, 51 checks. CheckVars[c]/CheckWlog[c]: variables joined to check c
    // and each edge's GF(64) coefficient (as log = 0..62, all non-zero).
    private static readonly int[][] CheckVars;
    private static readonly int[][] CheckWlog;
    /// <summary>
    /// VarEdges[v] lists each (check, slot) pair holding variable v, so variable updates index
    /// checkToVar[c][slot] directly.
    /// </summary>
    private static readonly (int Check, int Slot)[][] VarEdges;

    /// <summary>MulTab[k][v]: GF(64) element v multiplied by the coefficient whose log is k.</summary>
    private static readonly int[][] MulTab;

    static Q65Bp()
    {
        MulTab = new int[63][];
        var vars = new List<int[]>();
        var wlogs = new List<int[]>();
        // Variables 15..64 form a chain. Check 0 ties variable 15 to one input, and each check n
        // in 1..49 ties 15+n, 15+n-1 and one input. Chain edges have log 0, the element 1.
        int np1 = 15;
        for (int n = 0; n < 50; n++)
            if (n == 0) { vars.Add(new[] { np1, Q65Code.AccInputIdx[0] }); wlogs.Add(new[] { 0, Q65Code.AccInputWlog[0] }); }
            else { vars.Add(new[] { np1 + n, np1 + n - 1, Q65Code.AccInputIdx[n] }); wlogs.Add(new[] { 0, 0, Q65Code.AccInputWlog[n] }); }
        // Check 50 ties chain end 64 to input 50, giving 51 checks, each of degree 2 or 3.
        vars.Add(new[] { np1 + 50 - 1, Q65Code.AccInputIdx[50] }); wlogs.Add(new[] { 0, Q65Code.AccInputWlog[50] });
        CheckVars = vars.ToArray(); CheckWlog = wlogs.ToArray();
        var ve = new List<(int, int)>[65];
        for (int c = 0; c < 65; c++) ve[c] = new List<(int, int)>();
        for (int c = 0; c < CheckVars.Length; c++)
            for (int j = 0; j < CheckVars[c].Length; j++) ve[CheckVars[c][j]].Add((c, j));
        VarEdges = ve.Select(l => l.ToArray()).ToArray();

        for (int k = 0; k < 63; k++)
        {
            MulTab[k] = new int[Q];
            for (int v = 0; v < Q; v++) MulTab[k][v] = Q65Code.MulLog(v, k);
        }
    }

    /// <summary>64-point Walsh–Hadamard transform, in place.</summary>
    private static void Wht(double[] x)
    {
        // Six butterfly stages (len 1..32), unscaled, so a forward plus an inverse pass multiplies
        // by 64; Normalize later cancels that factor.
        for (int len = 1; len < Q; len <<= 1)
        for (int i = 0; i < Q; i += len << 1)
            for (int a = i; a < i + len; a++)
            {
                double lo = x[a], hi = x[a + len];
                x[a] = lo + hi; x[a + len] = lo - hi;
            }
    }

    /// <summary>Clamps each probability to Floor and scales the vector to sum 1.</summary>
    private static void Normalize(double[] p)
    {
        double s = 0;
        // Zeros become Floor before summing, so s is at least 64·Floor. For example, entries
        // summing to 0.5 are each doubled.
        for (int i = 0; i < Q; i++) { if (p[i] < Floor) p[i] = Floor; s += p[i]; }
        double n = 1 / s;
        for (int i = 0; i < Q; i++) p[i] *= n;
    }

    /// <summary>Runs up to <paramref name="maxIterations"/> iterations; returns true with the
    /// 13 message symbols once the CRC matches.</summary>
    public static bool Decode(double[][] intrinsic, int maxIterations, out int[] message)
    {
        message = Array.Empty<int>();
        int numChecks = CheckVars.Length;
        var varToCheck = new double[numChecks][][]; var checkToVar = new double[numChecks][][];
        for (int c = 0; c < numChecks; c++)
        {
            int k = CheckVars[c].Length;
            varToCheck[c] = new double[k][]; checkToVar[c] = new double[k][];
            for (int j = 0; j < k; j++)
            {
                // Variable-to-check messages start as the channel probabilities; intrinsic itself
                // is only read.
                varToCheck[c][j] = (double[])intrinsic[CheckVars[c][j]].Clone();
                checkToVar[c][j] = new double[Q];
            }
        }

        // Three buffers suffice because no check has more than three edges.
        var tbuf = new double[3][]; for (int i = 0; i < 3; i++) tbuf[i] = new double[Q];
        var scratch = new double[Q]; var posterior = new double[Q];
        var best = new int[15];
        for (int iter = 0; iter < maxIterations; iter++)
        {
            // Check-node (sum-product) update.
            for (int c = 0; c < numChecks; c++)
            {
                var v = CheckVars[c]; var wl = CheckWlog[c]; int k = v.Length;
                for (int j = 0; j < k; j++)
                {
                    var tj = tbuf[j]; Array.Clear(tj);
                    var kk = MulTab[wl[j]]; var msg = varToCheck[c][j];
                    // Maps the incoming distribution of x to the distribution of w·x for this
                    // edge's coefficient w.
                    for (int x = 0; x < Q; x++) tj[kk[x]] += msg[x];
                    Wht(tj);
                }
                for (int j = 0; j < k; j++)
                {
                    for (int r = 0; r < Q; r++)
                    {
                        double m = 1;
                        // Only the other edges multiply in, so the message back to edge j excludes
                        // j's own input.
                        for (int j2 = 0; j2 < k; j2++) if (j2 != j) m *= tbuf[j2][r];
                        scratch[r] = m;
                    }
                    // The product of transforms, transformed back, gives the distribution of the
                    // XOR sum of the other weighted symbols. For the check to sum to zero, that
                    // sum must equal w_j·x, which the next lines read out.
                    Wht(scratch);
                    var kk = MulTab[wl[j]]; var dst = checkToVar[c][j];
                    for (int x = 0; x < Q; x++) dst[x] = scratch[kk[x]];
                    Normalize(dst);
                }
            }

            // Posteriors + symbol decisions + variable→check update.
            for (int vi = 0; vi < 65; vi++)
            {
                var edges = VarEdges[vi]; var intr = intrinsic[vi];
                for (int x = 0; x < Q; x++) posterior[x] = intr[x];
                foreach (var (c, j) in edges)
                { var ctv = checkToVar[c][j]; for (int x = 0; x < Q; x++) posterior[x] *= ctv[x]; Normalize(posterior); }
                foreach (var (c, j) in edges)
                {
                    var vtc = varToCheck[c][j]; var ctv = checkToVar[c][j];
                    // Dividing by this edge's incoming message leaves the intrinsic vector times
                    // the other checks' messages.
                    for (int x = 0; x < Q; x++) vtc[x] = posterior[x] / Math.Max(ctv[x], Floor);
                    Normalize(vtc);
                }
                // Ties keep the lowest symbol, since only a strictly larger probability replaces
                // bi.
                if (vi < 15) { int bi = 0; for (int x = 1; x < Q; x++) if (posterior[x] > posterior[bi]) bi = x; best[vi] = bi; }
            }

            // Symbols 0..12 are the message, and symbols 13 and 14 must equal the two values Crc12
            // returns.
            var (s1, s2) = Q65Code.Crc12(best.AsSpan(0, 13));
            if (s1 == best[13] && s2 == best[14]) { message = best.AsSpan(0, 13).ToArray(); return true; }
        }
        // No iteration matched, or maxIterations was 0 or less, so message stays empty.
        return false;
    }
}
