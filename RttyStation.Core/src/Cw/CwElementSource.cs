using System.Collections.Concurrent;
using System.Text;
using RttyStation.Core.Tx;

namespace RttyStation.Core.Cw;

/// <summary>
/// Text queue of keyed CW: turns the queued characters into key-down and key-up elements for the
/// transmitter's key line, at <see cref="Wpm"/> words a minute (a dot of 1200/wpm ms, a dash of
/// three dots, one dot between the elements of a character, three between characters, seven
/// between words). A prosign of <see cref="MacroTags.CwProsigns"/> written as a tag, such as
/// "&lt;KN&gt;", is keyed as one character with no gap between its letters.
/// </summary>
public sealed class CwElementSource : ITextTxQueue
{
    /// <summary>A character on the queue that ends the transmission once all before it is keyed.</summary>
    public const char EndMarker = '\u0003';

    private const int LongestTag = 5;   // "<SOS>"

    private readonly ConcurrentQueue<char> _chars = new();
    private readonly Queue<(bool KeyDown, double Dots)> _elements = new();
    private readonly StringBuilder _tag = new();
    private bool _ending;
    private volatile bool _abort;

    public CwElementSource(int wpm) => Wpm = Math.Clamp(wpm, 5, 60);

    public int Wpm { get; }

    public int Pending => _chars.Count;

    /// <summary>Fires for each character as it is taken from the queue for keying.</summary>
    public event Action<char>? CharacterSent;

    public void Enqueue(char c) => _chars.Enqueue(c);
    public void RequestEnd() => _chars.Enqueue(EndMarker);
    public void ClearPending() { while (_chars.TryDequeue(out _)) { } }

    /// <summary>Ends the keying at the next element, whatever is queued.</summary>
    public void Abort() => _abort = true;

    /// <summary>
    /// The next element: key down or up, and for how many milliseconds. While nothing is queued
    /// (or a tag waits for its end) a key-up of one dot keeps the keyer waiting. False once the end
    /// marker has been reached, or after <see cref="Abort"/>.
    /// </summary>
    public bool Next(out bool keyDown, out double milliseconds)
    {
        keyDown = false;
        milliseconds = 1200.0 / Wpm;
        while (_elements.Count == 0)
        {
            if (_abort || _ending) return false;
            if (!_chars.TryDequeue(out char c)) return true;
            if (c == EndMarker)
            {
                Add(_tag.ToString());
                _ending = true;
                continue;
            }
            CharacterSent?.Invoke(c);
            if (c != '<' && _tag.Length == 0) { Add(c.ToString()); continue; }
            _tag.Append(char.ToUpperInvariant(c));
            string tag = _tag.ToString();
            if (c == '>' && MacroTags.CwProsigns.Contains(tag[1..^1])) AddCode(Morse.Prosign(tag[1..^1]));
            else if (c == '>' || _tag.Length >= LongestTag || (!char.IsLetter(c) && _tag.Length > 1)) Add(tag);
            else continue;
            _tag.Clear();
        }
        if (_abort) return false;
        var e = _elements.Dequeue();
        keyDown = e.KeyDown;
        milliseconds *= e.Dots;
        return true;
    }

    /// <summary>Plain text: letters in Morse, a space or line end as a word gap, the rest skipped.</summary>
    private void Add(string text)
    {
        foreach (char c in text.ToUpperInvariant())
        {
            if (c is ' ' or '\n') _elements.Enqueue((false, 4));   // with the 3 after a character, 7
            else if (Morse.Codes.TryGetValue(c, out var code)) AddCode(code);
        }
    }

    private void AddCode(string code)
    {
        for (int i = 0; i < code.Length; i++)
        {
            _elements.Enqueue((true, code[i] == '.' ? 1 : 3));
            _elements.Enqueue((false, i == code.Length - 1 ? 3 : 1));
        }
    }
}
