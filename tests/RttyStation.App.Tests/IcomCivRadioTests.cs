/*
 * Integration test runs IcomCivRadio over a pseudo-terminal pair made by socat, with a Python
 * script on the other end answering CI-V frames at address 94. It reads the first VFO, sets a new
 * frequency, and checks that only the selected VFO moved while the unselected one stays at 14.080
 * MHz and split stays off. Both child processes are killed in the finally block whatever the
 * asserts do.
 */
using System.Diagnostics;
using RttyStation.App.Radio;
using RttyStation.Core.Config;

namespace RttyStation.App.Tests;

/// <summary>
/// IcomCivRadio against the CI-V radio stand-in (stubs/civ_radio.py) on a pty pair made by socat.
/// </summary>
public sealed class IcomCivRadioTests
{
    [Fact]
    public void ReadsTheVfoAndSetsAFrequency()
    {
        var dir = Directory.CreateTempSubdirectory("civ").FullName;
        string app = Path.Combine(dir, "app"), radioEnd = Path.Combine(dir, "radio");
        using var socat = Process.Start(new ProcessStartInfo("socat",
            $"pty,raw,echo=0,link={app} pty,raw,echo=0,link={radioEnd}") { UseShellExecute = false })!;
        Process? stub = null;
        try
        {
            // socat creates the links asynchronously, so the test waits up to 50 × 50 ms = 2.5 s
            // for both to appear.
            for (int i = 0; i < 50 && !(File.Exists(app) && File.Exists(radioEnd)); i++) Thread.Sleep(50);
            stub = Process.Start(new ProcessStartInfo("python3",
                $"{Path.Combine(Root(), "stubs", "civ_radio.py")} {radioEnd} 94") { UseShellExecute = false })!;
            // Gives the script time to open its end of the pair before the radio starts polling.
            Thread.Sleep(300);

            var config = new AppConfig { RigType = RigTypes.IcomCiv, CivPort = app, CivAddress = "94", CivBaudRate = 19200, RigPollSeconds = 10 };
            using var ports = new SharedSerialPorts();
            using var radio = RadioFactory.Create(config, ports, () => false, () => false);
            Assert.IsType<IcomCivRadio>(radio);
            radio.Start(config);

            Assert.Equal(14.074, HamlibRadioTests.Retry(radio.ReadVfo)!.SelectedMHz, 6);
            Assert.Null(radio.SetFrequency(7.040, usbData: true));
            var vfo = HamlibRadioTests.Retry(radio.ReadVfo)!;
            Assert.Equal(7.040, vfo.SelectedMHz, 6);
            Assert.Equal(14.080, vfo.UnselectedMHz!.Value, 6);
            Assert.False(vfo.Split);
        }
        finally
        {
            stub?.Kill();
            socat.Kill();
        }
    }

    private static string Root()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "RttyStation.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
