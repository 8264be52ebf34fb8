using RttyStation.Core.Dsp;

namespace RttyStation.Core.Q65;

/// <summary>Q65 transmit audio: continuous-phase FSK of the 85 channel tones.</summary>
public static class Q65Encoder
{
    /// <summary>Renders <paramref name="tones"/> (from <see cref="Q65Code.Tones"/>) at
    /// <paramref name="sampleRate"/>; tone 0, the sync tone, sits at <paramref name="audioHz"/> and
    /// tone n n spacings above it, with symbol length and spacing from <see cref="Q65Mode"/>.</summary>
    public static float[] Synthesize(byte[] tones, int period, int submode, double audioHz, int sampleRate)
        => FskSynthesizer.Synthesize(Array.ConvertAll(tones, t => (int)t),
            (double)Q65Mode.Nsps(period) * sampleRate / Q65Mode.SampleRate, Q65Mode.ToneSpacing(period, submode), audioHz, sampleRate);
}
