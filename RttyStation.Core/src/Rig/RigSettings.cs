using RttyStation.Core.Config;

namespace RttyStation.Core.Rig;

/// <summary>Per-mode rig settings and the one-click tune decision.</summary>
public static class ModeBandPlan
{
    /// <summary>Per-band segments: CW, RTTY and keyboard data modes.</summary>
    private static readonly Dictionary<string, (ModeSegment Cw, ModeSegment Rtty, ModeSegment Data)> Table = new()
    {
        ["160m"] = (new(1.810, 1.838, 1.830), new(1.838, 1.840, 1.8385), new(1.8375, 1.8385, 1.8380)),
        ["80m"]  = (new(3.500, 3.570, 3.530), new(3.580, 3.590, 3.5850), new(3.5790, 3.5810, 3.5800)),
        ["60m"]  = (new(5.3515, 5.3540, 5.3525), new(5.3515, 5.3540, 5.3530), new(5.3510, 5.3525, 5.3520)),
        ["40m"]  = (new(7.000, 7.040, 7.025), new(7.040, 7.047, 7.0430), new(7.0390, 7.0410, 7.0400)),
        ["30m"]  = (new(10.100, 10.130, 10.115), new(10.130, 10.150, 10.1450), new(10.1410, 10.1430, 10.1420)),
        ["20m"]  = (new(14.000, 14.070, 14.025), new(14.080, 14.089, 14.0850), new(14.0690, 14.0710, 14.0700)),
        ["17m"]  = (new(18.068, 18.095, 18.080), new(18.095, 18.105, 18.0985), new(18.0955, 18.0975, 18.0965)),
        ["15m"]  = (new(21.000, 21.070, 21.025), new(21.080, 21.090, 21.0850), new(21.0690, 21.0710, 21.0700)),
        ["12m"]  = (new(24.890, 24.915, 24.900), new(24.915, 24.925, 24.9245), new(24.9215, 24.9235, 24.9225)),
        ["10m"]  = (new(28.000, 28.070, 28.025), new(28.080, 28.120, 28.0850), new(28.0690, 28.0710, 28.0700)),
        ["6m"]   = (new(50.030, 50.100, 50.050), new(50.300, 50.305, 50.3015), new(50.3040, 50.3060, 50.3050)),
    };

    public static IEnumerable<string> Bands => Table.Keys;

    public static IReadOnlyDictionary<string, double> SstvFrequencies => SstvCentres;

    /// <summary>
    /// Segments are (low, high, default) in MHz. SSTV, the FT family and WSPR come from their own
    /// plans, every other mode uses Table, and an unknown band gives null.
    /// </summary>
    public static ModeSegment? Find(string band, DigitalMode mode)
    {
        switch (mode)
        {
            case DigitalMode.Sstv:
                // This is a 20 kHz window around the centre, so 14.230 gives 14.220 to 14.240.
                return SstvCentres.TryGetValue(band, out var sstvCentre) ? new ModeSegment(sstvCentre - 0.010, sstvCentre + 0.010, sstvCentre) : null;
            case DigitalMode.Fax:
                // Fax never has a segment, so Decide always returns null for it.
                return null;
            case DigitalMode.Ft8 or DigitalMode.Ft4 or DigitalMode.Q65 or DigitalMode.Jt65 or DigitalMode.Msk144:
            {
                var ftxProtocol = mode == DigitalMode.Ft4 ? Ftx.FtxProtocol.Ft4
                    : mode == DigitalMode.Q65 ? Ftx.FtxProtocol.Q65
                    : mode == DigitalMode.Jt65 ? Ftx.FtxProtocol.Jt65
                    : mode == DigitalMode.Msk144 ? Ftx.FtxProtocol.Msk144
                    : Ftx.FtxProtocol.Ft8;
                // This is null both when the band is unknown and when the plan has no dial for
                // this protocol.
                if (Ftx.FtxBandPlan.Find(band)?.For(ftxProtocol) is not double dial) return null;
                // The window is ±500 Hz around the dial; WSPR below uses ±200 Hz.
                return new ModeSegment(dial - 0.0005, dial + 0.0005, dial);
            }
            case DigitalMode.Wspr:
            {
                if (Wspr.WsprBandPlan.Find(band) is not double dial) return null;
                return new ModeSegment(dial - 0.0002, dial + 0.0002, dial);
            }
        }
        if (!Table.TryGetValue(band, out var s)) return null;
        // Any mode that is not CW and not in the keyboard data list, RTTY included, gets the RTTY
        // segment.
        return mode == DigitalMode.Cw ? s.Cw
            : mode is DigitalMode.Psk or DigitalMode.Hell or DigitalMode.Olivia
                  or DigitalMode.Mfsk or DigitalMode.Dominoex or DigitalMode.Thor ? s.Data
            : s.Rtty;
    }

    private static readonly Dictionary<string, double> SstvCentres = new()
    {
        ["80m"] = 3.735, ["40m"] = 7.165, ["20m"] = 14.230, ["15m"] = 21.340, ["10m"] = 28.680,
    };

    /// <summary>Rig mode to switch to for the given digital mode, or null when the rig already is in it.</summary>
    public static RigSetting? RigFor(DigitalMode mode, TuneOptions options, byte? currentMode, bool? currentData)
    {
        // Either code 3 or 7 counts as already set for CW; otherwise 3 is requested with data off.
        if (mode == DigitalMode.Cw)
            return currentMode is RigSetting.Cw or RigSetting.CwReverse ? null : new RigSetting(RigSetting.Cw, false);
        // In the same way, 4 or 8 counts as already set for FSK RTTY.
        if (mode == DigitalMode.Rtty && options.TxMode == TxMode.Fsk)
            return currentMode is RigSetting.Rtty or RigSetting.RttyReverse ? null : new RigSetting(RigSetting.Rtty, false);
        // On the AFSK path, normal RTTY uses 0, while reversed RTTY and every other mode use 1.
        byte target = mode == DigitalMode.Rtty && !options.Reverse ? RigSetting.Lsb : RigSetting.Usb;
        // An unknown data flag (null) is not taken as on, so the setting is still sent.
        return currentMode == target && currentData == true ? null : new RigSetting(target, true);
    }

    /// <summary>Dial offset in MHz for RTTY on sideband rig modes 0 and 1; zero otherwise.</summary>
    public static double DialOffset(DigitalMode mode, TuneOptions options, byte? rigMode)
    {
        if (mode != DigitalMode.Rtty) return 0;
        // With mark 2125 Hz and shift 170 Hz, mode 0 gives +0.002125 MHz and mode 1 gives
        // -0.002295 MHz.
        return rigMode switch
        {
            RigSetting.Lsb => options.MarkHz / 1_000_000.0,
            RigSetting.Usb => -(options.MarkHz + options.ShiftHz) / 1_000_000.0,
            _ => 0,
        };
    }

    /// <summary>Decides band, target dial frequency and rig setting for one-click tuning.
    /// Returns null when no segment is known for the band and mode.</summary>
    public static TuneDecision? Decide(DigitalMode mode, TuneOptions options, double? currentDialMHz,
        byte? currentRigMode, bool? currentData, string? band, IReadOnlyDictionary<string, double>? memory, string? memoryKey)
    {
        // With an explicit band the dial is always moved to a target, even when it is already
        // inside the segment.
        bool explicitBand = band is not null;
        // With neither a band nor a current dial there is nothing to decide, so null is returned.
        band ??= currentDialMHz is double freq ? Log.Bands.FromFrequency(freq) : null;
        if (band is null || Find(band, mode) is not { } seg) return null;

        var rig = options.SetRigMode ? RigFor(mode, options, currentRigMode, currentData) : null;

        if (mode == DigitalMode.Sstv && options.SetRigMode)
        {
            // SSTV overrides RigFor: mode 1 at 10 MHz and above, mode 0 below. For example, 7.165
            // gives 0 and 14.230 gives 1.
            byte wanted = seg.Default >= 10 ? RigSetting.Usb : RigSetting.Lsb;
            rig = currentRigMode is byte { } c && c == wanted && currentData == true
                ? null : new RigSetting(wanted, true);
        }

        // The offset follows the mode about to be set, else the current one, else the one RigFor
        // picks from scratch. With null current values RigFor never returns null.
        double offset = DialOffset(mode, options, rig?.Mode ?? currentRigMode ?? RigFor(mode, options, null, null)?.Mode);
        // Segments hold signal frequencies, so the offset is removed from the dial before the
        // check.
        if (!explicitBand && currentDialMHz is double dial && seg.Contains(dial - offset))
            return new TuneDecision(band, null, rig, seg);     // already inside the segment: don't move

        // The RTTY default 14.085 on mode 0 with mark 2125 Hz gives a dial of 14.087125.
        double target = seg.Default + offset;
        // Remembered values are dial frequencies keyed "band|key". One that falls outside the
        // segment once the offset is removed is ignored.
        if (memoryKey is not null && memory is not null
            && memory.TryGetValue($"{band}|{memoryKey}", out var remembered) && seg.Contains(remembered - offset))
            target = remembered;
        // Six decimals in MHz is 1 Hz resolution.
        return new TuneDecision(band, Math.Round(target, 6), rig, seg);
    }
}

/// <summary>Last known rig meters and switches; null where unknown.</summary>
public sealed record RadioState
{
    public int? SMeter { get; init; }
    public int? PoMeter { get; init; }
    public int? RfPower { get; init; }
    public bool? Nb { get; init; }
    public bool? Nr { get; init; }
    public bool? Tuner { get; init; }
    public byte? Mode { get; init; }
    public int? Filter { get; init; }
    public bool? DataMode { get; init; }
}

/// <summary>Converts raw meter readings (0..255) to display values.</summary>
public static class RadioMeters
{
    /// <summary>S-meter position 0..1: S9 at 120, full scale at 241.</summary>
    public static double SMeterPosition(int level) =>
        level <= 120 ? 0.6 * level / 120.0
            : Math.Min(1.0, 0.6 + 0.4 * (level - 120) / (241.0 - 120.0));

    /// <summary>S-meter text: S0..S9, then S9+dB in 5 dB steps.</summary>
    public static string SMeterText(int level)
    {
        // Levels 0..120 map to S0..S9. Math.Round rounds half to even, so level 60 (S4.5) shows
        // S4.
        if (level <= 120) return $"S{(int)Math.Round(9.0 * level / 120.0)}";
        // The 121 steps above 120 span 60 dB, rounded to whole 5 dB, so 181 gives S9+30. Unlike
        // the position, this is not capped at 241.
        int over = (int)Math.Round(60.0 * (level - 120) / 121.0 / 5.0) * 5;
        // Levels 121 to 125 round to zero and show plain S9.
        return over > 0 ? $"S9+{over}" : "S9";
    }

    /// <summary>PO meter in percent, capped at 120.</summary>
    public static double PoPercent(int level) =>
        level <= 143 ? 50.0 * level / 143.0
            : Math.Min(120.0, 50.0 + 50.0 * (level - 143) / (213.0 - 143.0));

    /// <summary>RF power setting 0..255 as percent.</summary>
    public static int RfPowerPercent(int level) => (int)Math.Round(level * 100.0 / 255.0);

    /// <summary>Percent (clamped to 0..100) as RF power setting 0..255.</summary>
    public static int RfPowerLevel(int percent) => (int)Math.Round(Math.Clamp(percent, 0, 100) * 255.0 / 100.0);
}

/// <summary>Default dial frequency per band and mode key.</summary>
public static class BandDefaults
{
    /// <summary>
    /// This list is ordered and includes 4m, which ModeBandPlan has no segments for.
    /// </summary>
    public static readonly string[] Bands =
        { "160m", "80m", "60m", "40m", "30m", "20m", "17m", "15m", "12m", "10m", "6m", "4m" };

    private static readonly Dictionary<string, (double Cw, double Rtty, double Digital, double Ft8)> Table = new()
    {
        ["160m"] = (1.830, 1.838, 1.838, 1.840), ["80m"] = (3.530, 3.590, 3.580, 3.573),
        ["60m"] = (5.352, 5.360, 5.360, 5.357), ["40m"] = (7.025, 7.040, 7.040, 7.074),
        ["30m"] = (10.120, 10.142, 10.142, 10.136), ["20m"] = (14.025, 14.080, 14.070, 14.074),
        ["17m"] = (18.080, 18.100, 18.100, 18.100), ["15m"] = (21.025, 21.080, 21.070, 21.074),
        ["12m"] = (24.900, 24.920, 24.920, 24.915), ["10m"] = (28.025, 28.080, 28.120, 28.074),
        ["6m"] = (50.090, 50.300, 50.250, 50.313), ["4m"] = (70.050, 70.150, 70.150, 70.154),
    };

    /// <summary>
    /// An unknown band gives 14.080 whatever the mode key. A key that does not match exactly, case
    /// included, takes the Rtty column.
    /// </summary>
    public static double Frequency(string band, string modeKey) => Table.TryGetValue(band, out var t) ? modeKey switch
    {
        "CW" => t.Cw,
        "PSK" or "HELL" or "OLIVIA" => t.Digital,
        "FT" => t.Ft8,
        _ => t.Rtty,
    } : 14.080;
}

/// <summary>Split shift that brings an audio frequency into the passband window.</summary>
public static class SplitPlan
{
    public const double LowHz = 1500, HighHz = 2000, StepHz = 500;

    /// <summary>Zero inside [LowHz, HighHz), otherwise the offset from LowHz rounded down to a StepHz multiple.</summary>
    public static double ShiftHz(double audioHz)
    {
        // Subtracting the result always lands audioHz in [LowHz, HighHz). For example, 2600 gives
        // 1000 (1600 Hz), 1200 gives -500 (1700 Hz), and exactly 2000 gives 500.
        return audioHz >= LowHz && audioHz < HighHz ? 0 : Math.Floor((audioHz - LowHz) / StepHz) * StepHz;
    }
}
