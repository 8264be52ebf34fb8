using System.Text;
using System.Text.Json;
using RttyStation.Core.Config;

namespace RttyStation.Core.Log;

/// <summary>One logged contest exchange (Field Day/SS-style): serial number sent.</summary>
public sealed class ContestQso
{
    public string Call { get; set; } = "";
    public int Serial { get; set; }            // serial number sent
    public DateTime TimeUtc { get; set; }
    public string Band { get; set; } = "";
    public string Mode { get; set; } = "";
}

public static class ContestLog
{
    /// <summary>
    /// Last earlier contact with the same call on the same band and mode. Calls shorter than three
    /// characters or an unknown band never count as dupes.
    /// </summary>
    public static ContestQso? FindDupe(IEnumerable<ContestQso> log, string call, string? band, string mode)
    {
        // A null call is treated as empty.
        var c = (call ?? "").Trim().ToUpperInvariant();
        if (c.Length < 3 || band is null) return null;
        // The call and band must match exactly, so stored calls need to be trimmed and upper case.
        // The mode ignores case. Last means last in log order, not latest time.
        return log.LastOrDefault(q => q.Call == c && q.Band == band
                                      && string.Equals(q.Mode, mode, StringComparison.OrdinalIgnoreCase));
    }

}

/// <summary>
/// Writes contest output: an ADIF mirror of the contact log and a Cabrillo entry. A header field the
/// user hasn't filled leaves its line out.
/// </summary>
public static class ContestFiles
{
    public static string DefaultFolder => Path.Combine(DataPaths.DataFolder, "Contest");

    public static string Folder(AppConfig config)
        => string.IsNullOrWhiteSpace(config.ContestFolder) ? DefaultFolder : config.ContestFolder.Trim();

    /// <summary>This configuration's slice of the shared log — the named contest, worked after the contest start (when there is one).</summary>
    public static List<QsoRecord> Select(AppConfig config, IEnumerable<QsoRecord> log)
    {
        var name = config.ContestName.Trim();
        // With no contest name nothing is selected, so Write produces no files.
        if (name.Length == 0) return new();
        var start = StartUtc(config);
        // Filtered on the end time, so a contact that finished after the start is included.
        return log.Where(q => string.Equals(q.ContestId.Trim(), name, StringComparison.OrdinalIgnoreCase)
                              && (start is null || q.TimeOffUtc >= start.Value))
                  .OrderBy(q => q.TimeOnUtc).ToList();
    }

    /// <summary>
    /// When contesting started — the slice's lower bound and the file names' date. Without a recorded
    /// start, one minute before the earliest contest contact; null when there is none.
    /// </summary>
    public static DateTime? StartUtc(AppConfig config)
        => config.ContestStartedUtc
           ?? (config.ContestLog.Count == 0 ? null : config.ContestLog.Min(c => c.TimeUtc).AddMinutes(-1));

    public static string BaseName(AppConfig config, IReadOnlyList<QsoRecord> records)
    {
        // The date comes from the contest start, then the first record, then the current time.
        var first = StartUtc(config) ?? (records.Count > 0 ? records[0].TimeOnUtc : DateTime.UtcNow);
        var call = config.MyCall.Trim().Length > 0 ? "_" + Safe(config.MyCall.Trim().ToUpperInvariant()) : "";
        // "ARRL FD" and "W1AW" give "ARRL-FD_yyyy-MM-dd_W1AW".
        return $"{Safe(config.ContestName.Trim().ToUpperInvariant())}_{first:yyyy-MM-dd}{call}";
    }

    public static string AdifPath(AppConfig config, IReadOnlyList<QsoRecord> records)
        => Path.Combine(Folder(config), BaseName(config, records) + ".adi");

    public static string CabrilloPath(AppConfig config, IReadOnlyList<QsoRecord> records)
        => Path.Combine(Folder(config), BaseName(config, records) + ".log");

    /// <summary>Both files, atomic replace per file (the ADIF mirror is rewritten every time so it can't drift from the log).</summary>
    public static List<string> Write(AppConfig config, IEnumerable<QsoRecord> log, string createdBy)
    {
        var written = new List<string>();
        // With no records selected nothing is written, and existing files stay as they were.
        if (!config.ContestMode || (!config.ContestAdifFile && !config.ContestCabrilloFile)) return written;
        var records = Select(config, log);
        if (records.Count == 0) return written;

        Directory.CreateDirectory(Folder(config));
        if (config.ContestAdifFile)
        {
            var path = AdifPath(config, records);
            WriteAtomic(path, QsoLog.ToAdif(records), new UTF8Encoding(false));
            written.Add(path);
        }
        if (config.ContestCabrilloFile)
        {
            var path = CabrilloPath(config, records);
            // ASCII encoding turns non-ASCII characters into '?'.
            WriteAtomic(path, Cabrillo.Write(CabrilloHeaderFor(config), records, createdBy), System.Text.Encoding.ASCII);
            written.Add(path);
        }
        return written;
    }

    /// <summary>
    /// The configuration's Cabrillo header: a copy of its saved fields, the contest name from ContestName, and
    /// callsign/operator/name/grid filled from the station settings where left empty.
    /// </summary>
    public static CabrilloHeader CabrilloHeaderFor(AppConfig config)
    {
        // The JSON round trip makes a copy, so the defaults filled in below never change
        // config.Cabrillo.
        var h = JsonSerializer.Deserialize<CabrilloHeader>(
                    JsonSerializer.Serialize(config.Cabrillo ?? new CabrilloHeader())) ?? new CabrilloHeader();
        h.Contest = config.ContestName.Trim().ToUpperInvariant();
        if (h.Callsign.Trim().Length == 0) h.Callsign = config.MyCall.Trim().ToUpperInvariant();
        // This runs after the callsign fallback, so Operators gets the filled callsign.
        if (h.Operators.Trim().Length == 0) h.Operators = h.Callsign;
        if (h.Name.Trim().Length == 0) h.Name = config.MyName;
        if (h.GridLocator.Trim().Length == 0) h.GridLocator = config.MyLocator;
        return h;
    }

    private static void WriteAtomic(string path, string text, Encoding encoding)
    {
        // Writes a sibling temp file and then renames it over the target. A failed write leaves
        // the old file untouched, and any leftover .tmp is overwritten next time.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text, encoding);
        File.Move(tmp, path, overwrite: true);
    }

    private static string Safe(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder();
        // Invalid characters and spaces become '-', and leading or trailing '-' and '.' are
        // dropped. An empty result becomes "CONTEST".
        foreach (var ch in name) sb.Append(bad.Contains(ch) || ch == ' ' ? '-' : ch);
        var s = sb.ToString().Trim('-', '.');
        return s.Length == 0 ? "CONTEST" : s;
    }
}
