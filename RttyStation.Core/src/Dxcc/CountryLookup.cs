using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using RttyStation.Core.Config;

namespace RttyStation.Core.Dxcc;

/// <summary>
/// Ricerca del paese dal nominativo usando il file Country Files (cty.dat): a ogni
/// stazione DXCC corrisponde una lista di prefissi, con eventuali override puntuali.
/// </summary>
public sealed class CountryLookup {
    private static readonly object Gate = new();
    /// <summary>
    /// Modifiers dropped from slashed calls before lookup; the comparison is ordinal, so they must
    /// be upper case like the normalized call.
    /// </summary>
    private static readonly HashSet<string> IgnoredSuffixes = new(StringComparer.Ordinal) {
        "P", "M", "QRP", "QRPP", "A", "B", "R", "LH", "LGT", "J", "T", "AG", "SAT" };
    private static CountryLookup? _default;

    private readonly Dictionary<string, DxccEntity> _prefixes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DxccEntity> _exact = new(StringComparer.Ordinal);
    private int _maxPrefixLength;

    public int EntityCount { get; private set; }
    /// <summary>Versione del file (<c>cty-YYYYMMDD</c>), se presente nell'intestazione.</summary>
    public string? Version { get; private set; }
    /// <summary>Origine del database attivo: percorso del file utente oppure "cty.dat" (integrato).</summary>
    public string Source { get; private set; } = "";

    /// <summary>Percorso del file aggiornato scaricato dal programma.</summary>
    public static string UserFilePath => Path.Combine(DataPaths.DataFolder, "cty.dat");

    /// <summary>Database attivo: il più recente tra il file utente (se valido) e quello integrato.</summary>
    public static CountryLookup Default {
        // Built once on first use under the lock; later callers share that instance until Reload.
        get { lock (Gate) return _default ?? (_default = LoadDefault()); }
    }

    /// <summary>Ricarica il database (per esempio dopo un aggiornamento).</summary>
    public static CountryLookup Reload() {
        // Parsed outside the lock so readers of Default are not held up by a slow load.
        CountryLookup fresh = LoadDefault();
        lock (Gate) _default = fresh;
        return fresh;
    }

    private static CountryLookup LoadDefault() {
        CountryLookup? userFile = null;
        try {
            if (File.Exists(UserFilePath)) {
                userFile = Parse(File.ReadAllText(UserFilePath, Encoding.Latin1));
                // A user file with 100 entities or fewer, or one that fails to read or parse, is
                // ignored.
                if (userFile.EntityCount > 100) userFile.Source = UserFilePath; else userFile = null;
            }
        }
        catch { }

        CountryLookup? builtIn = null;
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RttyStation.cty.dat")) {
            if (stream is not null) {
                using var reader = new StreamReader(stream);
                builtIn = Parse(reader.ReadToEnd());
                builtIn.Source = "cty.dat";
            }
        }

        // Versions are eight digits, so ordinal order is date order: "20240105" beats "20231228".
        // An unknown version on either side, or equal versions, keeps the user file.
        if (userFile is not null && (builtIn is null
                || userFile.Version is null || builtIn.Version is null
                || string.CompareOrdinal(userFile.Version, builtIn.Version) >= 0))
            return userFile;
        // With no resource and no usable user file, the empty lookup returns null for every call.
        return builtIn ?? new CountryLookup();
    }

    /// <summary>Analizza il contenuto di un file cty.dat.</summary>
    public static CountryLookup Parse(string text) {
        var lookup = new CountryLookup();
        string[] lines = text.Replace("\r", "").Split('\n');
        var invariant = CultureInfo.InvariantCulture;

        DxccEntity? current = null;
        var pending = new StringBuilder();

        foreach (string raw in lines) {
            if (raw.Length == 0) continue;

            if (!char.IsWhiteSpace(raw[0])) {
                // riga di intestazione della stazione DXCC: Nome:CQ:ITU:continente:lat:lon:fuso:prefisso:
                string[] fields = raw.Split(':');
                if (fields.Length >= 8) {
                    // Longitude and UTC offset are negated into DxccEntity's positive-east
                    // convention; unparsable numbers become 0. Header lines with fewer than eight
                    // fields are skipped.
                    current = new DxccEntity(
                        Name: fields[0].Trim(),
                        CqZone: int.TryParse(fields[1].Trim(), out var cq) ? cq : 0,
                        ItuZone: int.TryParse(fields[2].Trim(), out var itu) ? itu : 0,
                        Continent: fields[3].Trim(),
                        Latitude: double.TryParse(fields[4].Trim(), NumberStyles.Float, invariant, out var lat) ? lat : 0,
                        Longitude: double.TryParse(fields[5].Trim(), NumberStyles.Float, invariant, out var lon) ? -lon : 0,
                        UtcOffset: double.TryParse(fields[6].Trim(), NumberStyles.Float, invariant, out var tz) ? -tz : 0,
                        PrimaryPrefix: fields[7].Trim().TrimStart('*'));
                    lookup.EntityCount++;
                    pending.Clear();
                }
                continue;
            }

            // Indented lines before any header, or after a list has closed, are ignored.
            if (current is null) continue;
            // A prefix list may span several indented lines; pieces collect until one ends with
            // ';'.
            pending.Append(raw.Trim());
            // Il campo dei prefissi e' terminato da ';' e usa ',' come separatore
            if (raw.TrimEnd().EndsWith(';')) {
                foreach (string item in pending.ToString().TrimEnd(';').Split(',', StringSplitOptions.RemoveEmptyEntries)) {
                    string p = StripOverrides(item.Trim());
                    if (p.Length == 0) continue;
                    if (p[0] == '=') {
                        // Voce esatta (=CALL): la voce "=VERYYYYMMDD" dichiara anche la versione del file.
                        string call = p[1..];
                        if (call.StartsWith("VER") && call.Length == 11
                            && call[3..].All(char.IsDigit))
                            lookup.Version = call[3..];
                        // A later duplicate overwrites an earlier one, for exact calls and
                        // prefixes alike.
                        lookup._exact[call] = current;
                    }
                    else {
                        lookup._prefixes[p] = current;
                        // Exact calls never count here, so LongestPrefix never tries a length
                        // longer than any stored prefix.
                        lookup._maxPrefixLength = Math.Max(lookup._maxPrefixLength, p.Length);
                    }
                }
                pending.Clear();
                current = null;
            }
        }
        return lookup;
    }

    private static string StripOverrides(string item) {
        // I suffissi opzionali sono tra parentesi (zona CQ), quadre (zona ITU),
        // angolari (lat/lon) e graffe (fuso orario).
        int cut = item.IndexOfAny(['(', '[', '<', '{', '~']);
        // Example: "K(4)[8]" becomes "K"; text after '~' is cut the same way.
        return cut < 0 ? item : item[..cut];
    }

    /// <summary>Trova il paese corrispondente al nominativo, o null se sconosciuto.</summary>
    public DxccEntity? Find(string? callsign) {
        if (string.IsNullOrWhiteSpace(callsign)) return null;
        string call = callsign.Trim().Trim('<', '>').ToUpperInvariant();
        // "..." is treated as no call.
        if (call.Length < 2 || call == "...") return null;

        if (_exact.TryGetValue(call, out var exact)) return exact;

        // /MM (Marine Mobile) e /AM (Aeronautical Mobile) non appartengono a
        // nessun paese e non vanno ricondotti al prefisso HZ/K DXCC.
        if (call.Contains('/')) {
            var parts = call.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (parts.Contains("MM") || parts.Contains("AM")) return null;
            // Togliamo i modificatori piu' comuni (/P, /M, /QRP, /A, cifra di zona, ...)
            parts.RemoveAll(p => IgnoredSuffixes.Contains(p) || (p.Length == 1 && char.IsDigit(p[0])));
            // A call made only of modifiers, such as "P/5", finds nothing.
            if (parts.Count == 0) return null;
            // Example: "W1AW/4" keeps only "W1AW"; "EA8/IK0ABC" keeps two parts and is looked up
            // by "EA8".
            if (parts.Count == 1) {
                call = parts[0];
                if (_exact.TryGetValue(call, out exact)) return exact;
            }
            else {
                // Prefisso davanti/dietro: scegliamo quello piu' corto (area di prefisso)
                call = parts.OrderBy(p => p.Length).First();
            }
        }

        return LongestPrefix(call);
    }

    private DxccEntity? LongestPrefix(string call) {
        // Longest candidate first: with a longest stored prefix of 4, "IK0ABC" tests "IK0A",
        // "IK0", "IK", then "I".
        for (int length = Math.Min(call.Length, _maxPrefixLength); length >= 1; length--) {
            if (_prefixes.TryGetValue(call[..length], out var match)) return match;
        }
        return null;
    }
}
