namespace RttyStation.Core.Dsp;

/// <summary>Continuous-phase FSK synthesis of a tone sequence, as the weak-signal modes send it.</summary>
public static class FskSynthesizer
{
    /// <summary>Renders one tone per symbol of <paramref name="symbolSamples"/> samples (fractional
    /// lengths are kept); tone n sits n <paramref name="spacing"/>s above <paramref name="audioHz"/>.</summary>
    public static float[] Synthesize(int[] tones, double symbolSamples, double spacing, double audioHz, int sampleRate)
    {
        var x = new float[(int)(tones.Length * symbolSamples)];
        double phase = 0;
        for (int n = 0; n < x.Length; n++)
        {
            int sym = Math.Min(tones.Length - 1, (int)(n / symbolSamples));
            // Accumulating the phase keeps it continuous across tone changes.
            phase += 2 * Math.PI * (audioHz + tones[sym] * spacing) / sampleRate;
            if (phase > 2 * Math.PI) phase -= 2 * Math.PI;
            x[n] = (float)Math.Sin(phase);
        }
        return x;
    }
}
