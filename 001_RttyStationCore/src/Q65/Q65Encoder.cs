namespace RttyStation.Core.Q65;

/// <summary>Q65 transmit audio: continuous-phase FSK of the 85 channel tones.</summary>
public static class Q65Encoder
{
    /// <summary>Renders <paramref name="tones"/> (from <see cref="Q65Code.Tones"/>) at
    /// <paramref name="sampleRate"/>; tone 0, the sync tone, sits at <paramref name="audioHz"/> and
    /// tone n n spacings above it, with symbol length and spacing from <see cref="Q65Mode"/>.</summary>
    public static float[] Synthesize(byte[] tones, int period, int submode, double audioHz, int sampleRate)
    {
        double spacing = Q65Mode.ToneSpacing(period, submode);
        double symbolSamples = (double)Q65Mode.Nsps(period) * sampleRate / Q65Mode.SampleRate;
        var x = new float[(int)(tones.Length * symbolSamples)];
        double phase = 0;
        for (int n = 0; n < x.Length; n++)
        {
            int sym = Math.Min(tones.Length - 1, (int)(n / symbolSamples));
            phase += 2 * Math.PI * (audioHz + tones[sym] * spacing) / sampleRate;
            if (phase > 2 * Math.PI) phase -= 2 * Math.PI;
            x[n] = (float)Math.Sin(phase);
        }
        return x;
    }
}
