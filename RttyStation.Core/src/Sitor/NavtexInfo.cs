/*
 * Holds fixed NAVTEX reference data: a transmitter table keyed by area number and station letter,
 * searched by Find, and a table of message-type subjects keyed by the B2 character, each row
 * holding five translations. Subject picks the column whose position matches the current language
 * in Strings.Languages, so that array must list languages in the same order as each row (it, en,
 * de, fr, es). If Strings.Current is not found, IndexOf gives -1 and Math.Max turns it into 0, the
 * Italian column. Any B2 missing from the table, such as 'I', 'M' or a '?' from the header parser,
 * falls back to the '?' row. IsWarning flags A, B, D and L for highlighting.
 */
using RttyStation.Core.Localization;

namespace RttyStation.Core.Sitor;

/// <summary>Trasmettitore NAVTEX: area, lettera di stazione (B1), località,
/// nazione e coordinate (WGS84).</summary>
public sealed record NavtexStation(int Area, char Letter, string Site, string Country, double Lat, double Lon);

/// <summary>
/// Tabelle ufficiali NAVTEX: tipi di messaggio (ITU-R M.540 / IMO SN.1/472)
/// e trasmettitori per «tabella sintonia stazioni» (NP 79 / b-5).
/// </summary>
public static class NavtexInfo
{
    /// <summary>
    /// Rows are grouped by area (1, 2, 3) and sorted by letter within each area. Every area/letter
    /// pair occurs once, so Find returns at most one row. The same site can appear under two
    /// letters (Niton as E and K, Oostende as T and V), so the site name is not a unique key. Lat
    /// and Lon are decimal degrees with west longitudes negative, e.g. Valentia at -10.349. Country
    /// holds three-letter codes. Letters are upper case, which matches the uppercased B1 produced
    /// by NavtexScanner.
    /// </summary>
    public static readonly IReadOnlyList<NavtexStation> Stations = new[]
    {
        // area 1 — Europa settentrionale e Atlantico nord-orientale
        new NavtexStation(1, 'B', "Bodø",                 "NOR", 67.275,  14.391),
        new NavtexStation(1, 'C', "Vardø",                "NOR", 70.372,  31.099),
        new NavtexStation(1, 'D', "Tórshavn",             "FRO", 62.014,  -6.800),
        new NavtexStation(1, 'E', "Niton",                "GBR", 50.586,  -1.255),
        new NavtexStation(1, 'F', "Tallinn",              "EST", 59.464,  24.358),
        new NavtexStation(1, 'G', "Cullercoats",          "GBR", 55.075,  -1.463),
        new NavtexStation(1, 'H', "Bjuröklubb",           "SWE", 64.462,  21.591),
        new NavtexStation(1, 'I', "Grimeton",             "SWE", 57.108,  12.393),
        new NavtexStation(1, 'J', "Gislövshammar",        "SWE", 55.490,  14.315),
        new NavtexStation(1, 'K', "Niton",                "GBR", 50.586,  -1.255),
        new NavtexStation(1, 'L', "Rogaland",             "NOR", 58.649,   5.610),
        new NavtexStation(1, 'M', "Tjøme",                "NOR", 59.078,  10.406),
        new NavtexStation(1, 'N', "Ørlandet",             "NOR", 63.662,   9.547),
        new NavtexStation(1, 'O', "Portpatrick",          "GBR", 54.844,  -5.124),
        new NavtexStation(1, 'P', "Netherlands Coastguard","NLD", 52.918,   4.739),
        new NavtexStation(1, 'Q', "Malin Head",           "IRL", 55.355,  -7.274),
        new NavtexStation(1, 'R', "Saudanes",             "ISL", 66.186, -18.952),
        new NavtexStation(1, 'S', "Hamburg (Pinneberg)",  "DEU", 53.673,   9.810),
        new NavtexStation(1, 'T', "Oostende",             "BEL", 51.183,   2.808),
        new NavtexStation(1, 'V', "Oostende",             "BEL", 51.183,   2.808),
        new NavtexStation(1, 'W', "Valentia",             "IRL", 51.930, -10.349),
        new NavtexStation(1, 'X', "Grindavík",            "ISL", 63.833, -22.451),
        // area 2 — Atlantico orientale
        new NavtexStation(2, 'A', "Brest (Corsen)",       "FRA", 48.476,  -5.053),
        new NavtexStation(2, 'C', "Dakar",                "SEN", 14.771, -17.340),
        new NavtexStation(2, 'D', "A Coruña",             "ESP", 43.367,  -8.452),
        new NavtexStation(2, 'F', "Azzorre",              "POR", 37.808, -25.553),
        new NavtexStation(2, 'G', "Tarifa",               "ESP", 36.042,  -5.556),
        new NavtexStation(2, 'H', "Port Harcourt",        "NGA",  4.800,   8.256),
        new NavtexStation(2, 'I', "Canarie",              "ESP", 28.433, -16.336),
        new NavtexStation(2, 'M', "Casablanca",           "MAR", 33.600,  -7.633),
        new NavtexStation(2, 'P', "Madeira",              "POR", 33.085, -16.323),
        new NavtexStation(2, 'R', "Lisbona",              "POR", 38.603,  -9.030),
        new NavtexStation(2, 'S', "Lagos",                "NGA",  6.400,   3.382),
        new NavtexStation(2, 'U', "São Vicente",          "CPV", 16.852, -25.005),
        // area 3 — Mediterraneo e Mar Nero
        new NavtexStation(3, 'A', "Novorossiysk",         "RUS", 44.599,  37.965),
        new NavtexStation(3, 'B', "Algeri",               "ALG", 36.804,   3.261),
        new NavtexStation(3, 'C', "Odesa",                "UKR", 46.378,  30.748),
        new NavtexStation(3, 'D', "Istanbul",             "TUR", 41.071,  28.948),
        new NavtexStation(3, 'E', "Samsun",               "TUR", 41.387,  36.188),
        new NavtexStation(3, 'F', "Antalya",              "TUR", 36.153,  32.440),
        new NavtexStation(3, 'G', "Berdiansk",            "UKR", 46.636,  36.762),
        new NavtexStation(3, 'H', "Iraklio",              "GRC", 35.322,  25.749),
        new NavtexStation(3, 'I', "Izmir",                "TUR", 38.361,  26.596),
        new NavtexStation(3, 'J', "Varna",                "BUL", 43.067,  27.786),
        new NavtexStation(3, 'K', "Kerkyra",              "GRC", 39.607,  19.891),
        new NavtexStation(3, 'L', "Limnos",               "GRC", 39.907,  25.181),
        new NavtexStation(3, 'M', "Cipro",                "CYP", 35.049,  33.285),
        new NavtexStation(3, 'N', "Alessandria",          "EGY", 31.199,  29.865),
        new NavtexStation(3, 'O', "Malta",                "MLT", 35.858,  14.492),
        new NavtexStation(3, 'P', "Haifa",                "ISR", 32.915,  35.118),
        new NavtexStation(3, 'Q', "Spalato",              "HRV", 43.176,  16.423),
        new NavtexStation(3, 'R', "La Maddalena",         "ITA", 41.220,   9.393),
        new NavtexStation(3, 'S', "Surt",                 "LBY", 31.200,  16.600),
        new NavtexStation(3, 'T', "Kelibia",              "TUN", 36.801,  11.038),
        new NavtexStation(3, 'U', "Mondolfo",             "ITA", 43.742,  13.139),
        new NavtexStation(3, 'V', "Sellia Marina",        "ITA", 38.870,  16.718),
        new NavtexStation(3, 'W', "Tolone (La Garde)",    "FRA", 43.105,   5.991),
        new NavtexStation(3, 'X', "Cabo de la Nao",       "ESP", 38.718,   0.176),
    };

    /// <summary>Trasmettitore con questa coppia zona/lettera, o null.</summary>
    public static NavtexStation? Find(int area, char letter)
    {
        // This is a linear scan with exact comparisons, so a lower-case letter, the '?' the
        // scanner substitutes for an unreadable B1, or an area other than 1, 2 or 3 matches
        // nothing and yields null.
        return Stations.FirstOrDefault(s => s.Area == area && s.Letter == letter);
    }

    /// <summary>Lingua corrente come indice nell'array delle lingue disponibili.</summary>
    private static int Lang => Math.Max(0, Array.IndexOf(Strings.Languages, Strings.Current));

    /// <summary>Soggetto del tipo di messaggio (B2), nella lingua corrente.</summary>
    public static string Subject(char b2) => Subjects.TryGetValue(b2, out var s) ? s[Lang] : Subjects['?'][Lang];

    /// <summary>Il tipo indica un messaggio di avvertimento (colore evidenziato).</summary>
    public static bool IsWarning(char b2) => b2 is 'A' or 'B' or 'D' or 'L';

    // Soggetti come nella mappa ufficiale di messaggio; ordine: it, en, de, fr, es
    private static readonly Dictionary<char, string[]> Subjects = new()
    {
        ['A'] = ["Avviso alla navigazione", "Navigational warning", "Nautische Warnung", "Avertissement de navigation", "Aviso a la navegación"],
        ['B'] = ["Avviso meteo", "Meteorological warning", "Wetterwarnung", "Avis météo", "Aviso meteorológico"],
        ['C'] = ["Ghiacci", "Ice report", "Eisbericht", "Glaces", "Hielos"],
        ['D'] = ["Ricerca e soccorso / pirateria", "Search and rescue / piracy", "Seenotrettung / Piraterie", "Recherche et sauvetage / piraterie", "Búsqueda y salvamento / piratería"],
        ['E'] = ["Previsioni meteo", "Weather forecast", "Wettervorhersage", "Prévisions météo", "Previsión meteorológica"],
        ['F'] = ["Servizio piloti", "Pilot service", "Lotsendienst", "Service de pilotage", "Servicio de prácticos"],
        ['G'] = ["AIS", "AIS", "AIS", "AIS", "AIS"],
        ['H'] = ["LORAN", "LORAN", "LORAN", "LORAN", "LORAN"],
        ['J'] = ["Navigazione satellitare (GNSS)", "Satellite navigation (GNSS)", "Satellitennavigation (GNSS)", "Navigation par satellite (GNSS)", "Navegación por satélite (GNSS)"],
        ['K'] = ["Altri aiuti elettronici", "Other electronic navaids", "Andere elektronische Navigationshilfen", "Autres aides électroniques", "Otras ayudas electrónicas"],
        ['L'] = ["Avviso alla navigazione (aggiuntivo)", "Navigational warning (additional)", "Nautische Warnung (zusätzlich)", "Avertissement de navigation (supplémentaire)", "Aviso a la navegación (adicional)"],
        ['T'] = ["Prova", "Test", "Test", "Essai", "Prueba"],
        ['V'] = ["Avviso ai pescatori", "Notice to fishermen", "Fischereihinweis", "Avis aux pêcheurs", "Aviso a pescadores"],
        ['W'] = ["Ambiente", "Environmental", "Umwelt", "Environnement", "Medio ambiente"],
        ['X'] = ["Servizio speciale", "Special service", "Sonderdienst", "Service spécial", "Servicio especial"],
        ['Y'] = ["Servizio speciale", "Special service", "Sonderdienst", "Service spécial", "Servicio especial"],
        ['Z'] = ["Nessun messaggio (QRU)", "No messages (QRU)", "Keine Meldungen (QRU)", "Pas de message (QRU)", "Sin mensajes (QRU)"],
        ['?'] = ["Tipo illeggibile o non assegnato", "Unreadable or unassigned type", "Typ unlesbar oder nicht vergeben", "Type illisible ou non attribué", "Tipo ilegible o no asignado"],
    };
}
