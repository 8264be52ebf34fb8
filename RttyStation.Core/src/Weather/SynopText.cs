/*
 * Turns a parsed SynopReport into readable text in the application's current language. Describe
 * builds each part of the report (time, place, wind, temperature, pressure, weather, details) as
 * its own string in a SynopSummary, and Line flattens that summary into one line. Every phrase
 * goes through L, which picks a column of the Texts table by the index Lang. Every number goes
 * through F, which formats it with the matching culture. Lang is recomputed from Strings.Current
 * on each access, so a language change applies to the next call with nothing to reset. Fields
 * missing from the report are left out rather than shown blank.
 */
using RttyStation.Core.Localization;

namespace RttyStation.Core.Weather;

/// <summary>
/// Renders a SYNOP report as plain text: place, what the sky is doing,
/// temperature, wind, pressure, in the language the application uses.
/// </summary>
public static class SynopText
{
    /// <summary>Index into the phrase tables — 0 it 1 en 2 de 3 fr 4 es.</summary>
    private static int Lang =>
        Math.Max(0, Array.IndexOf(Strings.Languages, Strings.Current));

    /// <summary>
    /// Looks up a phrase in the current language's column. A key with no table entry comes back
    /// unchanged, so the key itself is shown instead of an exception being raised.
    /// </summary>
    private static string L(string key) => Texts.TryGetValue(key, out var v) ? v[Lang] : key;

    /// <summary>
    /// Numbers follow the current language's culture, so Italian or German get a decimal comma
    /// (12.5 prints as "12,5"). For column 1 the invariant culture is used, which prints a point.
    /// </summary>
    private static System.Globalization.CultureInfo Culture => Lang != 1
        ? System.Globalization.CultureInfo.GetCultureInfo(Strings.Current)
        : System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Formats with one decimal by default, so 7 gives "7.0" and 1013.24 gives "1013.2". Callers
    /// pass "0.#" to drop a zero decimal or "0" for whole numbers.
    /// </summary>
    private static string F(double v, string fmt = "0.0") => v.ToString(fmt, Culture);

    /// <summary>The phrases, one line per element: Italian · English · German · French · Spanish.</summary>
    private static readonly Dictionary<string, string[]> Texts = new()
    {
        ["Ship"] = new[] { "Nave", "Ship", "Schiff", "Navire", "Buque" },
        ["UnknownStation"] = new[] { "stazione non in elenco", "station not in list", "Station nicht in der Liste", "station hors liste", "estación no listada" },
        ["Dew"] = new[] { "rugiada", "dew point", "Taupunkt", "rosée", "rocío" },
        ["Humidity"] = new[] { "umidità", "humidity", "Feuchte", "humidité", "humedad" },
        ["AtStation"] = new[] { "alla stazione", "at station", "an der Station", "à la station", "en la estación" },
        ["Rising"] = new[] { "in aumento", "rising", "steigend", "en hausse", "subiendo" },
        ["Steady"] = new[] { "stazionaria", "steady", "gleichbleibend", "stable", "estable" },
        ["Falling"] = new[] { "in calo", "falling", "fallend", "en baisse", "bajando" },
        ["Cb"] = new[] { "cumulonembi", "cumulonimbus", "Cumulonimbus", "cumulonimbus", "cumulonimbos" },
        ["Earlier"] = new[] { "Ore precedenti", "Earlier", "Vorher", "Avant", "Antes" },
        ["LastHour"] = new[] { "Nell'ultima ora", "In the last hour", "In der letzten Stunde", "Dans la dernière heure", "En la última hora" },
        ["Visibility"] = new[] { "visibilità", "visibility", "Sicht", "visibilité", "visibilidad" },
        ["SkyObscured"] = new[] { "cielo invisibile", "sky obscured", "Himmel nicht erkennbar", "ciel invisible", "cielo invisible" },
        ["Clear"] = new[] { "sereno", "clear sky", "wolkenlos", "ciel clair", "despejado" },
        ["Clouds"] = new[] { "nuvole", "clouds", "Bewölkung", "nuages", "nubes" },
        ["LowClouds"] = new[] { "basse", "low", "tief", "basses", "bajas" },
        ["CloudBase"] = new[] { "base nubi", "cloud base", "Wolkenuntergrenze", "base des nuages", "base de nubes" },
        ["Precip"] = new[] { "Precipitazioni", "Precipitation", "Niederschlag", "Précipitations", "Precipitación" },
        ["PrecipTrace"] = new[] { "tracce di precipitazione", "trace of precipitation", "Spuren von Niederschlag", "traces de précipitations", "trazas de precipitación" },
        ["Max"] = new[] { "max", "max", "Max", "max", "máx" },
        ["Min"] = new[] { "min", "min", "Min", "min", "mín" },
        ["Snow"] = new[] { "Neve", "Snow", "Schnee", "Neige", "Nieve" },
        ["SeaTemp"] = new[] { "mare", "sea", "Meer", "mer", "mar" },
        ["Waves"] = new[] { "onde", "waves", "Wellen", "vagues", "olas" },
        ["Dubious"] = new[] { "ricezione disturbata: dati da verificare", "noisy reception: check the data", "gestörter Empfang: Daten prüfen", "réception perturbée : données à vérifier", "recepción con ruido: verifique los datos" },
        ["Calm"] = new[] { "calma", "calm", "windstill", "calme", "calma" },
        ["Variable"] = new[] { "variabile", "variable", "umlaufend", "variable", "variable" },
        ["Gusts"] = new[] { "raffiche", "gusts", "Böen", "rafales", "rachas" },
        ["Light"] = new[] { "debole", "light", "leicht", "faible", "débil" },
        ["Moderate"] = new[] { "moderata", "moderate", "mäßig", "modérée", "moderada" },
        ["Heavy"] = new[] { "forte", "heavy", "stark", "forte", "fuerte" },
        ["Smoke"] = new[] { "Fumo", "Smoke", "Rauch", "Fumée", "Humo" },
        ["Haze"] = new[] { "Foschia secca", "Haze", "Dunst", "Brume sèche", "Calima" },
        ["Dust"] = new[] { "Polvere o sabbia", "Dust or sand", "Staub oder Sand", "Poussière ou sable", "Polvo o arena" },
        ["Mist"] = new[] { "Foschia", "Mist", "feuchter Dunst", "Brume", "Neblina" },
        ["ShallowFog"] = new[] { "Nebbia bassa", "Shallow fog", "flacher Nebel", "Brouillard mince", "Niebla baja" },
        ["Lightning"] = new[] { "Lampi senza tuono", "Lightning, no thunder", "Wetterleuchten", "Éclairs sans tonnerre", "Relámpagos sin trueno" },
        ["PrecipInSight"] = new[] { "Precipitazioni in vista", "Precipitation in sight", "Niederschlag in Sicht", "Précipitations en vue", "Precipitación a la vista" },
        ["ThunderNoRain"] = new[] { "Tuoni senza pioggia", "Thunder, no precipitation", "Gewitter ohne Niederschlag", "Orage sans précipitations", "Tormenta sin precipitación" },
        ["Squalls"] = new[] { "Groppi", "Squalls", "Böen (Sturmböen)", "Grains", "Turbonadas" },
        ["Funnel"] = new[] { "Tromba d'aria", "Funnel cloud or tornado", "Trichterwolke oder Tornado", "Trombe ou tornade", "Tromba o tornado" },
        ["Duststorm"] = new[] { "Tempesta di sabbia", "Dust or sand storm", "Staub- oder Sandsturm", "Tempête de sable", "Tormenta de arena" },
        ["BlowingSnow"] = new[] { "Neve sollevata dal vento", "Blowing snow", "Schneetreiben", "Chasse-neige", "Ventisca" },
        ["FogDistance"] = new[] { "Nebbia in lontananza", "Fog at a distance", "Nebel in der Ferne", "Brouillard au loin", "Niebla a distancia" },
        ["FogPatches"] = new[] { "Banchi di nebbia", "Fog patches", "Nebelschwaden", "Bancs de brouillard", "Bancos de niebla" },
        ["Fog"] = new[] { "Nebbia", "Fog", "Nebel", "Brouillard", "Niebla" },
        ["FogRime"] = new[] { "Nebbia con brina", "Fog depositing rime", "Nebel mit Raureif", "Brouillard givrant", "Niebla engelante" },
        ["Drizzle"] = new[] { "Pioviggine", "Drizzle", "Sprühregen", "Bruine", "Llovizna" },
        ["FreezingDrizzle"] = new[] { "Pioviggine che gela", "Freezing drizzle", "gefrierender Sprühregen", "Bruine verglaçante", "Llovizna engelante" },
        ["DrizzleRain"] = new[] { "Pioviggine e pioggia", "Drizzle and rain", "Sprühregen und Regen", "Bruine et pluie", "Llovizna y lluvia" },
        ["Rain"] = new[] { "Pioggia", "Rain", "Regen", "Pluie", "Lluvia" },
        ["FreezingRain"] = new[] { "Pioggia che gela", "Freezing rain", "gefrierender Regen", "Pluie verglaçante", "Lluvia engelante" },
        ["RainSnow"] = new[] { "Pioggia e neve", "Rain and snow", "Schneeregen", "Pluie et neige", "Aguanieve" },
        ["IceCrystals"] = new[] { "Aghi di ghiaccio", "Ice crystals", "Eiskristalle", "Cristaux de glace", "Cristales de hielo" },
        ["IcePellets"] = new[] { "Granuli di ghiaccio", "Ice pellets", "Eiskörner", "Granules de glace", "Hielo granulado" },
        ["Showers"] = new[] { "Rovesci", "Showers", "Schauer", "Averses", "Chubascos" },
        ["RainShowers"] = new[] { "Rovesci di pioggia", "Rain showers", "Regenschauer", "Averses de pluie", "Chubascos de lluvia" },
        ["RainSnowShowers"] = new[] { "Rovesci di pioggia e neve", "Rain and snow showers", "Schneeregenschauer", "Averses de pluie et neige", "Chubascos de aguanieve" },
        ["SnowShowers"] = new[] { "Rovesci di neve", "Snow showers", "Schneeschauer", "Averses de neige", "Chubascos de nieve" },
        ["HailShowers"] = new[] { "Grandine", "Hail showers", "Hagelschauer", "Averses de grêle", "Granizo" },
        ["AfterThunder"] = new[] { "Precipitazioni dopo un temporale", "Precipitation after a thunderstorm", "Niederschlag nach Gewitter", "Précipitations après un orage", "Precipitación tras tormenta" },
        ["Thunderstorm"] = new[] { "Temporale", "Thunderstorm", "Gewitter", "Orage", "Tormenta" },
        ["ThunderstormHail"] = new[] { "Temporale con grandine", "Thunderstorm with hail", "Gewitter mit Hagel", "Orage avec grêle", "Tormenta con granizo" },
        ["ThunderstormDust"] = new[] { "Temporale con tempesta di sabbia", "Thunderstorm with duststorm", "Gewitter mit Sandsturm", "Orage avec tempête de sable", "Tormenta con tormenta de arena" },
        ["ThunderstormHeavyHail"] = new[] { "Temporale forte con grandine", "Heavy thunderstorm with hail", "schweres Gewitter mit Hagel", "Violent orage avec grêle", "Tormenta fuerte con granizo" },
    };

    /// <summary>
    /// Each part ends up an empty string when the report has none of its fields. Wording and number
    /// format both follow the current language, through L and F.
    /// </summary>
    public static SynopSummary Describe(SynopReport r)
    {
        // Time labels always use the invariant culture, so their day/hour form never changes with
        // the language.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Day 5 and hour 6 give "05/06Z". A Day of zero or less leaves only the hour, "06Z".
        var time = r.Day > 0
            ? string.Format(inv, "{0:00}/{1:00}Z", r.Day, r.Hour)
            : string.Format(inv, "{0:00}Z", r.Hour);

        // A known station shows its name and country. Otherwise a ship with both coordinates shows
        // them to one decimal with hemisphere letters, so latitude -12.34 and longitude 10.2 give
        // "12.3S 10.2E". A ship lacking either coordinate shows just the ship word, and anything
        // else shows the unknown-station phrase.
        var place = r.Info != null ? $"{r.Info.Name} ({r.Info.Country})"
            : r.IsShip ? r.Lat is { } la && r.Lon is { } lo
                ? L("Ship") + " " + string.Format(inv, "{0:0.0}{1} {2:0.0}{3}",
                    Math.Abs(la), la >= 0 ? "N" : "S", Math.Abs(lo), lo >= 0 ? "E" : "W")
                : L("Ship")
            : L("UnknownStation");

        var wind = Wind(r);

        // Each part is added only when its field is present, then the parts are joined with ", ",
        // as in "14.2 °C, dew point 9.8, humidity 72%".
        var temp = new List<string>();
        if (r.Temperature is { } t) temp.Add($"{F(t)} °C");
        if (r.DewPoint is { } dp) temp.Add($"{L("Dew")} {F(dp)}");
        if (r.Humidity is { } h) temp.Add($"{L("Humidity")} {h}%");

        var pressure = "";
        // Sea-level pressure wins when both are present. Station pressure is only the fallback,
        // and in that case it is labelled as measured at the station.
        if ((r.SeaLevelPressure ?? r.StationPressure) is { } pr)
        {
            pressure = F(pr) + " hPa";
            if (r.SeaLevelPressure is null) pressure += $" ({L("AtStation")})";
            // The tendency text needs both the code and the amount; if either is missing, only the
            // pressure value is shown.
            if (r.TendencyCode is { } tnd && r.TendencyHpa is { } a)
            {
                // Codes up to 3 read as rising, 4 as steady and anything above 4 as falling.
                string word = tnd > 3 ? tnd == 4 ? L("Steady") : L("Falling")
                    : L("Rising");
                // Steady leaves out the amount: code 7 with 1.4 gives "1013.2 hPa, falling 1.4",
                // while code 4 gives "1013.2 hPa, steady".
                pressure += tnd == 4 ? $", {word}" : $", {word} {F(a)}";
            }
        }

        var weather = new List<string>();
        // AutomaticWeather selects the automatic-station table over the manned one. A code for
        // which the chosen table returns null adds nothing.
        if (r.PresentWeather is { } ww)
            if ((r.AutomaticWeather ? AutoWeather(ww) : PresentWeather(ww)) is { } pw) weather.Add(pw);
        if (r.Cumulonimbus) weather.Add(L("Cb"));
        // Past weather comes after the present weather and cumulonimbus, and all three are joined
        // with "; ".
        if (Past(r) is { Length: > 0 } past) weather.Add(past);

        var details = new List<string>();
        // Below 1 km, visibility is given in metres, so 0.5 becomes "500 m". Otherwise it is in
        // kilometres with at most one decimal: 12 gives "12 km" and 1.5 gives "1.5 km".
        // VisibilityOrMore adds a "≥ " prefix.
        if (r.VisibilityKm is { } vis)
            details.Add($"{L("Visibility")} {(r.VisibilityOrMore ? "≥ " : "")}"
                + (vis < 1 ? $"{F(vis * 1000, "0")} m" : $"{F(vis, "0.#")} km"));
        // Total cover 9 means sky obscured and 0 means clear sky. Any other value prints as
        // eighths, with the low-cloud amount added only when it lies between 1 and 8.
        if (r.CloudTotal is { } cl) details.Add(cl switch
        {
            9 => L("SkyObscured"),
            0 => L("Clear"),
            _ => $"{L("Clouds")} {cl}/8"
                + (r.CloudLow is { } cz and > 0 && cz <= 8 ? $" ({L("LowClouds")} {cz}/8)" : ""),
        });
        // The base band needs a code of at most 8 and a known total cover above zero, so a clear
        // or unreported sky gets no base. An obscured sky (9) still gets one.
        if (r.CloudBaseCode is { } cb and <= 8 && r.CloudTotal is > 0)
            details.Add($"{L("CloudBase")} {CloudBase(cb)}");
        // A trace takes precedence, and the measured amount is then not shown. Otherwise the
        // amount carries its period when the hours are known, as in "Precipitation 2.5 mm / 6 h".
        if (r.PrecipitationTrace) details.Add(L("PrecipTrace"));
        else if (r.PrecipitationMm is { } p)
            details.Add($"{L("Precip")} {F(p, "0.#")} mm"
                + (r.PrecipitationHours is { } ph ? $" / {ph} h" : ""));
        // The 24-hour total ignores the trace flag and can appear beside the shorter-period
        // amount.
        if (r.Precipitation24Mm is { } p24) details.Add($"{L("Precip")} {F(p24, "0.#")} mm / 24 h");
        if (r.MaxTemperature is { } tx) details.Add($"{L("Max")} {F(tx)} °C");
        if (r.MinTemperature is { } tn) details.Add($"{L("Min")} {F(tn)} °C");
        if (r.SnowDepthCm is { } snow) details.Add($"{L("Snow")} {snow} cm");
        if (r.SeaTemperature is { } sea) details.Add($"{L("SeaTemp")} {F(sea)} °C");
        if (r.WaveHeightM is { } wh)
            details.Add($"{L("Waves")} {F(wh, "0.#")} m" + (r.WavePeriodS is { } wp and > 0 ? $", {wp} s" : ""));
        // The noisy-reception warning comes last among the details.
        if (r.Dubious) details.Add(L("Dubious"));

        // Temperature and details are joined with ", ", while weather items use "; " because a
        // single item may itself contain commas.
        return new SynopSummary(time, r.Station, place, wind, string.Join(", ", temp), pressure,
            string.Join("; ", weather), string.Join(", ", details));
    }

    /// <summary>The report as one line: time, station and place, then every non-empty part.</summary>
    public static string Line(SynopReport r)
    {
        // The language in effect when Describe runs decides all the wording of the line.
        var s = Describe(r);
        // Empty parts are dropped, so a report without wind or pressure leaves no doubled
        // separators.
        var parts = new[] { s.Wind, s.Temperature, s.Pressure, s.Weather, s.Details }
            .Where(p => p.Length > 0);
        // Time, station and place are always written, so a report with nothing else still yields a
        // line ending in ": ".
        return $"{s.Time} {s.Station} {s.Place}: " + string.Join(" · ", parts);
    }

    /// <summary>
    /// Builds the compass point with degrees, then the speed in the report's unit with its km/h
    /// value, then gusts.
    /// </summary>
    private static string Wind(SynopReport r)
    {
        // With neither direction nor speed reported, the wind part is empty and Line leaves it
        // out.
        if (r.WindDirection == null && r.WindSpeed == null) return "";
        // A zero in either direction or speed means calm, even when the other value is nonzero or
        // missing.
        if (r.WindDirection == 0 || r.WindSpeed == 0) return L("Calm");
        var unit = r.WindInKnots ? "kn" : "m/s";
        // Direction 990 reads as variable. A missing direction leaves only the speed.
        var dir = r.WindDirection switch
        {
            990 => L("Variable"),
            int d => $"{Compass(d)} ({d}°)",
            null => "",
        };
        var speed = r.WindSpeed is { } s
            ? $"{s} {unit} ({Kmh(s, r.WindInKnots)} km/h)"
            : "";
        // Trim removes the space left over when the direction or the speed is empty.
        var text = $"{dir} {speed}".Trim();
        // Gusts stay in the report's unit, with no km/h conversion.
        if (r.Gust is { } g) text += $", {L("Gusts")} {g} {unit}";
        return text;
    }

    /// <summary>
    /// Multiplies knots by 1.852 and metres per second by 3.6, then rounds. For example, 10 kn
    /// gives 18.52, rounded to 19, and 5 m/s gives 18.
    /// </summary>
    private static int Kmh(int v, bool knots) =>
        (int)Math.Round(v * (knots ? 1.852 : 3.6));

    /// <summary>The sixteen compass points, in the language's own letters.</summary>
    private static string Compass(int deg)
    {
        // The Italian, French and Spanish columns use O for west, and the others use W.
        var points = Lang switch
        {
            0 or 3 or 4 => new[] { "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE",
                                   "S", "SSO", "SO", "OSO", "O", "ONO", "NO", "NNO" },
            _ => new[] { "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW",
                         "SW", "WSW", "W", "WNW", "NW", "NNW" },
        };
        // Each point spans 22.5°. 200° gives 8.89, rounded to 9, which is SSW. 350° rounds to 16,
        // which the modulo wraps to N. Math.Round sends exact halves to the even index, so 11.25°
        // gives 0, which is N.
        return points[(int)Math.Round(deg / 22.5) % 16];
    }

    /// <summary>
    /// The heights are fixed metre bands that are not translated, and code 8 falls through to the
    /// last arm.
    /// </summary>
    private static string CloudBase(int code) => code switch
    {
        0 => "< 50 m",
        1 => "50-100 m",
        2 => "100-200 m",
        3 => "200-300 m",
        4 => "300-600 m",
        5 => "600-1000 m",
        6 => "1000-1500 m",
        7 => "1500-2000 m",
        _ => "2000-2500 m",
    };

    private static string Past(SynopReport r)
    {
        // Only codes 3 to 9 have a name. Any other code gives null and is skipped.
        static string? PastName(int code) => code switch
        {
            3 => SynopText.L("Duststorm"),
            4 => SynopText.L("Fog"),
            5 => SynopText.L("Drizzle"),
            6 => SynopText.L("Rain"),
            7 => SynopText.L("Snow"),
            8 => SynopText.L("Showers"),
            9 => SynopText.L("Thunderstorm"),
            _ => null,
        };

        // A name already in the list is not added again, so two past-weather codes of 6 give a
        // single entry, "Earlier: rain".
        var seen = new List<string>();
        foreach (var code in new[] { r.PastWeather1, r.PastWeather2 })
            if (code is { } c && PastName(c) is { } name && !seen.Contains(name)) seen.Add(name);
        // The names are lowercased with the current culture after joining. With no named code the
        // result is empty, and Describe adds nothing.
        return seen.Count == 0 ? "" : $"{SynopText.L("Earlier")}: {string.Join(", ", seen).ToLower(Culture)}";
    }

    /// <summary>
    /// Without an intensity, the phenomenon is returned as is. With "Rain" and "light", English
    /// gives "Light rain" and German "Regen, leicht"; the other languages put the phenomenon first,
    /// as in "Pioggia debole".
    /// </summary>
    private static string With(string phenomenon, string? intensity) =>
        intensity == null ? phenomenon : Lang switch
        {
            // English puts the intensity first; German separates it with a comma.
            1 => $"{char.ToUpperInvariant(intensity[0])}{intensity[1..]} "
                 + phenomenon.ToLowerInvariant(),
            2 => $"{phenomenon}, {intensity}",
            _ => $"{phenomenon} {intensity}",
        };

    /// <summary>The present weather of a manned station (ww) in words, or null when nothing is to be said.</summary>
    public static string? PresentWeather(int ww)
    {
        var light = L("Light");
        var moderate = L("Moderate");
        var heavy = L("Heavy");
        // Arms are tested in order, so a bare "<= n" arm only catches codes above the arms before
        // it. For example, "<= 9" takes 6 to 9 because 4 and 5 matched earlier. Codes of 3 or
        // less, negatives included, give null, and anything above 98 lands on the last arm. Codes
        // 20 to 29 describe the last hour: 25 gives "In the last hour: rain showers", and 29
        // reaches the inner default, thunderstorm. Paired codes share an intensity, so 50 and 51
        // are both light drizzle.
        return ww switch
        {
            <= 3 => null,
            4 => L("Smoke"),
            5 => L("Haze"),
            <= 9 => L("Dust"),
            10 => L("Mist"),
            11 or 12 => L("ShallowFog"),
            13 => L("Lightning"),
            <= 16 => L("PrecipInSight"),
            17 => L("ThunderNoRain"),
            18 => L("Squalls"),
            19 => L("Funnel"),
            <= 29 => $"{L("LastHour")}: " + (ww switch
            {
                20 => L("Drizzle"),
                21 => L("Rain"),
                22 => L("Snow"),
                23 => L("RainSnow"),
                24 => L("FreezingRain"),
                25 => L("RainShowers"),
                26 => L("SnowShowers"),
                27 => L("HailShowers"),
                28 => L("Fog"),
                _ => L("Thunderstorm"),
            }).ToLower(Culture),
            <= 35 => L("Duststorm"),
            <= 39 => L("BlowingSnow"),
            40 => L("FogDistance"),
            41 => L("FogPatches"),
            <= 47 => L("Fog"),
            <= 49 => L("FogRime"),
            <= 51 => With(L("Drizzle"), light),
            <= 53 => With(L("Drizzle"), moderate),
            <= 55 => With(L("Drizzle"), heavy),
            <= 57 => L("FreezingDrizzle"),
            <= 59 => L("DrizzleRain"),
            <= 61 => With(L("Rain"), light),
            <= 63 => With(L("Rain"), moderate),
            <= 65 => With(L("Rain"), heavy),
            <= 67 => L("FreezingRain"),
            <= 69 => L("RainSnow"),
            <= 71 => With(L("Snow"), light),
            <= 73 => With(L("Snow"), moderate),
            <= 75 => With(L("Snow"), heavy),
            <= 78 => L("IceCrystals"),
            79 => L("IcePellets"),
            80 => With(L("RainShowers"), light),
            81 => With(L("RainShowers"), moderate),
            82 => With(L("RainShowers"), heavy),
            <= 84 => L("RainSnowShowers"),
            85 => With(L("SnowShowers"), light),
            86 => With(L("SnowShowers"), heavy),
            <= 90 => L("HailShowers"),
            <= 94 => L("AfterThunder"),
            95 => L("Thunderstorm"),
            96 => L("ThunderstormHail"),
            97 => With(L("Thunderstorm"), heavy),
            98 => L("ThunderstormDust"),
            _ => L("ThunderstormHeavyHail"),
        };
    }

    /// <summary>The present weather of an automatic station (wa) in words, or null when nothing is to be said.</summary>
    public static string? AutoWeather(int wa)
    {
        var light = L("Light");
        var moderate = L("Moderate");
        var heavy = L("Heavy");
        // Here every range is explicit, and codes between them fall to the null default, so 6 to
        // 9, 19, 27 to 29, 50, 60, 79, 88 or 97 and above produce no text. Within 20 to 26, code
        // 21 reaches the inner default and reads as "In the last hour: precipitation". Codes 83
        // and 84 both count as heavy rain showers.
        return wa switch
        {
            <= 3 => null,
            4 or 5 => L("Haze"),
            10 => L("Mist"),
            11 or 12 => L("Dust"),
            18 => L("Squalls"),
            >= 20 and <= 26 => $"{L("LastHour")}: " + (wa switch
            {
                20 => L("Fog"),
                22 => L("Drizzle"),
                23 => L("Rain"),
                24 => L("Snow"),
                25 => L("FreezingRain"),
                26 => L("Thunderstorm"),
                _ => L("Precip"),
            }).ToLower(Culture),
            >= 30 and <= 35 => L("Fog"),
            >= 40 and <= 48 => L("Precip"),
            51 => With(L("Drizzle"), light),
            52 => With(L("Drizzle"), moderate),
            53 => With(L("Drizzle"), heavy),
            >= 54 and <= 56 => L("FreezingDrizzle"),
            57 or 58 => L("DrizzleRain"),
            61 => With(L("Rain"), light),
            62 => With(L("Rain"), moderate),
            63 => With(L("Rain"), heavy),
            >= 64 and <= 66 => L("FreezingRain"),
            67 or 68 => L("RainSnow"),
            71 => With(L("Snow"), light),
            72 => With(L("Snow"), moderate),
            73 => With(L("Snow"), heavy),
            >= 74 and <= 76 => L("IcePellets"),
            77 or 78 => L("IceCrystals"),
            80 => L("Showers"),
            81 => With(L("RainShowers"), light),
            82 => With(L("RainShowers"), moderate),
            83 or 84 => With(L("RainShowers"), heavy),
            >= 85 and <= 87 => L("SnowShowers"),
            89 => L("HailShowers"),
            >= 90 and <= 92 => L("Thunderstorm"),
            >= 93 and <= 96 => L("ThunderstormHail"),
            _ => null,
        };
    }
}
