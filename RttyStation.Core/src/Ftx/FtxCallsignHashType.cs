namespace RttyStation.Core.Ftx;

/// <summary>Dimensione delle hash dei nominativi.</summary>
public enum FtxCallsignHashType
{
    /// <summary>
    /// The names give the hash widths: 22, 12 and 10 bits.
    /// </summary>
    Bits22,
    Bits12,
    Bits10,
}
