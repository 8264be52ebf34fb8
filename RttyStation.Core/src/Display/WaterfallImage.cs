/*
 * Keeps a scrolling spectrogram as ARGB pixels: each AddRow shifts existing rows down one line and
 * draws a new top row from a dB spectrum. Levels are coloured relative to a slowly tracked noise
 * floor through a 256-entry palette, so the display adapts to the background level.
 */
namespace RttyStation.Core.Display;

public sealed class WaterfallImage
{
    private static readonly int[] Palette = BuildPalette();

    /// <summary>
    /// The floor stays NaN until the first row, which then sets it directly.
    /// </summary>
    private double _floorDb = double.NaN;

    public WaterfallImage(int width, int height)
    {
        Width = width;
        Height = height;
        Pixels = new int[width * height];
        Array.Fill(Pixels, Palette[0]);
    }

    public int Width { get; }
    public int Height { get; }
    public int[] Pixels { get; }

    public double RangeDb { get; set; } = 40;
    public double FloorOffsetDb { get; set; } = 3;

    /// <summary>Append one row (scroll down).</summary>
    public void AddRow(ReadOnlySpan<float> db, bool tx = false)
    {
        if (db.Length == 0)
            return;

        var sorted = db.ToArray();
        Array.Sort(sorted);
        // The 40th-percentile level serves as the floor; with 10 bins this is sorted[4]. Later
        // rows move the stored floor only 5% of the way toward it.
        double floor = sorted[sorted.Length * 2 / 5];
        _floorDb = double.IsNaN(_floorDb) ? floor : _floorDb + (floor - _floorDb) * 0.05;

        // Array.Copy handles the overlap, shifting rows 0 to Height-2 down by one and dropping the
        // bottom row.
        Array.Copy(Pixels, 0, Pixels, Width, Width * (Height - 1));

        double lo = _floorDb + FloorOffsetDb;
        double range = Math.Max(5, RangeDb);
        for (int x = 0; x < Width; x++)
        {
            int bin = (int)((long)x * db.Length / Width);
            // Each column takes the loudest bin in its share. With 1024 bins over 256 columns,
            // column x covers bins 4x to 4x+3. When columns outnumber bins, each column still
            // reads at least one bin.
            int next = Math.Max(bin + 1, (int)((long)(x + 1) * db.Length / Width));
            float max = db[bin];
            for (int i = bin + 1; i < next && i < db.Length; i++)
                max = Math.Max(max, db[i]);
            // Levels at or below floor plus offset map to black, and levels RangeDb (at least 5)
            // above that map to white.
            int idx = (int)Math.Clamp((max - lo) / range * (Palette.Length - 1), 0, Palette.Length - 1);
            Pixels[x] = Palette[idx];
        }

        if (tx)
        {
            // A red stripe across the first five pixels marks rows added while transmitting.
            for (int x = 0; x < Math.Min(5, Width); x++)
                Pixels[x] = unchecked((int)0xFFFF3030);
        }
    }

    public void Clear()
    {
        Array.Fill(Pixels, Palette[0]);
    }

    private static int[] BuildPalette()
    {
        // black → blue → cyan → yellow → red → white (6 stops interpolated)
        (double t, int r, int g, int b)[] stops =
        {
            (0.0, 0, 0, 0),
            (0.2, 0, 0, 140),
            (0.4, 0, 150, 220),
            (0.6, 230, 230, 0),
            (0.8, 240, 60, 0),
            (1.0, 255, 255, 255),
        };
        var pal = new int[256];
        for (int i = 0; i < 256; i++)
        {
            double t = i / 255.0;
            int s = 0;
            // The search stops one short of the last pair so every t gets a valid segment. A t
            // exactly on a stop stays in the lower segment with f equal to 1.
            while (s < stops.Length - 2 && t > stops[s + 1].t)
                s++;
            var (t0, r0, g0, b0) = stops[s];
            var (t1, r1, g1, b1) = stops[s + 1];
            double f = (t - t0) / (t1 - t0);
            int r = (int)(r0 + (r1 - r0) * f);
            int g = (int)(g0 + (g1 - g0) * f);
            int b = (int)(b0 + (b1 - b0) * f);
            pal[i] = unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b;
        }
        return pal;
    }
}
