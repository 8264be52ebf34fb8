namespace RttyStation.Core;

/// <summary>
/// Off is zero, so default(AtcMode) means off.
/// </summary>
public enum AtcMode
{
    Off,
    Optimal,
}

/// <summary>
/// UsTty is zero, the value of any unset field.
/// </summary>
public enum BaudotTable
{
    UsTty,
    Ita2,
}

/// <summary>
/// RTTY modem settings shared by the demodulator, the Baudot decoder and the transmitter. Defaults
/// follow the program's configuration defaults (2125 Hz mark, 170 Hz shift, 45.45 Bd) and the 1.5
/// stop bits the transmitter keys.
/// </summary>
public sealed class RttySettings
{
    public double MarkFrequency { get; set; } = 2125;
    public double Shift { get; set; } = 170;
    public double BaudRate { get; set; } = 45.45;
    /// <summary>SNR below which decoded characters are held back; zero or below disables it.</summary>
    public double SquelchDb { get; set; } = 3;
    /// <summary>Largest AFC correction either side of the set tones, in Hz.</summary>
    public double AfcRangeHz { get; set; } = 50;
    public double StopBits { get; set; } = 1.5;
    public bool Reverse { get; set; }
    public bool Afc { get; set; } = true;
    public bool UnshiftOnSpace { get; set; } = true;
    /// <summary>Lets the receiver move its decision instant after the measured bit edges.</summary>
    public bool AdaptiveSampling { get; set; } = true;
    public AtcMode Atc { get; set; }
    public BaudotTable Table { get; set; }

    /// <summary>Space lies <see cref="Shift"/> above mark.</summary>
    public double SpaceFrequency => MarkFrequency + Shift;

    public RttySettings Clone() => (RttySettings)MemberwiseClone();
}
