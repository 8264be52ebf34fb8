namespace RttyStation.Core.Tx;

/// <summary>
/// Modulatore che genera segnale audio partendo da testo.
/// </summary>
public interface IAudioTextSource : ITextTxQueue
{
    double Amplitude { get; set; }

    /// <summary>Il testo è finito e tutti i campioni prodotti sono stati estratti.</summary>
    bool Finished { get; }

    void Start();
    /// <summary>
    /// The parameters follow the buffer, offset, count order of Stream.Read.
    /// </summary>
    int Read(float[] buffer, int offset, int count);
}
