/*
 * Which Hamlib reading feeds the S-meter, or none.
 */
namespace RttyStation.Core.Rig;

public enum HamlibSMeterSource
{
    None,
    Strength,
    Raw,
}
