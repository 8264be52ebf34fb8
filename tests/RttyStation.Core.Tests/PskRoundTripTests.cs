/*
 * Sends a line through PskTxSource 3 Hz below the receiver's tuning and adds noise. For PSK31 and
 * PSK125, PskDemodulator must return the exact text, and its AFC offset must settle between -3.5
 * and -2.5 Hz.
 */
using RttyStation.Core.Psk;

namespace RttyStation.Core.Tests;

public sealed class PskRoundTripTests
{
    [Theory]
    [InlineData(PskMode.Psk31, 1003.0)]
    [InlineData(PskMode.Psk125, 1497.0)]
    public void TextThroughTxSourceAndNoiseComesBack(PskMode mode, double rxHz)
    {
        const int rate = 8000;
        var tx = new PskTxSource(mode, rxHz - 3, rate);
        var rx = new PskDemodulator(rate, mode, rxHz);
        foreach (char c in "CQ de IK0ABC 599 tu\n") tx.Enqueue(c);
        tx.RequestEnd();
        tx.Start();
        var noise = new Random(7);
        var buffer = new float[1000];
        // Each 1000-sample block is demodulated as soon as it is read, until the source reports it
        // has finished.
        while (!tx.Finished)
        {
            tx.Read(buffer, 0, buffer.Length);
            for (int i = 0; i < buffer.Length; i++) buffer[i] += (float)(0.15 * (noise.NextDouble() - 0.5));
            rx.Process(buffer);
        }
        Assert.Equal("CQ de IK0ABC 599 tu\n", string.Concat(rx.ReceivedChars));
        Assert.InRange(rx.AfcOffsetHz, -3.5, -2.5);
    }
}
