namespace RttyStation.Core.Hell;

/// <summary>Names and figures of the Hell variants.</summary>
public static partial class HellModes
{
    /// <summary>The ADIF 3.1.4 SUBMODE values of MODE=HELL, upper case as the ADIF writer compares them.</summary>
    public static readonly string[] AdifSubmodes =
        ["FMHELL", "FSKHELL", "HELL80", "HELLX5", "HELLX9", "HFSK", "PSKHELL", "SLOWHELL"];
}
