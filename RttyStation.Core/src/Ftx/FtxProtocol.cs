/*
 * FTx-family protocols and the station's role in a QSO.
 */
namespace RttyStation.Core.Ftx;

public enum FtxProtocol
{
    Ft4,
    Ft8,
    Q65,
    Jt65,
    Msk144,
}

public enum FtxQsoRole
{
    None,
    SearchAndPounce,
    RunningCq,
}
