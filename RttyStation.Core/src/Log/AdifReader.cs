/*
 * Splits ADIF text into records, yielding one case-insensitive name-to-value dictionary per <EOR>.
 * Everything before <EOH> is skipped, and a tag's value is taken by the length in the tag, not by
 * the next "<".
 */
using System.Text;

namespace RttyStation.Core.Log;

/// <summary>
/// Reads ADIF 3.1.4 tag streams: header, records terminated by &lt;EOR&gt;, tags &lt;NAME:length[:type]&gt;value.
/// Files are written UTF-8.
/// </summary>
public static class AdifReader
{
    /// <summary>Reads a .adi file as UTF-8 and parses its records.</summary>
    public static IEnumerable<Dictionary<string, string>> ReadFile(string path)
        => Parse(File.ReadAllText(path, Encoding.UTF8));

    /// <summary>
    /// Runs lazily: nothing is parsed until the result is enumerated. Fields after the last
    /// &lt;EOR&gt; are never yielded.
    /// </summary>
    public static IEnumerable<Dictionary<string, string>> Parse(string text)
    {
        int i = 0;
        // Without an <EOH> the scan starts at the text's beginning. Adding 5 moves past the five
        // characters of the marker.
        var eoh = text.IndexOf("<EOH>", StringComparison.OrdinalIgnoreCase);
        if (eoh >= 0) i = eoh + 5;

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (i < text.Length)
        {
            var lt = text.IndexOf('<', i);
            if (lt < 0) break;
            var gt = text.IndexOf('>', lt + 1);
            if (gt < 0) break;
            var tag = text.Substring(lt + 1, gt - lt - 1);
            i = gt + 1;

            if (tag.Equals("EOR", StringComparison.OrdinalIgnoreCase))
            {
                // An <EOR> with no fields before it yields nothing. A new dictionary follows so
                // the yielded one is never changed afterwards.
                if (fields.Count > 0) yield return fields;
                fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }

            var parts = tag.Split(':');                 // NAME:len or NAME:len:type
            // The type part is ignored. Tags without a valid non-negative length, such as a bare
            // "<PROGRAMID>", are skipped.
            if (parts.Length < 2 || !int.TryParse(parts[1], out var len) || len < 0) continue;
            // A length that runs past the end is cut to the remaining text, so a truncated file
            // yields a short value rather than throwing.
            len = Math.Min(len, text.Length - i);
            // A repeated field name within one record keeps the last value.
            fields[parts[0].Trim().ToUpperInvariant()] = text.Substring(i, len);
            i += len;
        }
    }
}
