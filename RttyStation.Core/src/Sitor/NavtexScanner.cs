/*
 * Turns a stream of decoded characters into NAVTEX messages. Each character is uppercased into a
 * 16-character tail buffer. "ZCZC" starts header collection, and up to four header characters then
 * open a message. "NNNN" or a fresh "ZCZC" closes it. Subscribers get a start event, an update on
 * every line feed, and an end event.
 */
using System.Text;

namespace RttyStation.Core.Sitor;

/// <summary>
/// Estrae i messaggi NAVTEX dal testo decodificato (SITOR-B in FEC).
/// Ogni messaggio è delimitato da ZCZC{B1}{B2}{NN} … NNNN; il testo fuori da
/// un messaggio viene scartato.
/// </summary>
public sealed class NavtexScanner
{
    private const int MaxLength = 8000;          // guardia: niente NNNN dopo 8000 caratteri → chiusura forzata
    private readonly StringBuilder _recent = new();
    private NavtexMessage? _current;
    private string? _pendingHeader;              // dopo ZCZC accumuliamo l'intestazione B1B2NN

    public NavtexMessage? Current => _current;

    public event Action<NavtexMessage>? MessageStarted;
    public event Action<NavtexMessage>? MessageUpdated;
    public event Action<NavtexMessage>? MessageEnded;

    public void Feed(string text)
    {
        foreach (char c in text) Feed(c);
    }

    public void Feed(char c)
    {
        Feed(c, DateTime.UtcNow);
    }

    public void Feed(char c, DateTime utc)
    {
        char u = char.ToUpperInvariant(c);
        _recent.Append(u);
        // Only the last 16 characters are kept, which is enough for the four-character marker
        // checks in EndsWith.
        if (_recent.Length > 16) _recent.Remove(0, _recent.Length - 16);

        // After ZCZC, leading spaces are skipped, and an underscore (the decoder's mark for an
        // unreadable symbol) counts as a header character. A line break, or a space after at least
        // one character, closes a short header early; otherwise the fourth character closes it.
        if (_pendingHeader != null)
        {
            if (_pendingHeader.Length == 0 && u == ' ') return;   // gli spazi tra ZCZC e cifre non contano
            if (_pendingHeader.Length == 0 && u == '_') { _pendingHeader += u; return; }
            if (u == '\n' || u == '\r' || (u == ' ' && _pendingHeader.Length > 0))
            {
                StartMessage(_pendingHeader, utc);
                _pendingHeader = null;
                return;
            }
            _pendingHeader += u;
            if (_pendingHeader.Length >= 4) { StartMessage(_pendingHeader, utc); _pendingHeader = null; }
            return;
        }

        if (EndsWith("ZCZC"))
        {
            // The Z, C and Z before this final C were already appended to the old message's body,
            // so a trim of 3 removes them. That message ends as incomplete.
            if (_current != null) EndMessage(complete: false, utc, 3);
            _pendingHeader = "";
            return;
        }
        if (_current == null) return;               // testo fuori da un messaggio NAVTEX: scartato

        if (EndsWith("NNNN"))
        {
            EndMessage(complete: true, utc, 3);
            return;
        }
        _current.Append(u);
        if (u == '\n') MessageUpdated?.Invoke(_current);
        // Overflow ends the message as incomplete with nothing trimmed.
        if (_current.Text.Length > MaxLength) EndMessage(complete: false, utc, 0);
    }

    private bool EndsWith(string s)
    {
        if (_recent.Length < s.Length) return false;
        for (int i = 0; i < s.Length; i++)
            if (_recent[^(s.Length - i)] != s[i]) return false;
        return true;
    }

    private void StartMessage(string header, DateTime utc)
    {
        // Example: header "B_A" becomes "B_A?". B1 is 'B', B2 is '?' because '_' is not a letter,
        // and the number "A?" becomes "??".
        header = header.Trim().PadRight(4, '?');
        char b1 = char.IsLetter(header[0]) ? header[0] : '?';       // ITU-R M.540: B1 è una lettera
        char b2 = char.IsLetter(header[1]) ? header[1] : '?';
        string nnn = new string(header.Substring(2, 2).Select(ch => char.IsDigit(ch) ? ch : '?').ToArray());
        _current = new NavtexMessage(b1, b2, nnn, utc);
        MessageStarted?.Invoke(_current);
    }

    private void EndMessage(bool complete, DateTime utc, int trimTail)
    {
        var m = _current;
        _current = null;
        if (m == null) return;
        if (trimTail > 0) m.TrimEnd(trimTail);
        if (complete) m.CompletedUtc = utc;
        MessageEnded?.Invoke(m);
    }
}
