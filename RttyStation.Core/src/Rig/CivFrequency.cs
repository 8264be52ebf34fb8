namespace RttyStation.Core.Rig;

/// <summary>ICOM CI-V: les-frekvens-kommando og parsing av frekvenssvar.</summary>
public static class CivFrequency
{
    /// <summary>CI-V-adressen til kontrolleren (PC-en).</summary>
    public const byte ControllerAddress = 0xE0;

    /// <summary>Les-frekvens-kommandoen <c>FE FE &lt;radio&gt; E0 03 FD</c>.</summary>
    public static byte[] ReadCommand(byte radioAddress) =>
        new byte[] { 0xFE, 0xFE, radioAddress, ControllerAddress, 0x03, 0xFD };

    /// <summary>Frekvens i MHz fra første gyldige frekvensramme fra <paramref name="radioAddress"/> (svar på 03 eller
    /// transceive-melding 00, til kontrolleren eller kringkastet). Null når ingen hel ramme finnes ennå.</summary>
    public static double? TryParse(IReadOnlyList<byte> data, byte radioAddress)
    {
        // Each FE FE preamble starts a candidate frame. Frames of other lengths, such as the
        // echoed 6-byte read command, are stepped over.
        for (int start = 0; start + 1 < data.Count; start++)
        {
            if (data[start] != 0xFE || data[start + 1] != 0xFE) continue;

            int end = -1;
            for (int j = start + 2; j < data.Count; j++)
            {
                if (data[j] == 0xFD) { end = j; break; }
            }
            // An unterminated frame means more bytes are still to come, so later bytes are not
            // searched.
            if (end < 0) return null;

            // A frequency frame is exactly 11 bytes: preamble, to, from, command, five BCD bytes,
            // FD.
            if (end - start == 10)
            {
                byte to = data[start + 2];
                byte from = data[start + 3];
                byte cmd = data[start + 4];
                if (from == radioAddress && (to == ControllerAddress || to == 0) && (cmd == 0x03 || cmd == 0x00))
                {
                    // Fem BCD-byte, minst signifikante først.
                    double hz = 0, scale = 1;
                    // Example: 00 40 07 14 00 decodes to 14074000 Hz, returned as 14.074 MHz.
                    for (int i = 0; i < 5; i++)
                    {
                        byte v = data[start + 5 + i];
                        int ones = v & 0x0F, tens = v >> 4;
                        if (ones > 9 || tens > 9) { hz = -1; break; }
                        hz += ones * scale + tens * scale * 10;
                        scale *= 100;
                    }
                    // A non-decimal nibble (hz = -1) or a zero frequency rejects this frame, and
                    // the scan goes on.
                    if (hz > 0) return hz / 1e6;
                }
            }
            // Together with start++ this resumes right after the FD.
            start = end;
        }
        return null;
    }
}

/// <summary>VFO-tilstand slik den ble lest fra radioen: valgt og ikke-valgt VFO, split og lesetidspunkt.</summary>
public sealed record VfoStatus(double SelectedMHz, double? UnselectedMHz, bool? Split, DateTime ReadUtc)
{
    public string? VfoName { get; init; }

    /// <summary>Mottaksfrekvens = valgt VFO.</summary>
    public double RxMHz => SelectedMHz;

    /// <summary>Sendefrekvens når radioen viser split og den andre VFOen er kjent. Ellers = valgt VFO.</summary>
    public double TxMHz => Split == true && UnselectedMHz is { } un ? un : SelectedMHz;
}
