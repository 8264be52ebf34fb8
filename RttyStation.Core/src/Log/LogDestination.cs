using System.Collections.Generic;

namespace RttyStation.Core.Log;

/// <summary>
/// A log destination. The station sends the QSO to every enabled destination.
///
/// <para><see cref="Program"/> (an id from <see cref="LogPrograms"/>) names the program on
/// the other side: Log4OM, LogBook, HRD, N1MM, DXKeeper, N3FJP, Logger32, WSJTX, an ADIF file
/// or Custom. <see cref="Format"/>, <see cref="Host"/> and <see cref="Port"/> say how and
/// where the QSO is sent.</para>
/// </summary>
public sealed class LogDestination
{
    /// <summary>Number of destinations.</summary>
    public const int MaxCount = 3;

    /// <summary>
    /// Only enabled destinations are sent to; SendAll skips the rest without reporting them.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>The protocol used to send the QSO.</summary>
    public LogFormat Format { get; set; }

    /// <summary>The <see cref="LogPrograms"/> id of the program on the other side.</summary>
    public string Program { get; set; } = LogPrograms.Custom;

    public string Host { get; set; } = "127.0.0.1";

    /// <summary>
    /// 2240 is the same port Defaults gives the Log4OM entry and LogPrograms.DefaultPort gives the
    /// ADIF format.
    /// </summary>
    public int Port { get; set; } = 2240;

    /// <summary>Path of the ADIF file, when the format is <see cref="LogFormat.AdifFile"/>.</summary>
    public string? FilePath { get; set; }

    /// <summary>
    /// File destinations show only the path, and host and port are left out. A null path shows as
    /// empty, as it does in Target.
    /// </summary>
    public override string ToString() =>
        Format == LogFormat.AdifFile ? $"{Format} {FilePath}" : $"{Format} {Host}:{Port}";

    /// <summary>"host:port" of this destination, or the file's path.</summary>
    public string Target =>
        Format == LogFormat.AdifFile ? FilePath ?? "" : $"{Host}:{Port}";

    /// <summary>The initial list: Log4OM enabled on the given host and port, plus a WSJT-X
    /// destination on 2237 and a custom one on 2238, both disabled.</summary>
    public static List<LogDestination> Defaults(string host = "127.0.0.1", int port = 2240) =>
        new()
        {
            new() { Enabled = true,  Program = LogPrograms.Log4Om,  Format = LogFormat.Adif, Host = host, Port = port },
            new() { Enabled = false, Program = LogPrograms.WsjtxCompatible, Format = LogFormat.Wsjtx, Host = "127.0.0.1", Port = 2237 },
            new() { Enabled = false, Program = LogPrograms.Custom,   Format = LogFormat.Wsjtx, Host = "127.0.0.1", Port = 2238 },
        };
}
