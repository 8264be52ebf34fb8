/*
 * Round-trips several of the station's file formats and text tools. It writes a WAV recording in
 * two pieces and reads it back, reads a hand-built extensible-format WAV, and scans a SYNOP
 * bulletin into a report with its station lookup. It also expands a macro with a serial number and
 * writes ADIF log records before parsing them back.
 */
using RttyStation.Core.Audio;
using RttyStation.Core.Config;
using RttyStation.Core.Log;
using RttyStation.Core.Tx;
using RttyStation.Core.Weather;

namespace RttyStation.Core.Tests;

public sealed class StationFilesTests
{
    [Fact]
    public void WavRecorderRecordingReadsBackThroughWavFile()
    {
        string path = Path.Combine(Path.GetTempPath(), $"rec-{Guid.NewGuid():N}.wav");
        var tone = Enumerable.Range(0, 4000).Select(i => (float)(0.5 * Math.Sin(i * 0.1))).ToArray();
        // The recording is written as two spans of 1500 and 2500 samples, and the file is read
        // only after the using block has disposed the recorder. The header read back must still
        // count all 4000 samples.
        using (var recorder = new WavRecorder(path, 8000, DateTime.UtcNow))
        {
            recorder.Write(tone.AsSpan(0, 1500));
            recorder.Write(tone.AsSpan(1500));
        }
        var wav = WavFile.Read(path);
        File.Delete(path);
        Assert.Equal((8000, 1, 16, 4000), (wav.SampleRate, wav.Channels, wav.BitsPerSample, wav.Samples.Length));
        // 16-bit samples are quantised in steps of 1/32768, about 3e-5, so a tolerance of 1e-4
        // covers the rounding.
        Assert.All(wav.Samples.Zip(tone), p => Assert.InRange(p.First - p.Second, -1e-4, 1e-4));
    }

    [Fact]
    public void ExtensibleWavIsReadByItsSubFormat()
    {
        string path = Path.Combine(Path.GetTempPath(), $"ext-{Guid.NewGuid():N}.wav");
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // The RIFF size counts the bytes after it: 4 for WAVE, 8 + 40 for the fmt chunk and 8
            // + 4 for the data chunk, which makes 64.
            w.Write("RIFF"u8); w.Write(64); w.Write("WAVE"u8);
            // Format tag 0xFFFE marks an extensible header. The byte rate is 16000 = 8000 Hz times
            // a block of 2 bytes, for one 16-bit channel.
            w.Write("fmt "u8); w.Write(40); w.Write((ushort)0xFFFE); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write((short)22); w.Write((short)16); w.Write(4);   // extension size, valid bits, channel mask
            w.Write((short)1); w.Write(new byte[14]);             // PCM sub-format GUID
            // 16384 / 32768 = 0.5, so the two samples read back as +0.5 and -0.5 only if the
            // reader decodes them by their PCM sub-format.
            w.Write("data"u8); w.Write(4); w.Write((short)16384); w.Write((short)-16384);
        }
        var wav = WavFile.Read(path);
        File.Delete(path);
        Assert.Equal([0.5f, -0.5f], wav.Samples);
    }

    [Fact]
    public void SynopReportIsDecodedWithItsWmoStation()
    {
        var scanner = new SynopScanner();
        SynopReport? report = null;
        scanner.ReportDecoded += r => report = r;
        // The assertion right after Feed relies on ReportDecoded being raised during the call
        // itself.
        scanner.Feed("ZCZC AAXX 15124 16242 32965 72308 10152 20087 30123 40156 57012 333 20095 55083 20123 41234=\n");
        Assert.NotNull(report);
        Assert.Equal(("16242", "Roma-Fiumicino", "Italy", 41.80), (report.Station, report.Info!.Name, report.Info.Country, report.Lat!.Value));
        // Under the WMO SYNOP layout, group 72308 carries cloud cover 7, a direction of 23 tens of
        // degrees and a speed of 08, while 10152 gives a positive 15.2 °C.
        Assert.Equal((230, 8, 15.2), (report.WindDirection!.Value, report.WindSpeed!.Value, report.Temperature!.Value));
        Assert.Equal("Roma-Fiumicino (Italy)", SynopText.Describe(report).Place);
        // The radiation groups after the sunshine group are neither a minimum temperature nor a
        // snow depth.
        Assert.Equal((9.5, null), (report.MinTemperature!.Value, report.SnowDepthCm));
    }

    [Fact]
    public void MacroIsExpandedWithStationQsoAndSerial()
    {
        var config = new AppConfig { MyCall = "iz0xyz", NextSerial = 7 };
        // The expected text shows the calls upper-cased and <RST> filled in as 599. <NR+> raises
        // the serial from 7 so that <NR> prints 008, and <CLRRX> is removed while <kn> and <RX>
        // stay as upper-case tags.
        var prepared = Macros.Prepare("<CLRRX><CALL> DE <MYCALL> UR <RST> NR <NR+><NR> <kn> <RX>", config.ToMacroContext("ik0abc", ""));
        Assert.Equal(new PreparedMacro("IK0ABC DE IZ0XYZ UR 599 NR 008 <KN> <RX>", true, false, 1), prepared);
    }

    [Fact]
    public void AdifLogReadsBackThroughAdifReader()
    {
        var qsos = new[]
        {
            new QsoRecord { Call = "ik0abc", Mode = "HELLX9", FrequencyMHz = 14.0801, Name = "Mario", SerialSent = 12,
                            TimeOnUtc = new DateTime(2026, 3, 1, 12, 34, 56, DateTimeKind.Utc), TimeOffUtc = new DateTime(2026, 3, 1, 12, 40, 0, DateTimeKind.Utc) },
            new QsoRecord { Call = "DL1AAA", Mode = "OLIVIA 8/250", FrequencyMHz = 7.0725, Comment = "<tnx>" },
        };
        qsos[1].Extra["MY_SIG"] = "WWFF";
        // Builds a file header followed by one record per line. An unusual mode name and a comment
        // with angle brackets check that the length-prefixed ADIF fields carry arbitrary text.
        string text = Adif.FileHeader() + string.Concat(qsos.Select(q => Adif.ToRecord(q) + "\n"));

        var back = AdifReader.Parse(text).Select(Adif.FromFields).ToList();

        Assert.Equal(2, back.Count);
        // Band is never set on the record, so the 20m that comes back is derived from the 14.0801
        // MHz frequency.
        Assert.Equal(("IK0ABC", "HELLX9", 14.0801, "Mario", 12, "20m"), (back[0].Call, back[0].Mode, back[0].FrequencyMHz!.Value, back[0].Name, back[0].SerialSent!.Value, back[0].Band));
        Assert.Equal((qsos[0].TimeOnUtc, qsos[0].TimeOffUtc), (back[0].TimeOnUtc, back[0].TimeOffUtc));
        // MY_SIG has no dedicated property, so it must travel through Extra on both the write and
        // the read.
        Assert.Equal(("OLIVIA 8/250", "<tnx>", "WWFF"), (back[1].Mode, back[1].Comment, back[1].Extra["MY_SIG"]));
    }
}
