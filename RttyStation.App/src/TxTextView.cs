/*
 * Turns a RichTextBox into an upper-case Tx composer. Preview handlers for typing, keys and paste
 * cancel WPF's own edit and go through SelectionEditable, DeleteSelection and InsertAtCaret
 * instead. Every position is counted in one flat character sequence from Chars, in which each
 * LineBreak and each paragraph start after the first counts as one '\n', so Text, BoundaryAfter
 * and CharIndexOf use the same indices. The caller moves ConsumedCount and ColoredCount forward
 * with SetConsumed and SetColored, and Clear resets both together with the document.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace RttyStation.App;

/// <summary>
/// Ô soạn Tx trên RichTextBox, tự xử lý nhập/xoá/dán: chữ luôn viết hoa; phần đã gửi
/// (trước ConsumedCount) bị khoá sửa; phần đã tô (trước ColoredCount) mang màu chữ/nền
/// "đã gửi"; Enter chèn LineBreak (xuống dòng mềm) và được đếm là \n.
/// </summary>
public sealed class TxTextView
{
    /// <summary>
    /// Brushes are looked up on every access, so each use picks up the current theme.
    /// </summary>
    private static System.Windows.Media.Brush PendingBrush => ThemeManager.Get("TxPendingBrush");
    private static System.Windows.Media.Brush SentBrush => ThemeManager.Get("TxSentForegroundBrush");
    private static System.Windows.Media.Brush SentBackground => ThemeManager.Get("TxSentBackgroundBrush");
    private readonly RichTextBox _box;

    public TxTextView(RichTextBox box)
    {
        _box = box;
        // Enter is still handled by hand in OnPreviewKeyDown; undo is off, so edits happen only
        // through the handlers wired up below.
        box.AcceptsReturn = true;
        box.IsUndoEnabled = false;
        box.SetResourceReference(Control.ForegroundProperty, "TxPendingBrush");
        Clear();
        box.PreviewTextInput += OnPreviewTextInput;
        box.PreviewKeyDown += OnPreviewKeyDown;
        DataObject.AddPastingHandler(box, OnPasting);
    }

    /// <summary>
    /// Neither count is range-checked, and SetConsumed stores its argument as given.
    /// </summary>
    public int ConsumedCount { get; private set; }
    public int ColoredCount { get; private set; }
    /// <summary>
    /// Rebuilt by walking the whole document, with line breaks coming out as '\n'.
    /// </summary>
    public string Text
    {
        get
        {
            var sb = new StringBuilder();
            foreach (var c in Chars())
            {
                sb.Append(c.Char);
            }

            return sb.ToString();
        }
    }

    public void Focus() => _box.Focus();

    /// <summary>Xoá hết: về tài liệu một paragraph trống.</summary>
    public void Clear()
    {
        _box.Document = new FlowDocument(new Paragraph { Margin = new Thickness(0) })
            { PagePadding = new Thickness(3) };
        ConsumedCount = 0;
        ColoredCount = 0;
    }

    /// <summary>Số ký tự đã gửi: mọi ký tự trước chỉ số này bị khoá sửa.</summary>
    public void SetConsumed(int count) => ConsumedCount = count;

    /// <summary>Tô màu chữ + nền "đã gửi" cho mọi ký tự trước chỉ số; chỉ tăng, không giảm.</summary>
    public void SetColored(int count)
    {
        // Colouring only grows: with ColoredCount 5, SetColored(3) does nothing and SetColored(8)
        // paints characters 0 to 7; only Clear brings it back to zero.
        if (count <= ColoredCount)
        {
            return;
        }

        ColoredCount = count;
        var range = new TextRange(_box.Document.ContentStart, BoundaryAfter(count));
        range.ApplyPropertyValue(TextElement.ForegroundProperty, SentBrush);
        range.ApplyPropertyValue(TextElement.BackgroundProperty, SentBackground);
    }

    /// <summary>
    /// ApplyPropertyValue stores fixed brush values rather than resource references, so after a
    /// theme change both parts are repainted with freshly looked-up brushes.
    /// </summary>
    public void ApplyTheme()
    {
        var d = _box.Document;
        var pendingStart = BoundaryAfter(ColoredCount);
        var pending = new TextRange(pendingStart, d.ContentEnd);
        pending.ApplyPropertyValue(TextElement.ForegroundProperty, PendingBrush);
        pending.ApplyPropertyValue(TextElement.BackgroundProperty, Brushes.Transparent);
        if (ColoredCount > 0)
        {
            var sent = new TextRange(d.ContentStart, pendingStart);
            sent.ApplyPropertyValue(TextElement.ForegroundProperty, SentBrush);
            sent.ApplyPropertyValue(TextElement.BackgroundProperty, SentBackground);
        }
    }

    public void AppendAtEnd(string text)
    {
        // Moving the caret to the end skips the lock check, because the end lies after any
        // consumed text.
        _box.CaretPosition = _box.Document.ContentEnd;
        InsertAtCaret(text);
        _box.ScrollToEnd();
    }

    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Always marked handled so WPF never inserts the text itself; control characters below
        // space, such as tab, are dropped.
        e.Handled = true;
        string t = new(e.Text.Where(c => c >= ' ').ToArray());
        t = t.ToUpperInvariant(); // luôn viết hoa
        // Input is discarded when the selection starts inside the locked part.
        if (t.Length == 0 || !SelectionEditable())
        {
            return;
        }

        DeleteSelection();
        InsertAtCaret(t);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var sel = _box.Selection;
        switch (e.Key)
        {
            case Key.Enter:
                // xuống dòng mềm, không kết thúc paragraph
                e.Handled = true;
                if (SelectionEditable())
                {
                    DeleteSelection();
                    InsertAtCaret("\n");
                }

                break;
            // With no selection, Backspace removes the character before the caret and Delete the
            // one at it: with ConsumedCount 3 and the caret at 3, Backspace is blocked but Delete
            // passes. With a selection, Backspace, Delete and Ctrl+X are blocked if it starts in
            // the locked part.
            case Key.Back when sel.IsEmpty ? CharIndexOf(_box.CaretPosition) <= ConsumedCount
                                           : !SelectionEditable():
            case Key.Delete when sel.IsEmpty ? CharIndexOf(_box.CaretPosition) < ConsumedCount
                                             : !SelectionEditable():
            case Key.X when Keyboard.Modifiers == ModifierKeys.Control && !SelectionEditable():
                e.Handled = true;
                break;
        }
    }

    private void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        // The built-in paste is always cancelled; only Unicode text is taken, with CRLF and lone
        // CR turned into '\n' and letters upper-cased.
        e.CancelCommand();
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string text || !SelectionEditable())
        {
            return;
        }

        DeleteSelection();
        InsertAtCaret(text.Replace("\r\n", "\n").Replace('\r', '\n').ToUpperInvariant());
    }

    /// <summary>
    /// Only the start is checked: a selection starting at or after ConsumedCount lies wholly in the
    /// editable tail.
    /// </summary>
    private bool SelectionEditable() => CharIndexOf(_box.Selection.Start) >= ConsumedCount;

    private void DeleteSelection()
    {
        if (!_box.Selection.IsEmpty)
        {
            _box.Selection.Text = "";
        }
    }

    /// <summary>Chèn văn bản tại caret; mỗi \n thành một LineBreak, chữ mang màu "chờ gửi".</summary>
    private void InsertAtCaret(string text)
    {
        // "AB\nC" splits into "AB" and "C": AB is inserted, then a LineBreak, then C; "\n" gives
        // two empty parts and so one LineBreak only.
        var parts = text.Replace("\r", "").Split('\n');
        for (int i = 0; i < parts.Length; i++)
        {
            if (i > 0)
            {
                var lb = new LineBreak(_box.CaretPosition.GetInsertionPosition(LogicalDirection.Forward));
                _box.CaretPosition = lb.ElementEnd;
            }

            if (parts[i].Length == 0)
            {
                continue;
            }

            // The backward-gravity pointer stays before the inserted text and the forward one ends
            // up after it, so the range covers exactly the new characters.
            var textStart = _box.CaretPosition.GetInsertionPosition(LogicalDirection.Forward);
            var pendingBefore = textStart.GetPositionAtOffset(0, LogicalDirection.Backward);
            var end = textStart.GetPositionAtOffset(0, LogicalDirection.Forward);
            pendingBefore.InsertTextInRun(parts[i]);
            var range = new TextRange(pendingBefore, end);
            // Reset explicitly so new text does not inherit the sent colours of an adjacent run.
            range.ApplyPropertyValue(TextElement.ForegroundProperty, PendingBrush);
            range.ApplyPropertyValue(TextElement.BackgroundProperty, Brushes.Transparent);
            _box.CaretPosition = end;
        }
    }

    private readonly record struct CharItem(TextPointer Before, TextPointer After, char Char);

    /// <summary>
    /// A LineBreak yields one '\n' that spans the element; a paragraph after the first yields '\n'
    /// from its start to its content start, matching the Enter key's single character.
    /// </summary>
    private IEnumerable<CharItem> Chars()
    {
        var doc = _box.Document;
        var p = doc.ContentStart;
        bool firstParagraph = true;
        while (p != null && p.CompareTo(doc.ContentEnd) < 0)
        {
            var ctx = p.GetPointerContext(LogicalDirection.Forward);
            if (ctx == TextPointerContext.Text)
            {
                string run = p.GetTextInRun(LogicalDirection.Forward);
                for (int i = 0; i < run.Length; i++)
                {
                    yield return new CharItem(p.GetPositionAtOffset(i), p.GetPositionAtOffset(i + 1), run[i]);
                }

                p = p.GetPositionAtOffset(run.Length);
                continue;
            }

            if (ctx == TextPointerContext.ElementStart
                && p.GetAdjacentElement(LogicalDirection.Forward) is LineBreak lb)
            {
                yield return new CharItem(p, lb.ElementEnd, '\n');
            }
            else if (ctx == TextPointerContext.ElementStart && p.GetAdjacentElement(LogicalDirection.Forward) is Paragraph para)
            {
                if (!firstParagraph)
                {
                    yield return new CharItem(p, para.ContentStart, '\n');
                }

                firstParagraph = false;
            }

            p = p.GetNextContextPosition(LogicalDirection.Forward);
        }
    }

    /// <summary>
    /// Returns the pointer after the count-th character; for "AB\nC", count 3 gives the position
    /// after the LineBreak, and a count past the end gives the end of the last character.
    /// </summary>
    private TextPointer BoundaryAfter(int count)
    {
        if (count <= 0)
        {
            return _box.Document.ContentStart;
        }

        int i = 0;
        var pointer = _box.Document.ContentStart;
        foreach (var c in Chars())
        {
            pointer = c.After;
            if (++i == count)
            {
                break;
            }
        }

        return pointer;
    }

    /// <summary>
    /// Counts the characters ending at or before the position, which is the index of the character
    /// at it: a caret between B and the LineBreak in "AB\nC" gives 2. Each call rescans the
    /// document.
    /// </summary>
    private int CharIndexOf(TextPointer position)
    {
        int n = 0;
        foreach (var c in Chars())
        {
            if (c.After.CompareTo(position) > 0)
            {
                break;
            }

            n++;
        }

        return n;
    }
}
