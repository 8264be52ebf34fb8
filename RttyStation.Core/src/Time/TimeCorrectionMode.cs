/*
 * Chooses whether time corrections stay internal or set the system clock.
 */
namespace RttyStation.Core.Time;

public enum TimeCorrectionMode
{
    Internal,
    SystemClock,
}
