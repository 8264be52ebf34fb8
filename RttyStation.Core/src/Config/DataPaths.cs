namespace RttyStation.Core.Config;

/// <summary>
/// Percorsi in cui risiedono la configurazione e il log.
/// </summary>
public static class DataPaths
{
    /// <summary>
    /// Read from the program folder, not from DataFolder, so that it can say where DataFolder is.
    /// </summary>
    public const string FileName = "paths.ini";

    public static string DefaultDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RttyStation");

    public static string DefaultImagesFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "RttyStation");

    /// <summary>
    /// Resolved once per process on first use, so an edit to paths.ini takes effect only after a
    /// restart.
    /// </summary>
    private static readonly Lazy<string> Data = new(ResolveDataFolder);
    private static readonly Lazy<string> Images =
        new(() => Configured("ImagesFolder") ?? DefaultImagesFolder);

    public static string DataFolder => Data.Value;
    public static string ImagesFolder => Images.Value;

    /// <summary>Il valore configurato, o <c>null</c> se non c'è nulla di valido.</summary>
    private static string? Configured(string key)
    {
        // Any read error counts as not configured, so callers fall back to the defaults.
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, FileName);
            return File.Exists(path) ? Parse(File.ReadAllLines(path), key) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Legge un percorso da un <c>paths.ini</c>: righe <c>chiave=percorso</c>,
    /// righe che iniziano con <c>#</c>, <c>;</c> o <c>[</c> ignorate, virgolette
    /// rimosse; vuoto o non assoluto → <c>null</c>.
    /// </summary>
    public static string? Parse(IEnumerable<string> lines, string key)
    {
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            // Lines starting with #, ; or [ are comments or section headers and are skipped.
            if (line.Length == 0 || line[0] is '#' or ';' or '[') continue;

            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            // The key match ignores case and surrounding spaces.
            if (!line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;

            // Environment variables such as %APPDATA% are replaced by their values before the path
            // is checked.
            string value = Environment.ExpandEnvironmentVariables(line[(eq + 1)..].Trim().Trim('"'));
            // Solo percorsi assoluti: un valore relativo dipenderebbe dalla
            // directory di lavoro del processo.
            if (value.Length > 0 && Path.IsPathRooted(value)) return Path.GetFullPath(value);
            // The first matching key decides, so an empty or relative value gives null even if a
            // later line holds a valid one.
            return null;
        }
        return null;
    }

    /// <summary>
    /// Il valore <em>non</em> normalizzato di una chiave (senza espansione né
    /// controllo del percorso), tolte solo le virgolette.
    /// <c>null</c> se la chiave manca o è vuota.
    /// </summary>
    public static string? RawValue(string key)
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, FileName);
            if (!File.Exists(path)) return null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] is '#' or ';' or '[') continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                if (!line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
                string value = line[(eq + 1)..].Trim().Trim('"');
                // Same first-match rule as Parse, but with no expansion or path check, so the
                // value can be a callsign.
                return value.Length > 0 ? value : null;
            }
        }
        catch { }
        return null;
    }

    /// <summary>Risolve <c>DataFolder</c>, copiando prima i dati presenti nella cartella predefinita.</summary>
    private static string ResolveDataFolder()
    {
        string? configured = Configured("DataFolder");
        if (configured is null) return DefaultDataFolder;
        // A failed copy is ignored, and the configured folder is still used.
        try { CopyExistingData(DefaultDataFolder, configured); } catch { }
        return configured;
    }

    /// <summary>
    /// Copia i file della cartella precedente in quella scelta, senza
    /// sovrascrivere, ma solo se quella nuova non ha già <c>config.json</c>.
    /// </summary>
    public static void CopyExistingData(string from, string to)
    {
        // The same folder, compared ignoring case and a trailing backslash, means there is nothing
        // to copy.
        if (string.Equals(
                Path.GetFullPath(from).TrimEnd('\\'), Path.GetFullPath(to).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase)) return;
        Directory.CreateDirectory(to);
        // An existing config.json means the folder is already in use, so nothing is copied into
        // it.
        if (File.Exists(Path.Combine(to, "config.json"))) return;
        if (!Directory.Exists(from)) return;
        // Only top-level files are copied; subfolders are skipped and existing files are never
        // overwritten.
        foreach (string file in Directory.GetFiles(from))
        {
            string target = Path.Combine(to, Path.GetFileName(file));
            if (!File.Exists(target)) File.Copy(file, target);
        }
    }
}
