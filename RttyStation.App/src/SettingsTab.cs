/*
 * Names the five settings tabs, with fixed numbers 0 to 4.
 */
namespace RttyStation.App;

public enum SettingsTab
{
    Receive = 0,
    Transmit = 1,
    Station = 2,
    Log = 3,
    Radio = 4,
}
