/*
 * Accumulates X/Y scope points into a fading per-pixel intensity grid and paints it as opaque ARGB
 * pixels. Each Render call dims the grid by Persistence, plots the new points with auto-scaling,
 * then repaints every pixel with a centre crosshair. The picture is therefore a decaying trail of
 * recent frames.
 */
using RttyStation.Core.Dsp;

namespace RttyStation.Core.Display;

public sealed class TuningScopeImage
{
    private readonly float[] _intensity;
    /// <summary>
    /// These are per-axis peak magnitudes that shrink 3% per call with points and jump to any
    /// larger sample. The tiny starting value avoids dividing by zero.
    /// </summary>
    private double _peakX = 1e-6, _peakY = 1e-6;

    public float Persistence { get; set; } = 0.8f;

    public TuningScopeImage(int size)
    {
        Size = size;
        Pixels = new int[size * size];
        _intensity = new float[size * size];
    }

    public int Size { get; }
    public int[] Pixels { get; }
    public bool TxColors { get; set; }   // reddish (TX) vs green (RX)

    public void Render(ReadOnlySpan<ScopePoint> points)
    {
        for (int i = 0; i < _intensity.Length; i++)
            _intensity[i] *= Persistence;

        if (points.Length > 0)
        {
            float maxX = 0, maxY = 0;
            foreach (var p in points)
            {
                maxX = MathF.Max(maxX, MathF.Abs(p.X));
                maxY = MathF.Max(maxY, MathF.Abs(p.Y));
            }
            _peakX = Math.Max(_peakX * 0.97, maxX);
            _peakY = Math.Max(_peakY * 0.97, maxY);
            double peak = Math.Max(_peakX, _peakY);
            // Each axis is scaled by its own peak, but never by less than a quarter of the larger
            // peak. A near-flat axis is therefore magnified at most four times relative to the
            // other.
            double sx = 1.0 / Math.Max(_peakX, peak * 0.25);
            double sy = 1.0 / Math.Max(_peakY, peak * 0.25);

            double centre = (Size - 1) / 2.0;
            double scale = centre * 0.9;
            foreach (var p in points)
            {
                int x = (int)Math.Round(centre + p.X * sx * scale);
                // Y is subtracted so that positive values point up.
                int y = (int)Math.Round(centre - p.Y * sy * scale);
                if ((uint)x < Size && (uint)y < Size)
                {
                    int idx = y * Size + x;
                    // Each hit adds 0.35, so three hits in one frame saturate a pixel at 1.
                    _intensity[idx] = Math.Min(1f, _intensity[idx] + 0.35f);
                }
            }
        }

        double c2 = (Size - 1) / 2.0;
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                int idx = y * Size + x;
                float v = _intensity[idx];
                // Pixels within 0.6 of the centre form the crosshair. With Size 100 the centre is
                // 49.5, so columns 49 and 50 both qualify; an odd Size gives a one-pixel line.
                bool cross = Math.Abs(x - c2) < 0.6 || Math.Abs(y - c2) < 0.6;
                int r, g, b;
                if (TxColors)
                {
                    // The Max floors give a dim background and a brighter crosshair even at zero
                    // intensity.
                    r = Math.Max((int)(v * 255f), cross ? 45 : 14);
                    g = Math.Max((int)(v * v * 140f), cross ? 14 : 5);
                    b = Math.Max((int)(v * v * 60f), cross ? 14 : 5);
                }
                else
                {
                    g = Math.Max((int)(v * 255f), cross ? 38 : 12);
                    r = Math.Max((int)(v * v * 180f), cross ? 20 : 6);
                    b = Math.Max((int)(v * 60f), cross ? 20 : 8);
                }
                Pixels[idx] = unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b;
            }
        }
    }

    public void Clear()
    {
        Array.Clear(_intensity);
        // Rendering with no points repaints the zeroed grid as background and crosshair only.
        Render(ReadOnlySpan<ScopePoint>.Empty);
    }
}
