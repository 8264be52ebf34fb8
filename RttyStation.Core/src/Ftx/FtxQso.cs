using System.Globalization;
using System.Text.RegularExpressions;
using RttyStation.Core.Config;

namespace RttyStation.Core.Ftx;

/// <summary>
/// The FT8/FT4 QSO state machine. It builds the six standard messages for the DX station being
/// worked and advances the exchange on decoded messages addressed to us.
///
///   • Only messages from the DX station we're working move the exchange while a QSO is open.
///   • A grid answers "who are you" and never advances a report exchange.
///   • Logging fires once per QSO.
/// </summary>
public sealed class FtxQso
{
    // A received report is a signed dB value, zero-padded to two digits ("+05", "-12").
    private static readonly Regex ReportRx = new(@"^[+-]\d{2}$", RegexOptions.Compiled);
    /// <summary>
    /// An R-report such as "R-12" is stored without its R, so ReportReceived always looks like
    /// "-12".
    /// </summary>
    private static readonly Regex RReportRx = new(@"^R[+-]\d{2}$", RegexOptions.Compiled);

    // The callsign a decoder reports when it could not resolve one.
    private const string GarbledCall = "...";

    /// <summary>The DX station we're working, or null when not in a QSO.</summary>
    public string? DxCall { get; private set; }

    /// <summary>The DX station's grid if we've heard it; basis of the contact record.</summary>
    public string? DxGrid { get; private set; }

    /// <summary>
    /// The report we give the DX station — signed dB, zero-padded. Changing it regenerates messages 2/3.
    /// </summary>
    public int ReportSent { get; private set; } = -10;

    /// <summary>The report we've received from the DX station; null until one arrives.</summary>
    public string? ReportReceived { get; private set; }

    public string MyCall { get; private set; } = "";

    /// <summary>Our 4-character grid — message 1 is "DX ME GRID4".</summary>
    public string MyGrid4 { get; private set; } = "";

    /// <summary>
    /// The messages we can send, indexed 0..5 for Tx1..Tx6.
    ///   Tx1  DXCALL MYCALL GRID4
    ///   Tx2  DXCALL MYCALL ###
    ///   Tx3  DXCALL MYCALL R###
    ///   Tx4  DXCALL MYCALL RR73
    ///   Tx5  DXCALL MYCALL 73
    ///   Tx6  CQ MYCALL GRID4
    /// </summary>
    public string[] Messages { get; } = new string[6];

    /// <summary>The message the auto-sequencer would send next, 1..6 for Tx1..Tx6.</summary>
    public int Next { get; set; } = 6;

    /// <summary>The record's time-on, captured at the first exchange step.</summary>
    public DateTime? TimeOnUtc { get; private set; }

    /// <summary>Whether this QSO has already been logged — logging fires once.</summary>
    public bool Logged { get; private set; }

    /// <summary>Which operating pattern this QSO is running.</summary>
    public FtxQsoRole Role { get; private set; } = FtxQsoRole.None;

    /// <summary>
    /// Hound mode: only Tx1 (call with grid) and Tx3 (R-report) are sent; the other messages stay empty.
    /// </summary>
    public bool Hound { get; set; }

    /// <summary>The last message we transmitted, 1..6.</summary>
    public int LastSent { get; private set; }

    /// <summary>
    /// SetStation runs first because Generate reads MyCall and MyGrid4; the null DX leaves only the
    /// CQ message filled.
    /// </summary>
    public FtxQso(string myCall, string myLocator)
    {
        SetStation(myCall, myLocator);
        Generate(null, ReportSent);
    }

    public void SetStation(string myCall, string myLocator)
    {
        MyCall = (myCall ?? "").Trim().ToUpperInvariant();
        var grid = (myLocator ?? "").Trim().ToUpperInvariant();
        // A 6-character locator keeps its square ("JO21AB" gives "JO21"). An unusable one gives
        // "", and Tx1/Tx6 are then sent without a grid.
        MyGrid4 = grid.Length >= 4 && Maidenhead.IsGrid4(grid[..4]) ? grid[..4] : "";
    }

    /// <summary>
    /// The ADIF COMMENT for an FT8/FT4 contact — "FT8  Sent: -10  Rcvd: +05". A missing side drops
    /// its clause rather than logging a value the other side never saw.
    /// </summary>
    public static string ReportComment(string mode, string? sent, string? received)
    {
        // Example: ("FT8", "-10", null) gives "FT8  Sent: -10".
        var c = mode;
        if (!string.IsNullOrWhiteSpace(sent)) c += "  Sent: " + sent.Trim();
        if (!string.IsNullOrWhiteSpace(received)) c += "  Rcvd: " + received.Trim();
        return c;
    }

    /// <summary>FT8 reports are signed dB within ±30, zero-padded — "+05", "-12".</summary>
    public static string FormatReport(int db) =>
        Math.Clamp(db, -30, 30).ToString("+00;-00", CultureInfo.InvariantCulture);

    /// <summary>
    /// (Re)build the six outgoing messages for this DX station and report. Pass a null DX to leave
    /// the directed messages empty while no QSO partner is selected.
    /// </summary>
    public void Generate(string? dxCall, int reportSent)
    {
        DxCall = string.IsNullOrWhiteSpace(dxCall) ? null : dxCall.Trim().ToUpperInvariant();
        // Clamped here as well, so ReportSent always equals the value FormatReport prints; 45
        // becomes 30, shown as "+30".
        ReportSent = Math.Clamp(reportSent, -30, 30);

        var dx = DxCall ?? "";
        // With no grid, Tx1 is "DX ME" and Tx6 is "CQ ME", with no trailing space.
        var g = MyGrid4.Length > 0 ? " " + MyGrid4 : "";
        var rpt = FormatReport(ReportSent);

        Messages[0] = DxCall == null ? "" : dx + " " + MyCall + g;
        Messages[1] = DxCall == null ? "" : $"{dx} {MyCall} {rpt}";
        Messages[2] = DxCall == null ? "" : $"{dx} {MyCall} R{rpt}";
        Messages[3] = DxCall == null ? "" : dx + " " + MyCall + " RR73";
        Messages[4] = DxCall == null ? "" : dx + " " + MyCall + " 73";
        Messages[5] = "CQ " + MyCall + g;

        // Hound mode sends only Tx1 and Tx3; the empty ones simply don't transmit.
        if (Hound)
        {
            // Tx1 and Tx3 are kept. Tx6 is cleared too, which is why Reset points Next at 1 in
            // hound mode.
            Messages[1] = Messages[3] = Messages[4] = Messages[5] = "";
        }
    }

    public void SetDxGrid(string? grid)
    {
        DxGrid = string.IsNullOrWhiteSpace(grid) ? null : grid.Trim().ToUpperInvariant();
    }

    public void Reset()
    {
        // Hound and ReportSent survive a reset; everything tied to the previous partner is
        // cleared.
        DxGrid = null;
        ReportReceived = null;
        TimeOnUtc = null;
        Logged = false;
        LastSent = 0;
        Role = FtxQsoRole.None;
        Generate(null, ReportSent);
        Next = Hound ? 1 : 6;
    }

    /// <summary>
    /// What a decoded message tells the exchange — the extra field of a directed message. Grids and
    /// reports are NOT interchangeable: a grid answers a different question than a dB report.
    /// </summary>
    private enum Extra { None, Grid, Report, RReport, Rogers, SeventyThree, Other }

    /// <summary>
    /// Order matters. "RR73" has the shape of a grid, and only IsGrid4's explicit exclusion lets it
    /// reach Rogers. A report is never a grid, because a grid starts with a letter.
    /// </summary>
    private static Extra Classify(string? extra, out string? value)
    {
        value = null;
        var e = (extra ?? "").Trim();
        if (e.Length == 0) return Extra.None;
        if (Maidenhead.IsGrid4(e)) { value = e; return Extra.Grid; }
        if (ReportRx.IsMatch(e)) { value = e; return Extra.Report; }
        if (RReportRx.IsMatch(e)) { value = e[1..]; return Extra.RReport; }
        if (e == "RRR" || e == "RR73") return Extra.Rogers;
        if (e == "73") return Extra.SeventyThree;
        return Extra.Other;
    }

    /// <summary>
    /// Operator-driven selection of a decoded station. Opens an exchange with `info`'s station and,
    /// when the message is addressed to us, advances immediately on what it sent. Selecting a
    /// different station clears the previous exchange, including the log flag.
    /// </summary>
    public void SelectStation(FtxMessageInfo info, int snr, DateTime utcNow)
    {
        // Never plan an exchange with an unreadable callsign.
        var from = info.From;
        if (string.IsNullOrEmpty(from) || from == GarbledCall) return;

        // Reselecting the same station keeps its time-on, received report and log flag. Only a
        // change of partner clears them.
        if (DxCall is null || !FtxMessageInfo.SameCall(DxCall, from))
        {
            DxGrid = null;
            ReportReceived = null;
            TimeOnUtc = null;
            Logged = false;
            LastSent = 0;
        }

        // The report we send is the SNR of the selected decode, clamped to ±30.
        Generate(from, snr);
        var kind = Classify(info.Extra, out var value);
        var toMe = info.Kind == FtxMessageKind.ToMe;

        // A CQ carries the caller's grid, so it is recorded even though the CQ is not addressed to
        // us.
        if (info.Kind == FtxMessageKind.Cq && Maidenhead.IsGrid4(info.Extra))
            DxGrid = info.Extra;

        if (Hound)
        {
            Role = FtxQsoRole.SearchAndPounce;
            // Hound mode: a report addressed to us moves straight to the R-report; otherwise we call.
            if (toMe && kind == Extra.Report)
            {
                ReportReceived = value;
                Next = 3;
                TimeOnUtc ??= utcNow;
            }
            else
            {
                Next = 1;
            }
            return;
        }

        if (!toMe)
        {
            // A station not calling us is answered from the start, with Tx1.
            Next = 1;
            Role = FtxQsoRole.SearchAndPounce;
            return;
        }

        // A message addressed to me means I'm S&P — preserve a role already set by the auto path.
        Role = Role == FtxQsoRole.None ? FtxQsoRole.SearchAndPounce : Role;

        // Their grid or bare call is answered with our report (Tx2), their report with R+report
        // (Tx3), their R-report with RR73 (Tx4), and RRR/RR73/73 with 73 (Tx5). Anything else
        // restarts at Tx1.
        switch (kind)
        {
            case Extra.Grid:
                DxGrid = value;
                Next = 2;
                break;
            case Extra.None:
                Next = 2;
                break;
            case Extra.Report:
                ReportReceived = value;
                Next = 3;
                break;
            case Extra.RReport:
                ReportReceived = value;
                Next = 4;
                break;
            case Extra.Rogers: // RRR / RR73
                Next = 5;
                break;
            case Extra.SeventyThree:
                Next = 5;
                break;
            default:
                Next = 1;
                break;
        }
        // Time-on is set only once per partner; later steps never move it.
        TimeOnUtc ??= utcNow;
    }

    /// <summary>
    /// The radio's decode cycle completed. Looks at every message in the cycle addressed to us and
    /// advances the exchange, or picks a new caller when none is in progress.
    /// </summary>
    public FtxSequenceResult OnSlotDecoded(
        IReadOnlyList<(FtxDecoded Decoded, FtxMessageInfo Info)> messages,
        FtxCqResponse cqResponse, string myLocator, DateTime utcNow)
    {
        // Hound mode has its own rules.
        if (Hound) return HoundDecoded(messages, utcNow);

        // Only directed messages can advance a QSO.
        var toMe = messages.Where(m => m.Info.Kind == FtxMessageKind.ToMe && !string.IsNullOrEmpty(m.Info.From) && m.Info.From != GarbledCall).ToList();
        if (toMe.Count == 0)
            return new FtxSequenceResult(false, false, false, false, null);

        if (DxCall != null)
        {
            // In a QSO: consider messages FROM the DX station only. Everything else is ignored.
            var fromDx = toMe.LastOrDefault(m => FtxMessageInfo.SameCall(m.Info.From, DxCall));
            // fromDx is a value tuple, so "not found" shows as a null Info. When the DX sent
            // several messages in one cycle, the last one wins.
            if (fromDx.Info != null)
                return Advance(fromDx.Info, fromDx.Decoded, utcNow);

            // While a QSO is open, the search for a new caller goes ahead only when a CQ run's
            // contact has already been logged.
            if (Role != FtxQsoRole.RunningCq || !Logged)
                return new FtxSequenceResult(false, false, false, false, null);
        }

        // Only pick a new caller while the CQ is being sent.
        if (Next != 6 && LastSent != 6)
            return new FtxSequenceResult(false, false, false, false, null);

        // Idle, or this CQ-run QSO is over: look for someone calling us.
        var callers = toMe.Where(m =>
            Classify(m.Info.Extra, out _) is Extra.None or Extra.Grid or Extra.Report).ToList();

        // For MaxDistance, a caller without a grid (bare call or report) scores -1 and sorts last.
        // The ordering is stable, so equal distances keep decode order.
        if (callers.Count == 0 || cqResponse == FtxCqResponse.None)
            return new FtxSequenceResult(false, false, false, false, null);

        // One new DX per slot — the first caller, or the farthest one.
        var picked = cqResponse == FtxCqResponse.MaxDistance
            ? callers.OrderByDescending(c => Maidenhead.DistanceKm(myLocator, c.Info.Extra) ?? -1).First()
            : callers[0];

        // This clears the previous contact's state before the new caller is adopted, so nothing
        // carries into the new record.
        DxGrid = null;
        ReportReceived = null;
        TimeOnUtc = null;
        Logged = false;
        LastSent = 0;
        Role = FtxQsoRole.RunningCq;
        Generate(picked.Info.From, picked.Decoded.Snr);

        // The flags are forced on even if Advance left Next unchanged, because a new partner
        // always replaces the messages.
        return Advance(picked.Info, picked.Decoded, utcNow) with { NewStation = true, NextChanged = true };
    }

    /// <summary>
    /// Hound mode: react to the DX station (or an unreadable caller) addressing us. A report moves us
    /// to the R-report; RR73/RRR completes and logs the QSO once.
    /// </summary>
    private FtxSequenceResult HoundDecoded(IReadOnlyList<(FtxDecoded Decoded, FtxMessageInfo Info)> messages, DateTime utcNow)
    {
        if (DxCall == null)
            return new FtxSequenceResult(false, false, false, false, null);

        // In hound mode, a message addressed to us from an unreadable call is treated as coming
        // from the DX. The last match in the cycle wins.
        var caller = messages.LastOrDefault(m => m.Info.Kind == FtxMessageKind.ToMe
            && m.Info.From is { } from
            && (from == GarbledCall || FtxMessageInfo.SameCall(from, DxCall))).Info;
        if (caller == null)
            return new FtxSequenceResult(false, false, false, false, null);

        var previousNext = Next;
        var kind = Classify(caller.Extra, out var value);

        // Report and R-report are handled alike here, since Tx3 is the only reply a hound has.
        if (kind is Extra.Report or Extra.RReport)
        {
            ReportReceived = value;
            Next = 3;
            TimeOnUtc ??= utcNow;
            return new FtxSequenceResult(Next != previousNext, false, false, true, null);
        }

        if (kind == Extra.Rogers)
        {
            // A repeated RR73 reports completion again without producing a second record.
            if (Logged) return new FtxSequenceResult(false, false, true, false, null); // already complete

            Logged = true;
            // Time-off is now. Time-on falls back to now if no Tx1/Tx3 or report ever set it.
            var snapshot = new FtxQsoSnapshot(DxCall, DxGrid, FormatReport(ReportSent), ReportReceived, TimeOnUtc ?? utcNow, utcNow);
            return new FtxSequenceResult(false, false, true, true, snapshot);
        }

        return new FtxSequenceResult(false, false, false, false, null);
    }

    private FtxSequenceResult Advance(FtxMessageInfo info, FtxDecoded decoded, DateTime utcNow)
    {
        var previousNext = Next;
        Extra kind = Classify(info.Extra, out var value);
        bool completed = false;

        // An extra of kind Other leaves Next unchanged.
        switch (kind)
        {
            case Extra.Grid:
                // A grid only answers "who are you" — it can NOT advance a report exchange.
                DxGrid = value;
                // A repeated grid or bare call mid-exchange does not move Next back to Tx2.
                if (Next is 1 or 6) Next = 2;
                break;
            case Extra.None:
                if (Next is 1 or 6) Next = 2;
                break;
            case Extra.Report:
                ReportReceived = value;
                Next = 3;
                break;
            case Extra.RReport:
                ReportReceived = value;
                Next = 4;
                break;
            case Extra.Rogers:
                Next = 5;
                break;
            case Extra.SeventyThree:
                // Their 73 after our RR73/73 and the log: the QSO is done. Outside a CQ run that
                // completes it; otherwise answer with our 73.
                if (LastSent is 4 or 5 && Logged)
                    completed = Role != FtxQsoRole.RunningCq;
                else
                    Next = 5;
                break;
        }

        // Time-on is captured once we are about to send a report or an R-report.
        if (Next is 2 or 3)
            TimeOnUtc ??= utcNow;

        return new FtxSequenceResult(Next != previousNext, false, completed, true, null);
    }

    /// <summary>
    /// A message went out. Records it, captures time-on, logs once when the QSO is finished and
    /// returns the sequencer to CQ after a CQ-run QSO.
    /// </summary>
    public FtxTransmitResult OnTransmitted(int index, DateTime utcNow)
    {
        LastSent = index;

        // Hound mode: Tx1 and Tx3 start the exchange clock; logging happens on the DX's RR73.
        if (Hound)
        {
            // A hound sends only Tx1 and Tx3, so only they can start the exchange clock.
            if (index == 1 || index == 3) TimeOnUtc ??= utcNow;

            Role = FtxQsoRole.SearchAndPounce; return new FtxTransmitResult(false, false, null);
        }

        // Calling CQ again clears a logged QSO and starts a new run.
        if (index == 6) {
            // An unlogged partner keeps its DX and messages when CQ goes out; only a logged one is
            // cleared.
            if (DxCall != null && Logged) {
                DxCall = null; DxGrid = null; ReportReceived = null; TimeOnUtc = null;
                Generate(null, ReportSent);
            }
            Logged = false;
            Role = FtxQsoRole.RunningCq;
            return new FtxTransmitResult(false, false, null);
        }

        if (index is 1 or 2 or 3)
            TimeOnUtc ??= utcNow;

        if (Role == FtxQsoRole.None)
            Role = index == 2 ? FtxQsoRole.RunningCq : FtxQsoRole.SearchAndPounce;

        // The first Tx4 or Tx5 to a known DX logs the contact. The Logged flag keeps later RR73/73
        // repeats from logging again.
        if (index is 4 or 5 && DxCall != null && !Logged)
        {
            Logged = true;

            var snapshot = new FtxQsoSnapshot(DxCall, DxGrid, FormatReport(ReportSent), ReportReceived,
                TimeOnUtc ?? utcNow, utcNow);
            // Outside a CQ run, finishing the contact is reported as a role change, and Next is
            // left alone.
            var roleChanged = Role != FtxQsoRole.RunningCq;
            if (Role == FtxQsoRole.RunningCq)
                Next = 6;
            return new FtxTransmitResult(true, roleChanged, snapshot);
        }

        // Outside a CQ run, sending 73 after the contact was logged also reports a role change.
        if (index == 5 && Role != FtxQsoRole.RunningCq)
            return new FtxTransmitResult(false, true, null);

        // After RR73/73 in a CQ run, go back to calling CQ.
        if (index is 4 or 5 && Role == FtxQsoRole.RunningCq)
            Next = 6;

        return new FtxTransmitResult(false, false, null);
    }
}
