/*
 * Converts QSO records to ADIF tag text and back, and maps the program's mode names to ADIF
 * MODE/SUBMODE pairs in both directions. ToRecord writes typed fields through Put, then any Extra
 * entries whose names are not in KnownFields. FromFields reads a field dictionary, such as one
 * record from AdifReader.Parse, and rebuilds a QsoRecord. Its mode handling undoes the pairs
 * ModeFields produces. Fields outside KnownFields are carried in Extra, so a read record can be
 * written again with them.
 */
using System.Globalization;
using System.Text;
using RttyStation.Core.Hell;

namespace RttyStation.Core.Log;

/// <summary>
/// Serializes QSOs to ADIF 3.1.4.
/// Field names follow the ADIF spec (FREQ, RST_SENT, STX_STRING, SRX_STRING, TIME_OFF, …).
/// </summary>
public static class Adif
{
    /// <summary>Serializes one QSO as a single ADIF record terminated by <EOR>.</summary>
    public static string ToRecord(QsoRecord q)
    {
        var sb = new StringBuilder();
        Put("CALL", q.Call.ToUpperInvariant(), ref sb);
        Put("QSO_DATE", q.TimeOnUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture), ref sb);
        Put("TIME_ON", q.TimeOnUtc.ToString("HHmmss", CultureInfo.InvariantCulture), ref sb);
        Put("QSO_DATE_OFF", q.TimeOffUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture), ref sb);
        Put("TIME_OFF", q.TimeOffUtc.ToString("HHmmss", CultureInfo.InvariantCulture), ref sb);
        if (q.FrequencyMHz is { } f)
        {
            // Six decimals in invariant culture, so 14.0801 MHz is written as 14.080100 whatever
            // the user's locale.
            Put("FREQ", f.ToString("0.000000", CultureInfo.InvariantCulture), ref sb);
            Put("BAND", q.Band, ref sb);
        }
        else
            Put("BAND", q.Band, ref sb);
        // RX frequency only when it differs from the TX frequency (split operation).
        if (q.FrequencyRxMHz is { } fRx && !(q.FrequencyMHz is { } fTx && Math.Abs(fRx - fTx) <= 1e-7))
        {
            // FREQ_RX is written when there is no TX frequency, or when the two differ by more
            // than 1e-7 MHz: TX 14.080 and RX 14.082 gives FREQ_RX 14.082000.
            Put("FREQ_RX", fRx.ToString("0.000000", CultureInfo.InvariantCulture), ref sb);
            Put("BAND_RX", q.BandRx, ref sb);
        }

        // A null submode, as for THOR, is dropped by Put, so no SUBMODE tag appears.
        var (modeField, submodeField) = ModeFields(q.Mode);
        Put("MODE", modeField, ref sb);
        Put("SUBMODE", submodeField, ref sb);
        Put("RST_SENT", q.RstSent, ref sb);
        Put("RST_RCVD", q.RstReceived, ref sb);

        Put("NAME", q.Name, ref sb);
        Put("QTH", q.Qth, ref sb);
        Put("GRIDSQUARE", q.Gridsquare.ToUpperInvariant(), ref sb);
        // STX is written only when a serial is set; a serial of 0 is still written as "0".
        if (q.SerialSent is { } stx)
            Put("STX", stx.ToString(CultureInfo.InvariantCulture), ref sb);
        Put("STX_STRING", q.ExchangeSent, ref sb);
        Put("SRX_STRING", q.ExchangeReceived, ref sb);
        Put("COMMENT", q.Comment, ref sb);
        Put("CONTEST_ID", q.ContestId, ref sb);
        Put("STATION_CALLSIGN", q.StationCallsign.ToUpperInvariant(), ref sb);
        Put("MY_GRIDSQUARE", q.MyGridsquare.ToUpperInvariant(), ref sb);

        // Untyped round-trip — anything we read from an .adi the user put there, written back verbatim.
        // A known name in Extra is skipped; the typed value above wins.
        foreach (var (name, value) in q.Extra)
            if (!KnownFields.Contains(name))
                Put(name.ToUpperInvariant(), value, ref sb);

        // Each Put leaves a trailing space, so the record reads "<CALL:5>K1ABC ... <EOR>".
        sb.Append("<EOR>");
        return sb.ToString();
    }

    /// <summary>ADIF MODE/SUBMODE for a RttyStation mode.</summary>
    public static (string Mode, string? Submode) ModeFields(string programMode)
    {
        // Matching is on the trimmed, upper-cased name, so "mfsk32 " gives ("MFSK", "MFSK32").
        // Cases are tried in order, and the first match wins.
        switch (programMode.Trim().ToUpperInvariant())
        {
            case "FT4":
                return ("MFSK", "FT4");
            case "Q65":
                return ("MFSK", "Q65");
            case "MFSK16" or "MFSK32" or "MFSK64":
                return ("MFSK", programMode.Trim().ToUpperInvariant());
            case "DOMINOEX":
                return ("DOMINO", "DOMINOEX");
            case "THOR":
                return ("THOR", null);
            case var m when m.StartsWith("CONTESTIA", StringComparison.Ordinal):
                // ADIF 3.1.4 MODE=CONTESTI; the submode is left off.
                return ("CONTESTI", null);
            case var m when m.StartsWith("OLIVIA", StringComparison.Ordinal):
                // Only names in OliviaAdifSubmodes keep a submode: "OLIVIA 8/250" is kept, and any
                // other OLIVIA name gets MODE OLIVIA with no submode.
                return ("OLIVIA", Array.IndexOf(OliviaAdifSubmodes, m) >= 0 ? m : null);
            case var m when Array.IndexOf(HellModes.AdifSubmodes, m) >= 0:
                return ("HELL", m);
            // ADIF 3.1.4 PSK submodes: PSK31 PSK63 PSK125 PSK250 PSK500 PSK1000
            case var m when m.StartsWith("PSK", StringComparison.Ordinal) && m.Length > 3:
                return ("PSK", m);
            default:
                // Anything else is written as the mode itself, without a submode.
                return (programMode.Trim(), null);
        }
    }

    /// <summary>
    /// Get returns the trimmed value, or "" for an absent field, so every string property is
    /// non-null.
    /// </summary>
    public static QsoRecord FromFields(IReadOnlyDictionary<string, string> f)
    {
        var inv = CultureInfo.InvariantCulture;
        string Get(string name) => f.TryGetValue(name, out var v) ? v.Trim() : "";

        DateTime ParseTime(string date, string time, DateTime fallback)
        {
            if (!DateTime.TryParseExact(date, "yyyyMMdd", inv, DateTimeStyles.None, out var d))
                return fallback;
            // A time of six or more characters is cut to six and a four-digit time gets "00"
            // appended, so "1430" parses as 14:30:00. Any other length, or a time that fails to
            // parse, leaves the date at midnight. A bad date returns the fallback unchanged.
            if (DateTime.TryParseExact(time.Length >= 6 ? time[..6] : time.Length == 4 ? time + "00" : "000000",
                                       "HHmmss", inv, DateTimeStyles.None, out var t))
                d = d.Add(t.TimeOfDay);
            return DateTime.SpecifyKind(d, DateTimeKind.Utc);
        }

        // A missing, non-numeric or non-positive frequency becomes null.
        double? Freq(string name)
            => double.TryParse(Get(name), NumberStyles.Float, inv, out var v) && v > 0 ? v : null;

        // A missing or bad QSO_DATE gives DateTime.MinValue.
        var timeOn = ParseTime(Get("QSO_DATE"), Get("TIME_ON"), DateTime.MinValue);
        var offDate = Get("QSO_DATE_OFF").Length > 0 ? Get("QSO_DATE_OFF") : Get("QSO_DATE");
        // Without TIME_OFF the QSO ends when it starts. An unparseable off date falls back to
        // timeOn.
        var timeOff = Get("TIME_OFF").Length > 0 ? ParseTime(offDate, Get("TIME_OFF"), timeOn) : timeOn;
        // Off never precedes on. For example, with no QSO_DATE_OFF, TIME_ON 235000 and TIME_OFF
        // 001000, the off date falls back to QSO_DATE, giving 00:10 that day, which is earlier, so
        // it is clamped to timeOn.
        if (timeOff < timeOn) timeOff = timeOn;

        // These branches undo ModeFields. Any other MODE is kept upper-cased, and its SUBMODE is
        // dropped because SUBMODE is a known field and stays out of Extra.
        var mode = Get("MODE").ToUpperInvariant();
        var sub  = Get("SUBMODE").ToUpperInvariant();
        if (mode == "MFSK" && sub == "FT4") mode = "FT4";
        else if (mode == "MFSK" && sub == "Q65") mode = "Q65";
        else if (mode == "MFSK" && sub is "MFSK16" or "MFSK32" or "MFSK64") mode = sub;
        else if (mode == "DOMINO" && sub == "DOMINOEX") mode = sub;
        else if (mode == "PSK" && sub.StartsWith("PSK", StringComparison.Ordinal)) mode = sub;
        else if (mode == "HELL" && Array.IndexOf(HellModes.AdifSubmodes, sub) >= 0) mode = sub;
        else if (mode == "OLIVIA" && sub.StartsWith("OLIVIA ", StringComparison.Ordinal)) mode = sub;
        else if (mode == "CONTESTI") mode = "CONTESTIA";

        var rec = new QsoRecord
        {
            Call = Get("CALL").ToUpperInvariant(),
            TimeOnUtc = timeOn,
            TimeOffUtc = timeOff,
            FrequencyMHz = Freq("FREQ"),
            FrequencyRxMHz = Freq("FREQ_RX"),
            Mode = mode,
            RstSent = Get("RST_SENT"),
            RstReceived = Get("RST_RCVD"),
            Name = Get("NAME"),
            Qth = Get("QTH"),
            Gridsquare = Get("GRIDSQUARE"),
            SerialSent = int.TryParse(Get("STX"), NumberStyles.Integer, inv, out var stx) ? stx : null,
            ExchangeSent = Get("STX_STRING"),
            ExchangeReceived = Get("SRX_STRING"),
            Comment = Get("COMMENT"),
            ContestId = Get("CONTEST_ID"),
            StationCallsign = Get("STATION_CALLSIGN"),
            MyGridsquare = Get("MY_GRIDSQUARE"),
        };

        // Unknown fields go into Extra untrimmed and under their incoming key. ToRecord
        // upper-cases the names again when writing.
        foreach (var (k, v) in f)
            if (!KnownFields.Contains(k))
                rec.Extra[k] = v;
        // With no usable FREQ, the raw BAND value is also stored in Extra under "BAND".
        if (rec.FrequencyMHz is null && f.TryGetValue("BAND", out var band))
            rec.Extra["BAND"] = band;
        return rec;
    }

    /// <summary>Standard ADIF file header (used by the .adi file exporter, not the socket framing).</summary>
    public static string FileHeader()
        => "RttyStation ADIF export\n<ADIF_VER:5>3.1.4 <PROGRAMID:11>RttyStation <EOH>\n";

    /// <summary>
    /// Every fixed-name ADIF field this app writes itself (not Extra round-trip). Lookup is
    /// OrdinalIgnoreCase.
    /// </summary>
    private static readonly HashSet<string> KnownFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "CALL", "QSO_DATE", "TIME_ON", "QSO_DATE_OFF", "TIME_OFF", "FREQ", "BAND", "FREQ_RX", "BAND_RX",
        "MODE", "SUBMODE", "RST_SENT", "RST_RCVD", "NAME", "QTH", "GRIDSQUARE", "STX", "STX_STRING",
        "SRX_STRING", "COMMENT", "CONTEST_ID", "STATION_CALLSIGN", "MY_GRIDSQUARE",
    };

    /// <summary>
    /// Only ModeFields reads this list.
    /// </summary>
    private static readonly string[] OliviaAdifSubmodes =
    [
        "OLIVIA 4/125", "OLIVIA 4/250", "OLIVIA 8/250", "OLIVIA 8/500",
        "OLIVIA 16/500", "OLIVIA 16/1000", "OLIVIA 32/1000",
    ];

    private static void Put(string name, string? value, ref StringBuilder sb)
    {
        // Empty or whitespace values produce no tag at all.
        if (string.IsNullOrWhiteSpace(value)) return;
        value = value.Trim();
        // The length is the character count of the trimmed value: ("CALL", " k1abc") arrives
        // upper-cased by the caller and gives "<CALL:5>K1ABC ".
        sb.Append('<').Append(name).Append(':').Append(value.Length).Append('>').Append(value).Append(' ');
    }
}
