using RttyStation.Core.Dxcc;
using RttyStation.Core.Ftx;
using RttyStation.Core.Map;

namespace RttyStation.Core.Rotator;

/// <summary>
/// Beregnet retning fra stasjons-lokator til motpart — kortveisbearing (sirkelbuens initial bearing), heltall grader
/// siden rotatorer ikke leser halve grader. Langveis er 180° motsatt.
/// </summary>
public sealed record AntennaBearing(double ShortPath, bool FromLocator, string Source)
{
    /// <summary>
    /// A short path of 270 gives a long path of 90, and 200 gives 20.
    /// </summary>
    public double LongPath => RotoStationLink.Normalize(ShortPath + 180);

    /// <summary>Lokator eller anrop → retning. <paramref name="call"/> brukes bare når <paramref name="locator"/> mangler
    /// eller ikke lar seg dekode; da slås landet opp fra anropet.</summary>
    public static AntennaBearing? For(string myLocator, string? call, string? locator, CountryLookup? countries = null)
    {
        // Without a decodable own locator nothing can be computed, not even from a call.
        if (Maidenhead.ToLatLon(myLocator) is not (var lat1, var lon1)) return null;
        // Rounding can reach 360, as with 359.6, and the modulo turns that into 0.
        if (locator is not null && Maidenhead.ToLatLon(locator) is (var lat2, var lon2))
            return new AntennaBearing(Math.Round(GeoMath.BearingDeg(lat1, lon1, lat2, lon2)) % 360, true, locator.Trim().ToUpperInvariant());
        if (string.IsNullOrWhiteSpace(call)) return null;
        var e = (countries ?? CountryLookup.Default).Find(call);
        return e is null ? null
            : new AntennaBearing(Math.Round(GeoMath.BearingDeg(lat1, lon1, e.Latitude, e.Longitude)) % 360, false, e.Name);
    }
}
