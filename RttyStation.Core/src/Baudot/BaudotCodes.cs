namespace RttyStation.Core.Baudot;

/// <summary>
/// Codici Baudot a 5 bit, indicizzati dal valore trasmesso.
/// </summary>
public static class BaudotCodes
{
    /// <summary>
    /// Each value is a 5-bit code that indexes the 32-entry Letters and Figures tables. A '\0'
    /// entry there means the code prints nothing in that shift.
    /// </summary>
    public const int Null = 0b00000;
    /// <summary>
    /// LF and CR hold the same character in both tables, so the decoder prints them in either
    /// shift.
    /// </summary>
    public const int LineFeed = 0b00010;
    public const int Space = 0b00100;
    /// <summary>
    /// These four, with FIGS and LTRS, are the shift-independent codes. The encoder leaves them out
    /// of its lookups and handles space, CR and LF itself.
    /// </summary>
    public const int CarriageReturn = 0b01000;
    /// <summary>Commuta su FIGS: i caratteri seguenti sono <i>figure</i>.</summary>
    public const int Figs = 0b11011;
    /// <summary>Ritorno a LTRS: i caratteri seguenti sono <i>lettere</i>.</summary>
    public const int Ltrs = 0b11111;

    /// <summary>Lettere (US-TTY e ITA2 le condividono).</summary>
    public static readonly char[] Letters =
    [
        '\0', 'E', '\n', 'A', ' ', 'S', 'I', 'U',
        '\r', 'D', 'R', 'J', 'N', 'F', 'C', 'K',
        'T', 'Z', 'L', 'W', 'H', 'Y', 'P', 'Q',
        'O', 'B', 'G', '\0', 'M', 'X', 'V', '\0'
    ];

    /// <summary>Figure US-TTY.</summary>
    public static readonly char[] FiguresUsTty =
    [
        '\0', '3', '\n', '-', ' ', '\a',   // \a = BEL 0x07 (segnale di attenzione) in US-TTY
        '8', '7', '\r', '$', '4', '\'',
        ',', '!', ':', '(', '5', '"', ')',
        '2', '#', '6', '0', '1', '9', '?', '&',
        '\0', '.', '/', ';', '\0'
    ];

    /// <summary>
    /// Figure ITA2 (CCITT/ITU). Rispetto a US-TTY cambiano le posizioni di
    /// <c>BEL</c> e dell'apostrofo, e compaiono <c>WRU</c> al posto di <c>$</c>,
    /// <c>+</c> al posto di <c>"</c> e <c>=</c> al posto di <c>;</c>.
    /// </summary>
    public static readonly char[] FiguresIta2 =
    [
        '\0', '3', '\n', '-', ' ', '\'',
        '8', '7', '\r', '\x05', '4', '\x07',   // \x05 = WRU (0x05); \x07 = BEL (0x07, come US-TTY)
        ',', '!', ':', '(', '5', '+', ')',
        '2', '#', '6', '0', '1', '9', '?', '&',
        '\0', '.', '/', '=', '\0'
    ];

    /// <summary>Tabella delle figure della tavola richiesta.</summary>
    public static char[] Figures(BaudotTable table) =>
        table == BaudotTable.Ita2 ? FiguresIta2 : FiguresUsTty;

    /// <summary>I codici indipendenti dallo shift: valgono in qualsiasi stato.</summary>
    public static bool IsShiftIndependent(int code) => code is
        Null or LineFeed or Space or CarriageReturn or Figs or Ltrs;
}
