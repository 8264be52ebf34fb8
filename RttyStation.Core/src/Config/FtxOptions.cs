/*
 * Choice lists for FTx CQ answering and QSO logging.
 */
namespace RttyStation.Core.Config;

public enum FtxCqResponse
{
    None,
    First,
    MaxDistance,
}

public enum FtxLogMode
{
    Prompt,
    Automatic,
}
