using System.Collections.Generic;
using System.Linq;

namespace RttyStation.Core.Log;

/// <summary>
/// A logging program a destination can point at, with its protocol and port. See
/// <see cref="LogPrograms"/>. <see cref="Id"/> is what is stored in
/// <see cref="LogDestination.Program"/>.
/// </summary>
public sealed record LogProgram(string Id, string Name, LogFormat Format, int Port);

/// <summary>
/// The logging programs whose protocol and port the station knows.
///
/// <para>"Custom" is the last entry and the fallback of <see cref="Find"/>.</para>
/// </summary>
public static class LogPrograms
{
    /// <summary>
    /// These ids are the values kept in LogDestination.Program. If one is changed, destinations
    /// still holding the old value resolve to Custom in Find.
    /// </summary>
    public const string Custom = "Custom";
    public const string Log4Om = "Log4OM";
    public const string LogBook = "LogBook";
    public const string HrdLogbook = "HRD";
    public const string N1mmLogger = "N1MM";
    public const string DxKeeper = "DXKeeper";
    public const string N3fjp = "N3FJP";
    public const string Logger32 = "Logger32";
    public const string WsjtxCompatible = "WSJTX";
    public const string AdifFile = "AdifFile";

    /// <summary>
    /// Custom must stay the last entry, because Find falls back to All[^1]. The file entry has port
    /// 0 because it never opens a socket.
    /// </summary>
    public static readonly IReadOnlyList<LogProgram> All = new LogProgram[]
    {
        new(Log4Om,  "Log4OM 2",              LogFormat.Adif,    2240),
        new(LogBook, "LogBook",               LogFormat.Adif,    2240),
        new(HrdLogbook,   "HRD Logbook",               LogFormat.N1mm,    12060),
        new(N1mmLogger, "N1MM Logger+",             LogFormat.Adif,    2333),
        new(DxKeeper, "DXKeeper (DXLab)",        LogFormat.N1mm,    12060),
        new(N3fjp,    "N3FJP (ACLog...)",        LogFormat.N3fjp,   1100),    // TCP API
        new(Logger32, "Logger32",                 LogFormat.Wsjtx,   2237),
        new(WsjtxCompatible, "JTAlert / GridTracker",     LogFormat.Wsjtx,   2237),
        new(AdifFile, "EasyLog / file ADIF",      LogFormat.AdifFile, 0),      // a file: no port
        new(Custom,   "",                          LogFormat.Adif,    2240),    // the fallback
    };

    /// <summary>
    /// The id is matched ignoring case. A null, empty or unknown id returns the Custom entry, so
    /// the result is never null.
    /// </summary>
    public static LogProgram Find(string? id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id, System.StringComparison.OrdinalIgnoreCase)) ?? All[^1];

    /// <summary>The usual port of each protocol.</summary>
    public static int DefaultPort(LogFormat format) => format switch
    {
        LogFormat.Wsjtx => 2237,
        LogFormat.N1mm => 12060,
        LogFormat.N3fjp => 1100,
        _ => 2240,
    };
}
