/*
 * Checks that a four-character locator maps to its square's centre and that distances use those
 * centres; RR73 must give no distance.
 */
using RttyStation.Core.Ftx;

namespace RttyStation.Core.Tests;

public sealed class MaidenheadTests
{
    [Fact]
    public void DistanceBetweenLocatorsUsesSquareCentres()
    {
        Assert.Equal((51.5, 5.0), Maidenhead.ToLatLon("JO21"));
        Assert.InRange(Maidenhead.DistanceKm("JN45", "JO21")!.Value, 700, 760);
        Assert.Null(Maidenhead.DistanceKm("RR73", "JO21"));
    }
}
