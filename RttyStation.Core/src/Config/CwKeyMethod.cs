namespace RttyStation.Core.Config;

/// <summary>Come si alza la linea di manipolazione, scelta nelle impostazioni CW.</summary>
public enum CwKeyMethod
{
    /// <summary>
    /// CivKeyer is zero, so it is the default keying method.
    /// </summary>
    CivKeyer,

    /// <summary>Pin DTR della porta seriale.</summary>
    Dtr,

    /// <summary>Pin RTS della porta seriale.</summary>
    Rts,
}
