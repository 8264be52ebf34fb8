namespace RttyStation.Core.Ftx;

/// <summary>
/// One decoded message of a slot. Dt is seconds from the slot's nominal start, FrequencyHz the
/// audio frequency of the lowest tone. Detail is a mode-specific count: LDPC bit errors corrected
/// for FT8/FT4, frames averaged for MSK144, 1 for a JT65 decode of an expected message.
/// </summary>
public sealed record FtxDecoded(string Text, int Snr, double Dt, double FrequencyHz, int Detail, FtxMessage Message);
