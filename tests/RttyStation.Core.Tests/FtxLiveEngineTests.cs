/*
 * Builds one full FT8 or FT4 slot of noisy audio carrying FtxEncoder signals and feeds it to
 * FtxLiveEngine in 4000-sample blocks. The test checks that the decoded slot holds every sent text
 * near its audio frequency and reports the slot's start time. RunSlot waits up to 20 s for
 * SlotDecoded, so decoding may finish off the calling thread. A slot of noise alone must decode
 * nothing.
 */
using RttyStation.Core.Ftx;

namespace RttyStation.Core.Tests;

public sealed class FtxLiveEngineTests
{
    /// <summary>One slot of FtxEncoder signals (starting 0.5 s in) plus Gaussian noise, fed through ProcessAudio on the file clock.</summary>
    private static FtxSlotResult RunSlot(FtxProtocol p, int rate, params (string Text, double Hz)[] messages)
    {
        var rnd = new Random(7);
        // 7.5 s for FT4 and 15 s for FT8; for example, FT8 at 12000 Hz gives 180000 samples.
        var audio = new float[(int)((p == FtxProtocol.Ft4 ? 7.5 : 15) * rate)];
        // Scaling by the square root of rate/12000 keeps the noise density the same at any rate;
        // at 48000 Hz sigma doubles to 0.34.
        double sigma = 0.17 * Math.Sqrt(rate / 12000.0);
        for (int i = 0; i < audio.Length; i++)
            audio[i] = (float)(sigma * Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())) * Math.Cos(2 * Math.PI * rnd.NextDouble()));
        foreach (var (text, hz) in messages)
        {
            Assert.Equal(FtxMessageRc.Ok, FtxMessage.Encode(text, null, out var msg));
            float[] wave = FtxEncoder.Synthesize(FtxEncoder.Tones(msg.Payload, p), p, hz, rate);
            // Each message starts rate/2 samples (0.5 s) into the slot and is added at 0.05
            // amplitude on top of the noise.
            for (int i = 0; i < wave.Length; i++) audio[rate / 2 + i] += 0.05f * wave[i];
        }
        // The fixed clock reads 12:00:03, inside the slot that starts at 12:00:00 for both the 15
        // s and 7.5 s slot lengths.
        var engine = new FtxLiveEngine(p, rate, () => new DateTime(2026, 1, 1, 12, 0, 3, DateTimeKind.Utc));
        var done = new TaskCompletionSource<FtxSlotResult>();
        // TrySetResult keeps a second event from throwing.
        engine.SlotDecoded += r => done.TrySetResult(r);
        engine.UseFileClock();
        for (int i = 0; i < audio.Length; i += 4000) engine.ProcessAudio(audio.AsSpan(i, Math.Min(4000, audio.Length - i)));
        Assert.True(done.Task.Wait(20000));
        return done.Task.Result;
    }

    [Theory]
    [InlineData(FtxProtocol.Ft8, 12000)]
    [InlineData(FtxProtocol.Ft4, 48000)]
    public void EncodedSlotDecodesWithTextsAndFrequencies(FtxProtocol p, int rate)
    {
        (string, double)[] sent = { ("CQ K1ABC FN42", 640), ("W9XYZ K1ABC -12", 1210), ("TNX BOB 73 GL", 2005) };
        var slot = RunSlot(p, rate, sent);
        Assert.Equal(new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc), slot.SlotStartUtc);
        Assert.Equal(sent.Length, slot.Messages.Count);
        foreach (var (text, hz) in sent)
            Assert.InRange(Assert.Single(slot.Messages, m => m.Text == text).FrequencyHz, hz - 3, hz + 3);
    }

    [Fact]
    public void NoiseAloneGivesNoMessage() => Assert.Empty(RunSlot(FtxProtocol.Ft8, 12000).Messages);
}
