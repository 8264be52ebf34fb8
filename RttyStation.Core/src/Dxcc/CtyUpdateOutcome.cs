namespace RttyStation.Core.Dxcc;

/// <summary>
/// Only Failed keeps the previous file; Skipped means no download was made.
/// </summary>
public enum CtyUpdateOutcome
{
    /// <summary>Aggiornamenti automatici disattivati.</summary>
    Skipped,
    /// <summary>Scaricato e già aggiornato.</summary>
    UpToDate,
    /// <summary>Scaricato e applicato.</summary>
    Updated,
    /// <summary>Il download è fallito: si resta sul file che c'era.</summary>
    Failed,
}
