using System.Diagnostics;
using System.IO;

namespace RttyStation.App.Radio;

public static class HamlibCatalog
{
    /// <summary>
    /// One lock covers both the cache and the listing, so concurrent callers run rigctld only once
    /// per path.
    /// </summary>
    private static readonly object Gate = new();
    private static string? _listedPath;
    private static IReadOnlyList<HamlibModel> _models = Array.Empty<HamlibModel>();

    /// <summary>
    /// The configured rigctld if it still exists, otherwise the first one that can be found:
    /// next to the application, then under a Hamlib folder in Program Files, then the
    /// WSJT-X build (rigctld-wsjtx), then on the PATH.
    /// </summary>
    public static string? FindRigctld(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        foreach (var path in Candidates())
        {
            try { if (File.Exists(path)) return path; }
            catch { /* candidate path is garbage */ }
        }
        return null;
    }

    private static IEnumerable<string> Candidates()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "hamlib", "rigctld.exe");
        yield return Path.Combine(AppContext.BaseDirectory, "hamlib", "bin", "rigctld.exe");

        foreach (var root in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                 })
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
            string[] dirs;
            try { dirs = Directory.GetDirectories(root, "Hamlib*"); }
            catch { continue; }
            // Reverse text order, so Hamlib-4.5 is tried before Hamlib-4.4.
            foreach (var dir in dirs.OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase))
                yield return Path.Combine(dir, "bin", "rigctld.exe");
        }

        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Path.Combine(pf, "wsjtx", "bin", "rigctld-wsjtx.exe");
        yield return @"C:\WSJT\wsjtx\bin\rigctld-wsjtx.exe";

        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                 .Split(';', StringSplitOptions.RemoveEmptyEntries))
            yield return Path.Combine(dir.Trim(), "rigctld.exe");
    }

    /// <summary>The whole catalogue, sorted by manufacturer then model; cached until a different binary is asked for.</summary>
    public static IReadOnlyList<HamlibModel> Models(string? rigctld)
    {
        if (rigctld == null) return Array.Empty<HamlibModel>();
        lock (Gate)
        {
            // Paths are compared ignoring case, as on Windows.
            if (string.Equals(_listedPath, rigctld, StringComparison.OrdinalIgnoreCase))
                return _models;
            try
            {
                var psi = new ProcessStartInfo(rigctld, "-l")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi)!;
                // Start draining stdout before waiting, so a full pipe buffer cannot stall rigctld
                // and turn the wait into a timeout.
                var read = p.StandardOutput.ReadToEndAsync();
                // After a kill the output stream ends, so Result holds whatever was printed before
                // it.
                if (!p.WaitForExit(10_000)) p.Kill();
                _models = Parse(read.Result);
            }
            catch { _models = Array.Empty<HamlibModel>(); }
            // Recorded even after a failure, so a binary that cannot list its models is not run
            // again until a different path is asked for.
            _listedPath = rigctld;
            return _models;
        }
    }

    /// <summary>
    /// Parses the fixed-width table rigctld prints. The header is placed with its spacing and each
    /// row is cut at those column boundaries; splitting by whitespace would merge the narrow Status
    /// column into the model when it is empty.
    /// </summary>
    public static IReadOnlyList<HamlibModel> Parse(string text)
    {
        // With CRLF output, a carriage return would otherwise stay in the last column of each row.
        var lines = text.Replace("\r", "").Split('\n');
        var header = lines.FirstOrDefault(l => l.Contains("Mfg") && l.Contains("Model"));
        if (header == null) return Array.Empty<HamlibModel>();
        // An end below zero means the end of the line, and a start past the line gives an empty
        // field.
        string Column(string line, int start, int end) =>
            start >= line.Length ? "" :
            line.Substring(start, Math.Min(end < 0 ? line.Length : end, line.Length) - start).Trim();
        int mfg = header.IndexOf("Mfg", StringComparison.Ordinal);
        int model = header.IndexOf("Model", StringComparison.Ordinal);
        int version = header.IndexOf("Version", StringComparison.Ordinal);
        int status = header.IndexOf("Status", StringComparison.Ordinal);
        int macro = header.IndexOf("Macro", StringComparison.Ordinal);
        // The headings must appear in this order. Macro may be absent, and then the Status column
        // runs to the end of the line.
        if (mfg < 0 || model < mfg || version < model || status < version) return Array.Empty<HamlibModel>();

        var list = new List<HamlibModel>();
        foreach (var line in lines)
        {
            if (line == header || line.Length <= model) continue;
            // Blank lines, banner lines and separator lines have no numeric ID and are dropped.
            if (!int.TryParse(Column(line, 0, mfg), out var id)) continue;
            var m = new HamlibModel(
                id,
                Column(line, mfg, model),
                Column(line, model, version),
                Column(line, status, macro));
            if (id == 2 || m.Model.Length == 0) continue; // 2 is "Hamlib NET rigctl", a client only
            list.Add(m);
        }
        return list.OrderBy(m => m.Manufacturer, StringComparer.OrdinalIgnoreCase)
            .ThenBy(m => m.Model, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
