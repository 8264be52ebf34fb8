/*
 * Builds an edit form for one QSO record, one labelled text box per field, filled from the record
 * when the window is created. The rows appear in the order the Box and Row calls run. The OK
 * handler first checks the call, the two times, the two frequencies and the serial, and stops at
 * the first check that fails. Only after every check passes does it trim the text and write it
 * back into the shared record. The Time and Frequency helpers parse one box each and call
 * DialogForm.Refuse on text they cannot accept.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RttyStation.Core.Localization;
using RttyStation.Core.Log;

namespace RttyStation.App;

/// <summary>
/// The QSO about to be logged (or a logged one being edited), field by field. OK checks what
/// must parse (call, UTC times, frequencies, serial), writes every field into the record in place
/// and closes with true; Cancel leaves the record as it was.
/// </summary>
public sealed class QsoSummaryWindow : Window
{
    /// <summary>
    /// Used both to show the times and to parse them back, so unedited times always round-trip
    /// exactly.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    private readonly QsoRecord _qso;
    private readonly Grid _form = DialogForm.Form();

    /// <param name="frequencyOrigin">Where the frequency came from, shown under it (radio, last used, log...).</param>
    /// <param name="okText">The OK button's text; "OK" when null.</param>
    public QsoSummaryWindow(QsoRecord qso, string frequencyOrigin, string? okText = null)
    {
        _qso = qso;
        DialogForm.Setup(this, Strings.T("RxQsoWith", qso.Call), 480);
        var call = Box(Strings.T("ColCall"), qso.Call);
        call.CharacterCasing = CharacterCasing.Upper;
        var timeOn = Box(Strings.T("QsoTimeOn"), qso.TimeOnUtc.ToString(TimeFormat, CultureInfo.InvariantCulture));
        var timeOff = Box(Strings.T("QsoTimeOff"), qso.TimeOffUtc.ToString(TimeFormat, CultureInfo.InvariantCulture));
        var freq = Box(Strings.T("ColFreq") + " (MHz)", Mhz(qso.FrequencyMHz));
        // Added straight after the frequency box so the origin note sits under it.
        _form.Row("", new TextBlock { Text = frequencyOrigin, FontSize = 11.5, Opacity = 0.75 });
        var freqRx = Box(Strings.T("QsoFreqRx"), Mhz(qso.FrequencyRxMHz));
        var mode = Box(Strings.T("ColMode"), qso.Mode);
        var rstSent = Box(Strings.T("RstSent"), qso.RstSent);
        var rstRcvd = Box(Strings.T("RstRcvd"), qso.RstReceived);
        var name = Box(Strings.T("Name"), qso.Name);
        var qth = Box("QTH", qso.Qth);
        var grid = Box(Strings.T("ColGrid"), qso.Gridsquare);
        var exchSent = Box(Strings.T("CabSentExch"), qso.ExchangeSent);
        var exchRcvd = Box(Strings.T("QsoExchRcvd"), qso.ExchangeReceived);
        // A missing serial shows as an empty box, and an empty box is written back as null.
        var serial = Box(Strings.T("CabExchSerial"), qso.SerialSent?.ToString(CultureInfo.InvariantCulture) ?? "");
        var contest = Box(Strings.T("Contest"), qso.ContestId);
        var comment = Box(Strings.T("ColComment"), qso.Comment);

        _form.Row("", DialogForm.Buttons(() =>
        {
            // && binds tighter than ||, so the call is refused only when it is empty; the later
            // checks run only if the earlier ones passed.
            if (call.Text.Trim().Length == 0 && !DialogForm.Refuse(this, call, Strings.T("ColCall"))
                || !Time(timeOn, "QsoTimeOn", out var on) || !Time(timeOff, "QsoTimeOff", out var off)
                || !Frequency(freq, "ColFreq", out var mhz) || !Frequency(freqRx, "QsoFreqRx", out var mhzRx))
                return;
            int? number = null;
            if (serial.Text.Trim().Length > 0)
            {
                // Zero is accepted; negative numbers or text that is not an integer are refused.
                if (!int.TryParse(serial.Text.Trim(), out int n) || n < 0)
                {
                    DialogForm.Refuse(this, serial, Strings.T("CabExchSerial"));
                    return;
                }
                number = n;
            }
            // The call is upper-cased here, not only by the box's CharacterCasing, so the stored
            // value is upper case either way.
            _qso.Call = call.Text.Trim().ToUpperInvariant();
            (_qso.TimeOnUtc, _qso.TimeOffUtc) = (on, off);
            (_qso.FrequencyMHz, _qso.FrequencyRxMHz) = (mhz, mhzRx);
            _qso.Mode = mode.Text.Trim();
            _qso.RstSent = rstSent.Text.Trim();
            _qso.RstReceived = rstRcvd.Text.Trim();
            _qso.Name = name.Text.Trim();
            _qso.Qth = qth.Text.Trim();
            _qso.Gridsquare = grid.Text.Trim().ToUpperInvariant();
            _qso.ExchangeSent = exchSent.Text.Trim();
            _qso.ExchangeReceived = exchRcvd.Text.Trim();
            _qso.SerialSent = number;
            _qso.ContestId = contest.Text.Trim();
            _qso.Comment = comment.Text.Trim();
            // Setting DialogResult closes the dialog, and ShowDialog returns true.
            DialogResult = true;
        }, okText));
        Content = _form;
        // Focus is set on Loaded, once the box is part of the visual tree.
        Loaded += (_, _) => call.Focus();
    }

    private TextBox Box(string label, string? text) => _form.Row(label, new TextBox { Text = text ?? "" });

    /// <summary>
    /// Shows at least three and at most six decimals: 14.08 gives "14.080", 7.0355 gives "7.0355",
    /// and null gives an empty string.
    /// </summary>
    private static string Mhz(double? mhz) => mhz?.ToString("0.000###", CultureInfo.InvariantCulture) ?? "";

    /// <summary>A UTC time as shown; refuses anything else.</summary>
    private bool Time(TextBox box, string labelKey, out DateTime utc) =>
        DateTime.TryParseExact(box.Text.Trim(), TimeFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc)
        || DialogForm.Refuse(this, box, Strings.T(labelKey));

    /// <summary>Empty means unknown (null); otherwise a positive number of MHz.</summary>
    private bool Frequency(TextBox box, string labelKey, out double? mhz)
    {
        mhz = null;
        // An empty box is accepted as an unknown frequency (null).
        if (box.Text.Trim().Length == 0) return true;
        // Zero and negative values are refused along with text that does not parse.
        if (DialogForm.TryNumber(box.Text, out double value) && value > 0)
        {
            mhz = value;
            return true;
        }
        return DialogForm.Refuse(this, box, Strings.T(labelKey));
    }
}
