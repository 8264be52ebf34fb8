using static RttyStation.Core.Sstv.SstvChannel;

namespace RttyStation.Core.Sstv;

/// <summary>
/// One stretch of an SSTV group: a scan of one channel (pixels 1500 Hz black to 2300 Hz white,
/// spread evenly over the stretch) or, with no channel, a fixed tone (sync 1200 Hz, porches,
/// separators).
/// </summary>
public sealed record SstvSegment(double Ms, SstvChannel? Channel, double Hz = 1500);

/// <summary>
/// An SSTV mode: its VIS code, picture size and the segments of one group (one line, or two
/// lines in modes that share colour-difference scans between two lines). Timings are the
/// published standard ones.
/// </summary>
/// <param name="PrefixMs">Time from the end of the VIS stop bit to the first group; Scottie modes
/// send a single 1200 Hz sync pulse there.</param>
public sealed record SstvMode(string Name, int Vis, int Width, int Height, double PrefixMs, SstvSegment[] Segments)
{
    /// <summary>Two lines per group when the group carries a second luminance scan.</summary>
    public int LinesPerGroup { get; } = Segments.Any(s => s.Channel == Y1) ? 2 : 1;
    public int Groups => Height / LinesPerGroup;
    public double GroupMs { get; } = Segments.Sum(s => s.Ms);
    /// <summary>Length of the group's (first) sync pulse and where it starts within the group.</summary>
    public double SyncMs { get; } = Segments.First(s => s.Channel == null && s.Hz == 1200).Ms;
    public double SyncStartMs { get; } = Segments.TakeWhile(s => s.Channel != null || s.Hz != 1200).Sum(s => s.Ms);
    /// <summary>Length of the picture after the VIS header.</summary>
    public double DurationSeconds => (PrefixMs + Groups * GroupMs) / 1000;
    /// <summary>Luminance and colour-difference scans rather than red, green and blue.</summary>
    public bool IsYuv => Segments.Any(s => s.Channel >= Y0);

    private static SstvSegment Tone(double ms, double hz = 1500) => new(ms, null, hz);
    private static SstvSegment Scan(double ms, SstvChannel channel) => new(ms, channel);

    private static SstvMode Martin(string name, int vis, double scan) => new(name, vis, 320, 256, 0,
        [Tone(4.862, 1200), Tone(0.572), Scan(scan, Green), Tone(0.572), Scan(scan, Blue), Tone(0.572), Scan(scan, Red), Tone(0.572)]);

    private static SstvMode Scottie(string name, int vis, double scan) => new(name, vis, 320, 256, 9,
        [Tone(1.5), Scan(scan, Green), Tone(1.5), Scan(scan, Blue), Tone(9, 1200), Tone(1.5), Scan(scan, Red)]);

    private static SstvMode Pd(string name, int vis, int width, int height, double scan) => new(name, vis, width, height, 0,
        [Tone(20, 1200), Tone(2.08), Scan(scan, Y0), Scan(scan, RedDiff), Scan(scan, BlueDiff), Scan(scan, Y1)]);

    /// <summary>Two 150 ms lines: each has its own luminance, the first carries R-Y (after a
    /// 1500 Hz separator), the second B-Y (after a 2300 Hz separator).</summary>
    public static readonly SstvMode Robot36 = new("Robot 36", 8, 320, 240, 0,
    [
        Tone(9, 1200), Tone(3), Scan(88, Y0), Tone(4.5), Tone(1.5, 1900), Scan(44, RedDiff),
        Tone(9, 1200), Tone(3), Scan(88, Y1), Tone(4.5, 2300), Tone(1.5, 1900), Scan(44, BlueDiff),
    ]);

    /// <summary>Every mode, Martin 1 (the default) first.</summary>
    public static readonly SstvMode[] All =
    [
        Martin("Martin 1", 44, 146.432),
        Martin("Martin 2", 40, 73.216),
        Scottie("Scottie 1", 60, 138.24),
        Scottie("Scottie 2", 56, 88.064),
        Scottie("Scottie DX", 76, 345.6),
        Robot36,
        new("Robot 72", 12, 320, 240, 0,
        [
            Tone(9, 1200), Tone(3), Scan(138, Y0), Tone(4.5), Tone(1.5, 1900), Scan(69, RedDiff),
            Tone(4.5, 2300), Tone(1.5, 1900), Scan(69, BlueDiff),
        ]),
        Pd("PD 50", 93, 320, 256, 91.52),
        Pd("PD 90", 99, 320, 256, 170.24),
        Pd("PD 120", 95, 640, 496, 121.6),
        Pd("PD 160", 98, 512, 400, 195.584),
        Pd("PD 180", 96, 640, 496, 183.04),
        Pd("PD 240", 97, 640, 496, 244.48),
        Pd("PD 290", 94, 800, 616, 228.8),
    ];

    /// <summary>The mode with this 7-bit VIS code, or null.</summary>
    public static SstvMode? FromVis(int vis) => All.FirstOrDefault(m => m.Vis == vis);

    /// <summary>Trimmed, case-insensitive; null or an unknown name gives null.</summary>
    public static SstvMode? FromName(string? name) =>
        All.FirstOrDefault(m => string.Equals(m.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Scan frequency to a 0..255 value (1500 Hz = 0, 2300 Hz = 255), clamped.</summary>
    public static double HzToValue(double hz) => Math.Clamp((hz - 1500) * 255 / 800, 0, 255);

    /// <summary>ITU-R BT.601 Y, R-Y (Cr) and B-Y (Cb) values (16..235/240, 128 = no colour) to RGB.</summary>
    public static (byte R, byte G, byte B) YuvToRgb(double y, double ry, double by)
    {
        double l = 1.164 * (y - 16), v = ry - 128, u = by - 128;
        static byte C(double x) => (byte)Math.Round(Math.Clamp(x, 0, 255));
        return (C(l + 1.596 * v), C(l - 0.813 * v - 0.392 * u), C(l + 2.017 * u));
    }
}
