using System.Globalization;
using System.Reflection;

namespace RttyStation.Core.Weather;

/// <summary>A land weather station of the WMO list: name, country and position.</summary>
public sealed record WmoStation(string Name, string Country, double Lat, double Lon);

/// <summary>
/// The WMO stations the program knows, read once from the embedded list <c>RttyStation.wmo.dat</c>
/// (one station a line: index;name;country;lat;lon, decimal degrees, negative south and west).
/// </summary>
public static class WmoStations
{
    private static readonly Lazy<Dictionary<string, WmoStation>> _byId = new(Load);

    /// <summary>The station with this five-digit index, or null when it is not listed.</summary>
    public static WmoStation? Find(string id) => _byId.Value.GetValueOrDefault(id.Trim());

    private static Dictionary<string, WmoStation> Load()
    {
        var list = new Dictionary<string, WmoStation>();
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RttyStation.wmo.dat");
        if (stream is null) return list;
        using var reader = new StreamReader(stream);
        var inv = CultureInfo.InvariantCulture;
        while (reader.ReadLine() is { } line)
        {
            var f = line.Split(';');
            if (f.Length == 5 && !line.StartsWith('#'))
                list[f[0]] = new WmoStation(f[1], f[2], double.Parse(f[3], inv), double.Parse(f[4], inv));
        }
        return list;
    }
}
