using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace RttyStation.Core.Config;

/// <summary>
/// Esporta e ripristina la configurazione. Il log diventa importante quando
/// ha anni di QSO: un guasto o il cambio di computer lo perderebbe.
/// </summary>
public static class ConfigBackup
{
    /// <summary>
    /// These entry names are what Inspect and Restore look for; the config and log names are also
    /// the file names in DataFolder.
    /// </summary>
    public const string ConfigEntry = "config.json";
    public const string LogEntry = "rttystation.adi";
    public const string InfoEntry = "backup.txt";
    /// <summary>
    /// Appended to the whole file name, so config.json becomes config.json.prima-del-ripristino.
    /// </summary>
    public const string PreviousSuffix = ".prima-del-ripristino";

    private static string ConfigPath => Path.Combine(DataPaths.DataFolder, ConfigEntry);
    private static string LogPath => Path.Combine(DataPaths.DataFolder, LogEntry);

    public static void Export(string zipPath, bool includeLog, string appVersion,
        string callsign)
    {
        // Checked before any temp file exists, so a missing config leaves nothing behind.
        if (!File.Exists(ConfigPath)) throw new FileNotFoundException(ConfigEntry, ConfigPath);

        // Prima un file temporaneo: se l'esportazione si interrompe non resta
        // uno zip a mezzo che sembrerebbe un backup valido. E non si scrive mai
        // direttamente nella cartella di destinazione: se sta dentro DataFolder,
        // lo zip finirebbe tra i file che si stanno leggendo.
        string temp = Path.Combine(Path.GetTempPath(),
            $"RttyStation-backup-{Environment.ProcessId}-{Guid.NewGuid():N}.zip");
        // The archive is disposed before the copy because its central directory is written on
        // dispose; a copy taken earlier would be unreadable.
        using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(ConfigPath, ConfigEntry);
            // Log= records what actually went in, so it says no when the log was requested but the
            // file is absent.
            bool log = includeLog && File.Exists(LogPath);
            if (log) zip.CreateEntryFromFile(LogPath, LogEntry);

            var info = zip.CreateEntry(InfoEntry);
            using var writer = new StreamWriter(info.Open(), new UTF8Encoding(false));
            writer.WriteLine("RttyStation - salvataggio della configurazione");
            writer.WriteLine("Version=" + appVersion);
            // Invariant format, parsed back with the invariant culture in Inspect.
            writer.WriteLine("CreatedUtc=" + DateTime.UtcNow.ToString(
                "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            writer.WriteLine("Callsign=" + callsign);
            writer.WriteLine("Log=" + (log ? "yes" : "no"));
        }
        try
        {
            CopyWithRetry(temp, zipPath);
        }
        finally
        {
            // A failed delete is ignored so it cannot hide the copy's own exception.
            try { File.Delete(temp); } catch { }
        }
    }

    /// <summary>Copia sostituendo, ma paziente: un antivirus o la sincronizzazione del cloud possono tenere il file aperto per qualche istante.</summary>
    private static void CopyWithRetry(string source, string target)
    {
        for (int attempt = 1; ; attempt++)
        {
            // Only IOException is retried. Attempts 1 to 4 wait 300, 600, 900 and 1200 ms, and the
            // fifth failure propagates.
            try { File.Copy(source, target, overwrite: true); return; }
            catch (IOException) when (attempt < 5) { System.Threading.Thread.Sleep(300 * attempt); }
        }
    }

    /// <summary>Legge i metadati di un backup senza toccare nulla. Lancia se non è riconoscibile come tale.</summary>
    public static BackupInfo Inspect(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var cfg = zip.GetEntry(ConfigEntry) ?? throw new InvalidDataException("config.json mancante");
        using (var s = cfg.Open())
        using (var json = JsonDocument.Parse(s))
        {
            // Config serializzato da RttyStation: campo fisso.
            if (json.RootElement.ValueKind != JsonValueKind.Object ||
                !json.RootElement.TryGetProperty("MyCall", out _))
                throw new InvalidDataException("config.json non è una configurazione di RttyStation");
        }

        string? version = null, call = null;
        DateTime? created = null;

        var info = zip.GetEntry(InfoEntry);
        if (info != null)
        {
            using var reader = new StreamReader(info.Open());
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                int eq = line.IndexOf('=');
                // Skips the title line, which has no '=', and lines that start with '='.
                if (eq <= 0) continue;
                string key = line[..eq], val = line[(eq + 1)..].Trim();
                if (key == "Version") version = val;
                else if (key == "Callsign") call = val;
                else if (key == "CreatedUtc" && DateTime.TryParse(val,
                         CultureInfo.InvariantCulture,
                         DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                         out var d))
                    created = d;
            }
        }

        var logEntry = zip.GetEntry(LogEntry);
        int qsos = 0;
        if (logEntry != null)
        {
            using var reader = new StreamReader(logEntry.Open());
            qsos = CountQsos(reader.ReadToEnd());
        }
        // HasConfig is always true here, because a missing or foreign config.json has already
        // thrown.
        return new BackupInfo(true, logEntry != null, version, created, call, qsos);
    }

    /// <summary>Conta i QSO del log di questo PC (per il confronto col backup).</summary>
    public static int CurrentLogQsos()
    {
        if (!File.Exists(LogPath)) return 0;
        return CountQsos(File.ReadAllText(LogPath));
    }

    /// <summary>Conta i <c>&lt;eor&gt;</c> di un file ADIF.</summary>
    private static int CountQsos(string adif)
    {
        int n = 0, i = 0;
        // The match ignores case, so <EOR> counts too. Skipping 5 characters moves past the tag,
        // so two records give 2.
        while ((i = adif.IndexOf("<eor>", i, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            n++;
            i += 5;
        }
        return n;
    }

    /// <summary>
    /// Ripristina. I file preesistenti non vengono cancellati ma messi accanto
    /// con il suffisso: se il backup viene dal computer sbagliato _si torna indietro_.
    /// </summary>
    public static void Restore(string zipPath, bool includeLog)
    {
        // Inspect opens and closes its own archive, and a failure there throws before the folder
        // or any file is touched.
        Inspect(zipPath); // valida prima di toccare alcunché
        Directory.CreateDirectory(DataPaths.DataFolder);

        using var zip = ZipFile.OpenRead(zipPath);
        // The entry exists, because Inspect would have thrown otherwise.
        Replace(zip.GetEntry(ConfigEntry)!, ConfigPath);
        if (includeLog)
        {
            var log = zip.GetEntry(LogEntry);
            // A backup without a log leaves the current log untouched.
            if (log != null) Replace(log, LogPath);
        }
    }

    private static void Replace(ZipArchiveEntry entry, string target)
    {
        // Prima estrai, poi scambia: un'estrazione interrotta non lascia
        // un file a metà al posto di quello buono.
        string temp = target + ".tmp";
        entry.ExtractToFile(temp, overwrite: true);
        if (File.Exists(target))
            File.Copy(target, target + PreviousSuffix, overwrite: true);
        File.Move(temp, target, overwrite: true);
    }
}
