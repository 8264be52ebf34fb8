/*
 * For each test instance, starts a local NTP server as a child process on a free loopback port and
 * kills it in Dispose. The tests check a successful sync in system-clock mode with the client's
 * clock set two seconds back. They also check a timeout against a socket that never answers and
 * the refusal of a hand-made reply that has no transmit time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using RttyStation.Core.Time;

namespace RttyStation.Core.Tests;

/// <summary>
/// NtpClient and TimeSyncService against Debian's chronyd serving its local clock on a loopback
/// port (it never sets this machine's clock: -x).
/// </summary>
public sealed class TimeSyncTests : IDisposable
{
    private readonly Process _chrony;
    private readonly string _server;

    public TimeSyncTests()
    {
        int port = FreeUdpPort();
        var dir = Directory.CreateTempSubdirectory("chrony").FullName;
        var conf = Path.Combine(dir, "chrony.conf");
        File.WriteAllText(conf, $"port {port}\ncmdport 0\nbindaddress 127.0.0.1\nlocal stratum 8\nallow 127.0.0.1\npidfile {dir}/chronyd.pid\n");
        _chrony = Process.Start(new ProcessStartInfo("/usr/sbin/chronyd", $"-f {conf} -x -d -u root")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true })!;
        _server = $"127.0.0.1:{port}";
    }

    [Fact]
    public async Task SystemClockModeHandsTheServersOffsetToTheSetter()
    {
        var setter = new RecordingSetter();
        var service = new TimeSyncService(new TimeSyncSettings
        {
            Servers = [new(_server)], Mode = TimeCorrectionMode.SystemClock, ServersPerSync = 1, TimeoutMs = 1000,
        }, setter);
        // Moving the client's idea of now back 2 s makes the server appear 2 s ahead, so the
        // measured offset should be about +2.
        NtpClient.LocalUtcNow = () => DateTime.UtcNow.AddSeconds(-2);
        try
        {
            bool synced = false;
            // The server may not answer until it has finished starting, so the sync is retried up
            // to 50 times at 200 ms intervals, about 10 s in all.
            for (int i = 0; i < 50 && !(synced = await service.SyncNowAsync()); i++) await Task.Delay(200);

            Assert.True(synced);
            var entry = service.Log.Last(e => e.Success);
            Assert.InRange(entry.DelaySeconds, 0, 0.5);
            Assert.Equal(8, entry.Stratum);
            // NTP bounds the offset's error by half the round trip; a busy machine stretches that.
            Assert.InRange(Assert.Single(setter.Offsets), 1.99 - entry.DelaySeconds / 2, 2.01 + entry.DelaySeconds / 2);
            // In SystemClock mode the offset goes to the setter, so the service's own offset stays
            // 0.
            Assert.Equal(0, service.OffsetSeconds);
        }
        finally
        {
            // Restores the static clock hook, which every later NtpClient query in the process
            // shares.
            NtpClient.LocalUtcNow = () => DateTime.UtcNow;
        }
    }

    [Fact]
    public async Task SilentServerTimesOutIntoAFailedResult()
    {
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var host = $"127.0.0.1:{((IPEndPoint)silent.Client.LocalEndPoint!).Port}";

        // The silent socket is bound, so loopback packets arrive but get no reply, and the client
        // must report a timeout rather than another error.
        var result = await NtpClient.QueryAsync(host, 300);

        Assert.False(result.Success);
        Assert.Equal(NtpErrorKind.Timeout, result.Kind);
        // The same silence through the service must return false rather than throw.
        Assert.False(await new TimeSyncService(new TimeSyncSettings { Servers = [new(host)], TimeoutMs = 300 }).SyncNowAsync());
    }

    [Fact]
    public async Task ReplyWithoutATransmitTimeIsRefused()
    {
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var query = NtpClient.QueryAsync($"127.0.0.1:{((IPEndPoint)server.Client.LocalEndPoint!).Port}", 1000);
        var request = await server.ReceiveAsync();
        var reply = new byte[48];
        reply[0] = 0x24;                                        // version 4, server mode
        reply[1] = 2;                                           // stratum
        request.Buffer.AsSpan(40, 8).CopyTo(reply.AsSpan(24));  // originate echoes the request
        // Bytes 40 to 47 of the reply, the transmit timestamp, stay zero; this is the missing
        // field the client must refuse.
        await server.SendAsync(reply, request.RemoteEndPoint);

        var result = await query;

        Assert.Equal((false, NtpErrorKind.Invalid), (result.Success, result.Kind));
    }

    public void Dispose()
    {
        _chrony.Kill();
        _chrony.Dispose();
    }

    private sealed class RecordingSetter : ISystemClockSetter
    {
        public List<double> Offsets { get; } = new();

        public string Adjust(double offsetSeconds)
        {
            Offsets.Add(offsetSeconds);
            return null!;
        }
    }

    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }
}
