/*
 * Immutable records holding time-sync data: one entry per NTP query for the log panel, and a
 * snapshot of the current sync state.
 */
namespace RttyStation.Core.Time;

/// <summary>Eén NTP-query (geslaagd of mislukt) voor het logboekpaneel "Tijdsync".</summary>
public sealed record TimeSyncLogEntry(DateTime LocalTime, string Server, bool Success,
    double OffsetSeconds, double DelaySeconds, int Stratum, string? Message, bool Applied);

/// <summary>
/// LastSyncUtc, LastServer, NextSyncLocal and LastError are nullable, so consumers must handle
/// their absence.
/// </summary>
public sealed record TimeSyncStatus(
    TimeSource Source,
    double OffsetSeconds,
    DateTime? LastSyncUtc,
    string? LastServer,
    double LastDelaySeconds,
    int LastStratum,
    DateTime? NextSyncLocal,
    bool Busy,
    string? LastError);
