/*
 * Sends text through TxController, renders each mark or space element to audio with TxMonitor, and
 * feeds that audio straight into a ReceiverEngine built from the same settings. The test then
 * checks that the decoded characters give back the text.
 */
using RttyStation.Core;
using RttyStation.Core.Engine;
using RttyStation.Core.Tx;

namespace RttyStation.Core.Tests;

public sealed class RttyRoundTripTests
{
    [Fact]
    public void TextThroughTxControllerMonitorAndReceiverComesBack()
    {
        const int rate = 8000;
        var settings = new RttySettings { Atc = AtcMode.Optimal };
        var tx = new TxController(settings);
        var rx = new ReceiverEngine(rate, settings);
        int produced = 0;
        double expected = 0;
        using (var monitor = new TxMonitor(settings, rate, s => { rx.ProcessAudio(s); produced += s.Length; }))
        {
            tx.Enqueue("CQ DE IK0ABC 599 TU");
            tx.RequestEnd();
            tx.Start();
            while (tx.Next(out bool mark, out double bits)) { monitor.AddElement(mark, bits); expected += bits; }
        }
        // The summed element lengths are in bits, and multiplying by rate / BaudRate samples per
        // bit turns that total into the number of samples the monitor should produce.
        expected *= rate / settings.BaudRate;
        // The monitor's callback may run on another thread, so produced is read with Volatile and
        // polled for up to five seconds. The two-sample slack allows for rounding.
        Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref produced) >= expected - 2, 5000));
        Assert.Equal("CQ DE IK0ABC 599 TU", string.Concat(rx.ReceivedChars).Trim());
    }
}
