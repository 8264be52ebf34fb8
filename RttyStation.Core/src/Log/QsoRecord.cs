using RttyStation.Core.Dxcc;

namespace RttyStation.Core.Log;

/// <summary>
/// A QSO record to save to the log, with the fields ADIF carries.
/// </summary>
public sealed class QsoRecord
{
    /// <summary>The station's transmit frequency (ADIF's FREQ).</summary>
    public double? FrequencyMHz { get; set; }

    /// <summary>The receive frequency (ADIF's FREQ_RX), or null if not known.</summary>
    public double? FrequencyRxMHz { get; set; }

    /// <summary>The band of <see cref="FrequencyMHz"/>; without a frequency, the "BAND" entry of
    /// <see cref="Extra"/> in lower case, or null.</summary>
    public string? Band =>
        FrequencyMHz is { } f
            ? Bands.FromFrequency(f)
            : (Extra.TryGetValue("BAND", out var b) && !string.IsNullOrWhiteSpace(b) ? b.Trim().ToLowerInvariant() : null);

    /// <summary>
    /// The band of <see cref="FrequencyRxMHz"/>, or null if there is no receive frequency.
    /// </summary>
    public string? BandRx => FrequencyRxMHz is { } f ? Bands.FromFrequency(f) : null;

    /// <summary>
    /// The call is stored as given; the N1MM message and the worked index upper-case it themselves.
    /// </summary>
    public string Call { get; set; } = "";
    /// <summary>
    /// Both times default to the moment the record is created, not the moment of the QSO.
    /// </summary>
    public DateTime TimeOnUtc { get; set; } = DateTime.UtcNow;
    public DateTime TimeOffUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// This is the program's mode name, which N1mmContactInfo.ModeName maps through
    /// Adif.ModeFields.
    /// </summary>
    public string Mode { get; set; } = "RTTY";
    public string RstSent { get; set; } = "599";
    public string RstReceived { get; set; } = "599";
    public string Name { get; set; } = "";
    public string Qth { get; set; } = "";
    public string Gridsquare { get; set; } = "";

    /// <summary>
    /// Serial number sent, when the exchange has one; null otherwise.
    /// </summary>
    public int? SerialSent { get; set; }
    public string ExchangeSent { get; set; } = "";
    /// <summary>
    /// N1MM takes this as the received serial only when it is a plain integer; it is always sent as
    /// exchange1.
    /// </summary>
    public string ExchangeReceived { get; set; } = "";

    /// <summary>Contest id; empty outside contests.</summary>
    public string ContestId { get; set; } = "";

    /// <summary>
    /// Further ADIF fields of the record, by name (case-insensitive).
    /// </summary>
    public Dictionary<string, string> Extra { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public string Comment { get; set; } = "";
    /// <summary>
    /// This one callsign fills mycall, operator and stationprefix in the N1MM message.
    /// </summary>
    public string StationCallsign { get; set; } = "";
    public string MyGridsquare { get; set; } = "";
}
