namespace RttyStation.Core.Tx;

/// <summary>Gruppo di tag delle macro.</summary>
public enum MacroTagGroup
{
    /// <summary>Cita l'operatore locale.</summary>
    Mine,

    /// <summary>Riguarda il contatto che sta parlando in quel momento.</summary>
    His,

    /// <summary>
    /// Mine is 0, His is 1 and Special is 2, in declaration order.
    /// </summary>
    Special,
}
