using RttyStation.Core.Config;

namespace RttyStation.Core.Baudot;

/// <summary>
/// Decodificatore Baudot per la ricezione.
/// </summary>
/// <remarks>
/// Lo stato di shift persiste da un codice all'altro; con
/// <c>UnshiftOnSpace</c> uno spazio riporta a LTRS.
/// </remarks>
public sealed class BaudotDecoder
{
    private readonly RttySettings _settings;
    private bool _figs;

    public BaudotDecoder(RttySettings settings)
    {
        _settings = settings;
    }

    public bool InFigures => _figs;

    public void Reset()
    {
        // Back to letters, the state assumed at start.
        _figs = false;
    }

    /// <summary>Decodifica un codice a 5 bit; <c>null</c> se non produce carattere.</summary>
    public char? Decode(int code)
    {
        // Only the low 5 bits count, so 0x3B is read as 0x1B, which is FIGS.
        code &= 0x1F;
        switch (code)
        {
            case BaudotCodes.Ltrs:
                _figs = false;
                return null;
            case BaudotCodes.Figs:
                _figs = true;
                return null;
            case BaudotCodes.Null:
                return null;
            case BaudotCodes.Space:
                // With UnshiftOnSpace, the space both prints and returns the decoder to letters.
                if (_settings.UnshiftOnSpace) _figs = false;
                return ' ';
        }

        // Any table other than Ita2 uses the US-TTY figures. A '\0' position yields no character.
        char c = _figs ? BaudotCodes.Figures(_settings.Table)[code] : BaudotCodes.Letters[code];
        return c == '\0' ? null : c;
    }
}
