/*
 * Checks that FtxMessage packs and unpacks every kind of text unchanged, that one known message
 * gives a fixed tone sequence, and that unknown hashes and foreign characters are handled. A
 * second test drives FtxQso through three transmitted steps. It expects a search-and-pounce role
 * and a request to log and stop on the last step.
 */
using RttyStation.Core.Ftx;

namespace RttyStation.Core.Tests;

public sealed class FtxMessageTests
{
    [Fact]
    public void MessagesPackAndUnpackUnchanged()
    {
        // Encode and Decode share this table, which lets calls in angle brackets come back as full
        // text.
        var table = new FtxCallsignHashTable();
        string[] texts =
        {
            "CQ K1ABC FN42", "CQ DX K1ABC FN42", "K1ABC W9XYZ -15", "W9XYZ K1ABC/P R-07", "K1ABC W9XYZ RR73",
            "CQ PJ4/K1ABC", "<W9XYZ> PJ4/K1ABC RR73", "TNX BOB 73 GL", "K1ABC RR73; W9XYZ <KH1/KH7Z> -08",
            "K1ABC W9XYZ 6A WI", "TU; W9XYZ K1ABC R 579 MA", "<PA3XYZ> <G4ABC/P> R 590003 IO91NP", "123456789ABCDEF01",
        };
        foreach (var text in texts)
        {
            Assert.Equal(FtxMessageRc.Ok, FtxMessage.Encode(text, table, out var msg));
            Assert.Equal(FtxMessageRc.Ok, msg.Decode(table, out var back));
            Assert.Equal(text, back);
        }
        // The published FT8 tone sequence of "CQ K1ABC FN42" (CRC, LDPC, Gray map, Costas).
        FtxMessage.Encode(texts[0], null, out var cq);
        Assert.Equal("3140652000000001005476704606021533433140652736011047517007334745455133543140652",
            string.Concat(FtxEncoder.Tones(cq.Payload, FtxProtocol.Ft8)));
        // A hash nobody has heard stays unresolved; text outside the alphabet is refused.
        FtxMessage.Encode("<W9XYZ> PJ4/K1ABC RR73", null, out var hashed);
        // A new, empty table holds no entry for the hashed call, so it decodes as dots.
        hashed.Decode(new FtxCallsignHashTable(), out var unresolved);
        Assert.Equal("<...> PJ4/K1ABC RR73", unresolved);
        Assert.Equal(FtxMessageRc.InvalidCharacters, FtxMessage.Encode("K1ABC Ä", null, out _));
    }

    [Fact]
    public void TypedDxCalledWithTx1IsLoggedAndTransmitStopsAtTheSeventyThree()
    {
        var qso = new FtxQso("IK2XYZ", "JN45");
        qso.Generate("K1ABC", -10);
        var start = new DateTime(2026, 12, 17, 12, 0, 0, DateTimeKind.Utc);
        // Steps 1, 3 and 5 are sent 30 s apart. The logged start time must stay at the first step,
        // while the fifth step asks to log and to stop transmitting.
        qso.OnTransmitted(1, start);
        qso.OnTransmitted(3, start.AddSeconds(30));
        var last = qso.OnTransmitted(5, start.AddSeconds(60));
        Assert.Equal(FtxQsoRole.SearchAndPounce, qso.Role);
        Assert.Equal((true, true, "K1ABC", start), (last.LogNow, last.StopAfterThis, last.Snapshot.DxCall, last.Snapshot.TimeOnUtc));
    }
}
