using RttyStation.Core.Tx;

namespace RttyStation.Core.Cw;

/// <summary>International Morse code of letters, figures and punctuation, and the prosigns of
/// <see cref="MacroTags.CwProsigns"/> as their letters run together.</summary>
internal static class Morse
{
    /// <summary>Character to dots and dashes.</summary>
    public static readonly Dictionary<char, string> Codes =
        ("A.- B-... C-.-. D-.. E. F..-. G--. H.... I.. J.--- K-.- L.-.. M-- N-. O--- P.--. Q--.- R.-. " +
         "S... T- U..- V...- W.-- X-..- Y-.-- Z--.. 0----- 1.---- 2..--- 3...-- 4....- 5..... 6-.... " +
         "7--... 8---.. 9----. ..-.-.- ,--..-- ?..--.. /-..-. =-...- +.-.-. --....- (-.--. )-.--.- " +
         "'.----. !-.-.-- :---... ;-.-.-. \".-..-. @.--.-. &.-...")
        .Split(' ').ToDictionary(e => e[0], e => e[1..]);

    /// <summary>The code of a prosign: its letters without the gaps between them.</summary>
    public static string Prosign(string name) => string.Concat(name.ToUpperInvariant().Select(c => Codes[c]));

    /// <summary>Dots and dashes to text; a prosign's pattern reads as its tag, "&lt;AR&gt;".</summary>
    public static readonly Dictionary<string, string> Text = BuildText();

    private static Dictionary<string, string> BuildText()
    {
        var text = Codes.ToDictionary(e => e.Value, e => e.Key.ToString());
        foreach (var p in MacroTags.CwProsigns) text[Prosign(p)] = "<" + p + ">";
        return text;
    }
}
