namespace RttyStation.Core.Cw;

/// <summary>
/// Arithmetic of the CW zero beat: moving the dial so that a station heard at one audio tone comes
/// out at the rig's CW pitch, and checking afterwards where the tone landed. The side is +1 when the
/// tone falls as the dial goes up (the signal is heard above the dial), −1 when it rises.
/// </summary>
public static class CwZeroBeat
{
    /// <summary>Hz to add to the dial so that the tone heard at <paramref name="heard"/> moves to
    /// <paramref name="pitch"/>.</summary>
    public static double DialCorrectionHz(double heard, double pitch, int side) => side * (heard - pitch);

    /// <summary>The side in use: the stored sign, turned over when the rig is on reverse CW.</summary>
    public static int EffectiveSide(int cwSideSign, bool reverse) => reverse ? -cwSideSign : cwSideSign;

    /// <summary>After a correction: on pitch within <paramref name="tolerance"/> Hz is confirmed; the
    /// tone moved the other way, to twice the offset on the far side, means the side sign is wrong.</summary>
    public static ZeroBeatCheck Verify(double pitch, double heard, double now, double tolerance) =>
        Math.Abs(now - pitch) <= tolerance ? ZeroBeatCheck.Confirmed
        : Math.Abs(now - (2 * heard - pitch)) <= tolerance ? ZeroBeatCheck.WrongSide
        : ZeroBeatCheck.Unknown;
}
