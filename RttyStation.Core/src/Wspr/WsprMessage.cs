namespace RttyStation.Core.Wspr;

/// <summary>A standard (type 1) WSPR message: callsign, 4-character locator and power in dBm.
/// Building one never throws; <see cref="WsprCodec.Encode"/> is what checks it.</summary>
public sealed record WsprMessage(string Callsign, string Locator, int PowerDbm)
{
    /// <summary>The message as it is sent and listed, e.g. "K1ABC FN20 37".</summary>
    public override string ToString() => $"{Callsign} {Locator} {PowerDbm}";
}
