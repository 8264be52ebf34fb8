namespace RttyStation.Core.Jt65;

/// <summary>Reordering between the sent symbol order and the Karn Reed–Solomon
/// codeword order.</summary>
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
}
