namespace RttyStation.Core.Wspr;

/// <summary>WSPR message coding: the rules of the protocol shared by the encoder and the decoder.</summary>
public static partial class WsprCodec
{
    /// <summary>A WSPR transmission starts on an even UTC minute and its period lasts two minutes.</summary>
    public const int PeriodSeconds = 120;

    /// <summary>WSPR carries only 0–60 dBm ending in 0, 3 or 7 (0, 3, 7, 10, … 57, 60).</summary>
    public static bool IsValidPower(int dBm) => dBm is >= 0 and <= 60 && dBm % 10 is 0 or 3 or 7;
}
