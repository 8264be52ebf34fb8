namespace RttyStation.Core.Hell;

/// <summary>Names and figures of the Hell variants.</summary>
public static partial class HellModes
{
    /// <summary>The ADIF 3.1.4 SUBMODE values of MODE=HELL, upper case as the ADIF writer compares them.</summary>
    public static readonly string[] AdifSubmodes =
        ["FMHELL", "FSKHELL", "HELL80", "HELLX5", "HELLX9", "HFSK", "PSKHELL", "SLOWHELL"];

    /// <summary>The program's name of a variant, as ADIF writes it: MODE=HELL for Feld Hell, the
    /// SUBMODE for the others.</summary>
    public static string Name(HellMode mode) => mode switch
    {
        HellMode.Slow => "SLOWHELL",
        HellMode.X5 => "HELLX5",
        HellMode.X9 => "HELLX9",
        _ => "HELL",
    };

    /// <summary>Dot rate in baud: a column of 7 dots, each two half-pixels high, at 17.5 columns a
    /// second for Feld Hell; a quarter of that for Slow Hell, five and nine times it for X5 and X9.</summary>
    public static double Baud(HellMode mode) => 122.5 * mode switch
    {
        HellMode.Slow => 0.25,
        HellMode.X5 => 5,
        HellMode.X9 => 9,
        _ => 1,
    };
}
