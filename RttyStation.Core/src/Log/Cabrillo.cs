using System.Globalization;
using System.Text;

namespace RttyStation.Core.Log;

/// <summary>Cabrillo header — editable per contest (categories differ between ARRL Field Day, SS, 160-M, DX...).</summary>
public sealed class CabrilloHeader
{
    public string Contest { get; set; } = "";          // CONTEST: per the ARRL list, e.g. ARRL-FD, ARRL-SS-CW, ARRL-160, CQ-WW-RTTY
    public string Callsign { get; set; } = "";
    public string CategoryOperator { get; set; } = "SINGLE-OP";
    public string CategoryBand { get; set; } = "ALL";
    public string CategoryMode { get; set; } = "RTTY";
    public string CategoryPower { get; set; } = "HIGH";
    public string CategoryAssisted { get; set; } = "NON-ASSISTED";
    public string CategoryTransmitter { get; set; } = "ONE";
    public string Operators { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string Email { get; set; } = "";
    public string Club { get; set; } = "";
    public string Soapbox { get; set; } = "";
    public string GridLocator { get; set; } = "";
    /// <summary>What goes in the QSO line's "sent" column: the serial, the exchange, or both.</summary>
    public CabrilloSentExchange SentExchange { get; set; }
}

/// <summary>
/// Cabrillo 3.0. Empty header fields are left out. Frequency below 30 MHz
/// is kHz, mode is the Cabrillo DG/PH/RY/CW family.
/// </summary>
public static class Cabrillo
{
    /// <summary>Cabrillo mode: RTTY is RY, CW is CW, phone modes are PH, everything else is DG.</summary>
    public static string Mode(string mode) => mode.ToUpperInvariant() switch
    {
        "RTTY"                         => "RY",
        "CW"                           => "CW",
        "AM" or "FM" or "SSB" or "USB" or "LSB" => "PH",
        _ => "DG",
    };

    public static string Frequency(double? mhz, string? band)
    {
        // Below 30 MHz the value is rounded kHz: 14.0801 becomes "14080".
        if (mhz is { } f && f < 30)
            return ((int)Math.Round(f * 1000)).ToString(CultureInfo.InvariantCulture);  // <30 MHz is always kHz
        var value = mhz.GetValueOrDefault();
        // With no positive frequency, a VHF and up band name is mapped to its designator, and any
        // other band name is used with its trailing "m" stripped, so "20m" becomes "20". With
        // neither, the column is left blank. Otherwise the frequency is mapped to a band
        // designator, so 146.52 gives "144".
        if (value <= 0) return band == null ? "" : BandDesignator(band);
        return (value switch
        {
            < 54    => "50",
            < 71    => "70",
            < 148   => "144",
            < 225   => "222",
            < 450   => "432",
            < 928   => "902",
            < 1300  => "1.2G",
            < 2450  => "2.3G",
            < 3500  => "3.4G",
            < 5925  => "5.7G",
            < 10500 => "10G",
            < 24250 => "24G",
            _       => "LIGHT",
        });
    }

    private static string BandDesignator(string band) => band.Trim().ToLowerInvariant() switch
    {
        "6m"     => "50",
        "4m"     => "70",
        "2m"     => "144",
        "1.25m"  => "222",
        "70cm"   => "432",
        "33cm"   => "902",
        "23cm"   => "1.2G",
        "13cm"   => "2.3G",
        "9cm"    => "3.4G",
        "6cm"    => "5.7G",
        "3cm"    => "10G",
        "1.25cm" => "24G",
        _        => band.TrimEnd('m', 'M'),
    };

    /// <summary>One cell of the QSO line's sent column, per the header's choice.</summary>
    public static string SentExchange(QsoRecord q, CabrilloSentExchange kind)
    {
        // Serials are padded to at least three digits: 7 becomes "007", and 1234 stays "1234".
        var serial = q.SerialSent is { } n ? n.ToString("000", CultureInfo.InvariantCulture) : "";
        var exch = q.ExchangeSent.Trim();
        // Each choice falls back to the other value when its own is empty. Both puts the exchange
        // first.
        return kind switch
        {
            CabrilloSentExchange.Serial   => serial.Length > 0 ? serial : exch,
            CabrilloSentExchange.Exchange => exch.Length > 0 ? exch : serial,
            CabrilloSentExchange.Both     => $"{exch} {serial}".Trim(),
            _                             => exch.Length > 0 ? exch : serial,
        };
    }

    /// <summary>One QSO line, columns per Cabrillo 3.0.</summary>
    public static string QsoLine(QsoRecord q, CabrilloHeader h)
    {
        // A blank RST is written as 599.
        var rstSent = string.IsNullOrWhiteSpace(q.RstSent) ? "599" : q.RstSent.Trim();
        var rstRcvd = string.IsNullOrWhiteSpace(q.RstReceived) ? "599" : q.RstReceived.Trim();
        // Fixed-width columns keep the file aligned, and trailing blanks from an empty received
        // exchange are trimmed. The station call falls back to the header callsign.
        return string.Format(CultureInfo.InvariantCulture,
            "QSO: {0,5} {1} {2:yyyy-MM-dd} {2:HHmm} {3,-13} {4,-3} {5,-6} {6,-13} {7,-3} {8,-6}",
            Frequency(q.FrequencyMHz, q.Band), Mode(q.Mode), q.TimeOnUtc,
            (string.IsNullOrWhiteSpace(q.StationCallsign) ? h.Callsign : q.StationCallsign).ToUpperInvariant(), rstSent,
            SentExchange(q, h.SentExchange),
            q.Call.ToUpperInvariant(), rstRcvd, q.ExchangeReceived.Trim()).TrimEnd();
    }

    public static string Write(CabrilloHeader h, IEnumerable<QsoRecord> records, string createdBy)
    {
        var sb = new StringBuilder();
        sb.Append("START-OF-LOG: 3.0\r\n");
        Line("CONTEST", h.Contest.ToUpperInvariant(), ref sb);
        Line("CALLSIGN", h.Callsign.ToUpperInvariant(), ref sb);
        Line("GRID-LOCATOR", h.GridLocator.ToUpperInvariant(), ref sb);
        Line("CATEGORY-OPERATOR", h.CategoryOperator, ref sb);
        Line("CATEGORY-ASSISTED", h.CategoryAssisted, ref sb);
        Line("CATEGORY-BAND", h.CategoryBand, ref sb);
        Line("CATEGORY-MODE", h.CategoryMode, ref sb);
        Line("CATEGORY-POWER", h.CategoryPower, ref sb);
        Line("CATEGORY-TRANSMITTER", h.CategoryTransmitter, ref sb);
        Line("CLUB", h.Club, ref sb);
        Line("OPERATORS", h.Operators.ToUpperInvariant(), ref sb);
        Line("NAME", h.Name, ref sb);
        Line("ADDRESS", h.Address, ref sb);
        Line("EMAIL", h.Email, ref sb);
        Line("CREATED-BY", createdBy, ref sb);
        Line("SOAPBOX", h.Soapbox, ref sb);
        // Lines are sorted by start time. OrderBy is stable, so equal times keep their log order.
        foreach (var q in records.OrderBy(r => r.TimeOnUtc))
            sb.Append(QsoLine(q, h)).Append("\r\n");
        sb.Append("END-OF-LOG:\r\n");
        return sb.ToString();
    }

    private static void Line(string name, string value, ref StringBuilder sb)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // Each line of a multi-line value gets its own header line. CRs are stripped and blank
        // lines dropped.
        foreach (var part in value.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            sb.Append(name).Append(": ").Append(part.Trim()).Append("\r\n");
    }
}
