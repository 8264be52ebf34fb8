namespace RttyStation.Core.Time;

/// <summary>
/// None is zero, so an unset source falls back to the system clock.
/// </summary>
public enum TimeSource
{
    /// <summary>Nessuna correzione disponibile: si usa l'orologio di sistema.</summary>
    None,

    /// <summary>Misurato su un server NTP.</summary>
    Ntp,

    /// <summary>Stimato dagli istanti in cui abbiamo decodificato segnali noti.</summary>
    DecodedSignals,

    /// <summary>Impostato a mano dall'utente.</summary>
    Manual,
}
