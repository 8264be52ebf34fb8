namespace RttyStation.Core.Config;

/// <summary>Informazioni su un backup, lette dal suo contenuto.</summary>
public sealed record BackupInfo(bool HasConfig, bool HasLog, string? AppVersion,
    DateTime? CreatedUtc, string? Callsign, int LogQsos);
