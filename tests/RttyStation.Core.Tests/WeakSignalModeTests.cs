/*
 * Checks the JT65, Q65 and MSK144 code paths: band-plan lookups, JT65 message packing and the
 * limits of the JT65 Reed-Solomon decoder. Each live engine must also decode two encoded messages
 * mixed into Gaussian noise. The live tests synthesize tones with each mode's encoder and add them
 * at set offsets and gains. They then stream the audio through the engine on its file clock and
 * compare the first decoded slot's texts with the sent ones.
 */
using RttyStation.Core.Config;
using RttyStation.Core.Ftx;
using RttyStation.Core.Jt65;
using RttyStation.Core.Msk144;
using RttyStation.Core.Q65;
using RttyStation.Core.Rig;

namespace RttyStation.Core.Tests;

/// <summary>JT65, Q65 and MSK144: encoder audio plus noise through each live engine, and the
/// JT65 message packer and Reed-Solomon decoder; the three modes' band-plan dials.</summary>
public sealed class WeakSignalModeTests
{
    const string Cq = "CQ K1ABC FN42";

    [Fact]
    public void BandPlanGivesEachModeItsDialSegment()
    {
        // Each segment is expected to run 0.0005 MHz, or 500 Hz, either side of the dial; on 20m
        // that gives 14.0755 to 14.0765 MHz.
        var dials = new[] { ("20m", DigitalMode.Jt65, 14.076), ("2m", DigitalMode.Q65, 144.116), ("70cm", DigitalMode.Msk144, 432.360) };
        foreach (var (band, mode, dial) in dials)
        {
            var segment = ModeBandPlan.Find(band, mode);
            Assert.NotNull(segment);
            Assert.Equal(dial, segment.Default, 6);
            Assert.Equal(dial - 0.0005, segment.Low, 6);
            Assert.Equal(dial + 0.0005, segment.High, 6);
        }
        // A band with no entry for the mode must return null.
        Assert.Null(ModeBandPlan.Find("20m", DigitalMode.Q65));
    }

    [Fact]
    public void Jt65MessageKeepsASlashAffixAndASevenCharacterCall()
    {
        // Pack followed by Unpack must return each text unchanged, including a CQ with a slash
        // affix and a report naming a seven-character call.
        foreach (string text in new[] { "CQ /AB JO22", "K1ABC 3DA0XYZ -15" })
            Assert.Equal(text, Jt65Message.Unpack(Jt65Message.Pack(text)));
    }

    [Fact]
    public void ReedSolomonCorrectsErrorsAndErasuresAndRefusesTooMany()
    {
        var rnd = new Random(7);
        int[] sent = Jt65Code.Encode(Jt65Message.Pack("K1ABC W9XYZ EN37"));
        int[] positions = Enumerable.Range(0, 63).OrderBy(_ => rnd.Next()).ToArray();
        // 12 errors and 26 erasures: 2·12 + 26 = 50 of the 51 parity symbols.
        var code = Jt65Rs.SentToKarn(sent);
        // Corrupts the first 38 shuffled positions by XOR with a value from 1 to 63, never zero,
        // so each one is a real symbol error. Positions 12 to 37 are then declared as erasures,
        // which leaves 12 unflagged errors.
        foreach (int k in positions.Take(38)) code[k] ^= 1 + rnd.Next(63);
        // Decode corrects the code array in place and signals failure with a negative return.
        Assert.True(Jt65Rs.Decode(code, positions.Skip(12).Take(26).ToArray()) >= 0);
        Assert.Equal("K1ABC W9XYZ EN37", Jt65Message.Unpack(Jt65Rs.MessageFromKarn(code)));

        // 30 errors without erasures are beyond the 25 the code can correct.
        code = Jt65Rs.SentToKarn(sent);
        foreach (int k in positions.Take(30)) code[k] ^= 1 + rnd.Next(63);
        Assert.True(Jt65Rs.Decode(code, Array.Empty<int>()) < 0);
    }

    [Fact]
    public void Jt65LiveEngineDecodesEncodedCqAndReport()
    {
        const string report = "W9XYZ K1ABC -12";
        // Gives fifty seconds of noise at 11025 Hz, the rate the JT65 engine is built with; using
        // the rate as the seed gives each test different noise.
        var audio = Noise(50 * 11025, 11025);
        // Both JT65 signals start at sample 11025, one second into the audio, at 800 and 1500 Hz,
        // each scaled by Weak.
        Add(audio, Jt65Encoder.Synthesize(Jt65Code.Tones(Cq), 0, 800, 11025), 11025, Weak);
        Add(audio, Jt65Encoder.Synthesize(Jt65Code.Tones(report), 0, 1500, 11025), 11025, Weak);
        Assert.Equal([Cq, report], Run(new Jt65LiveEngine(0, 11025, () => Clock), audio, FtxProtocol.Jt65));
    }

    [Fact]
    public void Q65LiveEngineDecodesEncodedCqAndReport()
    {
        const string report = "W9XYZ K1ABC -12";
        var audio = Noise(15 * 12000, 12000);
        // Both Q65 signals start at sample 6000, half a second in, and the same 15 is passed to
        // the encoder and to the engine.
        Add(audio, Q65Encoder.Synthesize(Q65Code.Tones(Payload(Cq)), 15, 0, 800, 12000), 6000, Weak);
        Add(audio, Q65Encoder.Synthesize(Q65Code.Tones(Payload(report)), 15, 0, 1500, 12000), 6000, Weak);
        Assert.Equal([Cq, report], Run(new Q65LiveEngine(15, 0, 12000, () => Clock), audio, FtxProtocol.Q65));
    }

    [Fact]
    public void Msk144LiveEngineDecodesEncodedCqAndReport()
    {
        const string report = "W9XYZ K1ABC R+05";
        // Unlike the JT65 and Q65 tests, the MSK144 signals are added at gain 1, starting 2 s and
        // 9 s in, so both pings fall within the 15 s of audio.
        var audio = Noise(15 * 12000, 12000);
        // Two short pings, each a few 72 ms frames long.
        foreach (var (text, at) in new[] { (Cq, 2 * 12000), (report, 9 * 12000) })
            Add(audio, Msk144Code.Synthesize(Msk144Code.Tones(Msk144Code.FrameBitsFor(Payload(text))), 0.4, 12000), at);
        Assert.Equal([Cq, report], Run(new Msk144LiveEngine(15, 12000, () => Clock), audio, FtxProtocol.Msk144));
    }

    /// <summary>Amplitude of the JT65 and Q65 signals against noise of σ = 1: about -17 dB in
    /// 2500 Hz, where a signal's own data tones raise no false sync candidates.</summary>
    const float Weak = 0.13f;

    /// <summary>
    /// A fixed UTC time is handed to each engine as its clock.
    /// </summary>
    static readonly DateTime Clock = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    static byte[] Payload(string text)
    {
        // Asserting that encoding succeeds makes a bad test message fail here rather than show up
        // as a missed decode.
        Assert.Equal(FtxMessageRc.Ok, FtxMessage.Encode(text, null, out var message));
        return message.Payload;
    }

    /// <summary>Gaussian noise, σ = 1.</summary>
    static float[] Noise(int length, int seed)
    {
        var rnd = new Random(seed);
        var x = new float[length];
        for (int i = 0; i < length; i++)
            x[i] = (float)(Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())) * Math.Cos(2 * Math.PI * rnd.NextDouble()));
        return x;
    }

    static void Add(float[] audio, float[] signal, int at, float gain = 1)
    {
        // Stops at the end of the audio, so a signal that runs past it is cut off instead of
        // overflowing the array.
        for (int i = 0; i < signal.Length && at + i < audio.Length; i++) audio[at + i] += gain * signal[i];
    }

    /// <summary>Feeds the audio on the file clock and returns the texts of the first slot decoded,
    /// in ordinal order.</summary>
    static List<string> Run(IFtxLiveEngine engine, float[] audio, FtxProtocol protocol)
    {
        var result = new TaskCompletionSource<FtxSlotResult>();
        // TrySetResult keeps only the first slot, and any slot raised later while the remaining
        // audio is fed is ignored.
        engine.SlotDecoded += r => result.TrySetResult(r);
        engine.UseFileClock();
        for (int i = 0; i < audio.Length; i += 4096)
            engine.ProcessAudio(audio.AsSpan(i, Math.Min(4096, audio.Length - i)));
        // The slot result may arrive on another thread, so the wait allows up to 30 s.
        Assert.True(result.Task.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(protocol, result.Task.Result.Protocol);
        return result.Task.Result.Messages.Select(m => m.Text).Order(StringComparer.Ordinal).ToList();
    }
}
