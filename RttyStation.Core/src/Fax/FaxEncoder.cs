namespace RttyStation.Core.Fax;

/// <summary>
/// Simulated WEFAX for testing the receiver without a radio: start tone, phasing
/// lines with a synchronisation pulse, greyscale lines, stop tone, black tail.
/// </summary>
public static class FaxEncoder
{
    public static float[] Encode(byte[] gray, int width, int sampleRate, int lpm = 120, double amplitude = 0.5)
    {
        // Integer division drops a trailing partial row.
        int lines = gray.Length / width;
        double lineSec = 60.0 / lpm;
        // The start tone toggles black/white every 1/600 s, which is a 300 Hz square wave. Phasing
        // is rounded to whole lines (120 LPM gives 60 lines, 30 s), with white for the first 5% of
        // each line.
        var parts = new List<(Func<double, double> Modulating, double Duration)>
        {
            (t => (int)(t * 600) % 2 == 0 ? 1 : 0, 5),          // start tone 300 Hz
            (t => t % lineSec / lineSec < 0.05 ? 1 : 0, Math.Round(30 / lineSec) * lineSec), // ~30 s phasing (pulse at line start)
            (t =>
            {
                // Both clamps stop rounding at the end of a part from indexing past the image.
                int L = Math.Min(lines - 1, (int)(t / lineSec));
                int x = Math.Min(width - 1, (int)((t % lineSec) / lineSec * width));
                return gray[L * width + x] / 255.0;
            }, lines * lineSec),
            (t => (int)(t * 900) % 2 == 0 ? 1 : 0, 5),          // stop tone 450 Hz
            (_ => 0, 10),
        };
        double totalSec = parts.Sum(p => p.Duration);
        var samples = new float[(int)Math.Ceiling(totalSec * sampleRate)];
        double phase = 0, tElapsed = 0;
        int i = 0;
        for (int p = 0; p < parts.Count; p++)
        {
            // Part ends are computed from accumulated time, so rounding does not drift across
            // parts.
            int to = Math.Min(samples.Length, (int)Math.Round((tElapsed + parts[p].Duration) * sampleRate));
            for (; i < to; i++)
            {
                double mod = parts[p].Modulating((double)i / sampleRate - tElapsed);
                double freq = 1500 + 800 * mod; // black 1500, white 2300
                // The phase accumulates across frequency changes, so the tone stays continuous.
                // Wrapping it keeps sin precise over long signals.
                phase += 2 * Math.PI * freq / sampleRate;
                if (phase > 2 * Math.PI) phase -= 2 * Math.PI;
                samples[i] = (float)(amplitude * Math.Sin(phase));
            }
            tElapsed += parts[p].Duration;
        }
        return samples;
    }
}
