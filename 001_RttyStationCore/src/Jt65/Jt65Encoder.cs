namespace RttyStation.Core.Jt65;

/// <summary>JT65 transmit audio: continuous-phase FSK of the 126 channel tones.</summary>
public static class Jt65Encoder
{
    /// <summary>Renders <paramref name="tones"/> (from <see cref="Jt65Code.Tones"/>) at
    /// <paramref name="sampleRate"/>; tone 0, the sync tone, sits at <paramref name="audioHz"/> and
    /// tone n n spacings of the submode above it. Each symbol lasts 4096/11025 s.</summary>
    public static float[] Synthesize(int[] tones, int submode, double audioHz, int sampleRate)
    {
        double spacing = Jt65Mode.ToneSpacing(submode);
        double symbolSamples = 4096.0 * sampleRate / 11025;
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
