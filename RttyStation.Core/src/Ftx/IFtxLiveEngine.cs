namespace RttyStation.Core.Ftx;

/// <summary>Il contratto del decodificatore FTx in tempo reale.</summary>
public interface IFtxLiveEngine
{
    event Action<FtxSlotResult> SlotDecoded;

    FtxProtocol Protocol { get; }

    FtxCallsignHashTable Callsigns { get; }

    bool Decoding { get; }

    /// <summary>
    /// The input is a span, so an implementation must copy any samples it keeps.
    /// </summary>
    void ProcessAudio(ReadOnlySpan<float> input);

    void UseFileClock();

    void UseRealClock();
}
