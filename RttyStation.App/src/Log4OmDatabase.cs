/*
 * Reads a logbook database, either MySQL or a read-only SQLite file, and returns each QSO's
 * callsign, band and grid. The two detection methods read Log4OM's config.json or LogBook's
 * settings.json under the roaming AppData folder and return a Log4OmDetected describing where that
 * log lives. Read takes its connection settings from AppConfig instead. It opens the connection,
 * lists every table's columns and picks one table with a callsign column plus a band or frequency
 * column. It then runs a single three-column SELECT over it. The MySQL password is kept
 * DPAPI-protected and is unprotected only while the connection string is built.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using MySqlConnector;
using Microsoft.Data.Sqlite;
using RttyStation.Core.Config;
using RttyStation.Core.Log;
using SysEnv = System.Environment;

namespace RttyStation.App;

// Legge il logbook di Log4OM: per ogni QSO il nominativo, la banda e il quadrato; il resto si ignora.
// Il log resta intatto: si legge soltanto.
//
// Se il log è su MySQL lo si interroga con `MySqlConnector`, se è in locale su SQLite.

/// <summary>Esito della lettura del log: i QSO e la tabella da cui arrivano (per diagnostica).</summary>
public sealed record Log4OmReadResult(List<WorkedQso> Qsos, string Table);

/// <summary>Un logbook individuato sul computer.</summary>
public sealed record Log4OmDetected(string Type, string Host, int Port, string Database, string User, string SqlitePath);

/// <summary>
/// Stateless apart from the read-only column-name tables, so every call opens and disposes its own
/// connection.
/// </summary>
public static class Log4OmDatabase
{
    // La password va sul config.json: si cifra per utente con DPAPI.
    public static string Protect(string? password)
        => string.IsNullOrEmpty(password) ? null!
         : Convert.ToBase64String(
               System.Security.Cryptography.ProtectedData.Protect(
                   Encoding.UTF8.GetBytes(password), null,
                   System.Security.Cryptography.DataProtectionScope.CurrentUser));

    /// <summary>
    /// The inverse of Protect: it decodes the base64 and then removes the CurrentUser DPAPI
    /// protection; null or empty input returns "".
    /// </summary>
    public static string Unprotect(string? protectedPassword)
    {
        if (string.IsNullOrEmpty(protectedPassword)) return "";
        // Any failure returns "" instead of throwing, such as bad base64 or data protected under
        // another Windows user, so Open then connects with an empty password.
        try
        {
            return Encoding.UTF8.GetString(
                System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(protectedPassword), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }

    // ---- rilevazione -------------------------------------------------------

    /// <summary>Il log di Log4OM, se esiste. In <c>%APPDATA%\Log4OM2\user\config.json</c> c'è un oggetto con
    /// <c>DatabaseType</c>: tipo, indirizzo, porta, database, utente.</summary>
    public static Log4OmDetected? DetectFromLog4Om()
    {
        var file = Path.Combine(SysEnv.GetFolderPath(SysEnv.SpecialFolder.ApplicationData), "Log4OM2", "user", "config.json");
        // A missing file gives null, but malformed JSON is not caught and propagates from
        // JsonDocument.Parse.
        if (!File.Exists(file)) return null;

        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        var db = FindObjectWith(doc.RootElement, "DatabaseType");
        if (db == null) return null;   // `DatabaseType` si cerca ovunque: il formato non è fisso

        // Missing or non-string properties read as "", so absent fields never become null here.
        string Str(string name) => db.Value.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        // DatabaseType defaults to 0 when it is absent or not an integer, and Port defaults to
        // 3306 under the same rule.
        int type = db.Value.TryGetProperty("DatabaseType", out var t) && t.TryGetInt32(out var ti) ? ti : 0;
        int port = db.Value.TryGetProperty("Port", out var p) && p.TryGetInt32(out var pi) ? pi : 3306;
        string sqlite = Str("Path");
        // `Path` può essere valorizzato anche con MySQL: vale come file SQLite solo se il tipo non è MySQL (2).
        bool sqliteFile = !string.IsNullOrWhiteSpace(sqlite) && type != 2;
        // Whenever Path is blank the result is "MySql", whatever the type; for example type 0 with
        // no Address gives MySql with host "". Type 2 with a Path set also gives MySql, with
        // SqlitePath null.
        return new Log4OmDetected(sqliteFile ? "Sqlite" : "MySql", Str("Address"), port, Str("DatabaseName"), Str("User"), sqliteFile ? sqlite : null!);
    }

    /// <summary>Il log di LogBook, in <c>%APPDATA%\LogBook</c>: secondo <c>settings.json</c> o su MySQL
    /// (<c>DatabaseKind</c> e <c>RemoteDatabase</c>) o nel locale <c>logbook.sqlite</c> (o quello puntato da <c>SqlitePath</c>).</summary>
    public static Log4OmDetected? DetectFromLogBook()
    {
        var dir = Path.Combine(SysEnv.GetFolderPath(SysEnv.SpecialFolder.ApplicationData), "LogBook");

        string? sqlitePath = null;

        var settings = Path.Combine(dir, "settings.json");
        if (File.Exists(settings))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(settings));

            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // The key is matched ignoring case; if several keys match, the last non-blank
                // string wins.
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (p.Name.Equals("SqlitePath", StringComparison.OrdinalIgnoreCase)
                     && p.Value.ValueKind == JsonValueKind.String
                     && !string.IsNullOrWhiteSpace(p.Value.GetString()))
                        sqlitePath = p.Value.GetString();

                // MySQL is used only when DatabaseKind is the string "MySql" (any case) and
                // RemoteDatabase is an object; otherwise control falls to the SQLite lookup.
                if (Prop(doc.RootElement, "DatabaseKind") is { } kind
                 && kind.ValueKind == JsonValueKind.String
                 && string.Equals(kind.GetString(), "MySql", StringComparison.OrdinalIgnoreCase)
                 && Prop(doc.RootElement, "RemoteDatabase") is { } remote
                 && remote.ValueKind == JsonValueKind.Object)
                {
                    string Str(string name) => Prop(remote, name) is { ValueKind: JsonValueKind.String } s ? s.GetString() ?? "" : "";
                    // A missing port, a non-number or a number outside Int32 all give 3306.
                    int port = Prop(remote, "Port") is { ValueKind: JsonValueKind.Number } n && n.TryGetInt32(out int p) ? p : 3306;
                    // Host and Database must both be non-empty; if either is blank, the method
                    // falls back to SQLite even though DatabaseKind said MySql.
                    if (Str("Host").Length > 0 && Str("Database").Length > 0)
                        return new Log4OmDetected("MySql", Str("Host"), port, Str("Database"), Str("User"), null!);
                }
            }
        }

        // Without a SqlitePath setting, the default file in the LogBook folder is tried; if that
        // file is missing too, the result is null.
        sqlitePath ??= Path.Combine(dir, "logbook.sqlite");
        return File.Exists(sqlitePath) ? new Log4OmDetected("Sqlite", "", 3306, "", "", sqlitePath) : null;
    }

    /// <summary>
    /// Returns the first property whose name matches ignoring case. The callers check that e is an
    /// object first, because EnumerateObject throws on any other kind.
    /// </summary>
    private static JsonElement? Prop(JsonElement e, string name)
    {
        foreach (var p in e.EnumerateObject())
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }

    /// <summary>
    /// A depth-first search in document order: an object is tested before its children, so for
    /// {"a":{"DatabaseType":1},"DatabaseType":2} the root itself is returned. The property match
    /// here is case-sensitive, unlike Prop.
    /// </summary>
    private static JsonElement? FindObjectWith(JsonElement e, string property)
    {
        if (e.ValueKind == JsonValueKind.Object)
        {
            if (e.TryGetProperty(property, out _)) return e;
            foreach (var p in e.EnumerateObject())
            {
                var f = FindObjectWith(p.Value, property);
                if (f != null) return f;
            }
        }
        else if (e.ValueKind == JsonValueKind.Array)
            foreach (var el in e.EnumerateArray())
            {
                var f = FindObjectWith(el, property);
                if (f != null) return f;
            }
        return null;
    }

    // ---- lettura -----------------------------------------------------------

    private static readonly string[] CallColumns = { "callsign", "call" };
    /// <summary>
    /// In each of these arrays the order is the priority, since Pick returns the first listed name
    /// that exists; "callsign" beats "call".
    /// </summary>
    private static readonly string[] BandColumns = { "band" };
    private static readonly string[] GridColumns = { "gridsquare", "grid", "locator" };
    private static readonly string[] FreqColumns = { "freq", "frequency" };   // per ricavare la banda dove manca

    /// <summary>I QSO del database di Log4OM, in una lettura sola. Non si scrive nulla.</summary>
    public static Log4OmReadResult Read(AppConfig config, CancellationToken cancel = default)
    {
        // Open throws if the SQLite file is missing or the server cannot be reached; nothing is
        // read in that case.
        using var connection = Open(config);

        var columns = Columns(connection, config);
        var table = ChooseTable(columns);
        if (table is null) throw new InvalidOperationException("Nessuna tabella con le colonne del nominativo e della banda.");

        var cols = columns[table.Value.Name];
        string? callColumn = Pick(cols, CallColumns);
        string? bandColumn = Pick(cols, BandColumns);
        string? gridColumn = Pick(cols, GridColumns);
        // The frequency column is looked up only when no band column exists, so a table with both
        // always uses the band.
        string? freqColumn = bandColumn is null ? Pick(cols, FreqColumns) : null;  // senza banda, si ricava dalla frequenza

        bool mysql = connection is MySqlConnection;
        // Identifiers are quoted per dialect and embedded quote characters are doubled; for
        // example a`b becomes `a``b` on MySQL.
        string Q(string name) => mysql ? $"`{name.Replace("`", "``")}`" : $"\"{name.Replace("\"", "\"\"")}\"";

        var sql = new StringBuilder("SELECT ").Append(Q(callColumn!));
        // NULL placeholders keep the SELECT at exactly three columns, so the reader ordinals 0, 1
        // and 2 stay fixed.
        sql.Append(", ").Append(bandColumn is not null ? Q(bandColumn) : freqColumn is not null ? Q(freqColumn) : "NULL");
        sql.Append(", ").Append(gridColumn is not null ? Q(gridColumn) : "NULL");
        sql.Append(" FROM ").Append(Q(table.Value.Name));

        var result = new List<WorkedQso>();
        using var command = connection.CreateCommand();
        command.CommandText = sql.ToString();
        command.CommandTimeout = 60;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Cancellation is checked only once per row; opening the connection and the schema
            // queries cannot be cancelled.
            cancel.ThrowIfCancellationRequested();
            // InvariantCulture keeps a numeric frequency as "14.074" rather than "14,074", which
            // BandFromFrequency then parses with the same culture.
            var call = reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture);
            // Rows whose callsign is null or blank are skipped entirely.
            if (string.IsNullOrWhiteSpace(call)) continue;
            var band = reader.IsDBNull(1) ? null : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture);
            if (bandColumn is null && freqColumn is not null) band = BandFromFrequency(band);
            var grid = reader.IsDBNull(2) ? null : Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture);
            // The band is trimmed and lower-cased, so "20M " becomes "20m" and blank becomes null;
            // the grid is passed on untrimmed.
            result.Add(new WorkedQso(call.Trim(), string.IsNullOrWhiteSpace(band) ? null : band.Trim().ToLowerInvariant(), grid));
        }
        return new Log4OmReadResult(result, table.Value.Name);
    }

    private static DbConnection Open(AppConfig config)
    {
        // Only "Sqlite" (any case) selects SQLite; any other value, including null, goes to MySQL.
        if (string.Equals(config.Log4OmDbType, "Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(config.Log4OmSqlitePath) || !File.Exists(config.Log4OmSqlitePath))
                throw new FileNotFoundException("File del log SQLite non trovato.", config.Log4OmSqlitePath);
            // The file is opened ReadOnly, so the log cannot be modified through this connection.
            var sqlite = (DbConnection)new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = config.Log4OmSqlitePath, Mode = SqliteOpenMode.ReadOnly, Cache = SqliteCacheMode.Shared
            }.ToString());
            sqlite.Open();
            return sqlite;
        }

        // The port is clamped to 1–65535, so 0 becomes 1 and 70000 becomes 65535. The connect
        // timeout is 8 seconds and the command timeout is 60 seconds.
        var mysql = (DbConnection)new MySqlConnection(new MySqlConnectionStringBuilder
        {
            Server = config.Log4OmDbHost,
            Port = (uint)Math.Clamp(config.Log4OmDbPort, 1, 65535),
            Database = config.Log4OmDbName,
            UserID = config.Log4OmDbUser,
            Password = Unprotect(config.Log4OmDbPasswordProtected),
            SslMode = MySqlSslMode.Preferred,
            ConnectionTimeout = 8,
            DefaultCommandTimeout = 60
        }.ConnectionString);
        mysql.Open();
        return mysql;
    }

    /// <summary>
    /// Builds a map from table name to its column names, with keys compared ignoring case.
    /// </summary>
    private static Dictionary<string, List<string>> Columns(DbConnection connection, AppConfig config)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        using var command = connection.CreateCommand();
        if (connection is MySqlConnection)
        {
            // The schema name is passed as a parameter rather than spliced into the SQL.
            command.CommandText = "SELECT TABLE_NAME, COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = @db";
            var param = command.CreateParameter();
            param.ParameterName = "@db";
            param.Value = config.Log4OmDbName;
            command.Parameters.Add(param);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var name = reader.GetString(0);
                // The list is created the first time a table name appears; each later row for that
                // table appends to it.
                if (!result.TryGetValue(name, out var cols)) result[name] = cols = new List<string>();
                cols.Add(reader.GetString(1));
            }
            return result;
        }

        var names = new List<string>();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
        using (var reader = command.ExecuteReader())
            while (reader.Read()) names.Add(reader.GetString(0));
        foreach (var name in names)
        {
            using var info = connection.CreateCommand();
            // A table name is an identifier and cannot be a bound parameter, so it is inserted
            // with its double quotes doubled.
            info.CommandText = $"PRAGMA table_info(\"{name.Replace("\"", "\"\"")}\")";
            using var reader = info.ExecuteReader();
            var cols = new List<string>();
            while (reader.Read()) cols.Add(reader.GetString(1));
            result[name] = cols;
        }
        return result;
    }

    // Si preferisce la tabella `log`, poi quella con il quadrato, poi quella con più colonne.
    private static (string Name, List<string> Columns)? ChooseTable(Dictionary<string, List<string>> tables)
    {
        // For example, with log(callsign, freq) and qso(call, band, gridsquare), "log" wins
        // because the name rank comes first. Tables that tie on every key keep their dictionary
        // order, since LINQ ordering is stable.
        var candidates = tables
            .Where(t => Pick(t.Value, CallColumns) is not null && (Pick(t.Value, BandColumns) is not null || Pick(t.Value, FreqColumns) is not null))
            .OrderByDescending(t => string.Equals(t.Key, "log", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(t => Pick(t.Value, GridColumns) is not null)
            .ThenByDescending(t => t.Value.Count)
            .ToList();
        // Returns null when no table has a callsign column together with a band or frequency
        // column; Read turns that into an exception.
        return candidates.Count == 0 ? null : (candidates[0].Key, candidates[0].Value);
    }

    /// <summary>
    /// Returns the table's own spelling of the first wanted name present; for example, with columns
    /// ["CALL", "Callsign"] and CallColumns it returns "Callsign".
    /// </summary>
    private static string? Pick(List<string> columns, string[] wanted)
        => wanted.Select(w => columns.FirstOrDefault(c => string.Equals(c, w, StringComparison.OrdinalIgnoreCase)))
                 .FirstOrDefault(c => c is not null);

    // Senza colonna BAND si ricava dalla frequenza: a 14.074 MHz è 20m.
    private static string? BandFromFrequency(string? value)
    {
        // Non-numeric, zero or negative values give null, and so does a null value.
        if (!double.TryParse(value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var f) || f <= 0) return null;
        // The unit is inferred from size: 14074000 → 14.074, 14074 → 14.074, and 7.074 is kept.
        // Exactly 100000 counts as kHz (100 MHz), and values from 1000 down are taken as MHz.
        double mhz = f > 100_000 ? f / 1e6 : f > 1_000 ? f / 1000 : f;          // Hz, kHz o già MHz
        return Bands.FromFrequency(mhz);
    }
}
