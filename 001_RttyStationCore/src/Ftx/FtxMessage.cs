namespace RttyStation.Core.Ftx;

/// <summary>
/// The values 0 to 9 are explicit, so Unknown takes 10.
/// </summary>
public enum FtxMessageType
{
    FreeText = 0,
    Dxpedition = 1,
    EuVhf = 2,
    ArrlFd = 3,
    Telemetry = 4,
    Contesting = 5,
    Standard = 6,
    ArrlRtty = 7,
    NonstdCall = 8,
    Wwrof = 9,
    Unknown,
}

public enum FtxMessageKind
{
    Other,

    /// <summary>Chiamata generale.</summary>
    Cq,

    /// <summary>Indirizzato a me: risposta, rapporto o saluto.</summary>
    ToMe,

    /// <summary>Detto da me.</summary>
    FromMe,
}

/// <summary>
/// Ok is zero; every other member is an error.
/// </summary>
public enum FtxMessageRc
{
    Ok, ErrorCallsign1, ErrorCallsign2, ErrorSuffix, ErrorGrid, ErrorType,
}

public enum FtxCharTable
{
    Full,
    AlphanumSpaceSlash,
    AlphanumSpace,
    LettersSpace,
    Alphanum,
    Numeric,
}
