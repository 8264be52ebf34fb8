namespace RttyStation.Core.Jt65;

/// <summary>Index conversions between the transmitted symbol order and the Reed–Solomon (63,12) codeword
/// layout.</summary>
public static class Jt65Rs
{
    /// <summary>
    /// The codeword length is 63 symbols.
    /// </summary>
    private const int A0 = 63;

    /// <summary>
    /// Reorders a 63-symbol codeword in sent order into the Karn codeword layout: the last 12 sent symbols,
    /// reversed, followed by the first 51 sent symbols, reversed.
    /// </summary>
    public static int[] SentToKarn(ReadOnlySpan<int> sent)
    {
        var c = new int[A0];
        // Karn positions 0..11 hold sent[62..51], so MessageFromKarn returns sent[51..62] in
        // order.
        for (int i = 0; i <= 11; i++) c[i] = sent[62 - i];
        for (int i = 0; i <= 50; i++) c[12 + i] = sent[50 - i];
        return c;
    }

    /// <summary>Position of <c>sent[idx]</c> in the Karn codeword.</summary>
    public static int KarnIndexOfSent(int idx) => idx <= 50 ? 12 + 50 - idx : 62 - idx;

    /// <summary>Reverses the first 12 symbols of a Karn codeword into message order.</summary>
    public static int[] MessageFromKarn(ReadOnlySpan<int> c)
    {
        var msg = new int[12];
        for (int i = 0; i < 12; i++) msg[i] = c[11 - i];
        return msg;
    }
}
