/*
 * Validates a four-character square, converts a 4- or 6-character locator to the centre of its
 * square, and feeds two such centres into the haversine formula on a 6371 km sphere; an invalid
 * locator on either side makes the distance null.
 */
namespace RttyStation.Core.Ftx;

/// <summary>Maidenhead grid locator helpers.</summary>
public static class Maidenhead
{
    /// <summary>True for a 4-character locator like JO21 — not RR73.</summary>
    public static bool IsGrid4(string? text)
    {
        if (text is null || text.Length != 4) return false;
        // "RR73" has the same shape as a grid (two letters within A..R, then two digits), so it is
        // excluded by name.
        return text[0] is >= 'A' and <= 'R'
               && text[1] is >= 'A' and <= 'R'
               && char.IsDigit(text[2]) && char.IsDigit(text[3])
               && text is not "RR73";
    }

    /// <summary>Convert a 4- or 6-character grid to a (lat, lon) pair of the square's centre.</summary>
    public static (double Lat, double Lon)? ToLatLon(string? locator)
    {
        if (string.IsNullOrWhiteSpace(locator)) return null;
        var g = locator.Trim().ToUpperInvariant();
        if (g.Length < 4 || !IsGrid4(g[..4])) return null;

        // For example, JO21 gives lon = 9*20-180+2*2 = 4 and lat = 14*10-90+1 = 51; with the
        // centring below, that becomes (51.5, 5).
        double lon = (g[0] - 'A') * 20 - 180 + (g[2] - '0') * 2;
        double lat = (g[1] - 'A') * 10 - 90 + (g[3] - '0');
        if (g.Length >= 6 && g[4] is >= 'A' and <= 'X' && g[5] is >= 'A' and <= 'X')
        {
            // Subsquare letters A..X split the 2°×1° square into 24 steps each way, and half a
            // step puts the point at the subsquare's centre.
            lon += (g[4] - 'A') * ( 2.0 / 24.0) + 1.0 / 24.0;
            lat += (g[5] - 'A') * (1.0 / 24.0) + 0.5 / 24.0;
        }
        else
        {
            lon += 1;   // 2° / 2
            lat += 0.5; // 1° / 2
        }
        return (lat, lon);
    }

    /// <summary>Great-circle distance between two locators, in kilometres.</summary>
    public static double? DistanceKm(string? a, string? b)
    {
        var p = ToLatLon(a);
        var q = ToLatLon(b);
        if (p is null || q is null) return null;

        var deg = Math.PI / 180.0;
        var dLat = (q.Value.Lat - p.Value.Lat) * deg;
        var dLon = (q.Value.Lon - p.Value.Lon) * deg;
        var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
              + Math.Cos(p.Value.Lat * deg) * Math.Cos(q.Value.Lat * deg) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Math.Min keeps rounding from pushing sqrt(h) above 1, where Asin would return NaN.
        return 2.0 * 6371.0 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }
}
