using System.Globalization;
using RttyStation.Core.Dxcc;
using RttyStation.Core.Ftx;

namespace RttyStation.Core.Log;

/// <summary>
/// An index of the calls, countries and grid squares already worked, overall and per band,
/// used to classify new contacts. Building it reads the log, so it is built once and kept.
/// </summary>
public sealed class WorkedIndex
{
    private readonly CountryLookup _countryLookup;
    private readonly object _lock = new();
    /// <summary>
    /// Per-band sets hold keys of the form "value|band" with the band in lower case, for example
    /// "W1AW|20m".
    /// </summary>
    private readonly HashSet<string> _calls = new(StringComparer.Ordinal);
    private readonly HashSet<string> _callsBand = new(StringComparer.Ordinal);
    private readonly HashSet<string> _countries = new(StringComparer.Ordinal);
    private readonly HashSet<string> _countriesBand = new(StringComparer.Ordinal);
    private readonly HashSet<string> _grids = new(StringComparer.Ordinal);
    private readonly HashSet<string> _gridsBand = new(StringComparer.Ordinal);

    public WorkedIndex(CountryLookup? countryLookup = null)
    {
        _countryLookup = countryLookup ?? CountryLookup.Default;
    }

    public int QsoCount { get; private set; }
    /// <summary>
    /// This is read under the lock because Add may be running on another thread.
    /// </summary>
    public int CountryCount { get { lock (_lock) return _countries.Count; } }

    /// <summary>
    /// Loads every QSO with a callsign from one or more ADIF files, with its band and grid square.
    /// Missing or unreadable files are skipped. Returns how many QSOs were read.
    /// </summary>
    public int LoadFiles(IEnumerable<string> paths)
    {
        var count = 0;
        // Blank paths are dropped, and a path listed twice is read once, ignoring case.
        foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A file that fails partway keeps the QSOs already added from it.
            try
            {
                if (!File.Exists(path)) continue;
                foreach (var fields in AdifReader.ReadFile(path))
                {
                    if (!fields.TryGetValue("CALL", out var call) || string.IsNullOrWhiteSpace(call)) continue;
                    // The BAND field, or else the band of FREQ.
                    string? band = fields.TryGetValue("BAND", out var bandVal) && !string.IsNullOrWhiteSpace(bandVal)
                        ? bandVal.Trim().ToLowerInvariant()
                        : fields.TryGetValue("FREQ", out var freqVal)
                          && double.TryParse(freqVal, NumberStyles.Float, CultureInfo.InvariantCulture, out var freq)
                            ? Bands.FromFrequency(freq)
                            : null;
                    // A missing grid leaves grid null, which Grid4 turns into no grid entry.
                    fields.TryGetValue("GRIDSQUARE", out var grid);
                    Add(call, band, grid);
                    count++;
                }
            }
            catch { /* a broken file does not stop the others */ }
        }
        return count;
    }

    /// <summary>Copies the contents of another index into this one, keeping this object.</summary>
    public void ReplaceWith(WorkedIndex other)
    {
        // Copying an index into itself would clear each set before reading it, leaving it empty.
        if (ReferenceEquals(other, this)) return;
        // Both locks are held so that readers of either index never see a half-copied state.
        lock (other._lock)
        lock (_lock)
        {
            void Copy(HashSet<string> from, HashSet<string> to)
            {
                to.Clear();
                to.UnionWith(from);
            }
            Copy(other._calls, _calls); Copy(other._callsBand, _callsBand);
            Copy(other._countries, _countries); Copy(other._countriesBand, _countriesBand);
            Copy(other._grids, _grids); Copy(other._gridsBand, _gridsBand);
            QsoCount = other.QsoCount;
        }
    }

    /// <summary>Adds a QSO to the index.</summary>
    public void Add(string call, string? band, string? grid)
    {
        // A call that normalizes to empty is not indexed and not counted.
        var normalized = Normalize(call);
        if (normalized.Length == 0) return;
        var bandLower = band?.Trim().ToLowerInvariant();
        var grid4 = Grid4(grid);
        // The country lookup runs outside the lock; only the set updates need it.
        var country = _countryLookup.Find(normalized)?.Name;

        lock (_lock)
        {
            // Every added QSO counts, duplicates included.
            QsoCount++;
            _calls.Add(normalized);
            // Without a band, only the overall sets change.
            if (bandLower is not null) _callsBand.Add(normalized + "|" + bandLower);
            if (country is not null)
            {
                _countries.Add(country);
                if (bandLower is not null) _countriesBand.Add(country + "|" + bandLower);
            }
            if (grid4 is not null)
            {
                _grids.Add(grid4);
                if (bandLower is not null) _gridsBand.Add(grid4 + "|" + bandLower);
            }
        }
    }

    /// <summary>
    /// Classifies a contact against the index: a new country first, then a new country on the band,
    /// a new grid, a new grid on the band, a new call, a new call on the band, or worked before.
    /// Unknown when the call is empty or the index has no QSOs.
    /// </summary>
    public WorkedStatus Evaluate(string call, string? grid, string? band)
    {
        var normalized = Normalize(call ?? "");
        // "..." is treated like an empty call.
        if (normalized.Length == 0 || normalized == "...") return WorkedStatus.Unknown;

        var bandLower = band?.Trim().ToLowerInvariant();
        var grid4 = Grid4(grid);
        var country = _countryLookup.Find(normalized)?.Name;

        lock (_lock)
        {
            // An empty index cannot tell new from worked, so nothing is flagged.
            if (QsoCount == 0) return WorkedStatus.Unknown;

            // The checks run in priority order: a call from a new country is reported as NewDxcc
            // even if its grid and call are also new.
            if (country is not null && !_countries.Contains(country)) return WorkedStatus.NewDxcc;
            if (country is not null && bandLower is not null && !_countriesBand.Contains(country + "|" + bandLower))
                return WorkedStatus.NewDxccOnBand;
            if (grid4 is not null && !_grids.Contains(grid4)) return WorkedStatus.NewGrid;
            if (grid4 is not null && bandLower is not null && !_gridsBand.Contains(grid4 + "|" + bandLower))
                return WorkedStatus.NewGridOnBand;
            if (!_calls.Contains(normalized)) return WorkedStatus.NewCall;
            if (bandLower is not null && !_callsBand.Contains(normalized + "|" + bandLower))
                return WorkedStatus.NewCallOnBand;
            return WorkedStatus.WorkedBefore;
        }
    }

    /// <summary>Upper case, without angle brackets and without the /P, /M, /QRP, /MM and /AM
    /// suffixes (W1AW/P counts as W1AW).</summary>
    private static string Normalize(string call)
    {
        // Brackets are trimmed only at the ends. The suffixes are checked once, in the listed
        // order, so W1AW/M/P becomes W1AW but W1AW/P/M becomes W1AW/P.
        var c = call.Trim().Trim('<', '>').ToUpperInvariant();
        foreach (var suffix in new[] { "/P", "/M", "/QRP", "/MM", "/AM" })
            if (c.EndsWith(suffix, StringComparison.Ordinal)) c = c[..^suffix.Length];
        return c;
    }

    private static string? Grid4(string? grid)
    {
        if (string.IsNullOrWhiteSpace(grid)) return null;
        var g = grid.Trim().ToUpperInvariant();
        // Only the first four characters are kept: "fn31pr" becomes "FN31". Anything shorter, or
        // not a valid four-character grid, gives null.
        return g.Length >= 4 && Maidenhead.IsGrid4(g[..4]) ? g[..4] : null;
    }
}
