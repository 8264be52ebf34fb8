using RttyStation.Core.Fax;

namespace RttyStation.Core.Tests;

public sealed class FaxTests
{
    [Fact]
    public void EncodedPictureIsDecodedAfterStartTonePhasingAndStopTone()
    {
        const int rate = 8000, width = 200, lines = 12;
        // A bright band over the left 30% of each line, mid grey elsewhere.
        var gray = new byte[width * lines];
        for (int i = 0; i < gray.Length; i++) gray[i] = (byte)(i % width < 60 ? 255 : 100);

        var decoder = new FaxDecoder(rate) { Lpm = 240 };
        var decoded = new List<byte[]>();
        bool stopTone = false;
        decoder.LineDecoded += (_, line) => decoded.Add(line);
        decoder.ImageEnded += fromStop => stopTone = fromStop;
        // Fed in 0.1 s blocks, as the sound card delivers it.
        foreach (var block in FaxEncoder.Encode(gray, width, rate, lpm: 240).Chunk(800)) decoder.Process(block);
        Assert.True(stopTone);
        Assert.InRange(decoded.Count, lines, lines + 12);
        foreach (var line in decoded.Take(lines))
        {
            Assert.InRange(line[(int)(0.15 * line.Length)], 220, 255);
            Assert.InRange(line[(int)(0.65 * line.Length)], 80, 120);
        }
    }
}
