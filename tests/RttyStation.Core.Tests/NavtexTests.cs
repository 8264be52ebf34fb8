/*
 * Encodes a NAVTEX message as CCIR 476 words, then interleaves and modulates it with SitorBSignal
 * at 1785 and 1615 Hz and adds noise. SitorBDecoder and NavtexScanner must give back a complete
 * message with a valid header, its first line and no errors.
 */
using RttyStation.Core.Sitor;

namespace RttyStation.Core.Tests;

public sealed class NavtexTests
{
    /// <summary>Text to CCIR 476 words with LTRS (90) and FIGS (54) shifts, the transmitter's side.</summary>
    private static List<int> Encode(string text)
    {
        // Two LTRS words start the stream, so the text begins in letters case.
        var codes = new List<int> { 90, 90 };
        bool figs = false;
        foreach (char c in text)
        {
            int l = Array.IndexOf(Ccir476.Letters, c), f = Array.IndexOf(Ccir476.Figures, c);
            // A character found in both tables stays in the current case, and a shift word is
            // added only when the case changes. For example, "EA12" gives E, A, FIGS, then the
            // figures 1 and 2.
            if (l >= 0 && (f < 0 || !figs)) { if (figs) codes.Add(90); figs = false; codes.Add(l); }
            else { if (!figs) codes.Add(54); figs = true; codes.Add(f); }
        }
        return codes;
    }

    [Fact]
    public void SitorBSignalGivesNavtexMessageWithHeaderAndText()
    {
        const int rate = 8000;
        var slots = SitorBSignal.Interleave(Encode("ZCZC EA12\r\nGALE WARNING NR 7\r\nNNNN\r\n"), phasingPairs: 30);
        var audio = SitorBSignal.Modulate(slots, 1785, 1615, rate);
        var random = new Random(3);
        for (int i = 0; i < audio.Length; i++) audio[i] += (float)(random.NextDouble() - 0.5) * 0.1f;

        var decoder = new SitorBDecoder(rate, 1785, 1615);
        decoder.Process(audio);
        var scanner = new NavtexScanner();
        NavtexMessage? ended = null;
        scanner.MessageEnded += m => ended = m;
        scanner.Feed(string.Concat(decoder.ReceivedChars));

        Assert.NotNull(ended);
        Assert.True(ended.Complete && ended.HeaderValid);
        // The header EA12 splits into station E, subject A and number 12.
        Assert.Equal(("EA12", 'E', 'A', "12"), (ended.Id, ended.Station, ended.Subject, ended.Number));
        Assert.Equal("GALE WARNING NR 7", ended.FirstLine);
        Assert.Equal(0, ended.ErrorRate);
    }
}
