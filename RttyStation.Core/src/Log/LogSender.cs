using System.Net.Sockets;
using System.Text;
using RttyStation.Core.Config;

namespace RttyStation.Core.Log;

/// <summary>
/// Sends a QSO to the log destinations, each in its own protocol (see <see cref="LogFormat"/>),
/// and keeps a local ADIF file.
///
/// N3FJP goes over TCP (<see cref="N3fjpApi.Send"/>); ADIF, N1MM and WSJT-X go over UDP;
/// the file format appends to an ADIF file (<see cref="Send"/>).
/// </summary>
public static class LogSender
{
    /// <summary>Default local ADIF file.</summary>
    public static string DefaultAdifPath =>
        Path.Combine(DataPaths.DataFolder, "rttystation.adi");

    /// <summary>A single UDP datagram with the ADIF record.</summary>
    public static void SendUdp(QsoRecord qso, string host, int port)
    {
        // Encoding.ASCII turns any character outside ASCII into '?'.
        var bytes = Encoding.ASCII.GetBytes(Adif.ToRecord(qso));
        using var udp = new UdpClient();
        udp.Send(bytes, bytes.Length, host, port);
    }

    /// <summary>
    /// Sends the QSO to a destination according to its format, host and port.
    /// </summary>
    public static void Send(QsoRecord qso, LogDestination destination, string version)
    {
        switch (destination.Format)
        {
            case LogFormat.Adif:
                SendUdp(qso, destination.Host, destination.Port);
                break;

            // N1MM gets UTF-8, unlike the ASCII used for the other formats. Because each call gets
            // a new ID, sending the same QSO twice adds two contacts.
            case LogFormat.N1mm:
                // A single UTF-8 N1MM contactinfo message, with a new ID.
                var msg = Encoding.UTF8.GetBytes(N1mmContactInfo.Build(qso));
                using (var udp = new UdpClient())
                    udp.Send(msg, msg.Length, destination.Host, destination.Port);
                break;

            case LogFormat.N3fjp:
                N3fjpApi.Send(qso, destination.Host, destination.Port);
                break;

            case LogFormat.AdifFile:
                // This check is needed because AppendToFile would write a null path to the local
                // log instead.
                if (string.IsNullOrWhiteSpace(destination.FilePath))
                    throw new InvalidOperationException("ADIF file?");
                AppendToFile(qso, destination.FilePath);
                break;

            // Every format not handled above takes this branch, LogFormat.Wsjtx included. The
            // version string is used only by the heartbeat.
            default:
                // WSJT-X: Heartbeat, QSO Logged and Logged ADIF, in that order.
                using (var udp = new UdpClient())
                    foreach (var datagrama in new[]
                             {
                                WsjtxUdp.Heartbeat(version),
                                WsjtxUdp.QsoLogged(qso),
                                WsjtxUdp.LoggedAdif(qso)
                            })
                        udp.Send(datagrama, datagrama.Length, destination.Host, destination.Port);
                break;
        }
    }

    /// <summary>Sends the QSO to every enabled destination (<see cref="LogDestination.Enabled"/>).
    /// A failure does not stop the others; returns each destination that failed with its error
    /// message.</summary>
    public static List<(LogDestination Destination, string Error)> SendAll(
        QsoRecord qso, IEnumerable<LogDestination> destinations, string version)
    {
        // The list is empty when every enabled destination succeeded or none is enabled. Only the
        // exception message is kept.
        var errors = new List<(LogDestination Destination, string Error)>();
        foreach (var d in destinations)
            if (d.Enabled)
                try { Send(qso, d, version); }
                catch (Exception ex) { errors.Add((d, ex.Message)); }
        return errors;
    }

    /// <summary>Appends a record to the ADIF file, writing the header first if the file does not exist yet.</summary>
    public static void AppendToFile(QsoRecord qso, string? path = null)
    {
        path ??= DefaultAdifPath;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // The header is written only when the file is created. An existing file only gets records
        // appended.
        var newFile = !File.Exists(path);
        if (newFile)
            File.WriteAllText(path, Adif.FileHeader(), Encoding.ASCII);
        // Each record ends with a line break, so the next append starts on its own line.
        File.AppendAllText(path, Adif.ToRecord(qso) + "\n", Encoding.ASCII);
    }
}
