namespace RttyStation.Core.Sitor;

/// <summary>
/// Navtex is zero; SitorMsi and DwdWeather follow as 1 and 2.
/// </summary>
public enum ServiceGroup
{
    /// <summary>NAVTEX a 518 e 490 kHz.</summary>
    Navtex,

    SitorMsi,

    DwdWeather,
}
