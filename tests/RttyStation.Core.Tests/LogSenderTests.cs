/*
 * Sends one QSO through LogSender.SendAll to several destinations at once: three UDP formats to
 * one loopback UdpClient, one TCP format to a TcpListener, and two ADIF files. It checks each
 * received record for call, band, mode and time. Other tests check that an unreachable port and a
 * file destination without a path come back as error rows in the order given. A last test checks
 * that LogBookLive sends a draft only to destinations of the matching program.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using RttyStation.Core.Log;

namespace RttyStation.Core.Tests;

/// <summary>A QSO sent to each kind of log destination, received by listeners on loopback.</summary>
public sealed class LogSenderTests
{
    /// <summary>
    /// A lowercase call and 14.0835 MHz, so records must show the call upper-cased and the band
    /// derived as 20 m.
    /// </summary>
    private static readonly QsoRecord Qso = new()
    {
        Call = "dl1abc", FrequencyMHz = 14.0835, Mode = "RTTY", StationCallsign = "IK2XYZ",
        TimeOnUtc = new DateTime(2026, 12, 15, 10, 20, 30, DateTimeKind.Utc),
        TimeOffUtc = new DateTime(2026, 12, 15, 10, 22, 0, DateTimeKind.Utc),
    };

    [Fact]
    public async Task EachFormatCarriesCallBandModeAndTime()
    {
        // Port 0 lets the system pick a free port, which is read back on the next line.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int udpPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int tcpPort = ((IPEndPoint)tcp.LocalEndpoint).Port;
        var file = Path.Combine(Directory.CreateTempSubdirectory("log").FullName, "out.adi");
        // A bare file name lands in the current folder.
        var bareFile = $"log-{Guid.NewGuid():N}.adi";
        // Accepted asynchronously, so a busy thread pool cannot hold up N3FJP's connect timeout.
        async Task<string> AcceptN3fjp()
        {
            using var client = await tcp.AcceptTcpClientAsync();
            return await new StreamReader(client.GetStream(), Encoding.ASCII).ReadToEndAsync();
        }
        // Started before SendAll, so the listener is already accepting when the TCP destination
        // connects. The stream is read until the sender closes it.
        var n3fjpRead = AcceptN3fjp();

        // All three UDP destinations share one port, so the datagrams below are read in the order
        // their destinations are listed here.
        var errors = LogSender.SendAll(Qso, new[]
        {
            new LogDestination { Enabled = true, Format = LogFormat.Adif, Port = udpPort },
            new LogDestination { Enabled = true, Format = LogFormat.N1mm, Port = udpPort },
            new LogDestination { Enabled = true, Format = LogFormat.Wsjtx, Port = udpPort },
            new LogDestination { Enabled = true, Format = LogFormat.N3fjp, Port = tcpPort },
            new LogDestination { Enabled = true, Format = LogFormat.AdifFile, FilePath = file },
            new LogDestination { Enabled = true, Format = LogFormat.AdifFile, FilePath = bareFile },
            new LogDestination { Enabled = false, Format = LogFormat.Adif, Port = 9 },
        }, "1.0");
        Assert.Empty(errors);

        var remote = new IPEndPoint(IPAddress.Any, 0);
        string Next() => Encoding.UTF8.GetString(udp.Receive(ref remote));
        // The three UDP formats yield five datagrams: an ADIF record, an XML record, then a
        // heartbeat, a logged message and a logged-ADIF message from the third destination.
        // Receive has no timeout here, so a missing datagram hangs the test.
        string adif = Next(), n1mm = Next(), heartbeat = Next(), logged = Next(), loggedAdif = Next();
        var n3fjp = await n3fjpRead;

        var bareRecord = File.ReadAllText(bareFile);
        // Removed right after reading, because it was written to the current folder rather than a
        // temp folder.
        File.Delete(bareFile);
        // Every ADIF-style record must carry the same fields: "DL1ABC" is 6 characters, "20m" is
        // 3, and 10:20:30 becomes 102030.
        foreach (var record in new[] { adif, loggedAdif, n3fjp, File.ReadAllText(file), bareRecord })
        {
            Assert.Contains("<CALL:6>DL1ABC", record, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("<BAND:3>20m", record, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("<MODE:4>RTTY", record, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("<TIME_ON:6>102030", record, StringComparison.OrdinalIgnoreCase);
        }
        Assert.Contains("<CHECKLOG>", n3fjp);
        Assert.Contains("<call>DL1ABC</call>", n1mm);
        // The XML record gives the band as 14, in MHz, rather than as 20m.
        Assert.Contains("<band>14</band>", n1mm);
        Assert.Contains("<mode>RTTY</mode>", n1mm);
        Assert.Contains("<timestamp>2026-12-15 10:20:30</timestamp>", n1mm);
        Assert.Contains("RttyStation", heartbeat);
        Assert.Contains("DL1ABC", logged);
        Assert.Contains("RTTY", logged);
        tcp.Stop();
    }

    [Fact]
    public void UnreachableDestinationBecomesAnErrorRow()
    {
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        // Stopping the listener right after it took a port leaves a port that refuses connections.
        closed.Stop();
        var dead = new LogDestination { Enabled = true, Format = LogFormat.N3fjp, Port = port };
        // An ADIF file destination with no FilePath.
        var noFile = new LogDestination { Enabled = true, Format = LogFormat.AdifFile };

        var errors = LogSender.SendAll(Qso, new[] { dead, noFile }, "1.0");

        // One error row per failed destination, in the order the destinations were given.
        Assert.Equal(new[] { dead, noFile }, errors.Select(e => e.Destination));
        Assert.All(errors, e => Assert.False(string.IsNullOrEmpty(e.Error)));
    }

    [Fact]
    public void LogBookDraftGoesOnlyToLogBookTargets()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        // A 2 s timeout, so a missing draft makes Receive throw instead of hanging.
        udp.Client.ReceiveTimeout = 2000;
        // Call and locator are given in lower case; the draft is expected to upper-case both.
        var draft = LogBookLive.Draft("dl1abc", "Hans", "Berlin", "RTTY", "jo62", Qso.TimeOnUtc);

        LogBookLive.Send(draft, new[]
        {
            new LogDestination { Enabled = true, Program = LogPrograms.Log4Om, Format = LogFormat.Adif, Port = port },
            new LogDestination { Enabled = true, Program = LogPrograms.LogBook, Format = LogFormat.Adif, Port = port },
        });

        var remote = new IPEndPoint(IPAddress.Any, 0);
        var text = Encoding.UTF8.GetString(udp.Receive(ref remote));
        Assert.Equal("<APP_LOGBOOK_CMD:5>DRAFT <CALL:6>DL1ABC <NAME:4>Hans <QTH:6>Berlin <MODE:4>RTTY <GRIDSQUARE:4>JO62 <QSO_DATE:8>20261215 <TIME_ON:6>102030 <EOR>", text);
        // Both destinations share this port, so an empty buffer shows that the other program's
        // destination got nothing.
        Assert.Equal(0, udp.Available);
    }
}
