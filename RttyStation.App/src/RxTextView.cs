using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using RttyStation.Core.Text;

namespace RttyStation.App;

/// <summary>
/// The receive pane on a read-only RichTextBox, counterpart of TxTextView: decoded characters
/// are appended one by one; between BeginTx and EndTx they are the echo of what is sent and
/// take TxEchoBrush. Each finished word that Callsign.IsCallsign accepts is drawn in
/// CallsignBrush, and a click on it raises CallsignClicked.
/// </summary>
public sealed class RxTextView
{
    private readonly RichTextBox _box;
    private Paragraph _para = null!;
    private Run _run = null!;
    /// <summary>The letters, digits and '/' at the end of _run: the word still being received.</summary>
    private readonly StringBuilder _word = new();
    private bool _inTx;

    /// <summary>Raised with the callsign (upper case) when the user clicks a highlighted call.</summary>
    public event Action<string>? CallsignClicked;

    public RxTextView(RichTextBox box)
    {
        _box = box;
        box.IsReadOnly = true;
        box.SetResourceReference(Control.ForegroundProperty, "RxForegroundBrush");
        box.SetResourceReference(Control.BackgroundProperty, "RxBackgroundBrush");
        box.PreviewMouseLeftButtonUp += OnClick;
        Clear();
    }

    /// <summary>Empties the pane.</summary>
    public void Clear()
    {
        _para = new Paragraph { Margin = new Thickness(0) };
        _box.Document = new FlowDocument(_para) { PagePadding = new Thickness(3) };
        _word.Clear();
        NewRun();
    }

    /// <summary>Appends one received (or echoed) character; '\n' breaks the line, other control characters are dropped.</summary>
    public void Append(char c)
    {
        if (char.IsLetterOrDigit(c) || c == '/')
        {
            _run.ContentEnd.InsertTextInRun(c.ToString());
            _word.Append(c);
            return;
        }
        EndWord();
        if (c == '\n')
        {
            _para.Inlines.Add(new LineBreak());
            NewRun();
        }
        else if (c >= ' ')
            _run.ContentEnd.InsertTextInRun(c.ToString());
    }

    public void ScrollToEnd() => _box.ScrollToEnd();

    /// <summary>What follows is the transmit echo, drawn in TxEchoBrush.</summary>
    public void BeginTx()
    {
        EndWord();
        _inTx = true;
        NewRun();
    }

    /// <summary>Back to received text after the transmit echo.</summary>
    public void EndTx()
    {
        EndWord();
        _inTx = false;
        NewRun();
    }

    private void NewRun()
    {
        _run = new Run();
        if (_inTx) _run.SetResourceReference(TextElement.ForegroundProperty, "TxEchoBrush");
        _para.Inlines.Add(_run);
    }

    /// <summary>
    /// Closes the word at the end of the current run: a callsign is moved out into its own
    /// run (CallsignBrush, its call in Tag) and a new run continues after it.
    /// </summary>
    private void EndWord()
    {
        if (_word.Length == 0) return;
        string word = _word.ToString();
        _word.Clear();
        string call = word.ToUpperInvariant();
        if (!Callsign.IsCallsign(call)) return;
        _run.Text = _run.Text[..^word.Length];
        var callRun = new Run(word) { Tag = call, Cursor = Cursors.Hand };
        callRun.SetResourceReference(TextElement.ForegroundProperty, "CallsignBrush");
        _para.Inlines.Add(callRun);
        NewRun();
    }

    private void OnClick(object sender, MouseButtonEventArgs e)
    {
        // A drag that selected text is not a click on a call.
        if (!_box.Selection.IsEmpty) return;
        var pos = _box.GetPositionFromPoint(e.GetPosition(_box), false);
        if (pos?.Parent is Run { Tag: string call }) CallsignClicked?.Invoke(call);
    }
}
