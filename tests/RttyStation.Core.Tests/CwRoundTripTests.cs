/*
 * Keys a text through CwElementSource with a speed setting of 28 and renders it as a noisy 703 Hz
 * tone. CwDecoder, set to 650 Hz, must first acquire the real tone, then decode the text and a
 * speed near 28 on a second pass. A second test checks the zero-beat helpers' dial correction and
 * their verdicts on where a tone ended up.
 */
using RttyStation.Core.Cw;

namespace RttyStation.Core.Tests;

public sealed class CwRoundTripTests
{
    [Fact]
    public void KeyedTextRenderedAsToneComesBackAfterAcquiringIt()
    {
        const int rate = 8000;
        const string text = "CQ DE IK0ABC 5NN TU <KN>";
        var tx = new CwElementSource(28);
        foreach (char c in text) tx.Enqueue(c);
        tx.RequestEnd();
        // Key-down elements become a 703 Hz tone, key-up ones silence, all with some noise.
        var audio = new List<float>(new float[rate / 2]);
        while (tx.Next(out bool down, out double ms))
            for (int i = 0; i < ms * rate / 1000; i++) audio.Add(down ? 0.3f * MathF.Sin(2 * MathF.PI * 703 * audio.Count / rate) : 0);
        audio.AddRange(new float[rate / 2]);
        var noise = new Random(5);
        var samples = audio.Select(s => s + (float)(0.1 * (noise.NextDouble() - 0.5))).ToArray();

        var rx = new CwDecoder(rate, 650);
        rx.Acquire(650, 200);
        rx.Process(samples);
        Assert.True(rx.LastAcquireFound);
        Assert.InRange(rx.Frequency, 701, 705);
        // The first pass only finds the tone. Its characters are discarded before the same samples
        // are decoded again at the acquired frequency.
        rx.ReceivedChars.Clear();
        rx.Process(samples);
        Assert.Equal(text, string.Concat(rx.ReceivedChars).Trim());
        Assert.InRange(rx.Wpm, 26, 30);
    }

    [Fact]
    public void ZeroBeatCorrectsTheDialAndTellsWhereTheToneLanded()
    {
        int side = CwZeroBeat.EffectiveSide(-1, reverse: true);
        // On the reversed side, a tone heard at 700 Hz against a 600 Hz target gives a dial
        // correction of +100.
        Assert.Equal(100, CwZeroBeat.DialCorrectionHz(700, 600, side));
        // For a tone at 700 aimed at 600: landing near 600 (610, within 15 Hz) is confirmed,
        // moving about 100 Hz the other way (795) is the wrong side, and not moving at all (700)
        // is unknown.
        Assert.Equal(ZeroBeatCheck.Confirmed, CwZeroBeat.Verify(600, 700, 610, 15));
        Assert.Equal(ZeroBeatCheck.WrongSide, CwZeroBeat.Verify(600, 700, 795, 15));
        Assert.Equal(ZeroBeatCheck.Unknown, CwZeroBeat.Verify(600, 700, 700, 15));
    }
}
