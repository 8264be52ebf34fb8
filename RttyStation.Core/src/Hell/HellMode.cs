namespace RttyStation.Core.Hell;

/// <summary>
/// Sottomodi Feld Hell.
/// </summary>
public enum HellMode
{
    /// <summary>Feld Hell storico.</summary>
    Feld,

    /// <summary>
    /// Feld is zero and the default; numbers follow declaration order.
    /// </summary>
    Slow,

    X5,

    X9,
}
