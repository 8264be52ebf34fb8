using System.Text;

namespace RttyStation.Core.Log;

/// <summary>
/// The local ADIF file: the station's own log, kept whether the external logger answers or not.
/// </summary>
public sealed class QsoLog
{
    public List<QsoRecord> Records { get; } = [];

    public QsoLog(string path) => Path = path;

    public string Path { get; }

    /// <summary>Reads the file. If it does not exist, the log starts empty.</summary>
    public static QsoLog Load(string path)
    {
        var log = new QsoLog(path);
        if (File.Exists(path))
        {
            foreach (var fields in AdifReader.ReadFile(path))
            {
                // Records without a callsign are skipped.
                if (fields.TryGetValue("CALL", out var call) && !string.IsNullOrWhiteSpace(call))
                    log.Records.Add(Adif.FromFields(fields));
            }
        }
        return log;
    }

    /// <summary>
    /// Writes the log to a temporary file, keeps a .bak copy of the previous one and then
    /// replaces it.
    /// </summary>
    public void Save()
    {
        if (System.IO.Path.GetDirectoryName(Path) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
        var tmp = Path + ".tmp";
        // Writing to .tmp first means a failure while writing leaves the current log untouched.
        File.WriteAllText(tmp, ToAdif(Records), Encoding.UTF8);
        if (File.Exists(Path))
            File.Copy(Path, Path + ".bak", overwrite: true);
        // The log is replaced in one move rather than rewritten in place.
        File.Move(tmp, Path, overwrite: true);
    }

    /// <summary>The given records as an ADIF file, with its header.</summary>
    public static string ToAdif(IEnumerable<QsoRecord> records)
    {
        var sb = new StringBuilder(Adif.FileHeader());
        foreach (var qso in records)
            sb.Append(Adif.ToRecord(qso)).Append('\n');
        return sb.ToString();
    }
}
