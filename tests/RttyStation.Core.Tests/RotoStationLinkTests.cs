/*
 * Starts a Python script that acts as a rotator on a free loopback UDP port and waits for its
 * ready line. It then drives a RotoStationLink through a query, a turn and a stop, checking the
 * reported heading after each step. After the script is killed, a query must come back null within
 * its short timeout.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using RttyStation.Core.Rotator;

namespace RttyStation.Core.Tests;

/// <summary>RotoStationLink against the RotoStation stand-in (stubs/rotostation.py) on loopback.</summary>
public sealed class RotoStationLinkTests
{
    [Fact]
    public async Task TurnsQueriesAndStopsTheRotator()
    {
        int port = FreeUdpPort();
        // The script receives the port and two numbers. The first query expects 10, which ties the
        // first number to the starting heading.
        using var stub = Process.Start(new ProcessStartInfo("python3",
            $"{Path.Combine(Root(), "stubs", "rotostation.py")} {port} 10 60") { UseShellExecute = false, RedirectStandardOutput = true })!;
        using var link = new RotoStationLink(port);
        try
        {
            // Reading the ready line first means the script is listening before the link sends its
            // first datagram.
            Assert.Equal("ready", await stub.StandardOutput.ReadLineAsync());
            Assert.Equal(10, await link.QueryAsync(TimeSpan.FromSeconds(2)));

            await link.TurnAsync(190);
            await Task.Delay(700);
            var turning = await link.QueryAsync(TimeSpan.FromSeconds(2));
            Assert.InRange(turning!.Value, 30, 180);

            await link.StopAsync();
            var stopped = await link.QueryAsync(TimeSpan.FromSeconds(2));
            // Two reads taken 300 ms apart must agree, which shows the heading no longer moves
            // after the stop.
            await Task.Delay(300);
            Assert.Equal(stopped, await link.QueryAsync(TimeSpan.FromSeconds(2)));
        }
        finally
        {
            stub.Kill();
        }
        Assert.Null(await link.QueryAsync(TimeSpan.FromMilliseconds(300)));
    }

    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Binding to port 0 lets the system choose a free port; the probe is disposed before the
        // port is handed out.
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    private static string Root()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "RttyStation.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
