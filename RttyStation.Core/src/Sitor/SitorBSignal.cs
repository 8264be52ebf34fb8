namespace RttyStation.Core.Sitor;

/// <summary>
/// SITOR-B-sekvens med tidsinterleaving + baseband-modulasjon.
///
/// Sekvensen: <em>fasingstegn (102) → meldingen → 3 × 15 som avslutning</em>. Hvert tegn går ut to ganger i
/// utgangsstrømmen: først direkte, så gjentatt to posisjoner senere. Fasingstegnene gjentas ikke; der står 15.
///
/// Ren logikk, ingen I/O.
/// </summary>
public static class SitorBSignal
{
    /// <summary>
    /// Output is 2 × (phasingPairs + message.Count + 6) slots. For example, 8 phasing pairs and a
    /// 4-character message give 36 slots.
    /// </summary>
    public static List<int> Interleave(IReadOnlyList<int> message, int phasingPairs = 8)
    {
        var upper = new List<int>();
        for (int i = 0; i < phasingPairs; i++) upper.Add(102);       // fasingstegn
        upper.AddRange(message);
        for (int i = 0; i < 3; i++) upper.Add(15);                   // 15-separator

        var rows = new List<int>();
        // Three extra pairs carry the delayed repeats of the last characters. Direct slots past
        // the end hold 15.
        for (int oi = 0; oi < upper.Count + 3; oi++)
        {
            rows.Add(oi < upper.Count ? upper[oi] : 15);
            int hi = oi - 2;
            // Repeats start only at the message, so phasing positions carry 15. The trailing
            // separator is repeated as well.
            rows.Add(hi >= phasingPairs && hi < upper.Count ? upper[hi] : 15);
        }
        return rows;
    }

    /// <summary>Slots → baseband med fase-kontinuitet. Hver slot gir 7 biter, LSB først; bit 1 =
    /// <paramref name="markHz"/>, bit 0 = <paramref name="spaceHz"/>.</summary>
    public static float[] Modulate(IReadOnlyList<int> slots, double markHz, double spaceHz,
                                   int sampleRate, double baud = 100, double amplitude = 0.30)
    {
        // At 48000 Hz and 100 baud this gives 480 samples per bit and 3360 per slot.
        var spb = (int)Math.Round(sampleRate / baud);
        var o = new float[slots.Count * 7 * spb];
        double phase = 0;
        int k = 0;
        foreach (var slot in slots)
            for (int b = 0; b < 7; b++)
            {
                double f = ((slot >> b) & 1) == 1 ? markHz : spaceHz;
                for (int s = 0; s < spb; s++)
                {
                    // Phase carries across bit and slot boundaries, so a mark/space change causes
                    // no jump in the waveform.
                    phase += 2 * Math.PI * f / sampleRate;
                    o[k++] = (float)(amplitude * Math.Sin(phase));
                }
            }
        return o;
    }
}
