using RttyStation.Core.Config;

namespace RttyStation.Core.Baudot;

/// <summary>
/// Codificatore Baudot per la trasmissione.
/// </summary>
/// <remarks>
/// Emette i codici di cambio di stato <i>solo</i> quando lo stato di shift
/// cambia davvero, e lo ricorda tra una chiamata e la successiva.
/// </remarks>
public sealed class BaudotEncoder
{
    private readonly Dictionary<char, int> _letters = new();
    private readonly Dictionary<char, int> _figures = new();
    /// <summary>
    /// Starts true, so the first printed character always carries LTRS or FIGS.
    /// </summary>
    private bool _shiftUnknown = true;
    private bool _lastWasSpace;
    private bool _figs;

    public BaudotEncoder(BaudotTable table = BaudotTable.UsTty)
    {
        // Built once per table from the 32 codes, leaving out the shift-independent ones.
        for (int code = 0; code < 32; code++)
        {
            if (BaudotCodes.IsShiftIndependent(code)) continue;

            char l = BaudotCodes.Letters[code];
            char f = BaudotCodes.Figures(table)[code];
            // Prima occorrenza vince; le posizioni NUL della tavola non
            // corrispondono ad alcun carattere.
            if (l != '\0') _letters.TryAdd(l, code);
            if (f != '\0') _figures.TryAdd(f, code);
        }
    }

    /// <summary>Azzera lo stato: il prossimo carattere sarà preceduto dal suo codice di shift.</summary>
    public void Reset()
    {
        _figs = false;
        _shiftUnknown = true;
        _lastWasSpace = false;
    }

    /// <summary>Considera lo stato attuale LTRS, senza emettere codici.</summary>
    public void ForceLetters()
    {
        // For when the receiver is already known to be in letters, so the first letter goes out
        // without LTRS.
        _figs = false;
        _shiftUnknown = false;
        _lastWasSpace = false;
    }

    /// <summary>Codici Baudot per <paramref name="text"/>, a partire dallo stato corrente.</summary>
    public List<int> Encode(string text)
    {
        // Twice the length is enough, because each character adds at most two codes: a shift plus
        // the code, or CR plus LF.
        var output = new List<int>(text.Length * 2);
        foreach (char raw in text) EncodeChar(raw, output);
        return output;
    }

    /// <summary>Codifica <i>senza</i> ripartire da LTRS: continua da dove eravamo.</summary>
    public void EncodeChar(char raw, List<int> output)
    {
        // Lowercase is sent as uppercase, matching the capital letters in the table.
        char c = char.ToUpperInvariant(raw);

        switch (c)
        {
            case '\n':
                // CR + LF per riportare in colonna la stampante.
                output.Add(BaudotCodes.CarriageReturn);
                output.Add(BaudotCodes.LineFeed);
                // This clears the space flag, so a figure right after a newline gets no repeated
                // FIGS.
                _lastWasSpace = false;
                return;
            case '\r':
                return;   // CR + LF li emette già '\n'
            case ' ':
                // Space and line ends never change the shift state.
                output.Add(BaudotCodes.Space);
                _lastWasSpace = true;
                return;
        }

        // Letters are looked up first, so a character present in both tables is sent as a letter.
        if (_letters.TryGetValue(c, out int lcode))
        {
            if (_figs || _shiftUnknown)
            {
                output.Add(BaudotCodes.Ltrs);
                _figs = false;
                _shiftUnknown = false;
            }
            output.Add(lcode);
        }
        else if (_figures.TryGetValue(c, out int fcode))
        {
            // Dopo uno spazio si ripete FIGS: un ricevitore che torna a LTRS
            // sullo spazio stamperebbe altrimenti lettere al posto delle figure.
            if (!_figs || _shiftUnknown || _lastWasSpace)
            {
                // Starting from Reset, "A1 2" gives LTRS, A, FIGS, 1, SPACE, FIGS, 2.
                output.Add(BaudotCodes.Figs);
                _figs = true;
                _shiftUnknown = false;
            }
            output.Add(fcode);
        }
        else
        {
            // A character in neither table is dropped and leaves the state, including the space
            // flag, unchanged.
            return;
        }
        _lastWasSpace = false;
    }
}
