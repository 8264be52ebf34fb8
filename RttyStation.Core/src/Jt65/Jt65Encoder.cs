using RttyStation.Core.Dsp;

namespace RttyStation.Core.Jt65;

/// <summary>JT65 transmit audio: continuous-phase FSK of the 126 channel tones.</summary>
public static class Jt65Encoder
{
    /// <summary>Renders <paramref name="tones"/> (from <see cref="Jt65Code.Tones"/>) at
    /// <paramref name="sampleRate"/>; tone 0, the sync tone, sits at <paramref name="audioHz"/> and
    /// tone n n spacings of the submode above it. Each symbol lasts 4096/11025 s.</summary>
    public static float[] Synthesize(int[] tones, int submode, double audioHz, int sampleRate)
        => FskSynthesizer.Synthesize(tones, 4096.0 * sampleRate / 11025, Jt65Mode.ToneSpacing(submode), audioHz, sampleRate);
}
