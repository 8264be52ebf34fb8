/*
 * Integration tests drive HamlibRadio against a real rigctld running the dummy rig on loopback,
 * both where the app connects to a server the test started and where the radio starts rigctld
 * itself. The main test sets frequency and split through IRadio, then checks PTT and mode by
 * querying rigctld over a second connection of its own. The Retry helpers poll with 250 ms sleeps
 * because the radio's poll timer may hold the connection when the test calls in.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using RttyStation.App.Radio;
using RttyStation.Core.Config;

namespace RttyStation.App.Tests;

/// <summary>HamlibRadio against a real rigctld running Hamlib's dummy rig (model 1) on loopback.</summary>
public sealed class HamlibRadioTests
{
    private const string Rigctld = "/usr/bin/rigctld";

    [Theory]
    [InlineData(RigTypes.HamlibNet)]
    [InlineData(RigTypes.Hamlib)]
    public void SetsAndReadsFrequencyModeSplitAndPtt(string rigType)
    {
        Process? server = null;
        var config = new AppConfig
        {
            RigType = rigType, HamlibPath = Rigctld, HamlibModel = 1, CivPort = "/dev/null",
            PttMethod = PttMethod.CiV, RigPollSeconds = 10,
        };
        if (rigType == RigTypes.HamlibNet)
        {
            int port = FreePort();
            // -P RIG makes rigctld key PTT by CAT; -T and -t bind it to the free loopback port,
            // which the config then names as the server.
            server = Process.Start(new ProcessStartInfo(Rigctld, $"-m 1 -P RIG -T 127.0.0.1 -t {port}") { UseShellExecute = false })!;
            config.HamlibServer = $"127.0.0.1:{port}";
        }
        using var ports = new SharedSerialPorts();
        using var radio = RadioFactory.Create(config, ports, () => false, () => false);
        try
        {
            Assert.IsType<HamlibRadio>(radio);
            radio.Start(config);
            // SetFrequency returns null on success and an error string otherwise; retrying covers
            // a first call that meets the poll timer's connect.
            Assert.Null(Retry(() => radio.SetFrequency(14.074, usbData: true)));
            Assert.Null(radio.SetSplit(14.0755));
            // A poll between SetFrequency and SetSplit caches split off until the next poll, one
            // poll period (10 s) later, so the wait outlasts that period.
            var vfo = Retry(() => radio.ReadVfo() is { Split: true } v ? v : null, tries: 80);
            Assert.NotNull(vfo);
            Assert.Equal(14.074, vfo.SelectedMHz, 6);
            Assert.True(vfo.Split);
            Assert.Equal(14.0755, vfo.UnselectedMHz!.Value, 6);

            radio.CreateCatPtt("").Set(true);
            // For the rigctld the radio started, the test never chose the port, so it is read from
            // the radio's private process object.
            var (host, tcp) = rigType == RigTypes.HamlibNet
                ? HamlibRadio.ParseServer(config.HamlibServer) : ("127.0.0.1", RigctldPort(radio));
            // A separate connection reads the rig's own state rather than what the radio reports:
            // "t" answers PTT and "m" the mode.
            using var probe = RigctldConnection.TryConnect(host, tcp, 2000)!;
            Assert.Equal("1", probe.Send("t").Value("PTT"));
            Assert.Equal("PKTUSB", probe.Send("m").Value("Mode"));
            radio.CreateCatPtt("").Set(false);
            Assert.Equal("0", probe.Send("t").Value("PTT"));
        }
        finally
        {
            // Only the externally started server is killed here; the radio owns and disposes the
            // one it started.
            server?.Kill();
        }
    }

    [Fact]
    public void CatalogListsModelsFromRigctld()
    {
        var models = HamlibCatalog.Models(HamlibCatalog.FindRigctld(Rigctld));
        Assert.Contains(models, m => m.Number == 1 && m.Model == "Dummy");
        Assert.DoesNotContain(models, m => m.Number == 2);
    }

    [Fact]
    public void UnreachableServerIsReportedNotThrown()
    {
        // Nothing listens on a port just freed, so the connection must fail.
        var config = new AppConfig { RigType = RigTypes.HamlibNet, HamlibServer = $"127.0.0.1:{FreePort()}" };
        using var radio = RadioFactory.Create(config, new SharedSerialPorts(), () => false, () => false);
        radio.Start(config);
        // The failure comes back as an error string and a null VFO instead of an exception.
        Assert.NotNull(radio.SetFrequency(7.040, false));
        Assert.Null(radio.ReadVfo());
    }

    /// <summary>The first call may meet the connect lock held by the poll timer's dial.</summary>
    private static string? Retry(Func<string?> action)
    {
        string? error = null;
        // 40 tries at 250 ms give the action about 10 s; after that the last error is returned.
        for (int i = 0; i < 40; i++)
        {
            if ((error = action()) is null) return null;
            Thread.Sleep(250);
        }
        return error;
    }

    /// <summary>A read that the poll timer's own exchange may crowd out, tried until it answers.</summary>
    internal static T? Retry<T>(Func<T?> read, int tries = 40) where T : class
    {
        for (int i = 0; i < tries; i++)
        {
            if (read() is { } value) return value;
            Thread.Sleep(250);
        }
        return null;
    }

    /// <summary>The loopback port of the rigctld that HamlibRadio started itself.</summary>
    private static int RigctldPort(IRadio radio)
    {
        var field = typeof(HamlibRadio).GetField("_process", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        return ((RigctldProcess)field.GetValue(radio)!).Port;
    }

    internal static int FreePort()
    {
        // Binding to port 0 lets the system pick an unused port, read back from the local
        // endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
