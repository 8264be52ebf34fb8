namespace RttyStation.Core.Map;

/// <summary>
/// Maths for the world map: distance (Haversine), bearing (initial),
/// subsolar point and day/night terminator (solar declination).
/// </summary>
public static class GeoMath
{
    const double R = 6371;      // Earth's radius in km
    static double Rad(double d) => d * Math.PI / 180;
    static double Deg(double r) => r * 180 / Math.PI;

    /// <summary>Distance between two geographic points, in kilometres (Haversine).
    /// Coordinates in degrees (lat = latitude, lon = longitude).</summary>
    public static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = Rad(lat2 - lat1), dLon = Rad(lon2 - lon1);
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                   Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) *
                   Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Rounding can push a slightly above 1 for near-antipodal points. Asin would then return
        // NaN, so the value is clamped.
        return 2 * R * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>Initial great-circle bearing from the origin to the destination, in
    /// degrees (0..360, true north). Coordinates in degrees (lat = latitude, lon = longitude).</summary>
    public static double BearingDeg(double lat1, double lon1, double lat2, double lon2)
    {
        double dLon = Rad(lon2 - lon1);
        double y = Math.Sin(dLon) * Math.Cos(Rad(lat2));
        double x = Math.Cos(Rad(lat1)) * Math.Sin(Rad(lat2)) -
                   Math.Sin(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Cos(dLon);
        // Atan2 gives -180..180. Shifting by 360 and taking the remainder maps, say, -90 to 270.
        return (Deg(Math.Atan2(y, x)) + 360) % 360;
    }

    /// <summary>Subsolar point in UTC: where the sun is directly overhead right now.
    /// Simplified astronomical calculation (declination + solar time).</summary>
    public static (double lat, double lon) SubsolarPoint(DateTime utc)
    {
        // Days before this instant are negative. C# % keeps the sign, so q can be negative, and
        // the wraps below absorb that.
        double days = (utc - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
        double g = Rad((357.529 + 0.98560028 * days) % 360);
        double q = (280.459 + 0.98564736 * days) % 360;
        double lambda = Rad(q + 1.915 * Math.Sin(g) + 0.020 * Math.Sin(2 * g));
        double e = Rad(23.439 - 0.00000036 * days);
        double dec = Math.Asin(Math.Sin(e) * Math.Sin(lambda));
        double ra = Math.Atan2(Math.Cos(e) * Math.Sin(lambda), Math.Cos(lambda));
        double eot = 4 * (q - Deg(ra));                  // equation of time (min)
        // This wraps the equation of time into -720..720 minutes. For example, q 359 and ra 1°
        // give 1432, which becomes -8.
        eot = ((eot + 720) % 1440 + 1440) % 1440 - 720;
        // true solar noon: UTC − 4·lon − EoT = 12:00 (normalized to ±180)
        double lon = -(utc.TimeOfDay.TotalMinutes + eot - 720) / 4;
        // This wraps into -180..180. For example, -190 becomes 170.
        lon = ((lon + 540) % 360 + 360) % 360 - 180;
        return (Deg(dec), lon);
    }

    /// <summary>Latitude of the day/night terminator line at a given longitude,
    /// given the subsolar point. Used to shade the night area.</summary>
    public static double TerminatorLat(double lon, double sunLat, double sunLon)
    {
        double phi0 = Rad(sunLat);
        // This avoids dividing by tan(0) near an equinox. With a near-zero declination the result
        // approaches ±90, close to a vertical terminator.
        if (Math.Abs(phi0) < 1e-6) phi0 = 1e-6;
        return Deg(Math.Atan(-Math.Cos(Rad(lon - sunLon)) / Math.Tan(phi0)));
    }

    /// <summary>True if the point (lat, lon) is in darkness (solar elevation &lt; 0), using
    /// the subsolar point. Precise: sin(elevation) = sinφ·sin(φs) + cosφ·cosφs·cos(Δλ).</summary>
    public static bool IsNight(double lat, double lon, double sunLat, double sunLon)
        => Math.Sin(Rad(lat)) * Math.Sin(Rad(sunLat))
           + Math.Cos(Rad(lat)) * Math.Cos(Rad(sunLat)) * Math.Cos(Rad(lon - sunLon)) < 0;
}
