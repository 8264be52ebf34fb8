/*
 * Log output formats and the Cabrillo sent-exchange choice.
 */
namespace RttyStation.Core.Log;

public enum LogFormat
{
    Adif,
    Wsjtx,
    N1mm,
    N3fjp,
    AdifFile,
}

public enum CabrilloSentExchange
{
    Auto,
    Serial,
    Exchange,
    Both,
}
