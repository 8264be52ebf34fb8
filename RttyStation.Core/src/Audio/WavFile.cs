/*
 * Reads a RIFF/WAVE file into one channel of float samples and writes float samples back as a
 * 16-bit mono PCM WAV. Read walks every chunk to collect the format fields and the data bytes,
 * then converts each frame through a local decoder picked by format code and bit depth.
 * WriteMono16 emits a fixed 44-byte header followed by the clamped samples.
 */
using System.Text;

namespace RttyStation.Core.Audio;

public enum WavChannel { Mix, Left, Right }

public static class WavFile
{
    /// <summary>Legge un WAV PCM/float e restituisce i campioni in float.</summary>
    /// <exception cref="InvalidDataException">Non è un WAV valido</exception>
    /// <exception cref="NotSupportedException">Formato WAV non gestito</exception>
    public static WavData Read(string path, WavChannel channel = WavChannel.Mix)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF")
            throw new InvalidDataException("Non è un file WAV (manca RIFF).");
        r.ReadInt32();                                       // dimensione, non serve
        if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE")
            throw new InvalidDataException("Non è un file WAV (manca WAVE).");

        int format = 0, channels = 0, rate = 0, bits = 0;
        byte[]? data = null;

        // I chunk non hanno un ordine garantito: si scorrono tutti
        while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
        {
            string id = Encoding.ASCII.GetString(r.ReadBytes(4));
            int size = r.ReadInt32();
            // Adding size & 1 skips the pad byte after an odd-sized chunk; e.g. a 7-byte chunk
            // whose body starts at 100 gives next = 100 + 7 + 1 = 108.
            long next = r.BaseStream.Position + size + (size & 1);    // i chunk sono allineati a 2 byte

            if (id == "fmt ")
            {
                format   = r.ReadUInt16();
                channels = r.ReadInt16();
                rate     = r.ReadInt32();
                r.ReadInt32();                               // byte/secondo
                r.ReadInt16();                               // blockAlign
                bits     = r.ReadInt16();

                // Formato esteso: i primi due byte del sotto-formato sono quello vero
                if (format == 0xFFFE && size >= 40)
                {
                    r.ReadBytes(8);                          // GUID
                    format = r.ReadInt16();
                }
            }
            else if (id == "data")
            {
                long left = r.BaseStream.Length - r.BaseStream.Position;
                // A data chunk that claims more bytes than the file holds is cut to what remains
                // instead of failing.
                data = r.ReadBytes((int)Math.Min(size, left));
            }

            // A declared size running past the end stops the scan, keeping whatever fmt and data
            // were already found.
            if (next > r.BaseStream.Length) break;
            r.BaseStream.Position = next;
        }

        // channels stays 0 when no fmt chunk was seen, so this also rejects files with data but no
        // format.
        if (data == null || channels == 0) throw new InvalidDataException("WAV senza dati o senza formato.");
        if (format != 1 && format != 3) throw new NotSupportedException($"Formato WAV {format} non supportato.");

        int bytesPerSample = bits / 8;
        // Trailing bytes that do not fill a whole frame are dropped; e.g. 16-bit stereo has 4-byte
        // frames, so 1002 bytes give 250 frames.
        int frames = data.Length / (bytesPerSample * channels);
        var samples = new float[frames];

        // Unsupported depths throw only when a sample is decoded, so a file with zero frames
        // returns empty samples even with an unknown depth.
        float Get(int frame, int ch)
        {
            int o = (frame * channels + ch) * bytesPerSample;
            // 8-bit PCM is unsigned with 128 as zero; 24-bit bytes are placed in the top of an int
            // and shifted right arithmetically so the sign is extended.
            return (format, bits) switch
            {
                (1, 8)   => (data[o] - 128) / 128f,
                (1, 16)  => BitConverter.ToInt16(data, o) / 32768f,
                (1, 24)  => ((data[o] << 8 | data[o + 1] << 16 | data[o + 2] << 24) >> 8) / 8388608f,
                (1, 32)  => BitConverter.ToInt32(data, o) / 2147483648f,
                (3, 32)  => BitConverter.ToSingle(data, o),
                _ => throw new NotSupportedException($"Profondità {bits} bit non supportata."),
            };
        }

        for (int f = 0; f < frames; f++)
        {
            // Mono files ignore the channel choice, and with more than two channels only the first
            // two are ever read.
            samples[f] = channels == 1
                ? Get(f, 0)
                : channel switch
                {
                    WavChannel.Left  => Get(f, 0),
                    WavChannel.Right => Get(f, 1),
                    // 0.5 per non saturare col segnale mixato
                    _ => 0.5f * (Get(f, 0) + Get(f, 1)),
                };
        }

        // Channels and bits describe the source file, while Samples always holds one mono value
        // per frame.
        return new WavData(samples, rate, channels, bits);
    }

    /// <summary>Scrive un WAV a 16 bit mono.</summary>
    public static void WriteMono16(string path, ReadOnlySpan<float> samples, int sampleRate)
    {
        // Header order: RIFF size 36 + data, fmt size 16, PCM code 1, one channel, rate, byte rate
        // rate × 2, block align 2, 16 bits; scaling by 32767 maps ±1.0 to ±32767 and e.g. 0.5 to
        // 16384.
        using var w = new BinaryWriter(File.Create(path));
        int dataSize = samples.Length * 2;
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataSize);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
        w.Write((short)1); w.Write((short)1);
        w.Write(sampleRate); w.Write(sampleRate * 2);
        w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataSize);
        foreach (float v in samples)
            w.Write((short)Math.Clamp(Math.Round(v * 32767.0), short.MinValue, short.MaxValue));
    }

    /// <summary>
    /// Result of Read; BitsPerSample and Channels are the file's, not the output's.
    /// </summary>
    public sealed record WavData(float[] Samples, int SampleRate, int Channels, int BitsPerSample);
}
