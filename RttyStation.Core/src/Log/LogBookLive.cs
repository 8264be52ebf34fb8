using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace RttyStation.Core.Log;

/// <summary>
/// Live mirroring to LogBook: APP_LOGBOOK_CMD messages carry draft QSO data (or clear it) as ADIF over UDP
/// to every enabled LogBook destination.
/// </summary>
public static class LogBookLive
{
    /// <summary>Draft QSO data about to be completed: call, name, qth, mode, grid and QSO start, as an APP_LOGBOOK_CMD DRAFT message.</summary>
    public static string Draft(string call, string name, string qth, string mode, string grid, DateTime? startUtc)
    {
        var sb = new StringBuilder();
        Put("APP_LOGBOOK_CMD", "DRAFT", ref sb);
        Put("CALL", call.ToUpperInvariant(), ref sb);
        Put("NAME", name, ref sb);
        Put("QTH", qth, ref sb);
        var (modeName, submode) = Adif.ModeFields(mode);            // ADIF modes, not program names (MFSK16 ...)
        Put("MODE", modeName, ref sb);
        Put("SUBMODE", submode, ref sb);
        Put("GRIDSQUARE", grid?.ToUpperInvariant(), ref sb);
        // The date and time are sent only when the start is known.
        if (startUtc is { } t)
        {
            Put("QSO_DATE", t.ToString("yyyyMMdd", CultureInfo.InvariantCulture), ref sb);
            Put("TIME_ON", t.ToString("HHmmss", CultureInfo.InvariantCulture), ref sb);
        }
        // One record per datagram, with no ADIF header.
        sb.Append("<EOR>");
        return sb.ToString();
    }

    /// <summary>
    /// The 5 is the length of "CLEAR".
    /// </summary>
    public static string Clear() => "<APP_LOGBOOK_CMD:5>CLEAR <EOR>";

    public static IEnumerable<LogDestination> Targets(IEnumerable<LogDestination> destinations) =>
        destinations.Where(d => d.Enabled && d.Program == "LogBook" && d.Format == LogFormat.Adif);

    public static void Send(string record, IEnumerable<LogDestination> destinations)
    {
        var payload = Encoding.UTF8.GetBytes(record);
        foreach (var d in Targets(destinations))
        {
            try
            {
                // A fresh client for each destination, disposed after one send.
                using var udp = new UdpClient();
                udp.Send(payload, payload.Length, d.Host, d.Port);
            }
            catch (Exception)
            {
                // fire-and-forget: a missing LogBook must never disturb logging or the decode.
            }
        }
    }

    /// <summary>
    /// Same tag framing as Adif.Put: blank values are skipped and values trimmed.
    /// </summary>
    private static void Put(string name, string? value, ref StringBuilder sb)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        value = value.Trim();
        sb.Append('<').Append(name).Append(':').Append(value.Length).Append('>').Append(value).Append(' ');
    }
}
