/*
 * Immutable value pairing a worked callsign with its band and grid.
 */
namespace RttyStation.App
{
    public readonly record struct WorkedQso(string Call, string Band, string Grid);
}
