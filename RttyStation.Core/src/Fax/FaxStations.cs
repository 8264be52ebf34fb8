namespace RttyStation.Core.Fax;

/// <summary>
/// A WEFAX station with its published frequencies. Frequencies published as the
/// carrier are used as the dial unchanged; the others are lowered by
/// <see cref="CarrierOffsetKHz"/>.
/// </summary>
public sealed record FaxStation(string Name, string CallSign, string Region, double[] FrequenciesKHz,
    bool PublishedIsCarrier = false)
{
    /// <summary>The standard WEFAX offset between published frequency and dial.</summary>
    public const double CarrierOffsetKHz = 1.9;

    /// <summary>Every published frequency, with the dial that receives it.</summary>
    public IEnumerable<FaxFrequency> Frequencies => FrequenciesKHz.Select(f =>
        new FaxFrequency(this, f, PublishedIsCarrier ? f : f - CarrierOffsetKHz));
}

/// <summary>
/// <paramref name="PublishedKHz"/> is what the schedule lists; <paramref name="DialKHz"/>
/// is the radio dial that receives it.
/// </summary>
public sealed record FaxFrequency(FaxStation Station, double PublishedKHz, double DialKHz)
{
    /// <summary>
    /// The invariant culture always prints a dot with one decimal, for example "13882.5 kHz".
    /// </summary>
    public override string ToString() =>
        $"{Station.Name} ({Station.CallSign}) · {PublishedKHz.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} kHz";
}

/// <summary>
/// Dial example: DDH3 3855 gives 3853.1, while SVJ4 4481 stays 4481 because it is published as the
/// carrier. AllFrequencies builds new FaxFrequency objects on every enumeration. Record equality
/// compares FrequenciesKHz by reference, so two stations are equal only if they share the array.
/// </summary>
public static class FaxStations
{
    /// <summary>Every station, across all regions.</summary>
    public static readonly IReadOnlyList<FaxStation> All = new FaxStation[]
    {
        // Europe
        new("DWD Hamburg/Pinneberg", "DDH3/DDK3/DDK6", "Europa", new double[] { 3855, 7880, 13882.5 }),
        new("Northwood (Met Office/Royal Navy)", "GYA", "Europa", new double[] { 2618.5, 4610, 8040, 11086.5 }),
        new("Atene (Hellenic National Met. Service)", "SVJ4", "Europa", new double[] { 4481, 8105 }, PublishedIsCarrier: true),
        // North America
        new("Boston (NWS/USCG)", "NMF", "Nord America", new double[] { 4235, 6340.5, 9110, 12750 }),
        new("New Orleans (NWS/USCG)", "NMG", "Nord America", new double[] { 4317.9, 8503.9, 12789.9, 17146.4 }),
        new("Point Reyes (NWS/USCG)", "NMC", "Nord America", new double[] { 4346, 8682, 12786, 17151.2, 22527 }),
        new("Kodiak (NWS/USCG)", "NOJ", "Nord America", new double[] { 2054, 4298, 8459, 12412.5 }),
        new("Sydney, Nova Scotia (Canada)", "VCO", "Nord America", new double[] { 4416, 6915.1 }),
        // Pacific
        new("Honolulu (NWS/US Navy)", "KVM70", "Pacifico", new double[] { 9982.5, 11090, 16135 }),
        // Asia
        new("Tokyo (Japan Met. Agency)", "JMH", "Asia", new double[] { 3622.5, 7795, 13988.5 }),
        new("Kagoshima", "JFX", "Asia", new double[] { 4274, 8658, 13074, 16907.5, 22559.6 }),
        new("Seoul", "HLL2", "Asia", new double[] { 3585, 5857.5, 7433.5, 9165, 13570 }),
        // Oceania
        new("Charleville (Bureau of Meteorology)", "VMC", "Oceania", new double[] { 2628, 5100, 11030, 13920, 20469 }),
        new("Wiluna (Bureau of Meteorology)", "VMW", "Oceania", new double[] { 5755, 7535, 10555, 15615, 18060 }),
        // South America
        new("Valparaíso Playa Ancha", "CBV", "Sud America", new double[] { 4228, 8677, 17146.4 }),
        new("Punta Arenas Magallanes", "CBM", "Sud America", new double[] { 4322, 8696 }),
    };

    /// <summary>Every frequency of every station.</summary>
    public static IEnumerable<FaxFrequency> AllFrequencies => All.SelectMany(s => s.Frequencies);
}
