namespace RttyStation.Core.Engine;

/// <summary>Una riga per la cascata dello spettro: valori dei bin in dB e flag <c>Tx</c>.</summary>
public readonly record struct SpectrumRow(float[] Db, bool Tx);
