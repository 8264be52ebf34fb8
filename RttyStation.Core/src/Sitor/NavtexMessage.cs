using System.Text;

namespace RttyStation.Core.Sitor;

/// <summary>
/// One NAVTEX message as NavtexScanner collects it: the ZCZC header B1 B2 NN and the text up to
/// NNNN. Error marks from the SITOR-B decoder ('_') stay in the text and make up <see cref="ErrorRate"/>.
/// </summary>
public sealed class NavtexMessage(char station, char subject, string number, DateTime startedUtc)
{
    private readonly StringBuilder _text = new();

    /// <summary>B1: the transmitter's letter within its area; '?' when not received.</summary>
    public char Station { get; } = station;
    /// <summary>B2: the message type (A navigational warning, E weather forecast …).</summary>
    public char Subject { get; } = subject;
    /// <summary>NN: the two-digit serial; "00" marks a message that is always printed.</summary>
    public string Number { get; } = number;
    public string Id => $"{Station}{Subject}{Number}";
    /// <summary>True when B1 and B2 are letters and NN two digits.</summary>
    public bool HeaderValid => char.IsLetter(Station) && char.IsLetter(Subject) && Number.Length == 2 && Number.All(char.IsDigit);
    public DateTime StartedUtc { get; } = startedUtc;
    /// <summary>Set when NNNN closed the message.</summary>
    public DateTime? CompletedUtc { get; set; }
    public bool Complete => CompletedUtc != null;
    public string Text => _text.ToString();

    /// <summary>The first line of text that is not blank.</summary>
    public string FirstLine => Text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";

    /// <summary>Fraction of the characters that arrived as error marks.</summary>
    public double ErrorRate => _text.Length == 0 ? 0 : Text.Count(c => c == '_') / (double)_text.Length;

    public void Append(char c) => _text.Append(c);

    /// <summary>Drops the last <paramref name="count"/> characters (the start of a marker already appended).</summary>
    public void TrimEnd(int count) => _text.Length = Math.Max(0, _text.Length - count);
}
