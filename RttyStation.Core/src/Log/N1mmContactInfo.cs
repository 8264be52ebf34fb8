using System.Globalization;
using System.Security;
using System.Text;

namespace RttyStation.Core.Log;

/// <summary>
/// The N1MM protocol: a "contactinfo" XML message, sent as a single UDP datagram.
/// </summary>
public static class N1mmContactInfo
{
    /// <param name="id">The contact's ID, or null for a new GUID. Sending the same ID again lets a
    /// logger recognize the contact instead of duplicating it.</param>
    public static string Build(QsoRecord q, string? id = null)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // With no receive frequency, rxfreq and txfreq carry the same value.
        double? tx = q.FrequencyMHz, rx = q.FrequencyRxMHz ?? q.FrequencyMHz;

        sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<contactinfo>\r\n");
        Xml(sb, "app", "RttyStation");
        // Outside a contest the contest name sent is "DX".
        Xml(sb, "contestname", q.ContestId.Length > 0 ? q.ContestId : "DX");
        Xml(sb, "contestnr", "1");
        // Invariant culture keeps the digits and separators fixed whatever the machine's locale.
        Xml(sb, "timestamp", q.TimeOnUtc.ToString("yyyy-MM-dd HH:mm:ss", inv));
        Xml(sb, "mycall", q.StationCallsign.ToUpperInvariant());
        Xml(sb, "band", BandMHz(q.Band));
        Xml(sb, "rxfreq", Hz(rx));
        Xml(sb, "txfreq", Hz(tx));
        Xml(sb, "operator", q.StationCallsign.ToUpperInvariant());
        Xml(sb, "mode", ModeName(q.Mode));
        Xml(sb, "call", q.Call.ToUpperInvariant());
        Xml(sb, "countryprefix", ""); Xml(sb, "wpxprefix", ""); Xml(sb, "stationprefix", q.StationCallsign.ToUpperInvariant());
        Xml(sb, "continent", "");
        Xml(sb, "snt", q.RstSent);
        // With no serial sent, the field is "0".
        Xml(sb, "sntnr", q.SerialSent?.ToString(inv) ?? "0");
        Xml(sb, "rcv", q.RstReceived);
        // Only an exchange that parses entirely as an integer becomes the received serial. "15"
        // gives 15, while "599 15" or an empty exchange gives "0".
        Xml(sb, "rcvnr", int.TryParse(q.ExchangeReceived, NumberStyles.Integer, inv, out var serial) ? serial.ToString(inv) : "0");
        Xml(sb, "gridsquare", q.Gridsquare.ToUpperInvariant());
        Xml(sb, "exchange1", q.ExchangeReceived);
        Xml(sb, "section", "");
        Xml(sb, "comment", q.Comment); Xml(sb, "qth", q.Qth); Xml(sb, "name", q.Name);
        Xml(sb, "power", ""); Xml(sb, "misctext", ""); Xml(sb, "zone", "0"); Xml(sb, "prec", "");
        Xml(sb, "ck", "0"); Xml(sb, "ismultiplier1", "0"); Xml(sb, "ismultiplier2", "0"); Xml(sb, "ismultiplier3", "0");
        Xml(sb, "points", "1"); Xml(sb, "radionr", "1"); Xml(sb, "run1run2", "1");
        Xml(sb, "RoverLocation", ""); Xml(sb, "RadioInterfaced", "1"); Xml(sb, "NetworkedCompNr", "0");
        Xml(sb, "IsOriginal", "True");
        Xml(sb, "NetBiosName", Environment.MachineName); Xml(sb, "IsRunQSO", "0");
        Xml(sb, "StationName", Environment.MachineName);
        // The same ID lets the logger update the contact instead of adding a new one.
        Xml(sb, "ID", id ?? Guid.NewGuid().ToString("N"));
        Xml(sb, "IsClaimedQso", "1");
        sb.Append("</contactinfo>\r\n");
        return sb.ToString();
    }

    /// <summary>The N1MM mode for the program's mode: the ADIF submode if there is one, otherwise
    /// the ADIF mode (<see cref="Adif.ModeFields"/>), in upper case.</summary>
    public static string ModeName(string programMode)
    {
        var (mode, submode) = Adif.ModeFields(programMode);
        var n = submode ?? mode;
        return n.ToUpperInvariant();
    }

    /// <summary>
    /// The band is lower-cased first, so "20M" also matches. A null or unlisted band gives an empty
    /// element.
    /// </summary>
    public static string BandMHz(string? band) => band?.ToLowerInvariant() switch
    {
        "160m" => "1.8", "80m" => "3.5", "60m" => "5", "40m" => "7", "30m" => "10",
        "20m" => "14", "17m" => "18", "15m" => "21", "12m" => "24", "10m" => "28",
        "6m" => "50", "2m" => "144", "70cm" => "420", _ => "",
    };

    /// <summary>
    /// Every value is trimmed and XML-escaped, and null is written as an empty element, so every
    /// tag is always present.
    /// </summary>
    private static void Xml(StringBuilder sb, string name, string? value) =>
        sb.Append('<').Append(name).Append('>').Append(SecurityElement.Escape(value?.Trim() ?? ""))
          .Append("</").Append(name).Append(">\r\n");

    /// <summary>
    /// The value is 100000 units per MHz, so one unit is 10 Hz: 14.0801 MHz gives "1408010". No
    /// frequency gives "0".
    /// </summary>
    private static string Hz(double? mhz) => mhz is { } f ? Math.Round(f * 100_000d).ToString("0", CultureInfo.InvariantCulture) : "0";
}
