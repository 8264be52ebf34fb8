namespace RttyStation.Core.Cw;

/// <summary>Controllo automatico dello zero beat dopo una sintonia verso uno spot.</summary>
public enum ZeroBeatCheck
{
    /// <summary>Picco coerente: parte.</summary>
    Confirmed,
    /// <summary>Lato sbagliato.</summary>
    WrongSide,
    /// <summary>Nessuna traccia coerente: non parte.</summary>
    Unknown,
}
