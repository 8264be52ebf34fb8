namespace RttyStation.Core.Wspr;

/// <summary>One decoded WSPR transmission.</summary>
/// <param name="Snr">Signal-to-noise ratio in dB, referred to a 2500 Hz bandwidth.</param>
/// <param name="Dt">Start time in seconds relative to the nominal start, 1 s into the period.</param>
/// <param name="AudioHz">Audio frequency of the signal's centre (between tones 1 and 2).</param>
/// <param name="Drift">Frequency drift in Hz over the whole transmission.</param>
public sealed record WsprSpot(WsprMessage Message, double Snr, double Dt, double AudioHz, int Drift);
