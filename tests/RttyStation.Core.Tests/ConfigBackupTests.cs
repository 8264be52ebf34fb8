/*
 * Checks that a backup zip holds the saved config and, when asked, the log, that Inspect reports
 * what it holds, and that Restore puts back the config alone or together with the log. Both tests
 * write into the shared data folder. The class joins the DataFolder collection so xUnit runs it
 * apart from other tests that use the same files.
 */
using System.IO.Compression;
using RttyStation.Core.Config;

namespace RttyStation.Core.Tests;

/// <summary>AppConfig saved and loaded, and ConfigBackup round trips, in the test data folder.</summary>
[Collection("DataFolder")]
public sealed class ConfigBackupTests
{
    /// <summary>
    /// Paths of the live files in the data folder, built from the same entry names the archive
    /// uses.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine(DataPaths.DataFolder, ConfigBackup.ConfigEntry);
    private static readonly string LogPath = Path.Combine(DataPaths.DataFolder, ConfigBackup.LogEntry);

    [Fact]
    public void ExportInspectAndRestoreWithAndWithoutTheLog()
    {
        new AppConfig { MyCall = "IK2XYZ" }.Save();
        // Two records, so Inspect can be checked for a count of 2. The one-record log written
        // later then tells the two logs apart.
        File.WriteAllText(LogPath, "<CALL:5>DL1AB<EOR>\n<CALL:4>W1AW<EOR>\n");
        var zip = Path.Combine(Directory.CreateTempSubdirectory("backup").FullName, "backup.zip");
        ConfigBackup.Export(zip, includeLog: true, "1.2.3", "IK2XYZ");

        var info = ConfigBackup.Inspect(zip);
        // CreatedUtc is copied from the result itself, because the export time cannot be known
        // ahead.
        Assert.Equal(new BackupInfo(true, true, "1.2.3", info.CreatedUtc, "IK2XYZ", 2), info);

        new AppConfig { MyCall = "W1AW" }.Save();
        File.WriteAllText(LogPath, "<CALL:4>K1AB<EOR>\n");
        // Restoring without the log brings the saved call back but keeps the one-record log. The
        // config it replaced is expected beside it under PreviousSuffix.
        ConfigBackup.Restore(zip, includeLog: false);
        Assert.Equal("IK2XYZ", AppConfig.Load().MyCall);
        Assert.Equal(1, ConfigBackup.CurrentLogQsos());
        Assert.Equal("W1AW", AppConfig.Load(ConfigPath + ConfigBackup.PreviousSuffix).MyCall);

        ConfigBackup.Restore(zip, includeLog: true);
        Assert.Equal(2, ConfigBackup.CurrentLogQsos());
    }

    [Fact]
    public void ForeignZipIsRefusedBeforeAnythingIsTouched()
    {
        new AppConfig { MyCall = "IK2XYZ" }.Save();
        var zip = Path.Combine(Directory.CreateTempSubdirectory("backup").FullName, "other.zip");
        // An archive holding only a config entry, not made by Export. Restore must throw and leave
        // the saved call as it was.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry(ConfigBackup.ConfigEntry).Open()))
            writer.Write("{\"Theme\":\"Dark\"}");

        Assert.Throws<InvalidDataException>(() => ConfigBackup.Restore(zip, includeLog: true));
        Assert.Equal("IK2XYZ", AppConfig.Load().MyCall);
    }
}
