namespace RttyStation.Core.Time;

/// <summary>Esito di un'interrogazione NTP.</summary>
public sealed record NtpResult(string Server, bool Success, double OffsetSeconds, double DelaySeconds,
                               int Stratum, string ReferenceId, string? Error,
                               string? Address = null, NtpErrorKind Kind = NtpErrorKind.None);
