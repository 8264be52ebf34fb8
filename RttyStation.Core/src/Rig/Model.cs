using RttyStation.Core.Config;

namespace RttyStation.Core.Rig;

/// <summary>Operating mode + data-mode flag written to the rig.</summary>
public sealed record RigSetting(byte Mode, bool Data)
{
    /// <summary>
    /// Mode codes written to the rig; Cw and CwReverse equal CivProtocol.ModeCw and ModeCwReverse.
    /// </summary>
    public const byte Lsb = 0x00;
    public const byte Usb = 0x01;
    public const byte Cw = 0x03;
    public const byte Rtty = 0x04;
    public const byte CwReverse = 0x07;
    public const byte RttyReverse = 0x08;

    /// <summary>
    /// Only LSB and USB show the data flag; other modes ignore it, and unknown codes print as hex,
    /// such as 0x05.
    /// </summary>
    public string Name => Mode switch
    {
        Lsb => Data ? "LSB-D" : "LSB",
        Usb => Data ? "USB-D" : "USB",
        Cw => "CW",
        CwReverse => "CW-R",
        Rtty => "RTTY",
        RttyReverse => "RTTY-R",
        _ => $"0x{Mode:X2}",
    };
}

/// <summary>How to tune: transmit mode, reverse flag, mark/shift and whether to set the rig mode.</summary>
public sealed record TuneOptions(TxMode TxMode, bool Reverse, double MarkHz, double ShiftHz, bool SetRigMode);

/// <summary>What a tune would do (or did): the band, dial frequency, rig setting and segment.</summary>
public sealed record TuneDecision(string Band, double? DialMHz, RigSetting Rig, ModeSegment Segment);

/// <summary>One usable sub-band of a band allocation.
/// Frequencies are MHz; Default is the default frequency for this segment.</summary>
public sealed record ModeSegment(double Low, double High, double Default)
{
    /// <summary>
    /// The range is half-open, [Low, High), with both ends shifted down by 1e-7 MHz (0.1 Hz), so a
    /// value just under Low still counts while High itself is excluded.
    /// </summary>
    public bool Contains(double mhz) => mhz >= Low - 1e-7 && mhz < High - 1e-7;
}
