/*
 * Splits a space-separated message into words and classifies it against the station's own call as
 * Cq, FromMe, ToMe or Other, returning the addressed call, sender and trailing text. Calls are
 * compared after stripping angle brackets and, for slash-separated calls, by their longest part.
 */
using System;
using System.Linq;

namespace RttyStation.Core.Ftx;

public sealed record FtxMessageInfo(FtxMessageKind Kind, string? To, string? From, string? Extra)
{
    public static FtxMessageInfo Parse(string text, string myCall)
    {
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var me = (myCall ?? "").Trim().ToUpperInvariant();
        if (parts.Length == 0) return new FtxMessageInfo(FtxMessageKind.Other, null, null, null);
        if (parts[0] == "CQ" || parts[0] == "QRZ")
        {
            int o = 1;
            // A second word of at most four characters with no digit is a modifier, so the sender
            // is one word later: "CQ DX K1ABC FN42" gives from K1ABC and extra FN42, while "CQ
            // K1ABC FN42" keeps o at 1.
            if (parts.Length >= 3 && parts[1].Length <= 4 && !parts[1].Any(char.IsDigit)) o = 2;
            var from = o < parts.Length ? Clean(parts[o]) : null;
            var extra = o + 1 < parts.Length ? parts[o + 1] : null;
            // To is always "CQ"; an empty own call never yields FromMe.
            return new(from != null && from == me && me.Length > 0 ? FtxMessageKind.FromMe : FtxMessageKind.Cq, "CQ", from, extra);
        }
        // Five words with "RR73;" second address two stations from one sender: the first call gets
        // extra "RR73", the second gets the last word.
        if (parts.Length == 5 && parts[1] == "RR73;")
        {
            var @from = Clean(parts[3]);
            var call1 = Clean(parts[0]);
            var call2 = Clean(parts[2]);
            if (me.Length > 0 && SameCall(call1, me)) return new(FtxMessageKind.ToMe, call1, from, "RR73");
            if (me.Length > 0 && SameCall(call2, me)) return new(FtxMessageKind.ToMe, call2, from, parts[4]);
            return new(FtxMessageKind.Other, call1, from, "RR73");
        }
        var to = Clean(parts[0]);
        var from2 = parts.Length > 1 ? Clean(parts[1]) : null;
        var extra2 = parts.Length > 2 ? string.Join(' ', parts.Skip(2)) : null;
        // Being addressed takes precedence over being the sender; an empty own call always gives
        // Other.
        return new(me.Length > 0 && SameCall(to, me) ? FtxMessageKind.ToMe :
            me.Length > 0 && from2 != null && SameCall(from2, me) ? FtxMessageKind.FromMe :
            FtxMessageKind.Other, to, from2, extra2);
    }
    static string Clean(string call) => call.Trim('<', '>');
    public static bool SameCall(string a, string b) => a == b || Portable(a) == Portable(b);
    /// <summary>
    /// "W1ABC/P" gives "W1ABC"; a call without a slash returns itself, and on equal lengths the
    /// earlier part wins because the sort is stable.
    /// </summary>
    internal static string Portable(string c) => c.Split('/').OrderByDescending(p => p.Length).First();
}
