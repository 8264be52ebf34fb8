namespace RttyStation.Core.Dxcc;

/// <summary>Un'entita' DXCC (paese/regione) come indicata dal file cty.dat.</summary>
/// <param name="Name">Nome dell'entita' (es. "Italy")</param>
/// <param name="CqZone">Zona CQ</param>
/// <param name="ItuZone">Zona ITU</param>
/// <param name="Continent">Continente (EU, NA, SA, AF, AS, OC, AN)</param>
/// <param name="Latitude">Latitudine in gradi (positiva a nord)</param>
/// <param name="Longitude">Longitudine in gradi (positiva a est)</param>
/// <param name="UtcOffset">Fuso orario, ore di differenza rispetto a UTC</param>
/// <param name="PrimaryPrefix">Prefisso principale (senza caratteri di override)</param>
public sealed record DxccEntity(
    string Name,
    int CqZone,
    int ItuZone,
    string Continent,
    double Latitude,
    double Longitude,
    double UtcOffset,
    string PrimaryPrefix);
