namespace RttyStation.Core.Tx;

/// <summary>
/// Linea hardware di manipolazione: un pin seriale o un comando del rig.
/// </summary>
public interface IKeyLine
{
    /// <summary>
    /// Takes only the target state; when and how long to hold it is up to the caller.
    /// </summary>
    void SetMark(bool mark);
}
