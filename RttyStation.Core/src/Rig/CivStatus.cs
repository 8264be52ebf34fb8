/*
 * Three-state result used for CI-V exchanges.
 */
namespace RttyStation.Core.Rig;

public enum CivStatus
{
    Incomplete,
    Ok,
    NotSupported,
}
