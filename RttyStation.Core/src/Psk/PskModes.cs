namespace RttyStation.Core.Psk;

/// <summary>Names and symbol rates of the <see cref="PskMode"/> speeds.</summary>
public static class PskModes
{
    /// <summary>The program's name of a speed, as the log and the ADIF writer use it ("PSK31").</summary>
    public static string Name(PskMode mode) => mode switch
    {
        PskMode.Psk63 => "PSK63",
        PskMode.Psk125 => "PSK125",
        PskMode.Psk250 => "PSK250",
        _ => "PSK31",
    };

    /// <summary>Symbol rate in baud: 31.25 doubled for each step.</summary>
    internal static double Baud(PskMode mode) => 31.25 * (1 << (int)mode);
}
