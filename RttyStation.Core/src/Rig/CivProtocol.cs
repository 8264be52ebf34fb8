namespace RttyStation.Core.Rig;

/// <summary>Pure helpers for the Icom CI-V protocol (frequency responses are BCD, LSB first).</summary>
public static class CivProtocol
{
    /// <summary>
    /// Read tables hold the command and subcommand bytes only; TryGetResponse is given the same
    /// array as its prefix, so the reply's echoed command bytes are stripped from the payload.
    /// </summary>
    public static readonly byte[] ReadFrequency = [0x03];
    public static readonly byte[] ReadSelectedVfo = [0x25, 0x00];
    public static readonly byte[] ReadUnselectedVfo = [0x25, 0x01];
    public static readonly byte[] ReadSplit = [0x0f];
    public static readonly byte[] ReadMode = [0x04];
    public const byte Controller = 0xe0;
    public const byte ModeCw = 0x03;
    public const byte ModeCwReverse = 0x07;
    public static readonly byte[] ReadCwPitch = [0x14, 0x09];
    public static readonly byte[] ReadSMeter = [0x15, 0x02];
    public static readonly byte[] ReadPoMeter = [0x15, 0x11];
    public static readonly byte[] ReadRfPower = [0x14, 0x0a];
    public static readonly byte[] ReadNb = [0x16, 0x22];
    public static readonly byte[] ReadNr = [0x16, 0x40];
    public static readonly byte[] ReadTuner = [0x1c, 0x01];
    public static readonly byte[] StartTune = [0x1c, 0x01, 0x02];
    public static readonly byte[] ReadDataMode = [0x1a, 0x06];
    public static readonly byte[] StopCw = [0x17, 0xff];
    public static readonly byte[] SetModeUsb = [0x06, 0x01, 0x01];
    public static readonly byte[] SetDataModeOn = [0x1a, 0x06, 0x01, 0x01];

    /// <summary>CW pitch Hz from BCD level 0-255 mapped over 300-900 Hz (4 digits = 2 bytes BCD).</summary>
    public static int? DecodeCwPitch(byte[] payload)
    {
        if (payload.Length < 2)
            return null;
        // Two bytes read as four BCD digits, most significant first, e.g. 0x01 0x28 gives 128.
        int n = (payload[0] >> 4) * 1000 + (payload[0] & 0xf) * 100 + (payload[1] >> 4) * 10 + (payload[1] & 0xf);
        if (n is < 0 or > 255)
            return null;
        // Scales 0-255 linearly onto 300-900 Hz and rounds to a 5 Hz step: 128 gives 601.18 Hz,
        // then 120.24 steps, then 600 Hz.
        double hz = 300 + (n * 600.0 / 255.0);
        return (int)(Math.Round(hz / 5.0) * 5.0);
    }

    public static byte? DecodeMode(byte[] payload) => payload.Length < 1 ? null : payload[0];

    public static byte[] SetRfPower(int level) =>
        new byte[] { 0x14, 0x0a }.Concat(Bcd2(level)).ToArray();

    public static byte[] SetNb(bool on) => [0x16, 0x22, (byte)(on ? 0x01 : 0x00)];

    public static byte[] SetNr(bool on) => [0x16, 0x40, (byte)(on ? 0x01 : 0x00)];

    public static byte[] SetTuner(bool on) => [0x1c, 0x01, (byte)(on ? 0x01 : 0x00)];
    public static byte[] SetModeFilter(byte mode, int filter) =>
        [0x06, mode, (byte)Math.Clamp(filter, 1, 3)];

    public static byte[] SetDataFilter(int filter) =>
        [0x1a, 0x06, 0x01, (byte)Math.Clamp(filter, 1, 3)];

    /// <summary>4-digit BCD encoding of a 0-255 level.</summary>
    public static byte[] Bcd2(int level)
    {
        // Clamping keeps the result within the digits the rig level accepts; 200 encodes as 0x02
        // 0x00.
        level = Math.Clamp(level, 0, 255);
        return [
            (byte)(level / 1000 << 4 | level / 100 % 10),
            (byte)(level / 10 % 10 << 4 | level % 10),
        ];
    }

    /// <summary>Decodes a 4-digit BCD level back to 0-255 (RF power readback).</summary>
    public static int? DecodeLevel(byte[] payload) =>
        payload.Length >= 2 ? (payload[0] >> 4) * 1000 + (payload[0] & 0xf) * 100 + (payload[1] >> 4) * 10 + (payload[1] & 0xf) : null;

    public static byte[] SetKeyerSpeed(int wpm)
    {
        // Maps 6-48 WPM onto the 0-255 level: 27 WPM gives 21*255/42 = 127.5, which Math.Round
        // takes to even, 128, sent as 0x01 0x28.
        int level = (int)Math.Round((Math.Clamp(wpm, 6, 48) - 6) * 255.0 / 42.0);
        return [0x14, 0x0c, (byte)(level / 1000 << 4 | level / 100 % 10), (byte)(level / 10 % 10 << 4 | level % 10)];
    }

    public static byte[] SendCw(string text)
    {
        // Upper-cases the text, drops non-ASCII characters and keeps at most 30, so longer text is
        // cut off.
        IEnumerable<byte> chars = text.ToUpperInvariant().Where(c => c < 0x80).Take(30).Select(c => (byte)c);
        return new byte[] { 0x17 }.Concat(chars).ToArray();
    }

    public static byte[] SetFrequency(double mhz)
    {
        // Rounding to whole hertz keeps floating-point error, such as 14.07999999 MHz, from losing
        // a hertz.
        long hz = (long)Math.Round(mhz * 1_000_000);
        byte[] bcd = new byte[6];
        bcd[0] = 0x05;
        // Each pass packs two decimal digits, units in the low nibble; 14.08 MHz gives 05 00 00 80
        // 14 00.
        for (int i = 0; i < 5; i++)
        {
            int low = (int)(hz % 10);
            hz /= 10;
            int high = (int)(hz % 10);
            hz /= 10;
            bcd[1 + i] = (byte)((high << 4) | low);
        }

        return bcd;
    }

    /// <summary>Sets the non-selected VFO frequency (CI-V 0x25 0x01) so a split TX offset can be applied.</summary>
    public static byte[] SetUnselectedFrequency(double mhz) =>
        new byte[] { 0x25, 0x01 }.Concat(SetFrequency(mhz).Skip(1)).ToArray();

    public static byte[] SetSplit(bool on) => [0x0f, (byte)(on ? 0x01 : 0x00)];

    /// <summary>
    /// Looks for a short reply frame with to E0, from the radio, and FB (Ok) or FA (NotSupported).
    /// Any other complete frame is passed over. A preamble without FD, or no match at all, gives
    /// Incomplete, so the caller can keep reading and scan the buffer again.
    /// </summary>
    public static CivStatus TryGetAck(IReadOnlyList<byte> data, byte radioAddress)
    {
        for (int i = 0; i + 1 < data.Count; i++)
        {
            if (data[i] != 0xfe || data[i + 1] != 0xfe)
                continue;

            // The terminator is the first FD after the preamble; an unterminated frame stops the
            // scan.
            int end = -1;
            for (int j = i + 2; j < data.Count; j++)
            {
                if (data[j] == 0xfd)
                {
                    end = j;
                    break;
                }
            }

            if (end < 0)
                return CivStatus.Incomplete;

            int start = i + 2;
            // Extra FE bytes after the first two are skipped, so a longer preamble still lines up
            // on the address bytes.
            while (start < end && data[start] == 0xfe)
                start++;
            // The three bytes between the preamble and FD must be controller, radio and status
            // code.
            if (end - start == 3 && data[start] == Controller && data[start + 1] == radioAddress)
            {
                if (data[start + 2] == 0xfb)
                    return CivStatus.Ok;
                if (data[start + 2] == 0xfa)
                    return CivStatus.NotSupported;
            }

            // Jumps to the FD; the loop's increment then starts the next search just after it.
            i = end;
        }

        return CivStatus.Incomplete;
    }

    /// <summary>
    /// Frame length is the body plus five bytes: two preamble bytes, two addresses and the FD
    /// terminator.
    /// </summary>
    public static byte[] Command(byte radioAddress, byte[] body)
    {
        var frame = new byte[body.Length + 5];
        frame[0] = 0xfe;
        frame[1] = 0xfe;
        frame[2] = radioAddress;
        frame[3] = Controller;
        body.CopyTo(frame, 4);
        frame[^1] = 0xfd;
        return frame;
    }

    public static CivStatus TryGetResponse(
        IReadOnlyList<byte> data,
        byte radioAddress,
        byte[] prefix,
        out byte[] payload)
    {
        payload = [];
        for (int i = 0; i + 1 < data.Count; i++)
        {
            if (data[i] != 0xfe || data[i + 1] != 0xfe)
                continue;

            int end = -1;
            for (int j = i + 2; j < data.Count; j++)
            {
                if (data[j] == 0xfd)
                {
                    end = j;
                    break;
                }
            }

            if (end < 0)
                return CivStatus.Incomplete;

            int start = i + 2;
            while (start < end && data[start] == 0xfe)
                start++;
            // A frame laid out as Command builds it, radio then controller, fails this check and
            // is skipped. Frames shorter than the two addresses plus one body byte are skipped as
            // well.
            if (end - start < 3 || data[start] != Controller || data[start + 1] != radioAddress)
            {
                i = end;
                continue;
            }

            int body = start + 2;
            int length = end - body;
            // A lone FA body is the rig's refusal and ends the wait for any prefix.
            if (length == 1 && data[body] == 0xfa)
                return CivStatus.NotSupported;
            // Frames from the radio whose body does not start with the prefix are skipped, and the
            // scan goes on past them.
            bool matches = length >= prefix.Length;
            for (int i2 = 0; matches && i2 < prefix.Length; i2++)
                matches = data[body + i2] == prefix[i2];
            if (matches)
            {
                payload = new byte[length - prefix.Length];
                for (int i2 = 0; i2 < payload.Length; i2++)
                    payload[i2] = data[body + prefix.Length + i2];
                return CivStatus.Ok;
            }

            i = end;
        }

        return CivStatus.Incomplete;
    }

    public static double? DecodeFrequency(byte[] bcd)
    {
        if (bcd.Length < 5)
            return null;

        double hz = 0;
        double multiplier = 1;
        // Reverses SetFrequency's encoding; any nibble above 9 makes the whole value invalid.
        for (int i = 0; i < 5; i++)
        {
            int low = bcd[i] & 0x0f;
            int high = bcd[i] >> 4;
            if (low > 9 || high > 9)
                return null;
            hz += low * multiplier + high * multiplier * 10;
            multiplier *= 100;
        }

        // A zero reading gives null rather than 0 MHz.
        return hz > 0 ? hz / 1_000_000 : null;
    }
}
