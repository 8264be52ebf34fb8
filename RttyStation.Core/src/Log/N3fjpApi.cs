using System.Net.Sockets;
using System.Text;

namespace RttyStation.Core.Log;

/// <summary>
/// N3FJP's TCP API: XML commands, each ending in a line end.
///
/// For each contact two commands are sent: ADDADIFRECORD with the record in ADIF, and CHECKLOG,
/// which makes the program refresh its contact list.
///
/// The record comes from <see cref="Adif.ToRecord(QsoRecord)"/>. The port is the destination's
/// (N3FJP's TCP server usually listens on 1100).
/// </summary>
public static class N3fjpApi
{
    public const int TimeoutMs = 1500;

    /// <summary>The command that refreshes the contact list.</summary>
    public const string CheckLog = "<CMD><CHECKLOG></CMD>\r\n";

    /// <summary>The command that adds one record to the log.</summary>
    public static string AddAdifRecord(QsoRecord q) =>
        "<CMD><ADDADIFRECORD><VALUE>" + Adif.ToRecord(q) + "</VALUE></CMD>\r\n";

    /// <summary>Connects, sends the contact and the refresh, and closes.</summary>
    public static void Send(QsoRecord q, string host, int port)
    {
        // Reads and writes are each limited to 1.5 s. NoDelay sends the short commands without
        // Nagle buffering.
        using var tcp = new TcpClient { SendTimeout = TimeoutMs, ReceiveTimeout = TimeoutMs, NoDelay = true };

        var conexion = tcp.ConnectAsync(host, port);
        // A connect that has not finished within TimeoutMs is reported as a timeout.
        if (!conexion.Wait(TimeoutMs))
            throw new TimeoutException("TCP: no connection (N3FJP open, with TCP API enabled?)");
        if (conexion.IsFaulted)
            throw conexion.Exception!.GetBaseException();

        using var stream = tcp.GetStream();
        // The record is added before CHECKLOG asks for the refresh, so the refresh includes it.
        foreach (var comando in new[] { AddAdifRecord(q), CheckLog })
        {
            // Any character outside ASCII is sent as '?'.
            var bytes = Encoding.ASCII.GetBytes(comando);
            stream.Write(bytes, 0, bytes.Length);
        }
        stream.Flush();
        // Give the logger time to read the commands before closing.
        Thread.Sleep(150);
        // Closing only the sending side tells the server that no more commands follow.
        tcp.Client.Shutdown(SocketShutdown.Send);
    }
}
