namespace RttyStation.Core.Time;

/// <summary>
/// Trasforma una correzione di orologio nell'effettiva regolazione della macchina.
/// </summary>
public interface ISystemClockSetter
{
    /// <summary>
    /// Il messaggio di stato da mostrare all'operatore.
    /// </summary>
    string? Adjust(double offsetSeconds);
}

/// <summary>
/// None is zero, so a default value reports a successful round.
/// </summary>
public enum NtpErrorKind
{
    /// <summary>Nessun errore: la tornata è andata a buon fine.</summary>
    None,

    /// <summary>Il nome non si risolve: DNS assente o sbagliato.</summary>
    Dns,

    /// <summary>Il server non ha risposto nel tempo concesso.</summary>
    Timeout,

    /// <summary>Il pacchetto è tornato ICMP "port unreachable": qualcosa c'è alla rotta ma non ascolta su 123.</summary>
    Refused,

    /// <summary>Errore di rete non classificato.</summary>
    Network,

    Denied,

    Kiss,

    Unsynchronized,

    Mismatch,

    Invalid,

    /// <summary>Altro, con messaggio dettagliato.</summary>
    Other,
}
