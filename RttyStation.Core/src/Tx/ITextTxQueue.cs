namespace RttyStation.Core.Tx;

/// <summary>
/// Coda di testo dei modulatori da tastiera.
/// </summary>
public interface ITextTxQueue
{
    /// <summary>
    /// Text goes in one character at a time; a string is queued character by character.
    /// </summary>
    void Enqueue(char c);

    void ClearPending();

    /// <summary>Simboli/elementi ancora da trasmettere.</summary>
    int Pending { get; }

    void RequestEnd();

    /// <summary>Segnala ogni carattere effettivamente trasmesso.</summary>
    event Action<char>? CharacterSent;
    void Abort();
}
