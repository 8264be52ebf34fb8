namespace RttyStation.Core.Weather;

/// <summary>
/// A coded SYNOP rendered in plain language.
/// </summary>
public sealed record SynopSummary(
    string? Time,
    string? Station,
    string? Place,
    string? Wind,
    string? Temperature,
    string? Pressure,
    string? Weather,
    string? Details);
