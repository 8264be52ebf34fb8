namespace RttyStation.Core.Map;

using System.IO.Compression;
using System.Reflection;

/// <summary>Simplified world-map loader (embedded gzip-compressed dataset: world.dat).
/// Returns a list of rings (polygons); each ring is a sequence of
/// coordinates as (lat, lon) in degrees.</summary>
public static class WorldMap
{
    private static IReadOnlyList<(float lat, float lon)[]>? _rings;

    /// <summary>World rings (coastlines). Loaded on first access.</summary>
    public static IReadOnlyList<(float lat, float lon)[]> Rings =>
        _rings ??= Load();

    private static IReadOnlyList<(float lat, float lon)[]> Load()
    {
        var rings = new List<(float, float)[]>();
        using var s = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("RttyStation.world.dat");
        // A missing resource yields an empty list. That empty list is cached by Rings, so loading
        // is not retried.
        if (s == null) return rings;
        using var gz = new GZipStream(s, CompressionMode.Decompress);
        using var br = new BinaryReader(gz);
        // The layout is an int32 ring count, then for each ring an int32 point count and that many
        // int16 pairs, latitude first. The data is little-endian. For example, 5123 becomes
        // 51.23°.
        int n = br.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            int c = br.ReadInt32();
            var arr = new (float, float)[c];
            for (int j = 0; j < c; j++)
                // Coordinates are stored as int16 in hundredths of a degree.
                arr[j] = (br.ReadInt16() / 100f, br.ReadInt16() / 100f);
            rings.Add(arr);
        }
        return rings;
    }
}
