using System.Text.RegularExpressions;

namespace RttyStation.Core.Weather;

/// <summary>
/// A decoded SYNOP report. An empty field is null — "not reported" — never a
/// zero, because a measured value of zero is itself meaningful.
/// </summary>
public sealed class SynopReport
{
    public bool IsShip { get; init; }
    public string Station { get; init; } = "";
    public WmoStation? Info { get; set; }

    /// <summary>
    /// Observation day and hour, as passed in for a land station and taken
    /// from the ship's own YYGGi group for a ship.
    /// </summary>
    public int Day { get; set; }
    public int Hour { get; set; }

    public double? Lat { get; set; }
    public double? Lon { get; set; }

    public bool WindInKnots { get; set; }
    public int? WindDirection { get; set; }
    public int? WindSpeed { get; set; }
    public int? Gust { get; set; }

    public double? Temperature { get; set; }
    public double? DewPoint { get; set; }
    public int? Humidity { get; set; }

    public double? StationPressure { get; set; }
    public double? SeaLevelPressure { get; set; }
    public int? TendencyCode { get; set; }
    public double? TendencyHpa { get; set; }

    public double? VisibilityKm { get; set; }
    public bool VisibilityOrMore { get; set; }

    /// <summary>Total and low cloud cover, in oktas (0-8, 9 = obscured).</summary>
    public int? CloudTotal { get; set; }
    public int? CloudLow { get; set; }
    public bool Cumulonimbus { get; set; }
    public int? CloudBaseCode { get; set; }

    public int? PresentWeather { get; set; }
    public bool AutomaticWeather { get; set; }
    public int? PastWeather1 { get; set; }
    public int? PastWeather2 { get; set; }

    public double? PrecipitationMm { get; set; }
    public bool PrecipitationTrace { get; set; }
    public int? PrecipitationHours { get; set; }
    public double? Precipitation24Mm { get; set; }

    public double? MaxTemperature { get; set; }
    public double? MinTemperature { get; set; }
    public int? SnowDepthCm { get; set; }

    public double? SeaTemperature { get; set; }
    public double? WaveHeightM { get; set; }
    public int? WavePeriodS { get; set; }

    /// <summary>True when the report was incomplete or had malformed or out-of-order groups.</summary>
    public bool Dubious { get; set; }
    public string Raw { get; init; } = "";
}

/// <summary>
/// WMO FM12 SYNOP / FM13 SHIP decoding.
///
/// A land report starts with its IIiii station number; a ship report starts
/// with its call sign, then YYGGi and 99LaLaLa QcLoLoLoLo. Then come iRixhVV
/// and Nddff, followed by the numbered groups of section 1. Sections 222, 333,
/// 444 and 555 are found by their markers, not by position.
/// </summary>
public static class Synop
{
    /// <param name="groups">Report groups, starting with the station number or ship call sign.</param>
    /// <param name="ship">True for a ship (FM13), which carries day, hour and position.</param>
    /// <param name="day">Day of month at the observation (UTC).</param>
    /// <param name="hour">Hour at the observation (UTC).</param>
    /// <param name="windIndicator">iw for a land report.</param>
    public static SynopReport? Parse(IReadOnlyList<string> groups, bool ship,
        int day, int hour, int windIndicator)
    {
        if (groups.Count < 2) return null;
        var i = 0;
        var dubious = false;

        string station; double? lat = null, lon = null;
        if (ship)
        {
            station = groups[i++].Trim().ToUpperInvariant();
            if (station.Length < 3) return null;
            // A ship report needs at least call sign, YYGGi, position and
            // iRixhVV Nddff.
            if (groups.Count < 6) return null;

            // YYGGi: day, hour and wind indicator of the observation.
            if (!Group.IsMatch(groups[i])) return null;
            // An unreadable day or hour becomes 0, and a missing wind indicator defaults to 1,
            // which is read as not knots.
            day = Num(groups[i], 0, 2) ?? 0;
            hour = Num(groups[i], 2, 2) ?? 0;
            windIndicator = Num(groups[i], 4, 1) ?? 1;
            i++;
            // 99LaLaLa QcLoLoLoLo: position.
            if (!groups[i].StartsWith("99", StringComparison.Ordinal) || !Group.IsMatch(groups[i])) return null;

            // LaLaLa is in tenths of a degree after "99", so 99453 gives 45.3.
            var la = Num(groups[i], 2, 3);
            i++;
            var q = Num(groups[i], 0, 1);
            var lo = Num(groups[i], 1, 4);
            i++;
            // Quadrants 3 and 5 make latitude negative, and 5 and 7 make longitude negative, so
            // 99453 71234 gives 45.3, -123.4. Any other quadrant leaves the position unreported
            // and the report dubious.
            if (la is { } lad && lo is { } lod && q is { } quad && quad is 1 or 3 or 5 or 7)
            {
                lat = lad / 10.0 * (quad is 3 or 5 ? -1 : 1);
                lon = lod / 10.0 * (quad is 5 or 7 ? -1 : 1);
                // An out-of-range position is treated as not reported rather
                // than decoded as a wrong coordinate; the report itself still
                // stands.
                if (Math.Abs(lat.Value) > 90 || Math.Abs(lon.Value) > 180)
                {
                    lon = lat = null;
                    dubious = true;
                }
            }
            else dubious = true;
        }
        else
        {
            station = groups[i++];
            if (!Regex.IsMatch(station, "^[0-9]{5}$")) return null;
        }

        // A station with nothing to report sends NIL.
        if (i < groups.Count && groups[i].Equals("NIL", StringComparison.OrdinalIgnoreCase))
            return null;

        var r = new SynopReport
        {
            IsShip = ship,
            Station = station,
            Day = day,
            Hour = hour,
            Lat = lat,
            Lon = lon,
            WindInKnots = windIndicator is 3 or 4,
            Raw = string.Join(' ', groups),
        };

        // Ships are never looked up. A listed land station's position replaces the decoded one.
        if (!ship) r.Info = WmoStations.Find(station);
        if (r.Info is { } info)
        {
            // A known station's listed position is used.
            r.Lat = info.Lat;
            r.Lon = info.Lon;
        }

        // These early returns set Dubious directly, because the final assignment below is not
        // reached.
        if (i >= groups.Count || !Group.IsMatch(groups[i]))
        {
            r.Dubious = true;
            return r;
        }

        // --- iRixhVV ---------------------------------------------------------
        var s1 = groups[i++];
        var ir = Num(s1, 0, 1);                         // precipitation indicator (iR)
        var weatherIndicator = Num(s1, 1, 1);           // weather indicator (ix)
        r.CloudBaseCode = Num(s1, 2, 1);
        if (Num(s1, 3, 2) is { } vv) (r.VisibilityKm, r.VisibilityOrMore) = Visibility(vv);
        // A missing ix yields false.
        r.AutomaticWeather = weatherIndicator >= 4;

        if (i >= groups.Count || !Group.IsMatch(groups[i]))
        {
            r.Dubious = true;
            return r;
        }

        // --- Nddff -----------------------------------------------------------
        var s2 = groups[i++];
        r.CloudTotal = Num(s2, 0, 1);
        if (Num(s2, 1, 2) is { } dd)
            r.WindDirection = dd == 99 ? 990 : dd == 0 ? 0 : dd <= 36 ? dd * 10 : null;
        r.WindSpeed = Num(s2, 3, 2);
        // ff = 99 means the speed follows in a 00fff group, so 00123 gives 123. That group is
        // consumed only here.
        if (r.WindSpeed == 99 && i < groups.Count && groups[i].StartsWith("00", StringComparison.Ordinal) &&
            Group.IsMatch(groups[i]))
            r.WindSpeed = Num(groups[i++], 2, 3);

        // lastInd enforces strictly rising indicators. In section 1 a repeat or step back is
        // skipped and marks the report dubious. In section 2 it is skipped silently, and section 3
        // has no order check.
        int section = 1, lastInd = 0;
        for (; i < groups.Count; i++)
        {
            var g = groups[i];

            // Section markers: 222 (sea), 333 (regional), 444 and 555
            // (national use, skipped).
            if (g.StartsWith("222", StringComparison.Ordinal) && g.Length is 3 or 5)
            { section = 2; lastInd = -1; continue; }   // open: 00-09 may follow
            if (g == "333") { section = 3; lastInd = 0; continue; }
            if (g == "444" || g == "555") { section = 5; continue; }   // national use
            // Markers are tested before this skip, so a later 222 or 333 resumes decoding.
            if (section == 5) continue;

            if (!Group.IsMatch(g)) { dubious = true; continue; }
            // A leading '/' gives -1. That fails the order check in sections 1 and 2 and matches
            // no case in section 3.
            var ind = g[0] - '0';

            if (section == 1)
            {
                if (ind <= lastInd) { dubious = true; continue; }
                lastInd = ind;
                Section1(r, g, ind, ir);
                continue;
            }
            if (section == 2)
            {
                if (ind <= lastInd) continue;
                lastInd = ind;
                Section2(r, g, ind);
                continue;
            }
            Section3(r, g, ind, groups, ref i);
        }
        r.Dubious = dubious;
        return r;
    }

    private static void Section1(SynopReport r, string g, int ind, int? ir)
    {
        switch (ind)
        {
            case 1: r.Temperature = Temp(g); break;
            case 2:
                if (g[1] == '9')
                    // 29UUU carries relative humidity; a value above 100 is
                    // not one and is left unreported.
                    r.Humidity = Num(g, 2, 3) is { } h && h <= 100 ? h : null;
                else r.DewPoint = Temp(g);
                break;
            case 3: r.StationPressure = Pressure(g); break;
            // Only a second digit of 0 or 9 is read as sea-level pressure. Other 4-groups are
            // ignored.
            case 4: if (g[1] == '0' || g[1] == '9') r.SeaLevelPressure = Pressure(g); break;
            case 5:
                r.TendencyCode = Num(g, 1, 1);
                if (Num(g, 2, 3) is { } tt) r.TendencyHpa = tt / 10.0;
                break;
            // Group 6 is read in section 1 only when iR is 0 or 1.
            case 6 when ir is 0 or 1: Precipitation(r, g); break;
            case 7:
                r.PresentWeather = Num(g, 1, 2);
                r.PastWeather1 = Num(g, 3, 1);
                r.PastWeather2 = Num(g, 4, 1);
                break;
            case 8:
                r.CloudLow = Num(g, 1, 1);
                if (Num(g, 2, 1) is 3 or 9) r.Cumulonimbus = true;
                break;
        }
    }

    private static void Section2(SynopReport r, string g, int ind)
    {
        switch (ind)
        {
            case 0 when g[1] is '0' or '1':
                // Sign digit 1 is negative and the value is in tenths, so 00153 gives 15.3 and
                // 01020 gives -2.0.
                if (Num(g, 2, 3) is { } v) r.SeaTemperature = (g[1] == '1' ? -v : v) / 10.0;
                break;
            case 1 or 2:
                // Wave period and height (in half metres). The first group
                // wins.
                if (r.WaveHeightM is null && Num(g, 3, 2) is { } w)
                {
                    // The height is in half metres, so 10305 gives a 3 s period and 2.5 m.
                    r.WaveHeightM = w * 0.5;
                    r.WavePeriodS = Num(g, 1, 2);
                }
                break;
        }
    }

    private static void Section3(SynopReport r, string g, int ind,
        IReadOnlyList<string> groups, ref int i)
    {
        switch (ind)
        {
            case 1: r.MaxTemperature = Temp(g); break;
            case 2: r.MinTemperature = Temp(g); break;
            case 4:
                // Only depths of 1-996 cm are kept.
                if (Num(g, 2, 3) is { } sd and >= 1 and <= 996) r.SnowDepthCm = sd;
                break;
            case 5:
                // 55SSS and 553SS sunshine groups are followed by radiation groups 0FFFF-6FFFF in
                // rising order. They are taken here and advance the caller's index past them.
                if (g.StartsWith("55", StringComparison.Ordinal))
                {
                    var lastRad = -1;
                    while (i + 1 < groups.Count && Group.IsMatch(groups[i + 1]))
                    {
                        var rad = groups[i + 1][0] - '0';
                        if (rad <= lastRad || rad > 6) break;
                        lastRad = rad;
                        i++;
                    }
                }
                break;
            case 6:
                // A period-total group is allowed in sect.3 too — but never
                // overwrite the section-1 value.
                if (r.PrecipitationMm is null && !r.PrecipitationTrace) Precipitation(r, g);
                break;
            // The value is in tenths of a millimetre, so 70125 gives 12.5 mm. 9999 is dropped.
            case 7: if (Num(g, 1, 4) is { } p && p <= 9998) r.Precipitation24Mm = p / 10.0; break;
            case 9:
                // 910ff / 911ff: highest gust. A speed of 99 is followed by
                // 00fff. The largest gust seen in the report is kept.
                if (g.StartsWith("910", StringComparison.Ordinal) || g.StartsWith("911", StringComparison.Ordinal))
                {
                    var gust = Num(g, 3, 2);
                    // Taking the 00fff group advances the caller's index past it. A non-numeric
                    // fff leaves the gust unread.
                    if (gust == 99 && i + 1 < groups.Count && groups[i + 1].StartsWith("00", StringComparison.Ordinal))
                        gust = Num(groups[++i], 2, 3);
                    // No unit conversion is done, so the gust is in the same unit as the wind
                    // speed.
                    if (gust is { } gv && (r.Gust is null || gv > r.Gust)) r.Gust = gv;
                }
                break;
        }
    }

    private static void Precipitation(SynopReport r, string g)
    {
        if (Num(g, 1, 3) is not { } rr) return;
        // RRR 990 is a trace. 0-989 are whole millimetres and 991-999 are tenths, so 993 gives 0.3
        // mm.
        if (rr == 990) r.PrecipitationTrace = true;
        else r.PrecipitationMm = rr <= 990 ? rr : (rr - 990) / 10.0;
        // tR codes map to period hours. 0 or a missing digit gives null.
        r.PrecipitationHours = Num(g, 4, 1) is { } tr ? tr switch
        {
            1 => 6, 2 => 12, 3 => 18, 4 => 24, 5 => 1, 6 => 2, 7 => 3, 8 => 9, 9 => 15, _ => null,
        } : null;
    }

    private static double? Temp(string g)
    {
        // Sign digit 0 is positive and 1 is negative; any other digit yields null. 10123 gives
        // 12.3 and 11050 gives -5.0.
        var sign = g[1] is '0' or '1';
        if (!sign || Num(g, 2, 3) is not { } v) return null;
        return (g[1] == '1' ? -v : v) / 10.0;
    }

    private static double? Pressure(string g)
    {
        if (Num(g, 1, 4) is not { } v) return null;
        var p = v / 10.0;
        // The value is in tenths of hPa with the thousands digit dropped, so 40123 gives 1012.3
        // and 49950 gives 995.0. Results outside 500-1100 hPa are dropped.
        if (p < 100) p += 1000;
        return p is >= 500 and <= 1100 ? p : null;
    }

    private static (double? KmValue, bool OrMore) Visibility(int vv)
    {
        // WMO code table 4377; 51-55 are not used.
        if (vv <= 50) return (vv == 0 ? 0.1 : vv / 10.0, false);
        if (vv <= 55) return (null, false);
        if (vv <= 80) return (vv - 50, false);
        if (vv <= 88) return ((vv - 80) * 5 + 30, false);
        return vv switch
        {
            89 => (70, true),   // 70 km or more
            90 => (0.05, false),
            91 => (0.05, false),
            92 => (0.2, false),
            93 => (0.5, false),
            94 => (1, false),
            95 => (2, false),
            96 => (4, false),
            97 => (10, false),
            98 => (20, false),
            99 => (50, true),   // 50 km or more
            _ => (null, false),
        };
    }

    private static int? Num(string g, int start, int len)
    {
        // Running past the end, or any non-digit including '/', gives null, so a slashed field
        // reads as not reported.
        if (start + len > g.Length) return null;
        int n = 0;
        for (var i = start; i < start + len; i++)
        {
            var c = g[i];
            if (c is < '0' or > '9') return null;
            n = n * 10 + (c - '0');
        }
        return n;
    }

    // Five characters, each a digit or '/' for a missing value.
    private static readonly Regex Group =
        new("^[0-9/]{5}$", RegexOptions.Compiled);
}
