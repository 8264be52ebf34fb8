namespace RttyStation.App.Radio;

/// <summary>
/// What TxSplit.Prepare did: the audio frequency to transmit on, the shift moved into the
/// radio, the action that restores the dial afterwards (null when none) and the radio's error.
/// </summary>
public sealed record SplitStart(double AudioHz, double ShiftHz, Action? Restore, string? Error);
