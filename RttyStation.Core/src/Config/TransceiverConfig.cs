namespace RttyStation.Core.Config;

/// <summary>
/// Every member except Custom has fixed baud; Custom leaves baud and shift open.
/// </summary>
public enum RttyType
{
    /// <summary>45.45 baud, 170 Hz</summary>
    Amateur45,

    /// <summary>50 baud, 170 Hz</summary>
    Amateur50,

    /// <summary>75 baud, 170 Hz</summary>
    Amateur75,

    /// <summary>DWD meteorologia: 50 baud</summary>
    Dwd50,

    /// <summary>Utility: 50 baud, 850 Hz</summary>
    Utility50_850,

    /// <summary>Utility: 75 baud, 850 Hz</summary>
    Utility75_850,

    /// <summary>Navtex: 100 baud, 170 Hz</summary>
    Navtex,

    /// <summary>Baud e shift personalizzati.</summary>
    Custom,
}

public enum ControlLineState
{
    Default,
    High,
    Low,
}

public enum PttMethod
{
    None,
    Rts,
    Dtr,
    CiV,
}

/// <summary>
/// These are string constants, not an enum, so values compare as text.
/// </summary>
public static class RigTypes
{
    public const string None = "None";
    public const string IcomCiv = "IcomCiv";
    public const string Hamlib = "Hamlib";
    public const string HamlibNet = "HamlibNet";
}

/// <summary>
/// Default is zero here and in the other serial enums, so an unset field holds it.
/// </summary>
public enum SerialDataBits
{
    Default,
    Seven,
    Eight,
}

public enum SerialHandshake
{
    Default,
    None,
    XonXoff,
    Hardware,
}

public enum SerialLine
{
    Dtr,
    Rts,
}

public enum SerialStopBits
{
    Default,
    One,
    Two,
}

public enum SplitMode
{
    None,
    Rig,
    FakeIt,
}

public enum TxMode
{
    Afsk,
    Fsk,
}
