using System.Text;
using System.Text.RegularExpressions;

namespace RttyStation.Core.Weather;

/// <summary>
/// Finds SYNOP reports in a stream of received baudot characters.
///
/// A report starts at an AAXX (land) or BBXX (ship) header and ends at a
/// semicolon or equals sign; its groups are then handed to the parser.
/// </summary>
public sealed class SynopScanner
{
    public event Action<SynopReport>? ReportDecoded;

    private readonly StringBuilder _token = new();
    private readonly List<string> _groups = [];
    private Mode _mode;
    private bool _nextIsShip;
    private int _day, _hour, _wind;

    private static readonly Regex Header = new(@"^[A-Z]{4}\d{2}$", RegexOptions.Compiled);
    private static readonly Regex Time   = new(@"^\d{4}[0-9/]$", RegexOptions.Compiled);
    private static readonly Regex Digits = new(@"^[0-9/]+$", RegexOptions.Compiled);

    // Upper bound on the groups collected for one report; beyond it the
    // scanner has lost its place and starts over.
    private const int MaxGroups = 80;

    public void Reset()
    {
        _token.Clear();
        _groups.Clear();
        _mode = Mode.Idle;
    }

    public void Feed(string text) { foreach (var c in text) Feed(c); }

    public void Feed(char c)
    {
        // A semicolon or equals sign ends a report; whitespace, NUL and BEL
        // end a group.
        if (c is ';' or '=')
        {
            EndToken();
            EndReport();
            return;
        }
        if (char.IsWhiteSpace(c) || c is '\0' or '\u0007')
        {
            EndToken();
            return;
        }
        _token.Append(char.ToUpperInvariant(c));
        // The buffer is cleared once it passes 40 characters, and the characters after that start
        // a fresh token.
        if (_token.Length > 40) _token.Clear();    // not part of any report
    }

    private void EndToken()
    {
        if (_token.Length == 0) return;
        var t = _token.ToString();
        _token.Clear();
        Token(t);
    }

    private void Token(string t)
    {
        // Bulletin start and end markers close any open report.
        if (t is "NNNN" or "ZCZC")
        {
            _groups.Clear();
            _mode = Mode.Idle;
            return;
        }

        // A new header starts a new report whether or not the last one ended.
        if (t is "AAXX")        { _groups.Clear(); _nextIsShip = false; _mode = Mode.ExpectTime; return; }
        if (t is "BBXX")        { _groups.Clear(); _nextIsShip = true;  _mode = Mode.Ship; return; }

        switch (_mode)
        {
            case Mode.Idle:
                return;

            case Mode.ExpectTime:
                var tt = FixShift(t);
                if (Time.IsMatch(tt))
                {
                    // The Time pattern guarantees four leading digits, so these parses cannot
                    // throw.
                    _day  = int.Parse(tt[..2]);
                    _hour = int.Parse(tt[2..4]);
                    _wind = tt[4] == '/' ? 1 : tt[4] - '0';
                    _mode = Mode.Land;
                }
                else _mode = Mode.Idle;
                return;

            case Mode.Land:
                // Letters printed in place of figures are mapped back before
                // the group is kept.
                if (Header.IsMatch(t)) { _groups.Clear(); _mode = Mode.Idle; return; }
                t = FixShift(t);
                // The first land group must be all figures or slashes once repaired, or the report
                // is dropped.
                if (_groups.Count == 0 && !Digits.IsMatch(t)) { _mode = Mode.Idle; return; }
                Add(t);
                return;

            case Mode.Ship:
                // The first group after BBXX is the ship's call sign and is
                // kept as printed; the groups after it get the same repair as
                // a land report.
                if (Header.IsMatch(t) && _groups.Count == 0) { _mode = Mode.Idle; return; }
                // After a ship report ends the list is empty again, so the next group is taken as
                // a call sign.
                Add(_groups.Count == 0 ? t : FixShift(t));
                return;
        }
    }

    private void Add(string t)
    {
        _groups.Add(t);
        if (_groups.Count <= MaxGroups) return;
        // Far more tokens than any report holds have gone by without an end,
        // so whatever follows would be garbage. Drop it rather than wait for
        // the end of the report.
        _groups.Clear();
        _mode = Mode.Idle;
    }

    /// <summary>
    /// Mode is left as it is, so groups after the end sign are gathered as the next report under
    /// the same header and, for land, the same day, hour and wind.
    /// </summary>
    private void EndReport()
    {
        if (_groups.Count == 0) return;
        // The parser gets a copy, because this list is cleared and refilled by later input.
        var groups = _groups.ToList();
        _groups.Clear();

        if (_mode is not (Mode.Land or Mode.Ship)) return;

        SynopReport? r = null;
        // A parser exception drops the report the same way a null result does.
        try { r = Synop.Parse(groups, _mode == Mode.Ship, _day, _hour, _wind); }
        catch { }
        if (r == null) return;

        // Handlers run inside Feed, and an exception they throw is not caught here.
        ReportDecoded?.Invoke(r);
    }

    // A five character group that mixes figures with the letters QWERTYUIOPX,
    // which share their keys with the figures under the figures shift, is
    // mapped back to figures. Any other group is returned unchanged.
    public static string FixShift(string t)
    {
        if (t.Length != 5) return t;
        bool all = true, key = false;
        foreach (var c in t)
        {
            int p = "QWERTYUIOPX".IndexOf(c);
            if (p < 0 && c is not ((>= '0' and <= '9') or '/')) { all = false; break; }
            if (p >= 0) key = true;
        }
        if (!all || !key) return t;
        // Each key letter becomes the figure at its position, so "1W0P/" becomes "1200/" and
        // "QWERT" becomes "12345". A group of figures alone is left as it is.
        var sb = new StringBuilder(5);
        foreach (var c in t)
        {
            int p = "QWERTYUIOPX".IndexOf(c);
            sb.Append(p < 0 ? c : "1234567890/"[p]);
        }
        return sb.ToString();
    }

    private enum Mode { Idle, ExpectTime, Land, Ship }
}
