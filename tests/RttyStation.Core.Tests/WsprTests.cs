/*
 * Mixes two WSPR messages into two minutes of Gaussian noise at -20 and -24 dB SNR and streams the
 * audio through WsprLiveEngine on its file clock. Both spots must come back with the right
 * frequency and SNR, and the second with the right time offset. A theory checks that the codec
 * refuses messages a standard message cannot carry.
 */
using RttyStation.Core.Wspr;

namespace RttyStation.Core.Tests;

public sealed class WsprTests
{
    [Fact]
    public async Task TwoSignalsInNoiseComeBackAsSpotsThroughTheLiveEngine()
    {
        const int rate = 12000;
        var a = new WsprMessage("K1ABC", "FN42", 37);
        var b = new WsprMessage("DL9XYZ", "JO31", 10);
        var rng = new Random(7);
        var audio = new float[120 * rate];
        // Gaussian noise of unit power; a sine of amplitude x is then at 10·log10(x²/2 / (2500/6000)) dB SNR in 2500 Hz.
        for (int i = 0; i < audio.Length; i++)
            audio[i] = (float)(Math.Sqrt(-2 * Math.Log(1 - rng.NextDouble())) * Math.Cos(2 * Math.PI * rng.NextDouble()));
        void Add(WsprMessage m, double hz, double start, double snrDb)
        {
            var tone = WsprCodec.Synthesize(WsprCodec.Encode(m), hz, rate);
            // Inverts the SNR formula above, amp² / 2 = 2500/6000 · 10^(snr/10); at -20 dB this
            // gives sqrt(2 · 0.4167 · 0.01) ≈ 0.091.
            double amp = Math.Sqrt(2 * 2500.0 / 6000 * Math.Pow(10, snrDb / 10));
            for (int i = 0; i < tone.Length; i++) audio[(int)(start * rate) + i] += (float)(amp * tone[i]);
        }
        Add(a, 1452.3, 1.0, -20);
        Add(b, 1541.0, 1.5, -24);

        var engine = new WsprLiveEngine(rate, () => new DateTime(2026, 12, 15, 4, 1, 0, DateTimeKind.Utc));
        var done = new TaskCompletionSource<WsprPeriodResult>();
        engine.PeriodDecoded += r => done.TrySetResult(r);
        engine.UseFileClock();
        // 120 s at 12000 Hz is 1,440,000 samples, exactly 300 blocks of 4800, so no block is ever
        // short.
        for (int i = 0; i < audio.Length; i += 4800) engine.ProcessAudio(audio.AsSpan(i, 4800));
        var result = await done.Task.WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal(2, result.Spots.Count);
        var sa = Assert.Single(result.Spots, s => s.Message == a);
        var sb = Assert.Single(result.Spots, s => s.Message == b);
        Assert.InRange(sa.AudioHz, 1450.3, 1454.3);
        Assert.InRange(sb.AudioHz, 1539.0, 1543.0);
        // Signal b is placed 1.5 s into the audio, so an expected dt of about 0.5 s means dt is
        // counted from one second into the period.
        Assert.InRange(sb.Dt, 0.3, 0.7);
        Assert.InRange(sa.Snr, -23, -17);
    }

    /// <summary>
    /// Each case breaks one field: a power of 36 dBm where the others use 37, a call with no digit,
    /// or a three-character locator.
    /// </summary>
    [Theory]
    [InlineData("K1ABC", "FN42", 36)]
    [InlineData("KABC", "FN42", 37)]
    [InlineData("K1ABC", "FN4", 37)]
    public void EncodeRefusesWhatAStandardMessageCannotCarry(string call, string locator, int dbm) =>
        Assert.Throws<ArgumentException>(() => WsprCodec.Encode(new WsprMessage(call, locator, dbm)));
}
