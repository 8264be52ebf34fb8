/*
 * Picks the S-meter source by reading Hamlib capability-dump lines, and converts the readings to
 * one integer scale. Choose takes the "Get level:" line and prefers RAWSTR over STRENGTH only when
 * IsIcom finds an Icom radio. FromStrength and FromRaw give values on a 0-255 range.
 */
using System.Globalization;

namespace RttyStation.Core.Rig;

/// <summary>Hamlib S-meter selection. For Icom radios the raw CI-V S-meter (RAWSTR)
/// is preferred when both RAWSTR and STRENGTH exist.</summary>
public static class HamlibSMeter
{
    public static HamlibSMeterSource Choose(IEnumerable<string> dumpCaps)
    {
        var lines = dumpCaps.Select(l => l.Trim()).ToList();
        string? gets = lines.FirstOrDefault(l => l.StartsWith("Get level:", StringComparison.OrdinalIgnoreCase));
        if (gets is null)
            return HamlibSMeterSource.None;
        string[] tokens = gets["Get level:".Length..].Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        // A token matches when it equals the level name or starts with the name followed by "(".
        bool Has(string t) => tokens.Any(x => x.Equals(t, StringComparison.OrdinalIgnoreCase)
                                              || x.StartsWith(t + "(", StringComparison.OrdinalIgnoreCase));
        bool hasStrength = Has("STRENGTH");
        // RAWSTR wins when it is the only S-meter level or the dump is for an Icom radio;
        // otherwise STRENGTH is used.
        if (Has("RAWSTR") && (!hasStrength || IsIcom(lines)))
            return HamlibSMeterSource.Raw;
        return hasStrength ? HamlibSMeterSource.Strength : HamlibSMeterSource.None;
    }

    public static bool IsIcom(IEnumerable<string> dumpCaps)
    {
        // The manufacturer line decides first; only when it is absent does a model number in
        // 3000-3999 count as Icom.
        foreach (string line in dumpCaps.Select(l => l.Trim()))
        {
            if (line.StartsWith("Mfg name:", StringComparison.OrdinalIgnoreCase))
                return line["Mfg name:".Length..].Trim().StartsWith("Icom", StringComparison.OrdinalIgnoreCase);
        }
        foreach (string line in dumpCaps.Select(l => l.Trim()))
        {
            if (line.StartsWith("Caps dump for model:", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(line["Caps dump for model:".Length..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                return id is >= 3000 and < 4000;
        }
        return false;
    }

    /// <summary>
    /// S9 maps to 120: +60 dB gives 241, -27 dB gives 60, and -54 dB or lower gives 0.
    /// </summary>
    public static int FromStrength(double dbOverS9) => dbOverS9 > 0
        ? (int)Math.Round(Math.Min(241, 120 + (dbOverS9 / 60) * 121))
        : (int)Math.Round(Math.Max(0, ((dbOverS9 + 54) / 54) * 120));

    public static int FromRaw(double raw) => (int)Math.Clamp(Math.Round(raw), 0, 255);
}
