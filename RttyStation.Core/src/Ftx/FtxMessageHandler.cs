/*
 * Declares immutable result records: sequence flags with an optional snapshot to log, transmit
 * flags with a snapshot, and the QSO snapshot's fields.
 */
namespace RttyStation.Core.Ftx;

public sealed record FtxSequenceResult(bool NextChanged, bool NewStation, bool StopTx, bool Progress, FtxQsoSnapshot? LogNow = null);
public sealed record FtxTransmitResult(bool LogNow, bool StopAfterThis, FtxQsoSnapshot Snapshot);
public sealed record FtxQsoSnapshot(string? DxCall, string? DxGrid, string ReportSent, string? ReportReceived, System.DateTime TimeOnUtc, System.DateTime TimeOffUtc);
