namespace RttyStation.Core.Config;

/// <summary>
/// Controlli delle informazioni obbligatorie della stazione.
/// Una configurazione incompleta fa sembrare il programma "rotto" senza spiegazioni.
/// </summary>
public static class StationInfo
{
    /// <summary>Nominativo plausibile: lettere+cifre, almeno 3 caratteri, opz. /portatile.</summary>
    public static bool IsValidCallsign(string? call)
    {
        if (string.IsNullOrWhiteSpace(call)) return false;
        string c = call.Trim().ToUpperInvariant();
        if (c.Length < 3) return false;
        // Una barra in apertura o in chiusura non identifica nessuno.
        if (c[0] == '/' || c[^1] == '/' || c.Contains("//")) return false;

        // After trimming and uppercasing, IK2ABC and IK2ABC/P pass, ABC fails for lack of a digit,
        // and IK2/ fails on the trailing slash.
        bool hasLetter = false, hasDigit = false;
        foreach (char ch in c)
        {
            // Only A-Z, 0-9 and '/' are allowed; any other character rejects the call.
            if (ch is >= 'A' and <= 'Z') hasLetter = true;
            else if (ch is >= '0' and <= '9') hasDigit = true;
            else if (ch != '/') return false;
        }
        // Servono almeno una lettera e una cifra.
        return hasLetter && hasDigit;
    }

    /// <summary>Locator a 4, 6 o 8 caratteri (es. JN58TD, JN58TD12).</summary>
    public static bool IsValidLocator(string? loc)
    {
        if (string.IsNullOrWhiteSpace(loc)) return false;
        string s = loc.Trim().ToUpperInvariant();
        if (s.Length is not (4 or 6 or 8)) return false;
        // Field letters A-R, square digits, subsquare letters A-X, then extended digits. JN58 and
        // JN58TD12 pass, while JN58TD1 fails on length.
        if (s[0] is < 'A' or > 'R' || s[1] is < 'A' or > 'R') return false;
        if (!char.IsAsciiDigit(s[2]) || !char.IsAsciiDigit(s[3])) return false;
        if (s.Length >= 6 && (s[4] is < 'A' or > 'X' || s[5] is < 'A' or > 'X')) return false;
        return s.Length < 8 || (char.IsAsciiDigit(s[6]) && char.IsAsciiDigit(s[7]));
    }

    /// <summary>Vero se nominativo e locator sono entrambi validi.</summary>
    public static bool IsComplete(AppConfig config) =>
        IsValidCallsign(config.MyCall) && IsValidLocator(config.MyLocator);

    /// <summary>
    /// Se il nominativo/locator non sono validi, prova a leggerli da
    /// <c>paths.ini</c> (scritto dall'installer). Restituisce <c>true</c> se li ha applicati.
    /// </summary>
    public static bool ApplyFromInstaller(AppConfig config)
    {
        // A complete config is never overwritten by installer values.
        if (IsComplete(config)) return false;

        // RawValue e non Configured: Configured accetta solo percorsi assoluti.
        string? call = DataPaths.RawValue("MyCall");
        string? loc = DataPaths.RawValue("MyLocator");

        bool changed = false;
        // Each field is handled on its own, so a valid call already set is kept even when the
        // locator is replaced.
        if (!IsValidCallsign(config.MyCall) && IsValidCallsign(call))
        {
            // Stored trimmed and uppercased, the form the validators check.
            config.MyCall = call!.Trim().ToUpperInvariant();
            changed = true;
        }
        if (!IsValidLocator(config.MyLocator) && IsValidLocator(loc))
        {
            config.MyLocator = loc!.Trim().ToUpperInvariant();
            changed = true;
        }
        // True even when only one field was fixed, so IsComplete can still be false afterwards.
        return changed;
    }
}
