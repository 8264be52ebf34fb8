/*
 * Lists canonical receive frequencies, each with its baud rate, shift and service group. For maps
 * an RTTY type to the entries it can use: Dwd50 gets the DWD entries, Navtex gets NAVTEX plus
 * SITOR-B MSI, and every other type gets an empty sequence.
 */
using RttyStation.Core.Config;
using RttyStation.Core.Localization;

namespace RttyStation.Core.Sitor;

/// <summary>Frequenza di servizio per modo: nominale, passo (baud) e shift.</summary>
public sealed record ServiceFrequency(ServiceGroup Group, string Station, double KHz, double Baud, double Shift)
{
    /// <summary>
    /// KHz is formatted with the invariant culture and one to three decimals, so 518 shows as
    /// "518.0". A Station starting with '@' is a localisation key passed to Strings.T without the
    /// '@'; any other Station is shown as is.
    /// </summary>
    public string Label => $"{KHz.ToString("0.0##", System.Globalization.CultureInfo.InvariantCulture)} kHz · {(Station.StartsWith('@') ? Strings.T(Station[1..]) : Station)}";
    /// <summary>
    /// Subtracts the audio offset markHz + Shift/2, converted from Hz to kHz, from the nominal
    /// frequency. Example: 518.0 kHz with mark 1000 Hz and shift 170 gives 518.0 - 1.085 = 516.915
    /// kHz.
    /// </summary>
    public double DialKHz(double markHz) => KHz - (markHz + Shift / 2.0) / 1000.0;
}

/// <summary>Frequenze canoniche per modo.</summary>
public static class ServiceFrequencies
{
    public static readonly IReadOnlyList<ServiceFrequency> All = new[]
    {
        // NAVTEX: 100 Bd, shift 170 Hz
        new ServiceFrequency(ServiceGroup.Navtex, "@SvcNavtexIntl", 518.0, 100, 170),
        new ServiceFrequency(ServiceGroup.Navtex, "@SvcNavtexNational", 490.0, 100, 170),
        new ServiceFrequency(ServiceGroup.Navtex, "@SvcNavtexHf", 4209.5, 100, 170),
        // SITOR-B MSI su HF
        new ServiceFrequency(ServiceGroup.SitorMsi, "@SvcSitorMsi", 4210, 100, 170),
        new ServiceFrequency(ServiceGroup.SitorMsi, "@SvcSitorMsi", 6314, 100, 170),
        new ServiceFrequency(ServiceGroup.SitorMsi, "@SvcSitorMsi", 8416.5, 100, 170),
        new ServiceFrequency(ServiceGroup.SitorMsi, "@SvcSitorMsi", 12579, 100, 170),
        new ServiceFrequency(ServiceGroup.SitorMsi, "@SvcSitorMsi", 16806.5, 100, 170),
        new ServiceFrequency(ServiceGroup.SitorMsi, "@SvcSitorMsi", 19680.5, 100, 170),
        new ServiceFrequency(ServiceGroup.SitorMsi, "@SvcSitorMsi", 22376, 100, 170),
        new ServiceFrequency(ServiceGroup.SitorMsi, "@SvcSitorMsi", 26100.5, 100, 170),
        // DWD meteo: 50 Bd, shift 450 Hz (85 Hz su LF)
        new ServiceFrequency(ServiceGroup.DwdWeather, "DWD DDH47 · LF · shift 85 Hz", 147.3, 50, 85),
        new ServiceFrequency(ServiceGroup.DwdWeather, "DWD DDK2", 4583, 50, 450),
        new ServiceFrequency(ServiceGroup.DwdWeather, "DWD DDH7", 7646, 50, 450),
        new ServiceFrequency(ServiceGroup.DwdWeather, "DWD DDK9", 10100.8, 50, 450),
        new ServiceFrequency(ServiceGroup.DwdWeather, "DWD DDH9", 11039, 50, 450),
        new ServiceFrequency(ServiceGroup.DwdWeather, "DWD DDH8", 14467.3, 50, 450),
    };

    public static IEnumerable<ServiceFrequency> For(RttyType type)
    {
        return type switch
        {
            RttyType.Dwd50 => All.Where(f => f.Group == ServiceGroup.DwdWeather),
            RttyType.Navtex => All.Where(f => f.Group is ServiceGroup.Navtex or ServiceGroup.SitorMsi),
            _ => Enumerable.Empty<ServiceFrequency>(),
        };
    }
}
