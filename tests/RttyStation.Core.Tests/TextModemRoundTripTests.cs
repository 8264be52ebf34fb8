/*
 * Runs Olivia, Dominoex, Thor and MFSK text modems end to end. A transmit source renders queued
 * text into audio blocks, low-level noise is added, and the matching receiver must produce the
 * text somewhere in its received characters. The Dominoex and Thor receivers first get two seconds
 * of silence and must report zero quality while no signal is present.
 */
using System.Collections.Concurrent;
using RttyStation.Core.Dominoex;
using RttyStation.Core.Mfsk;
using RttyStation.Core.Olivia;
using RttyStation.Core.Thor;
using RttyStation.Core.Tx;

namespace RttyStation.Core.Tests;

public sealed class TextModemRoundTripTests
{
    private const int Rate = 8000;

    /// <summary>Sends the text through the source, adds a little noise and feeds the receiver.</summary>
    private static string RoundTrip(IAudioTextSource tx, Action<float[]> rx, ConcurrentQueue<char> received, string text)
    {
        // A fixed seed keeps the noise, and so each run, repeatable.
        var random = new Random(1);
        foreach (char c in text) tx.Enqueue(c);
        tx.RequestEnd();
        tx.Start();
        var buffer = new float[1024];
        // Reads blocks until the source reports Finished. The 2000-block guard, about 256 s of
        // audio at 8 kHz, ends the loop for a source that never finishes.
        for (int guard = 0; !tx.Finished && guard < 2000; guard++)
        {
            int n = tx.Read(buffer, 0, buffer.Length);
            var block = new float[buffer.Length];
            // Samples past n are zero-filled so every block is full length, and noise within
            // ±0.025 is added to every sample.
            for (int i = 0; i < block.Length; i++) block[i] = (i < n ? buffer[i] : 0) + (float)(random.NextDouble() - 0.5) * 0.05f;
            rx(block);
        }
        // Two seconds of silence let the receiver process the last symbols before the queue is
        // read.
        rx(new float[Rate * 2]);
        return string.Concat(received);
    }

    [Fact]
    public void OliviaTextComesBack()
    {
        var mode = OliviaMode.Parse("Olivia 16/1000")!;
        var rx = new OliviaReceiver(Rate, mode, 1500);
        string got = RoundTrip(new OliviaTxSource(mode, 1500, Rate), rx.Process, rx.ReceivedChars, "CQ DE IK0ABC K");
        // Contains, rather than Equal, tolerates stray characters decoded from noise before or
        // after the text.
        Assert.Contains("CQ DE IK0ABC K", got);
    }

    [Fact]
    public void DominoexTextComesBack()
    {
        var mode = DominoexMode.Standard[5];
        var rx = new DominoexReceiver(Rate, mode, 1500);
        rx.Process(new float[Rate * 2]);
        Assert.Equal(0, rx.Quality);
        string got = RoundTrip(new DominoexTxSource(mode, 1500, Rate), rx.Process, rx.ReceivedChars, "CQ DE IK0ABC K");
        Assert.Contains("CQ DE IK0ABC K", got);
    }

    [Fact]
    public void ThorTextComesBack()
    {
        var mode = ThorMode.Standard[5];
        var rx = new ThorReceiver(Rate, mode, 1500);
        rx.Process(new float[Rate * 2]);
        Assert.Equal(0, rx.Quality);
        string got = RoundTrip(new ThorTxSource(mode, 1500, Rate), rx.Process, rx.ReceivedChars, "CQ DE IK0ABC K");
        Assert.Contains("CQ DE IK0ABC K", got);
    }

    [Fact]
    public void MfskTextComesBack()
    {
        var rx = new MfskReceiver(Rate, MfskMode.Default, 1500);
        string got = RoundTrip(new MfskTxSource(MfskMode.Default, 1500, Rate), rx.Process, rx.ReceivedChars, "CQ DE IK0ABC K");
        Assert.Contains("CQ DE IK0ABC K", got);
    }
}
