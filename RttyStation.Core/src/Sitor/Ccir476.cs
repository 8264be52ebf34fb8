namespace RttyStation.Core.Sitor;

/// <summary>
/// The CCIR 476 (ITU-R M.476) seven-unit code: 35 words with four marks (1) and three spaces.
/// Tables are indexed by the 7-bit word; '_' stands for no printing character (the service
/// signals, LTRS, FIGS and unused words), '\r', '\n' and '\a' for CR, LF and BELL.
/// </summary>
public static class Ccir476
{
    /// <summary>The 35 valid words in rising order, with their letters and figures.</summary>
    private static readonly int[] Words = Enumerable.Range(0, 128).Where(IsValid).ToArray();

    public static readonly char[] Letters = Table("_JFCKWYPQ_G_MXVASIUDREN_ ZL_H_\nOBT\r");
    public static readonly char[] Figures = Table("_\a!:(2601_&_./=-'87_43,_ +)_£_\n9?5\r");

    /// <summary>A word is valid when exactly four of its seven bits are marks.</summary>
    public static bool IsValid(int code) => code is >= 0 and < 128 && System.Numerics.BitOperations.PopCount((uint)code) == 4;

    private static char[] Table(string chars)
    {
        var table = Enumerable.Repeat('_', 128).ToArray();
        for (int i = 0; i < Words.Length; i++) table[Words[i]] = chars[i];
        return table;
    }
}
