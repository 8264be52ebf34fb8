/*
 * Plain value struct holding a candidate's score and time/frequency offsets.
 */
using System.Numerics;

namespace RttyStation.Core.Ftx;

public struct FtxCandidate
{
    public short Score;
    public short TimeOffset;
    public short FreqOffset;
    public byte TimeSub;
    public byte FreqSub;
}
