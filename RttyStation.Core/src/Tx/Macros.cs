using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using RttyStation.Core.Config;
using RttyStation.Core.Localization;

namespace RttyStation.Core.Tx;

/// <summary>
/// Placeholder expansion of the free macros:
///   <MYCALL> <MYNAME> <MYQTH> <MYLOC> <EXCH>            — station data
///   <CALL> <RST> <RSTR> <NAME> <QTH> <EXCHR> <COUNTRY> — current QSO
///   <NR> / <NR+> / <NR-> / <QSOS>                  — serial (live state + delta), QSO count
///   <QSOSMODE>                                     — QSO count of the current mode
///   <DATE> <TIME> <YEAR> (UTC)  <LDATE> <LTIME>    — date/time (local)
///   <FREQ> <MODE> <BAND>                           — tuner state
///   <LAST>                                         — last sent exchange
///   <MYRIG> <MYANT> <MYPWR> <MYINFO1..3>
///   <RX>                                           — return to reception at the end of the text
///   <CLRRX> <CLRTX>                                — clear RX / TX window before sending
///   <LOG>                                          — at the end of transmission open the QSO report
/// Unknown tokens are left as they are (useful for manual macros).
/// </summary>
public static partial class Macros
{
    /// <summary>
    /// Returned verbatim for &lt;RX&gt;, so the marker stays in the expanded text. Being already
    /// upper case, it survives the final upper-casing.
    /// </summary>
    public const string RxToken = "<RX>";
    public const string LogToken = "<LOG>";

    public static readonly string Help =
        "<MYCALL> <MYNAME> <MYQTH> <MYLOC> <EXCH> = dati della tua stazione\n" +
        "<CALL> <RST> <NAME> = campi del QSO in corso, <NR> = numero progressivo (001)\n" +
        "<RX> = torna in ricezione a fine testo (senza, resta in trasmissione)\n" +
        "<LOG> = a fine trasmissione apre il resoconto del QSO per la registrazione";
    /// <summary>
    /// Cap applied by ForMode: enabled macros past the 24th match for a mode are dropped.
    /// </summary>
    public const int MaxCount = 24;

    /// <summary>
    /// This set defines "every text mode": Merge clears a macro's mode list only when all eight are
    /// present.
    /// </summary>
    public static readonly DigitalMode[] TextModes =
        [ DigitalMode.Rtty, DigitalMode.Psk, DigitalMode.Cw, DigitalMode.Hell, DigitalMode.Olivia,
          DigitalMode.Mfsk, DigitalMode.Dominoex, DigitalMode.Thor ];

    // Earlier default texts of some macros (by index), replaced by the current ones.
    public static readonly Dictionary<int, string> PreviousDefaults = new()
    {
        [3] =   "\n<CALL> DE <MYCALL> TNX FER NICE QSO. 73 ES GL <CALL> DE <MYCALL> SK\n<RX>",
        [8] =   "\nTU <MYCALL> TEST\n<RX>",
    };

    // Labels in the 5 supported localizations (same order as Strings.Languages).
    public static readonly string[][] DefaultLabels =
    [
        // IT, EN, DE, FR, ES
        ["CQ", "Risposta", "Rapporto", "73", "QRZ?", "AGN?", "CQ Test", "Scambio", "TU", "Chiamo", "Rispondo", "Ripeti"],
        ["CQ", "Answer", "Report", "73", "QRZ?", "AGN?", "CQ Test", "Exchange", "TU", "Call", "Reply", "Repeat"],
        ["CQ", "Antwort", "Rapport", "73", "QRZ?", "AGN?", "CQ Test", "Austausch", "TU", "Anruf", "Antworten", "Wiederholen"],
        ["CQ", "Réponse", "Rapport", "73", "QRZ?", "AGN?", "CQ Test", "Échange", "TU", "Appel", "Répondre", "Répéter"],
        ["CQ", "Respuesta", "Informe", "73", "QRZ?", "AGN?", "CQ Test", "Intercambio", "TU", "Llamar", "Responder", "Repetir"],
    ];

    /// <summary>Expands all macro tokens with the current QSO state.</summary>
    public static string Expand(string text, MacroContext ctx) => Prepare(text, ctx).Text;

    /// <summary>Expands the macros and reports the control flags (<c>CLRRX</c>, <c>CLRTX</c>, serial delta)
    /// back to the caller.</summary>
    public static PreparedMacro Prepare(string text, MacroContext ctx)
    {
        // Invariant culture keeps digits and date separators fixed whatever the system locale is.
        var inv = CultureInfo.InvariantCulture;
        bool clearRx = false, clearTx = false;
        int delta = 0;

        // Tokens are replaced left to right, then the whole result is upper-cased, literal text
        // and substituted values alike. The flags and delta are collected as side effects of this
        // single pass.
        string result = TokenRegex().Replace(text, m =>
        {
            // Token names are case-insensitive, so <nr+> behaves as <NR+>.
            string token = m.Groups[1].Value.ToUpperInvariant();
            switch (token)
            {
                // Controlli
                case "CLRRX": clearRx = true; return "";
                case "CLRTX": clearTx = true; return "";
                // The delta affects only <NR> tokens that come later in the text, and it is also
                // returned. With Serial 7, "<NR+><NR>" gives "008", while "<NR><NR+>" gives "007"
                // and still reports delta 1.
                case "NR+":   delta++; return "";
                case "NR-":   delta--; return "";

                // Stazione
                case "MYCALL": return ctx.MyCall;
                case "MYNAME": return ctx.MyName;
                case "MYQTH":  return ctx.MyQth;
                case "MYLOC":  return ctx.MyLocator;
                case "EXCH":   return ctx.MyExchange;
                case "MYRIG":  return ctx.MyRig;
                case "MYANT":  return ctx.MyAntenna;
                case "MYPWR":  return ctx.MyPower;
                case "MYINFO1": return ctx.MyInfo1;
                case "MYINFO2": return ctx.MyInfo2;
                case "MYINFO3": return ctx.MyInfo3;

                // QSO in corso
                case "CALL":   return ctx.Call;
                case "RST":    return ctx.Rst;
                case "RSTR":   return ctx.RstReceived;
                case "NAME":   return ctx.Name;
                case "QTH":    return ctx.Qth;
                case "EXCHR":  return ctx.ExchangeReceived;   // exchange ricevuto
                case "COUNTRY": return ctx.Country;

                // Stato transceiver (e ultimo scambio inviato)
                case "BAND":   return ctx.Band;
                case "FREQ":   return ctx.Frequency;
                case "MODE":   return ctx.Mode;
                case "NR":
                {
                    // Never below 1, so Serial 0 with one <NR-> still sends "001". Three digits
                    // are only a minimum: 1234 stays "1234".
                    int n = Math.Max(1, ctx.Serial + delta);
                    // Cutting happens after padding, so 90 becomes "090" and is sent as "TNT".
                    return CutIfNeeded(n.ToString("000", inv), ctx.CutNumbers);
                }
                case "DATE":   return ctx.UtcNow.ToString("yyyy-MM-dd", inv);
                case "TIME":   return ctx.UtcNow.ToString("HHmm", inv);
                // The local variants convert ctx.UtcNow, while the other date tokens use it as
                // UTC.
                case "LDATE": return ctx.UtcNow.ToLocalTime().ToString("dd/MM/yyyy", inv);
                case "LTIME": return ctx.UtcNow.ToLocalTime().ToString("HH:mm", inv);
                case "YEAR":   return ctx.UtcNow.ToString("yyyy", inv);
                // A missing counter yields 0 instead of failing.
                case "QSOS":   return (ctx.QsoCount?.Invoke() ?? 0).ToString(inv);
                case "QSOSMODE": return (ctx.QsoCountMode?.Invoke() ?? 0).ToString(inv);
                case "LAST":   return ctx.LastSent;   // last sent exchange
                case "RX":     return RxToken;        // RX back at the END of the text
                case "LOG":    return LogToken;       // at the end of the transmission open the QSO report

                // Unknown tokens, such as <KN> and <SK> in the CW defaults, keep their original
                // text.
                default: return m.Value;             // unknown macro: left untouched
            }
        }).ToUpperInvariant();

        return new PreparedMacro(result, clearRx, clearTx, delta);
    }

    /// <summary>
    /// A token is letters and digits with an optional trailing + or -. Anything containing spaces
    /// or other characters is not matched and stays literal.
    /// </summary>
    [GeneratedRegex(@"<([A-Za-z0-9]+[+\-]?)>")]
    private static partial Regex TokenRegex();

    /// <summary>Cut numbers for sending: 0→T, 9→N (only when <paramref name="cut"/> is set).</summary>
    public static string CutIfNeeded(string number, bool cut) =>
        cut ? number.Replace('0', 'T').Replace('9', 'N') : number;

    public static string ModeName(DigitalMode m) => m switch
    {
        DigitalMode.Rtty => "RTTY", DigitalMode.Psk => "PSK", DigitalMode.Cw => "CW",
        DigitalMode.Hell => "Hell", DigitalMode.Olivia => "Olivia / Contestia", DigitalMode.Mfsk => "MFSK",
        DigitalMode.Dominoex => "DominoEX", DigitalMode.Thor => "THOR",
        _ => m.ToString(),
    };

    /// <summary>The enabled macros that apply to a mode (at most <see cref="MaxCount"/>). Each element
    /// carries its index in list <paramref name="all"/>.</summary>
    public static List<(int Index, MacroDefinition Macro)> ForMode(IList<MacroDefinition> all, DigitalMode mode)
    {
        var result = new List<(int Index, MacroDefinition Macro)>();
        // i keeps the position in all, so disabled or non-matching macros leave gaps in the
        // returned indices.
        for (int i = 0; i < all.Count && result.Count < MaxCount; i++)
        {
            var m = all[i];
            if (m.Enabled && m.AppliesTo(mode)) result.Add((i, m));
        }
        return result;
    }

    /// <summary>Default unified macro list: the <see cref="Defaults"/> for all text modes except CW,
    /// followed by the <see cref="CwDefaults"/> for CW only.</summary>
    public static List<MacroDefinition> UnifiedDefaults()
    {
        // Text-mode defaults exclude CW, and the CW defaults apply only to CW. The result holds 24
        // entries, text ones first.
        DigitalMode[] notCw = TextModes.Where(m => m != DigitalMode.Cw).ToArray();
        var textMacros = Defaults().Select(d => new MacroDefinition(d.Label, d.Text, notCw)).ToList();
        textMacros.AddRange(CwDefaults().Select(d => new MacroDefinition(d.Label, d.Text, new[] { DigitalMode.Cw })));
        return textMacros;
    }

    /// <summary>Merges the per-mode lists into a single list: macros with the same Label+Text are
    /// unified and collect the modes they appear in; new macros of a mode are inserted next to the
    /// ones already shared, keeping the relative order. A macro present in all text modes gets
    /// no mode list (Null = available everywhere).</summary>
    public static List<MacroDefinition> Merge(params IEnumerable<(DigitalMode Mode, List<MacroDefinition>? Macros)> lists)
    {
        var unified = new List<MacroDefinition>();
        foreach (var (mode, macros) in lists)
        {
            if (macros == null) continue;
            // The anchor is the first unified macro that this mode's list also contains. Starting
            // just before it puts new macros that precede any shared one ahead of it. For example,
            // unified [A,B] with list [X,A,C] becomes [X,A,C,B].
            int anchor = unified.FindIndex(u => macros.Any(m => m.Label == u.Label && m.Text == u.Text));
            int mergePos = (anchor >= 0 ? anchor : unified.Count) - 1; // insert before the first macro already shared, if any
            foreach (var m in macros)
            {
                int hit = -1;
                // The search starts after the last match, so order matters. Unified [A,B] with
                // list [B,A] matches B, then adds a second A for this mode only.
                for (int i = mergePos + 1; i < unified.Count; i++)
                    if (unified[i].Label == m.Label && unified[i].Text == m.Text) { hit = i; break; }
                // Modes are stored as enum names, and the final pass that clears full mode lists
                // compares those strings.
                if (hit >= 0) { unified[hit].Modes.Add(mode.ToString()); mergePos = hit; } // advances right after each copy found
                else
                {
                    // The clone gets a fresh list holding only this mode, so the input macro's
                    // modes are not touched.
                    var copy = m.Clone(); copy.Modes = [mode.ToString()];
                    unified.Insert(mergePos + 1, copy);
                    mergePos++;
                }
            }
        }
        // Mode list = all text modes (CW included)? -> "no mode" = applies to all.
        foreach (var u in unified)
            if (TextModes.All(t => u.Modes.Contains(t.ToString())))
                u.Modes = null;
        return unified;
    }

    /// <summary>Index of the default macro with the given label (in any language), or -1.</summary>
    public static int DefaultIndexOf(string label)
    {
        // Languages are searched in order and the first exact, case-sensitive match wins. A
        // label's index is the same in every language.
        foreach (string[] lang in DefaultLabels)
        {
            int i = System.Array.IndexOf(lang, label);
            if (i >= 0) return i;   // label found in this language? Return it.
        }
        return -1;
    }

    /// <summary>Label to display: the default label in the current language if <paramref name="stored"/>
    /// is one of the default labels, otherwise <paramref name="stored"/> itself.</summary>
    public static string LocalizedLabel(string stored)
    {
        // An unlisted current language or a custom label returns stored unchanged. "Risposta"
        // shows as "Answer" when the current language maps to the English row.
        int lang = System.Array.IndexOf(Strings.Languages, Strings.Current), i = DefaultIndexOf(stored);
        return lang >= 0 && i >= 0 ? DefaultLabels[lang][i] : stored;
    }

    /// <summary>Copy of the macros (each one cloned).</summary>
    public static List<MacroDefinition> Copy(IEnumerable<MacroDefinition> macros) => macros.Select(m => m.Clone()).ToList();

    /// <summary>12 default CW macros.</summary>
    public static List<MacroDefinition> CwDefaults() =>
    [
        new MacroDefinition("CQ",       "CQ CQ CQ DE <MYCALL> <MYCALL> <MYCALL> K <RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("Risposta", "<CALL> DE <MYCALL> <MYCALL> K <RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("Rapporto", "<CALL> DE <MYCALL> TNX FER CALL UR RST <RST> <RST> NAME <MYNAME> <MYNAME> QTH <MYQTH> <MYQTH> HW? <CALL> DE <MYCALL> <KN> <RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("73",       "<CALL> DE <MYCALL> TNX FER QSO 73 GL <SK> <LOG><RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("QRZ?",     "QRZ? DE <MYCALL> K <RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("AGN?",     "AGN? <RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("CQ Test",  "CQ TEST <MYCALL> <MYCALL> TEST <RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("Scambio",  "<CALL> 5NN <EXCH> <RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("TU",       "TU <MYCALL> TEST <LOG><RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("Chiamo",   "<MYCALL> <RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("Rispondo", "TU 5NN <EXCH> <RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("Ripeti",   "? <RX>", Array.Empty<DigitalMode>()),
    ];

    /// <summary>12 default macros for the text modes.</summary>
    public static List<MacroDefinition> Defaults() =>
    [
        new MacroDefinition("CQ",       "\nCQ CQ CQ DE <MYCALL> <MYCALL> <MYCALL> PSE K\n<RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("Risposta", "\n<CALL> <CALL> DE <MYCALL> <MYCALL> <MYCALL> K\n<RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("Rapporto", "\n<CALL> DE <MYCALL> GM ES TNX FER CALL. UR RST <RST> <RST> NAME <MYNAME> <MYNAME> QTH <MYQTH> LOC <MYLOC> HW? <CALL> DE <MYCALL> K\n<RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("73",       "\n<CALL> DE <MYCALL> TNX FER NICE QSO. 73 ES GL <CALL> DE <MYCALL> SK\n<LOG><RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("QRZ?",     "\nQRZ? DE <MYCALL> K\n<RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("AGN?",     "\n<CALL> AGN AGN PSE K\n<RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("CQ Test",  "\nCQ <MYCALL> <MYCALL> TEST\n<RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("Scambio",  "\n<CALL> 599 <EXCH> <EXCH> <CALL>\n<RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("TU",       "\nTU <MYCALL> TEST\n<LOG><RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("Chiamo",   "\n<MYCALL> <MYCALL>\n<RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("Rispondo", "\nTU 599 <EXCH> <EXCH> <MYCALL>\n<RX>", Array.Empty<DigitalMode>()),
        new MacroDefinition("Ripeti",   "\nAGN AGN\n<RX>", Array.Empty<DigitalMode>()),
    ];
}
