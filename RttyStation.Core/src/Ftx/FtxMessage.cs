/*
 * Packs text into a 77-bit FT8/FT4 payload and unpacks it again. Encode upper-cases and splits the
 * text, then tries the structured packers in a fixed order, then telemetry, then free text; the
 * first that returns bits wins. It writes those bits into Payload, most significant first. Decode
 * rebuilds the 77-bit value, chooses the message type from the low three bits (i3) and, when i3 is
 * 0, from the three above them (n3), then reads the fields back in the order they were packed.
 * Call fields share one 28-bit layout: tokens, then 22-bit hashes, then calls in the basic form.
 * Calls read or packed in full are learned by the optional hash table.
 */
namespace RttyStation.Core.Ftx;

/// <summary>
/// The values 0 to 9 are explicit, so Unknown takes 10.
/// </summary>
public enum FtxMessageType
{
    FreeText = 0,
    Dxpedition = 1,
    EuVhf = 2,
    ArrlFd = 3,
    Telemetry = 4,
    Contesting = 5,
    Standard = 6,
    ArrlRtty = 7,
    NonstdCall = 8,
    Wwrof = 9,
    Unknown,
}

public enum FtxMessageKind
{
    /// <summary>
    /// Other is zero, so a default FtxMessageKind is Other.
    /// </summary>
    Other,

    /// <summary>Chiamata generale.</summary>
    Cq,

    /// <summary>Indirizzato a me: risposta, rapporto o saluto.</summary>
    ToMe,

    /// <summary>Detto da me.</summary>
    FromMe,
}

/// <summary>
/// Ok is zero; every other member is an error.
/// </summary>
public enum FtxMessageRc
{
    /// <summary>
    /// Decode also returns ErrorGrid for exchange fields out of range, such as a Field Day section,
    /// an RTTY multiplier or a six-character grid.
    /// </summary>
    Ok, ErrorCallsign1, ErrorCallsign2, ErrorSuffix, ErrorGrid, ErrorType, InvalidCharacters,
}

public enum FtxCharTable
{
    /// <summary>
    /// Each member's value indexes Tables through Index and Char, so the member order must match
    /// the order of the strings in Tables.
    /// </summary>
    Full,
    AlphanumSpaceSlash,
    AlphanumSpace,
    LettersSpace,
    Alphanum,
    Numeric,
}

/// <summary>
/// One 77-bit message of FT8/FT4 (also carried by Q65 and MSK144): <see cref="Encode"/> packs
/// text into <see cref="Payload"/>, <see cref="Decode"/> unpacks it. Calls sent as hashes are
/// resolved through a <see cref="FtxCallsignHashTable"/>; an unknown hash prints as &lt;...&gt;.
/// </summary>
public sealed class FtxMessage
{
    /// <summary>
    /// The call field is split into ranges: below NTokens for tokens, then Max22 (2^22) hash
    /// values, then basic calls. MaxGrid4 is 18 × 18 × 10 × 10, the number of four-character grids.
    /// </summary>
    private const long NTokens = 2063592, Max22 = 4194304, MaxGrid4 = 32400;
    /// <summary>
    /// Table sizes are 42, 38, 37, 27, 36 and 10 characters, the radices used by the packers below.
    /// </summary>
    private static readonly string[] Tables =
    {
        " 0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ+-./?", " 0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ/",
        " 0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ", " ABCDEFGHIJKLMNOPQRSTUVWXYZ",
        "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ", "0123456789",
    };
    /// <summary>ARRL/RAC sections of the Field Day message, numbered from 1.</summary>
    private static readonly string[] Sections = ("AB AK AL AR AZ BC CO CT DE EB EMA ENY EPA EWA GA GH IA ID IL IN KS KY LA LAX NS MB MDC ME MI MN MO MS MT NC ND NE NFL NH NL NLI NM NNJ NNY TER NTX NV OH OK ONE ONN ONS OR ORG PAC PR QC RI SB SC SCV SD SDG SF SFL SJV SK SNJ STX SV TN UT VA VI VT WCF WI WMA WNY WPA WTX WV WWA WY DX PE NB").Split(' ');
    /// <summary>States, provinces and DX numbers of the RTTY Roundup message.</summary>
    private static readonly string[] Mults = ("AL AK AZ AR CA CO CT DE FL GA HI ID IL IN IA KS KY LA ME MD MA MI MN MS MO MT NE NV NH NJ NM NY NC ND OH OK OR PA RI SC SD TN TX UT VT VA WA WV WI WY NB NS QC ON MB SK AB BC NWT NF LB NU YT PEI DC DR FR GD GR OV ZH ZL").Split(' ')
        .Concat(Enumerable.Range(1, 99).Select(i => "X" + i.ToString("00"))).ToArray();

    /// <summary>The 77 message bits, most significant first (bit 0 = top bit of byte 0).</summary>
    public byte[] Payload { get; } = new byte[10];

    /// <summary>
    /// Returns -1 for a character outside the table. In AlphanumSpaceSlash the space is at index 0,
    /// which PackNonstd relies on.
    /// </summary>
    private static int Index(char c, FtxCharTable t) => Tables[(int)t].IndexOf(c);
    /// <summary>
    /// The index must be below the table length; every caller reduces it with a modulo first.
    /// </summary>
    private static char Char(long i, FtxCharTable t) => Tables[(int)t][(int)i];

    /// <summary>Packs <paramref name="text"/> into the first 77-bit type that can carry it.</summary>
    public static FtxMessageRc Encode(string text, FtxCallsignHashTable? table, out FtxMessage msg)
    {
        msg = new FtxMessage();
        // Null becomes empty, and runs of spaces collapse: "cq  dx k1abc" gives the words CQ, DX,
        // K1ABC and the normalised text "CQ DX K1ABC".
        string[] t = (text ?? "").ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string norm = string.Join(' ', t);
        if (norm.Length == 0) return FtxMessageRc.ErrorType;
        // '<', '>' and ';' are let through here only because the structured packers use them; free
        // text cannot carry them.
        if (norm.Any(c => c is not ('<' or '>' or ';') && Index(c, FtxCharTable.Full) < 0)) return FtxMessageRc.InvalidCharacters;
        var calls = new List<string>();
        UInt128? bits = null;
        // Order matters because the first packer to return bits wins. The list is cleared before
        // each try, so calls collected by a packer that then fails are dropped.
        foreach (var pack in new Func<string[], List<string>, UInt128?>[] { PackDxpedition, PackStandard, PackRtty, PackFieldDay, PackEuVhf, PackNonstd })
        {
            calls.Clear();
            if ((bits = pack(t, calls)) != null) break;
        }
        // Telemetry is tried before free text, so a single word of hex digits such as "CAFE" is
        // packed as telemetry.
        bits ??= PackTelemetry(t) ?? PackFreeText(norm);
        if (bits is not UInt128 v)
            return norm.Any(c => c is '<' or '>' or ';') ? FtxMessageRc.InvalidCharacters : FtxMessageRc.ErrorType;
        // The table learns the calls only after packing succeeded, so a failed Encode leaves it
        // unchanged.
        foreach (var call in calls) table?.Add(call);
        // Bit i counts from the most significant of the 77 and goes to byte i / 8 at mask 0x80 >>
        // (i % 8). The last byte uses only its top five bits.
        for (int i = 0; i < 77; i++)
            if (((v >> (76 - i)) & 1) != 0) msg.Payload[i >> 3] |= (byte)(0x80 >> (i & 7));
        return FtxMessageRc.Ok;
    }

    /// <summary>Unpacks the payload into text; calls read in full are added to <paramref name="table"/>.</summary>
    public FtxMessageRc Decode(FtxCallsignHashTable? table, out string text)
    {
        text = "";
        UInt128 v = 0;
        // Inverse of the loop in Encode: bits are shifted in most significant first.
        for (int i = 0; i < 77; i++) v = (v << 1) | (uint)((Payload[i >> 3] >> (7 - (i & 7))) & 1);
        int pos = 0;
        // Get returns the next n bits from the top and advances pos, so fields must be read in the
        // same order as they were packed. The first Get(28) returns v >> 49.
        long Get(int n) { pos += n; return (long)(ulong)((v >> (77 - pos)) & ((UInt128.One << n) - 1)); }
        // The packers append i3 last, so it sits in the lowest three bits. Telemetry ends with n3
        // = 5 and i3 = 0, for example.
        int i3 = (int)(v & 7), n3 = (int)((v >> 3) & 7);
        var type = i3 switch
        {
            0 => n3 switch
            {
                0 => FtxMessageType.FreeText, 1 => FtxMessageType.Dxpedition, 3 or 4 => FtxMessageType.ArrlFd,
                5 => FtxMessageType.Telemetry, _ => FtxMessageType.Unknown,
            },
            1 or 2 => FtxMessageType.Standard, 3 => FtxMessageType.ArrlRtty, 4 => FtxMessageType.NonstdCall,
            5 => FtxMessageType.Wwrof, _ => FtxMessageType.Unknown,
        };
        string? c1, c2;
        switch (type)
        {
            case FtxMessageType.FreeText:
            {
                // The 71 bits above n3 and i3 hold 13 base-42 digits. The last character comes
                // from the lowest digit, and trailing pad spaces are trimmed.
                UInt128 f = v >> 6;
                var chars = new char[13];
                for (int i = 12; i >= 0; i--) { chars[i] = Char((long)(ulong)(f % 42), FtxCharTable.Full); f /= 42; }
                text = new string(chars).Trim();
                break;
            }
            case FtxMessageType.Telemetry:
                // Leading zeros are dropped, so "00AB" comes back as "AB" and a zero value prints
                // "0".
                text = ((v >> 6) == 0 ? "0" : (v >> 6).ToString("X").TrimStart('0'));
                break;
            case FtxMessageType.Dxpedition:
            {
                c1 = Unpack28(Get(28), false, 1, table); c2 = Unpack28(Get(28), false, 1, table);
                // The report is stored as (dB + 30) / 2. An odd report such as -07 gives 11, which
                // decodes as 2 × 11 - 30 = -08.
                long h10 = Get(10), r5 = Get(5);
                // Tokens are rejected here because this message only carries real calls.
                if (c1 is null || c1.StartsWith("CQ") || c1 is "DE" or "QRZ") return FtxMessageRc.ErrorCallsign1;
                if (c2 is null || c2.StartsWith("CQ") || c2 is "DE" or "QRZ") return FtxMessageRc.ErrorCallsign2;
                text = $"{c1} RR73; {c2} <{table?.Lookup(FtxCallsignHashType.Bits10, (int)h10) ?? "..."}> {Report(2 * r5 - 30)}";
                break;
            }
            case FtxMessageType.ArrlFd:
            {
                c1 = Unpack28(Get(28), false, 1, table); c2 = Unpack28(Get(28), false, 1, table);
                // The four transmitter bits cover 1 to 16 when n3 is 3 and 17 to 32 when n3 is 4.
                // With n3 = 4 and a field of 0, this gives 17. Class values 0 to 5 stand for A to
                // F.
                long r = Get(1), ntx = Get(4) + (n3 == 4 ? 17 : 1), cls = Get(3), sec = Get(7);
                if (c1 is null) return FtxMessageRc.ErrorCallsign1;
                if (c2 is null) return FtxMessageRc.ErrorCallsign2;
                // Sections is numbered from 1, so 0 is invalid.
                if (cls > 5 || sec < 1 || sec > Sections.Length) return FtxMessageRc.ErrorGrid;
                text = $"{c1} {c2} {(r == 1 ? "R " : "")}{ntx}{(char)('A' + cls)} {Sections[sec - 1]}";
                break;
            }
            case FtxMessageType.Standard:
            {
                // Each call is followed by its suffix bit. C# evaluates arguments left to right,
                // so Get(28) runs before Get(1) as the layout requires.
                c1 = Unpack28(Get(28), Get(1) == 1, i3, table);
                c2 = Unpack28(Get(28), Get(1) == 1, i3, table);
                long r = Get(1), g = Get(15);
                if (c1 is null) return FtxMessageRc.ErrorCallsign1;
                if (c2 is null) return FtxMessageRc.ErrorCallsign2;
                // Below MaxGrid4, g is a grid. Above it, offsets 1 to 4 are blank, RRR, RR73 and
                // 73, and from 5 up a report n - 35, so 32427 gives -08. Offset 0 gives null.
                string? extra = g < MaxGrid4 ? (r == 1 ? "R " : "") + Grid4(g)
                    : (g - MaxGrid4) switch
                    {
                        1 => "", 2 => "RRR", 3 => "RR73", 4 => "73",
                        >= 5 and var n => (r == 1 ? "R" : "") + Report(n - 35), _ => null,
                    };
                if (extra is null) return FtxMessageRc.ErrorGrid;
                // TrimEnd drops the trailing space when extra is empty, giving just "K1ABC W9XYZ".
                text = $"{c1} {c2} {extra}".TrimEnd();
                break;
            }
            case FtxMessageType.ArrlRtty:
            {
                long tu = Get(1);
                c1 = Unpack28(Get(28), false, 1, table); c2 = Unpack28(Get(28), false, 1, table);
                // The RST middle digit is stored minus 2, so 0 to 7 stand for 2 to 9.
                long r = Get(1), r3 = Get(3), s = Get(13);
                if (c1 is null) return FtxMessageRc.ErrorCallsign1;
                if (c2 is null) return FtxMessageRc.ErrorCallsign2;
                // Values below 8000 are serial numbers printed with four digits; from 8000 up they
                // index Mults.
                if (s >= 8000 + Mults.Length) return FtxMessageRc.ErrorGrid;
                text = $"{(tu == 1 ? "TU; " : "")}{c1} {c2} {(r == 1 ? "R " : "")}5{r3 + 2}9 {(s < 8000 ? s.ToString("0000") : Mults[s - 8000])}";
                break;
            }
            case FtxMessageType.NonstdCall:
            {
                long h12 = Get(12), n58 = Get(58), flip = Get(1), r2 = Get(2), cq = Get(1);
                var chars = new char[11];
                // The full call is 11 base-38 digits without padding, so a short call decodes with
                // leading spaces, which are trimmed.
                for (int i = 10; i >= 0; i--) { chars[i] = Char(n58 % 38, FtxCharTable.AlphanumSpaceSlash); n58 /= 38; }
                string full = new string(chars).Trim();
                // This code is used for a bad full call in either position.
                if (full.Length < 3 || full.Contains(' ')) return FtxMessageRc.ErrorCallsign2;
                // The full call is learned before the hash lookup below.
                table?.Add(full);
                string hashed = "<" + (table?.Lookup(FtxCallsignHashType.Bits12, (int)h12) ?? "...") + ">";
                string extra = r2 switch { 1 => " RRR", 2 => " RR73", 3 => " 73", _ => "" };
                // In the CQ form the hash, flip and r2 fields are ignored. flip 0 puts the hashed
                // call first.
                text = cq == 1 ? "CQ " + full : (flip == 0 ? $"{hashed} {full}" : $"{full} {hashed}") + extra;
                break;
            }
            case FtxMessageType.Wwrof:
            {
                // PackEuVhf writes this layout with i3 = 5: hashes of 12 and 22 bits, the R bit,
                // the RST digit, an 11-bit serial and a 25-bit six-character grid.
                long h12 = Get(12), h22 = Get(22), r = Get(1), r3 = Get(3), s = Get(11), g = Get(25);
                var grid = new char[6];
                long[] radix = { 18, 18, 10, 10, 24, 24 };
                // Mixed radix 18, 18, 10, 10, 24, 24 with digits at positions 2 and 3. The
                // product, 18662400, is below 2^25, so anything left in g is out of range.
                for (int i = 5; i >= 0; i--) { grid[i] = (char)((i is 2 or 3 ? '0' : 'A') + g % radix[i]); g /= radix[i]; }
                if (g != 0) return FtxMessageRc.ErrorGrid;
                text = $"<{table?.Lookup(FtxCallsignHashType.Bits12, (int)h12) ?? "..."}> <{table?.Lookup(FtxCallsignHashType.Bits22, (int)h22) ?? "..."}> {(r == 1 ? "R " : "")}5{r3 + 2}{s:0000} {new string(grid)}";
                break;
            }
            default:
                // Unknown type codes return ErrorType and leave text empty.
                return FtxMessageRc.ErrorType;
        }
        return FtxMessageRc.Ok;
    }

    /// <summary>
    /// Zero uses the positive section and prints "+00".
    /// </summary>
    private static string Report(long dB) => dB.ToString("+00;-00");

    /// <summary>
    /// Inverse of g = (L1 × 18 + L2) × 100 + d1 × 10 + d2. FN42 is (5 × 18 + 13) × 100 + 42 =
    /// 10342.
    /// </summary>
    private static string Grid4(long g) =>
        new(new[] { (char)('A' + g / 1800), (char)('A' + g / 100 % 18), (char)('0' + g / 10 % 10), (char)('0' + g % 10) });

    /// <summary>
    /// A sign is required: "-08", "+5" and "-8" parse, but "08" does not.
    /// </summary>
    private static int? ParseReport(string s) =>
        s.Length is 2 or 3 && s[0] is '+' or '-' && s[1..].All(char.IsAsciiDigit) ? int.Parse(s) : null;

    /// <summary>
    /// At least one character must sit between the brackets, so "&lt;&gt;" fails.
    /// </summary>
    private static bool Bracketed(string s) => s.Length > 2 && s[0] == '<' && s[^1] == '>';

    /// <summary>Adds fields to the bit accumulator, most significant field first.</summary>
    private static UInt128 Put(UInt128 v, UInt128 x, int n) => (v << n) | (x & ((UInt128.One << n) - 1));

    /// <summary>A call in the basic form: 1-2 character prefix, one digit, up to 3 letters; -1 if it is not.</summary>
    private static long PackBasic(string c)
    {
        // Rewrites these prefixes to fit the basic layout, and Unpack28 reverses them. "3DA0XYZ"
        // becomes "3D0XYZ", and "3XY1AB" becomes "QY1AB".
        if (c.StartsWith("3DA0") && c.Length > 4) c = "3D0" + c[4..];
        else if (c.StartsWith("3X") && c.Length > 2 && char.IsAsciiLetter(c[2])) c = "Q" + c[2..];
        // A digit at index 2 means a two-character prefix. A digit at index 1 means one character,
        // padded with a leading space, so "K1ABC" becomes " K1ABC".
        if (c.Length is >= 4 and <= 6 && char.IsAsciiDigit(c[2])) { }
        else if (c.Length is >= 3 and <= 5 && char.IsAsciiDigit(c[1])) c = " " + c;
        else return -1;
        c = c.PadRight(6);
        var t = new[] { FtxCharTable.AlphanumSpace, FtxCharTable.Alphanum, FtxCharTable.Numeric,
            FtxCharTable.LettersSpace, FtxCharTable.LettersSpace, FtxCharTable.LettersSpace };
        int[] r = { 37, 36, 10, 27, 27, 27 };
        long n = 0;
        for (int i = 0; i < 6; i++)
        {
            int j = Index(c[i], t[i]);
            // A space right after the digit is rejected, so at least one suffix letter is
            // required.
            if (j < 0 || (i == 3 && j == 0)) return -1;
            // Mixed radix 37, 36, 10, 27, 27, 27, at most 262177560 values.
            n = n * r[i] + j;
        }
        return n;
    }

    /// <summary>The 28-bit call field: token (DE, QRZ, CQ, CQ nnn, CQ abcd), 22-bit hash or call.</summary>
    private static long Pack28(string s, List<string> calls)
    {
        if (s is "DE") return 0;
        if (s is "QRZ") return 1;
        if (s is "CQ") return 2;
        if (s.StartsWith("CQ "))
        {
            string m = s[3..];
            // "CQ nnn" takes the values 3 to 1002.
            if (m.Length == 3 && m.All(char.IsAsciiDigit)) return 3 + int.Parse(m);
            if (m.Length is < 1 or > 4 || !m.All(char.IsAsciiLetterUpper)) return -1;
            // Letters count A = 1 in base 27: "CQ DX" is 1003 + 4 × 27 + 24 = 1135.
            return 1003 + m.Aggregate(0L, (a, c) => a * 27 + c - 'A' + 1);
        }
        if (Bracketed(s))
        {
            string c = s[1..^1];
            // A null Hash22 result rejects the call.
            if (c.Length < 3 || FtxCallsignHashTable.Hash22(c) is not int h) return -1;
            calls.Add(c);
            return NTokens + h;
        }
        long n = PackBasic(s);
        if (n < 0) return -1;
        calls.Add(s);
        // NTokens + Max22 + 262177560 equals 2^28, so basic calls fill the field to its top.
        return NTokens + Max22 + n;
    }

    private static string? Unpack28(long n, bool suffix, int i3, FtxCallsignHashTable? table)
    {
        if (n < NTokens)
        {
            if (n < 3) return n == 0 ? "DE" : n == 1 ? "QRZ" : "CQ";
            if (n < 1003) return "CQ " + (n - 3).ToString("000");
            // A modifier needs at most four base-27 digits, so larger values are invalid.
            if ((n -= 1003) >= 27 * 27 * 27 * 27) return null;
            var m = new char[4];
            for (int i = 3; i >= 0; i--) { m[i] = Char(n % 27, FtxCharTable.LettersSpace); n /= 27; }
            string mod = new string(m).Trim();
            // An empty modifier or one with a space between letters does not come from Pack28, so
            // it is rejected.
            return mod.Length == 0 || mod.Contains(' ') ? null : "CQ " + mod;
        }
        if ((n -= NTokens) < Max22) return "<" + (table?.Lookup(FtxCallsignHashType.Bits22, (int)n) ?? "...") + ">";
        n -= Max22;
        var c = new char[6];
        int[] r = { 37, 36, 10, 27, 27, 27 };
        var t = new[] { FtxCharTable.AlphanumSpace, FtxCharTable.Alphanum, FtxCharTable.Numeric,
            FtxCharTable.LettersSpace, FtxCharTable.LettersSpace, FtxCharTable.LettersSpace };
        // After dividing out the other five radices, the first digit must be below 37.
        for (int i = 5; i >= 0; i--) { if (i == 0 && n >= 37) return null; c[i] = Char(n % r[i], t[i]); n /= r[i]; }
        string call = new string(c).Trim();
        if (call.Contains(' ') || call.Length < 3) return null;
        // Reverses the prefix rewrites in PackBasic. Any decoded call that starts with Q and a
        // letter becomes 3X.
        if (call.StartsWith("3D0") && call.Length > 3) call = "3DA0" + call[3..];
        else if (call[0] == 'Q' && char.IsAsciiLetter(call[1])) call = "3X" + call[1..];
        // The suffix bit means /P under i3 = 2 and /R otherwise.
        if (suffix) call += i3 == 2 ? "/P" : "/R";
        table?.Add(call);
        return call;
    }

    /// <summary>Splits a /R or /P suffix off an unbracketed call: 'R', 'P' or ' '.</summary>
    private static string Suffix(string s, out char kind)
    {
        // Only a final "/R" or "/P" on an unbracketed call counts: "K1ABC/P" gives "K1ABC" and
        // 'P'.
        kind = !Bracketed(s) && s.Length > 2 && s[^2] == '/' && s[^1] is 'R' or 'P' ? s[^1] : ' ';
        return kind == ' ' ? s : s[..^2];
    }

    /// <summary>i3 = 1/2: CQ/DE/QRZ or two calls, then grid, report, RRR, RR73, 73 or nothing.</summary>
    private static UInt128? PackStandard(string[] words, List<string> calls)
    {
        var w = words.ToList();
        // "CQ DX K1ABC FN42" becomes "CQ DX", "K1ABC", "FN42". A merge needs three or more words,
        // so "CQ DX" on its own is not merged.
        if (w.Count >= 3 && w[0] == "CQ" && (w[1].Length == 3 && w[1].All(char.IsAsciiDigit)
            || w[1].Length <= 4 && w[1].All(char.IsAsciiLetterUpper)))
        {
            w[0] = "CQ " + w[1];
            w.RemoveAt(1);
        }
        // Two calls, then up to two exchange words such as "R FN42".
        if (w.Count is < 2 or > 4) return null;
        string x = string.Join(' ', w.Skip(2));
        int r = 0;
        // "R FN42" must be followed by a grid, while "R-08" keeps the sign and leaves "-08" as the
        // report.
        if (x.StartsWith("R ")) { r = 1; x = x[2..]; if (!Maidenhead.IsGrid4(x)) return null; }
        else if (x.Length > 1 && x[0] == 'R' && x[1] is '+' or '-') { r = 1; x = x[1..]; }
        long g;
        if (x == "") g = MaxGrid4 + 1;
        else if (x == "RRR") g = MaxGrid4 + 2;
        else if (x == "RR73") g = MaxGrid4 + 3;
        else if (x == "73") g = MaxGrid4 + 4;
        else if (Maidenhead.IsGrid4(x)) g = ((x[0] - 'A') * 18 + x[1] - 'A') * 100 + (x[2] - '0') * 10 + x[3] - '0';
        else if (ParseReport(x) is int dB && dB >= -30) g = MaxGrid4 + 35 + dB;
        else return null;
        string s1 = Suffix(w[0], out char k1), s2 = Suffix(w[1], out char k2);
        // One i3 cannot mean both /R and /P, so mixed suffixes are refused.
        if (k1 != ' ' && k2 != ' ' && k1 != k2) return null;
        long a = Pack28(s1, calls), b = Pack28(s2, calls);
        // The second field must be a call, and a token in the first field cannot carry a suffix.
        if (a < 0 || b < NTokens || (a < NTokens && k1 != ' ')) return null;
        int i3 = k1 == 'P' || k2 == 'P' ? 2 : 1;
        UInt128 v = Put(Put(0, (ulong)a, 28), k1 != ' ' ? 1u : 0u, 1);
        v = Put(Put(v, (ulong)b, 28), k2 != ' ' ? 1u : 0u, 1);
        return Put(Put(Put(v, (uint)r, 1), (ulong)g, 15), (uint)i3, 3);
    }

    /// <summary>A call field that must be a call (hash or full), not CQ/DE/QRZ.</summary>
    private static long PackCall(string s, List<string> calls) { long n = Pack28(s, calls); return n < NTokens ? -1 : n; }

    /// <summary>0.1: "K1ABC RR73; W9XYZ &lt;KH1/KH7Z&gt; -08".</summary>
    private static UInt128? PackDxpedition(string[] w, List<string> calls)
    {
        // Five bits of (dB + 30) / 2 cover -30 to 32.
        if (w.Length != 5 || w[1] != "RR73;" || ParseReport(w[4]) is not int dB || dB is < -30 or > 32) return null;
        string dx = w[3].Trim('<', '>');
        long a = PackCall(w[0], calls), b = PackCall(w[2], calls);
        if (a < 0 || b < 0 || dx.Length < 3 || FtxCallsignHashTable.Hash22(dx) is not int h) return null;
        calls.Add(dx);
        // Only the top 10 of the 22 hash bits are kept; Decode looks them up as Bits10.
        UInt128 v = Put(Put(Put(0, (ulong)a, 28), (ulong)b, 28), (uint)(h >> 12), 10);
        // n3 = 1 and i3 = 0 mark the DXpedition type.
        return Put(Put(Put(v, (uint)((dB + 30) / 2), 5), 1, 3), 0, 3);
    }

    /// <summary>0.3/0.4: "K1ABC W9XYZ 6A WI", "W9XYZ K1ABC R 17B EMA".</summary>
    private static UInt128? PackFieldDay(string[] w, List<string> calls)
    {
        if (w.Length is not (4 or 5) || (w.Length == 5 && w[2] != "R")) return null;
        string ex = w[^2];
        // IndexOf returns -1 for an unknown section, which becomes 0 here.
        int sec = Array.IndexOf(Sections, w[^1]) + 1;
        if (sec == 0 || ex.Length is < 2 or > 3 || ex[^1] is < 'A' or > 'F' || !int.TryParse(ex[..^1], out int ntx) || ntx is < 1 or > 32)
            return null;
        long a = PackCall(w[0], calls), b = PackCall(w[1], calls);
        if (a < 0 || b < 0) return null;
        UInt128 v = Put(Put(Put(0, (ulong)a, 28), (ulong)b, 28), w.Length == 5 ? 1u : 0u, 1);
        // "17B" packs a transmitter field of 0, class 1 and n3 = 4; "6A" packs 5, class 0 and n3 =
        // 3.
        v = Put(Put(Put(v, (uint)(ntx > 16 ? ntx - 17 : ntx - 1), 4), (uint)(ex[^1] - 'A'), 3), (uint)sec, 7);
        return Put(Put(v, ntx > 16 ? 4u : 3u, 3), 0, 3);
    }

    /// <summary>i3 = 3: "TU; W9XYZ K1ABC R 579 MA", "W9XYZ K1ABC 559 0013".</summary>
    private static UInt128? PackRtty(string[] words, List<string> calls)
    {
        var w = words.ToList();
        bool tu = w.Count > 0 && w[0] == "TU;";
        if (tu) w.RemoveAt(0);
        if (w.Count is not (4 or 5) || (w.Count == 5 && w[2] != "R")) return null;
        string rst = w[^2], ex = w[^1];
        if (rst.Length != 3 || rst[0] != '5' || rst[2] != '9' || rst[1] is < '2' or > '9') return null;
        // A four-digit serial from 0001 to 7999 is used as is. Any other exchange must be in
        // Mults, and is stored as 8000 plus its index.
        int s = ex.Length == 4 && ex.All(char.IsAsciiDigit) && int.Parse(ex) is > 0 and < 8000 and var n ? n
            : Array.IndexOf(Mults, ex) is >= 0 and var m ? 8000 + m : -1;
        long a = PackCall(w[0], calls), b = PackCall(w[1], calls);
        if (s < 0 || a < 0 || b < 0) return null;
        UInt128 v = Put(Put(Put(0, tu ? 1u : 0u, 1), (ulong)a, 28), (ulong)b, 28);
        // i3 = 3 marks the RTTY Roundup type.
        return Put(Put(Put(Put(v, w.Count == 5 ? 1u : 0u, 1), (uint)(rst[1] - '2'), 3), (uint)s, 13), 3, 3);
    }

    /// <summary>i3 = 5, EU VHF contest: "&lt;PA3XYZ&gt; &lt;G4ABC/P&gt; R 590003 IO91NP".</summary>
    private static UInt128? PackEuVhf(string[] w, List<string> calls)
    {
        if (w.Length is not (4 or 5) || (w.Length == 5 && w[2] != "R")) return null;
        string rs = w[^2], g = w[^1], c1 = w[0].Trim('<', '>'), c2 = w[1].Trim('<', '>');
        // Six digits: 5, an RST digit of at least 2, then a serial up to 2047, the largest value
        // of 11 bits.
        if (rs.Length != 6 || !rs.All(char.IsAsciiDigit) || rs[0] != '5' || rs[1] < '2' || int.Parse(rs[2..]) > 2047 || g.Length != 6)
            return null;
        long grid = 0;
        long[] radix = { 18, 18, 10, 10, 24, 24 };
        // Inverse of the grid loop in Decode; each character must fall inside its radix.
        for (int i = 0; i < 6; i++)
        {
            int d = g[i] - (i is 2 or 3 ? '0' : 'A');
            if (d < 0 || d >= radix[i]) return null;
            grid = grid * radix[i] + d;
        }
        if (c1.Length < 3 || c2.Length < 3 || FtxCallsignHashTable.Hash22(c1) is not int h1 || FtxCallsignHashTable.Hash22(c2) is not int h2)
            return null;
        calls.Add(c1); calls.Add(c2);
        // The first call keeps the top 12 of its 22 hash bits and the second keeps all 22,
        // matching the Bits12 and Bits22 lookups in Decode.
        UInt128 v = Put(Put(Put(0, (uint)(h1 >> 10), 12), (uint)h2, 22), w.Length == 5 ? 1u : 0u, 1);
        return Put(Put(Put(Put(v, (uint)(rs[1] - '2'), 3), (uint)int.Parse(rs[2..]), 11), (ulong)grid, 25), 5, 3);
    }

    /// <summary>i3 = 4: one call up to 11 characters in full, the other as a 12-bit hash; or CQ and the full call.</summary>
    private static UInt128? PackNonstd(string[] w, List<string> calls)
    {
        string full, hashed = "";
        int flip = 0, r2 = 0, cq = 0;
        if (w.Length == 2 && w[0] == "CQ") { full = w[1]; cq = 1; }
        else
        {
            if (w.Length is not (2 or 3)) return null;
            // RRR, RR73 and 73 give 1 to 3. Any other third word gives 0, which is refused below.
            r2 = w.Length == 2 ? 0 : Array.IndexOf(new[] { "RRR", "RR73", "73" }, w[2]) + 1;
            bool b0 = Bracketed(w[0]), b1 = Bracketed(w[1]);
            bool std0 = PackBasic(Suffix(w[0], out _)) >= 0, std1 = PackBasic(Suffix(w[1], out _)) >= 0;
            if (r2 == 0 && w.Length == 3 || b0 && b1) return null;
            // A bracketed call, or else a call in the basic form, is the hashed one. "K1ABC
            // PJ4/K1XYZ" hashes K1ABC with flip 0.
            if (b0 || (!b1 && std0)) { hashed = w[0]; full = w[1]; }
            else if (b1 || std1) { hashed = w[1]; full = w[0]; flip = 1; }
            else return null;
            hashed = hashed.Trim('<', '>');
        }
        // Index 0 of AlphanumSpaceSlash is the space, so "<= 0" rejects spaces as well as unknown
        // characters.
        if (full.Length is < 3 or > 11 || Bracketed(full) || full.Any(c => Index(c, FtxCharTable.AlphanumSpaceSlash) <= 0)) return null;
        int h = 0;
        if (cq == 0 && (hashed.Length < 3 || FtxCallsignHashTable.Hash22(hashed) is not int hh)) return null;
        else if (cq == 0) { h = FtxCallsignHashTable.Hash22(hashed)!.Value >> 10; calls.Add(hashed); }
        calls.Add(full);
        // 38^11 is below 2^58, so eleven characters fit.
        long n58 = full.Aggregate(0L, (a, c) => a * 38 + Index(c, FtxCharTable.AlphanumSpaceSlash));
        UInt128 v = Put(Put(Put(0, (uint)h, 12), (ulong)n58, 58), (uint)flip, 1);
        return Put(Put(Put(v, (uint)r2, 2), (uint)cq, 1), 4, 3);
    }

    /// <summary>0.5: up to 18 hex digits (71 bits).</summary>
    private static UInt128? PackTelemetry(string[] w)
    {
        // Eighteen hex digits make 72 bits. The shift below therefore requires the first of
        // eighteen digits to be 0 to 7.
        if (w.Length != 1 || w[0].Length > 18 || !w[0].All(char.IsAsciiHexDigit)) return null;
        UInt128 x = UInt128.Parse(w[0], System.Globalization.NumberStyles.HexNumber);
        // n3 = 5 and i3 = 0 mark telemetry.
        return x >> 71 != 0 ? null : Put(Put(Put(0, x, 71), 5, 3), 0, 3);
    }

    /// <summary>0.0: up to 13 characters of the full table.</summary>
    private static UInt128? PackFreeText(string s)
    {
        if (s.Length > 13 || s.Any(c => Index(c, FtxCharTable.Full) < 0)) return null;
        UInt128 x = 0;
        // The text is padded to 13 characters with spaces, which Decode trims off again.
        foreach (char c in s.PadRight(13)) x = x * 42 + (uint)Index(c, FtxCharTable.Full);
        return Put(Put(Put(0, x, 71), 0, 3), 0, 3);
    }
}
