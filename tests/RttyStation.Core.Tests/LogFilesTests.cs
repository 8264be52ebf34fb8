/*
 * Tests the station log file, the contest exports and the worked index. QSOs from Qso share
 * frequency, mode and station, and differ in call, minute, contest and serial. The first test
 * writes, edits and deletes records across three loads of one file and expects a .bak of the
 * previous contents. The second writes an ADIF file and a Cabrillo file for the running contest,
 * and the last two check band-to-frequency mapping and dupe matching.
 */
using RttyStation.Core.Config;
using RttyStation.Core.Dxcc;
using RttyStation.Core.Log;

namespace RttyStation.Core.Tests;

/// <summary>The station's own log file, the contest files written from it and the worked index read from it.</summary>
public sealed class LogFilesTests
{
    /// <summary>
    /// A serial also sets the received exchange to "15"; without one the exchange stays empty. Time
    /// off is 30 s after time on.
    /// </summary>
    private static QsoRecord Qso(string call, int minute, string contest = "", int? serial = null) => new()
    {
        Call = call, FrequencyMHz = 14.0801, Mode = "RTTY", StationCallsign = "IK2XYZ", ContestId = contest,
        SerialSent = serial, ExchangeReceived = serial is null ? "" : "15",
        TimeOnUtc = new DateTime(2026, 12, 15, 10, minute, 0, DateTimeKind.Utc),
        TimeOffUtc = new DateTime(2026, 12, 15, 10, minute, 30, DateTimeKind.Utc),
    };

    [Fact]
    public void LogIsAddedToEditedAndDeletedThroughItsFile()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("qsolog").FullName, "rttystation.adi");
        var log = QsoLog.Load(path);
        log.Records.AddRange([Qso("DL1ABC", 1), Qso("W1AW", 2)]);
        log.Save();

        var reread = QsoLog.Load(path);
        reread.Records.Single(q => q.Call == "W1AW").Name = "Hiram";
        reread.Records.RemoveAll(q => q.Call == "DL1ABC");
        // Saving the edited log is expected to leave the two-record version in a .bak beside it.
        reread.Save();

        var final = QsoLog.Load(path);
        var qso = Assert.Single(final.Records);
        // The band is derived from 14.0801 MHz, which lies in 20 m.
        Assert.Equal(("W1AW", "Hiram", "20m"), (qso.Call, qso.Name, qso.Band));
        Assert.Equal(2, QsoLog.Load(path + ".bak").Records.Count);

        var index = new WorkedIndex(CountryLookup.Parse(""));
        // The same path three times plus a missing file count as one loaded file, so repeated and
        // missing paths add nothing.
        Assert.Equal(1, index.LoadFiles([path, path, path + ".missing"]));
        // The /P call matches the plain call already worked on 20 m, while on 17 m the same call
        // is new.
        Assert.Equal(WorkedStatus.WorkedBefore, index.Evaluate("W1AW/P", null, "20m"));
        Assert.Equal(WorkedStatus.NewCallOnBand, index.Evaluate("W1AW", null, "17m"));
    }

    [Fact]
    public void ContestFilesHoldOnlyTheContestSliceWithHeaderAndSerials()
    {
        var config = new AppConfig
        {
            MyCall = "IK2XYZ", ContestMode = true, ContestName = "cq-ww-rtty",
            ContestFolder = Directory.CreateTempSubdirectory("contest").FullName,
            ContestStartedUtc = new DateTime(2026, 12, 15, 10, 0, 0, DateTimeKind.Utc),
        };
        // OLD1 ends the day before the contest start and K1XX has no contest id, so only two
        // records are written. They are ordered by time, putting minute 3 before minute 5.
        var log = new[] { Qso("OLD1", 0, "CQ-WW-RTTY", 1), Qso("DL1ABC", 5, "CQ-WW-RTTY", 7), Qso("W1AW", 3, "CQ-WW-RTTY", 8), Qso("K1XX", 4) };
        log[0].TimeOffUtc = new DateTime(2026, 12, 14, 9, 0, 0, DateTimeKind.Utc);

        // Returns the written paths, the ADIF file first and the Cabrillo file second.
        var written = ContestFiles.Write(config, log, "RttyStation test");

        Assert.Equal(2, written.Count);
        var adif = QsoLog.Load(written[0]).Records.Select(q => q.Call);
        Assert.Equal(["W1AW", "DL1ABC"], adif);
        var cabrillo = File.ReadAllLines(written[1]);
        Assert.Equal("START-OF-LOG: 3.0", cabrillo[0]);
        Assert.Contains("CONTEST: CQ-WW-RTTY", cabrillo);
        Assert.Contains("CALLSIGN: IK2XYZ", cabrillo);
        // 14.0801 MHz becomes 14080 kHz and RTTY becomes RY. Serials are padded to three digits,
        // and the received exchange 15 follows the 599 report.
        Assert.Equal(["QSO: 14080 RY 2026-12-15 1003 IK2XYZ        599 008    W1AW          599 15",
                      "QSO: 14080 RY 2026-12-15 1005 IK2XYZ        599 007    DL1ABC        599 15"],
            cabrillo.Where(l => l.StartsWith("QSO:")));
        Assert.Equal("END-OF-LOG:", cabrillo[^1]);
        // The file name is built from the contest id, the contest start date and the call.
        Assert.EndsWith("CQ-WW-RTTY_2026-12-15_IK2XYZ.log", written[1]);
    }

    [Fact]
    public void CabrilloFrequencyWithoutAFrequencyComesFromTheBand()
    {
        // Only the band is given, so the value comes from the band alone; a null band leaves the
        // field empty.
        Assert.Equal(["144", "432", "40", ""], new[] { "2m", "70cm", "40m", null }.Select(band => Cabrillo.Frequency(null, band)));
    }

    [Fact]
    public void DupeNeedsTheSameCallBandAndMode()
    {
        var log = new List<ContestQso>
        {
            new() { Call = "DL1ABC", Band = "20m", Mode = "RTTY", Serial = 1 },
            new() { Call = "DL1ABC", Band = "20m", Mode = "RTTY", Serial = 4 },
        };
        // Call matching ignores case and surrounding spaces, and mode matching ignores case. Of
        // the two matches, the one with serial 4, last in the list, is returned.
        Assert.Equal(4, ContestLog.FindDupe(log, " dl1abc ", "20m", "rtty")?.Serial);
        Assert.Null(ContestLog.FindDupe(log, "DL1ABC", "40m", "RTTY"));
        Assert.Null(ContestLog.FindDupe(log, "DL1ABC", "20m", "CW"));
        // A null band never matches.
        Assert.Null(ContestLog.FindDupe(log, "DL1ABC", null, "RTTY"));
    }
}
