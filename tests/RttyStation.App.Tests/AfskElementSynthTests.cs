/*
 * Text queued on a TxController is keyed by AfskElementSynth into audio, fed block by block to a
 * ReceiverEngine with the same settings, and must decode unchanged.
 */
using RttyStation.App;
using RttyStation.Core;
using RttyStation.Core.Engine;
using RttyStation.Core.Tx;

namespace RttyStation.App.Tests;

public sealed class AfskElementSynthTests
{
    [Fact]
    public void TxControllerElementsAsAfskAudioDecodeToTheSameText()
    {
        const int rate = 8000;
        var settings = new RttySettings { Atc = AtcMode.Optimal, Reverse = true };
        var tx = new TxController(settings);
        tx.Enqueue("RYRY DE IK0ABC 599");
        tx.RequestEnd();
        tx.Start();
        var synth = new AfskElementSynth(settings, rate, tx.Next);
        var rx = new ReceiverEngine(rate, settings);
        var block = new float[333];
        // Read returns 0 when nothing is left to send; only the first n samples of a block are
        // filled.
        for (int n; (n = synth.Read(block, 0, block.Length)) > 0;)
        {
            for (int i = 0; i < n; i++) block[i] *= 0.3f;
            rx.ProcessAudio(block.AsSpan(0, n));
        }
        Assert.Equal("RYRY DE IK0ABC 599", string.Concat(rx.ReceivedChars).Trim());
    }
}
