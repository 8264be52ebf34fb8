namespace RttyStation.Core.Sstv;

/// <summary>
/// SSTV transmitter: one picture to the audio of one transmission in an <see cref="SstvMode"/>.
/// </summary>
public static class SstvEncoder
{
    /// <summary>Peak level of the samples, as the text modes' sources use.</summary>
    public const float Amplitude = 0.3f;

    /// <summary>Length of the VIS header: two 300 ms leaders around a 10 ms break, then ten 30 ms bits.</summary>
    private const double VisMs = 910;

    /// <summary>
    /// Encodes <paramref name="rgb"/> (mode.Width × mode.Height pixels, row by row, three bytes R, G, B
    /// each) as one phase-continuous FM signal at <paramref name="sampleRate"/>: the VIS header
    /// (1900 Hz leader 300 ms, 1200 Hz break 10 ms, leader 300 ms, 1200 Hz start bit, the seven VIS
    /// bits LSB first and an even-parity bit at 1100 Hz for 1 and 1300 Hz for 0, 1200 Hz stop bit,
    /// 30 ms each), the mode's prefix (1200 Hz), then every group's segments. YUV modes send
    /// BT.601 luminance per line and the colour differences averaged over the group's lines.
    /// </summary>
    /// <returns>Samples between -<see cref="Amplitude"/> and +<see cref="Amplitude"/>.</returns>
    public static float[] Encode(SstvMode mode, byte[] rgb, int sampleRate)
    {
        int width = mode.Width;
        if (rgb.Length < width * mode.Height * 3)
            throw new ArgumentException($"{mode.Name} needs {width}x{mode.Height} RGB pixels.", nameof(rgb));

        var samples = new float[(int)Math.Round((VisMs + mode.PrefixMs + mode.Groups * mode.GroupMs) * sampleRate / 1000)];
        int n = 0;
        double phase = 0, endMs = 0;
        // Segment ends are kept in exact milliseconds, so pixel lengths of a fraction of a sample
        // do not drift.
        void Tone(double hz, double ms)
        {
            endMs += ms;
            int end = Math.Min(samples.Length, (int)Math.Round(endMs * sampleRate / 1000));
            double step = 2 * Math.PI * hz / sampleRate;
            for (; n < end; n++)
            {
                samples[n] = (float)(Amplitude * Math.Sin(phase));
                phase = (phase + step) % (2 * Math.PI);
            }
        }

        Tone(1900, 300);
        Tone(1200, 10);
        Tone(1900, 300);
        Tone(1200, 30);
        for (int i = 0; i < 8; i++)
        {
            // Bit 7 is the parity bit: the number of ones in all eight bits is even.
            bool one = i < 7 ? (mode.Vis >> i & 1) == 1 : int.PopCount(mode.Vis & 0x7F) % 2 == 1;
            Tone(one ? 1100 : 1300, 30);
        }
        Tone(1200, 30);
        if (mode.PrefixMs > 0) Tone(1200, mode.PrefixMs);

        var channels = new double[7][];
        for (int c = 0; c < channels.Length; c++) channels[c] = new double[width];
        for (int g = 0; g < mode.Groups; g++)
        {
            foreach (var channel in channels) Array.Clear(channel);
            for (int l = 0; l < mode.LinesPerGroup; l++)
            {
                int row = (g * mode.LinesPerGroup + l) * width * 3;
                for (int x = 0; x < width; x++)
                {
                    double r = rgb[row + 3 * x], gr = rgb[row + 3 * x + 1], b = rgb[row + 3 * x + 2];
                    if (!mode.IsYuv)
                    {
                        (channels[0][x], channels[1][x], channels[2][x]) = (r, gr, b);
                        continue;
                    }
                    channels[l == 0 ? 3 : 4][x] = 16 + (65.738 * r + 129.057 * gr + 25.064 * b) / 256;
                    channels[5][x] += (128 + (112.439 * r - 94.154 * gr - 18.285 * b) / 256) / mode.LinesPerGroup;
                    channels[6][x] += (128 + (-37.945 * r - 74.494 * gr + 112.439 * b) / 256) / mode.LinesPerGroup;
                }
            }
            foreach (var seg in mode.Segments)
            {
                if (seg.Channel is not { } ch) { Tone(seg.Hz, seg.Ms); continue; }
                foreach (double v in channels[(int)ch]) Tone(1500 + v * 800 / 255, seg.Ms / width);
            }
        }
        return samples;
    }
}
