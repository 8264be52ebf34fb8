/*
 * Sends two letters through HellTxSource in Feld mode at 1000 Hz and reads the noisy audio back
 * with HellReceiver in 500-sample blocks. It then draws the received tape column by column, each
 * 14 pixels tall. The test looks for the H (two full bars joined by a middle bar) and the I (a
 * full bar between end serifs), with blank columns between them.
 */
using RttyStation.Core.Hell;

namespace RttyStation.Core.Tests;

public sealed class HellRoundTripTests
{
    [Fact]
    public void TextThroughTxSourceShowsItsGlyphsOnTheTape()
    {
        const int rate = 8000;
        var tx = new HellTxSource(HellMode.Feld, 1000, rate);
        var rx = new HellReceiver(rate, HellMode.Feld, 1000);
        foreach (char c in "HI") tx.Enqueue(c);
        tx.RequestEnd();
        tx.Start();
        var buffer = new float[500];
        var noise = new Random(3);
        // Each noisy block goes to the receiver right away, as in live reception, until the source
        // reports it has finished.
        while (!tx.Finished)
        {
            tx.Read(buffer, 0, buffer.Length);
            for (int i = 0; i < buffer.Length; i++) buffer[i] += (float)(0.3 * (noise.NextDouble() - 0.5));
            rx.Process(buffer);
        }
        // One text row per tape column, bottom pixel first.
        var tape = string.Join(" ", rx.Columns.Select(col => string.Concat(col.Select(v => v > 128 ? '#' : '.'))));
        const string full = "##############", bar = "......##......", ends = "##..........##", none = "..............";
        Assert.Contains(string.Join(" ", full, bar, bar, bar, full, none, none, none, ends, full, ends, none, none), tape);
    }
}
