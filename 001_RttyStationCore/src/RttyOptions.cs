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
