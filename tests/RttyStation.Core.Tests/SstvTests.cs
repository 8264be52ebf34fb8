/*
 * Encodes a synthetic test picture at 12 kHz with SstvEncoder and decodes it with SstvDecoder. The
 * test checks the detected mode, whether it came from the VIS header, whether the image completed,
 * and the mean per-byte error of the decoded lines. A second test cuts off the start of the audio,
 * so the decoder must find Robot 36 from line sync alone.
 */
using RttyStation.Core.Sstv;

namespace RttyStation.Core.Tests;

public sealed class SstvTests
{
    private const int Rate = 12000;

    /// <summary>Red across, green down, blue in 64-pixel squares.</summary>
    private static byte[] Picture(SstvMode mode)
    {
        // Holds three RGB bytes per pixel in row-major order, which is the same layout the
        // LineDecoded handler indexes.
        var rgb = new byte[mode.Width * mode.Height * 3];
        for (int i = 0; i < rgb.Length; i += 3)
        {
            int x = i / 3 % mode.Width, y = i / 3 / mode.Width;
            (rgb[i], rgb[i + 1], rgb[i + 2]) = ((byte)(x * 255 / mode.Width), (byte)(y * 255 / mode.Height), (byte)((x / 64 + y / 64) % 2 == 0 ? 40 : 210));
        }
        return rgb;
    }

    /// <summary>Feeds the audio and a second of silence to a decoder; the mean error is per byte
    /// of the decoded lines against the test picture.</summary>
    private static (SstvMode? Mode, bool FromVis, bool Complete, double Error) Decode(SstvMode mode, float[] audio)
    {
        var decoder = new SstvDecoder(Rate);
        var picture = Picture(mode);
        SstvMode? started = null;
        bool fromVis = false, complete = false;
        // The count starts at a tiny positive value, so a decode that yields no lines returns an
        // error of 0 instead of dividing by zero.
        double error = 0, count = 1e-9;
        decoder.ImageStarted += (m, vis) => (started, fromVis) = (m, vis);
        decoder.ImageEnded += (_, c) => complete = c;
        decoder.LineDecoded += (line, row) =>
        {
            // Each row holds a whole line's RGB bytes, so line * row.Length is that line's offset
            // into the test picture.
            for (int i = 0; i < row.Length; i++) error += Math.Abs(row[i] - picture[line * row.Length + i]);
            count += row.Length;
        };
        // A second of silence is appended so the decoder can run past the image's end and raise
        // ImageEnded. The 4096-sample chunks imitate streamed input.
        foreach (var chunk in audio.Concat(new float[Rate]).Chunk(4096)) decoder.Process(chunk);
        return (started, fromVis, complete, error / count);
    }

    [Theory]
    [InlineData("Martin 1")]
    [InlineData("Robot 36")]
    public void PictureComesBackWithItsVis(string name)
    {
        var mode = SstvMode.FromName(name)!;
        var (got, fromVis, complete, error) = Decode(mode, SstvEncoder.Encode(mode, Picture(mode), Rate));
        Assert.Equal((mode, true, true), (got, fromVis, complete));
        Assert.True(error < 5, $"mean error {error:F1}");
    }

    [Fact]
    public void Robot36WithoutVisIsFoundBySync()
    {
        var mode = SstvMode.Robot36;
        // The slice drops the first 910 * 12000 / 1000 = 10920 samples. After that the decoder
        // must report no VIS, and the error bound is looser than for a full decode.
        var (got, fromVis, _, error) = Decode(mode, SstvEncoder.Encode(mode, Picture(mode), Rate)[(910 * Rate / 1000)..]);
        Assert.Equal((mode, false), (got, fromVis));
        Assert.True(error < 10, $"mean error {error:F1}");
    }
}
