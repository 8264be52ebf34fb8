/*
 * Converts JT65 messages to and from twelve 6-bit symbols through three integers: two 28-bit
 * fields nc1 and nc2 and a 16-bit field ng. Pack first tries the standard form, where nc1 and nc2
 * hold callsigns or CQ/QRZ/DE tokens and ng holds a locator or report. If that fails, it packs 13
 * characters of free text and sets ng's top bit. Unpack reads that bit to choose the decoding
 * path. A one-character callsign suffix is hidden in a locator at 85° latitude or above, and a
 * longer prefix or suffix after CQ/QRZ/DE goes into nc1 ranges above the callsign space.
 */
using System.Text;

namespace RttyStation.Core.Jt65;

/// <summary>
/// JT65 message packing and unpacking (72-bit source → 12 six-bit symbols): free text and standard messages,
/// including callsign prefixes and suffixes.
/// </summary>
public static class Jt65Message
{
    /// <summary>
    /// Number of ordinary callsign codes (37*36*10*27*27*27); values from here up are tokens such
    /// as CQ, QRZ and CQ nnn.
    /// </summary>
    public const int NBase = 262177560;
    /// <summary>
    /// Locator codes lie below 180*180; empty grid, reports, RO, RRR and 73 sit just above.
    /// </summary>
    public const int NgBase = 32400;

    /// <summary>
    /// Each affixed form owns the range from its base up to the next base, and Unpack picks the
    /// form by these thresholds, so the constants must stay in ascending order.
    /// </summary>
    private const int CqPrefixBase   = 262178563;
    private const int QrzPrefixBase  = 264002072;
    private const int DePrefixBase   = 265825581;
    private const int CqSuffixBase   = 267649090;
    private const int QrzSuffixBase  = 267698375;
    private const int DeSuffixBase   = 267747660;
    private const int DeAlone        = 267796945;

    /// <summary>
    /// The character at index s is coded as k = 401 + s; for example, /P gives 401, /0 gives 402
    /// and /A gives 412.
    /// </summary>
    private static readonly string Suffixes = "P0123456789A";

    /// <summary>
    /// Free text uses 42 symbols, so each character is one base-42 digit; a character not in this
    /// alphabet packs as index 36, the space.
    /// </summary>
    private const string TextAlphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ +-./?";

    public static int[]? Pack(string message)
    {
        string msg = Normalize(message);
        // Standard message first, free text otherwise.
        if (TryPackStandard(msg, out int nc1, out int nc2, out int ng))
            return ToSymbols(nc1, nc2, ng);
        PackText(msg, out nc1, out nc2, out int nc3);
        // Adding 32768 sets ng's top bit, which Unpack uses to spot free text; PackText leaves nc3
        // at 32767 or less, so the bit is clear beforehand.
        return ToSymbols(nc1, nc2, nc3 + 32768);
    }

    public static bool IsStandard(string message) => TryPackStandard(Normalize(message), out _, out _, out _);

    /// <summary>
    /// Uppercases the message and collapses runs of blanks; for example, "cq  k1abc" becomes "CQ
    /// K1ABC", and an all-blank message becomes empty.
    /// </summary>
    public static string Normalize(string message)
    {
        string[] parts = message.ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', parts);
    }

    private static bool TryPackStandard(string msg, out int nc1, out int nc2, out int ng)
    {
        nc1 = nc2 = ng = 0;
        if (msg.Length == 0) return false;
        string m = msg;
        // Folds "CQ DX" into the single word CQ9DX, which packs as an ordinary first callsign;
        // Unpack turns it back.
        if (m.StartsWith("CQ DX ", StringComparison.Ordinal)) m = "CQ9DX " + m[6..];

        string[] parts = m.Split(' ');
        int i = 0;
        string c1;
        // CQ with a number or a two-letter tag is folded into one token so that c1 stays one
        // field: nnn gives "CQ nnn", n gives "CQ 00n", and xx gives E9xx. The one-digit and letter
        // forms need a further word to follow.
        if (parts[0] == "CQ" && parts.Length > 1 && parts[1].Length == 3 && parts[1].All(char.IsDigit))
        {
            c1 = "CQ " + parts[1]; i = 2;
        }
        else if (parts[0] == "CQ" && parts.Length > 2 && parts[1].Length == 1 && char.IsDigit(parts[1][0]))
        { c1 = "CQ 00" + parts[1]; i = 2; }
        else if (parts[0] == "CQ" && parts.Length > 2 && parts[1].Length == 2 && parts[1].All(char.IsLetter))
        { c1 = "E9" + parts[1]; i = 2; }
        else
            c1 = parts[i++];

        string c2 = i < parts.Length ? parts[i++] : "";
        string c3 = i < parts.Length ? parts[i++] : "";
        // More than three words cannot be a standard message.
        if (i < parts.Length) return false;

        // A trailing OOO is dropped, so it packs as if there were no third word.
        if (c3 == "OOO") c3 = "";

        int n1 = 0, n2 = 0;
        string? call1 = c1, call2 = c2;

        // call1 with a single-character suffix
        if (c1.Contains('/') && !c1.StartsWith("CQ", StringComparison.Ordinal))
        {
            // A slash in the first word must be a one-character suffix (code 401..412 in n1); any
            // other slash form there rejects the standard encoding.
            if (SplitType1(c1, out var t1, out var k)) { call1 = t1; n1 = k; }
            else return false;
        }
        // call2 with a single-character suffix, or a prefix/suffix after CQ/QRZ/DE
        if (c2.Contains('/'))
        {
            // Second-word suffix codes are raised by 450 (851..862) so Unpack knows which callsign
            // carries the suffix. Any other slash form after CQ, QRZ or DE is coded as a prefix or
            // suffix inside nc1.
            if (SplitType1(c2, out var t2, out var k)) { call2 = t2; n2 = k + 450; }
            else if ((c1 == "CQ" || c1 == "QRZ" || c1 == "DE") && TryType2(c1, c2, c3, out nc1, out nc2, out ng))
                return true;
            else return false;
        }

        // The single locator field can carry only one suffix code.
        if (n1 > 0 && n2 > 0) return false;

        if (!PackCall(call1, out nc1)) return false;
        if (!PackCall(call2, out nc2)) return false;

        if (n1 > 0 || n2 > 0)
        {
            // suffix message: the locator field carries the suffix index
            if (c3.Length > 0) return false;
            // The suffix code travels as a pseudo-locator from K2Grid, so no real grid can be sent
            // with it.
            return PackGrid(K2Grid(Math.Max(n1, n2)), out ng);
        }
        return PackGrid(c3, out ng);
    }

    /// <summary>
    /// Only the first slash counts, and the text after it must be exactly one character from
    /// Suffixes; for example, K1ABC/P gives call K1ABC and k = 401.
    /// </summary>
    private static bool SplitType1(string word, out string call, out int k)
    {
        call = word; k = 0;
        int idx = word.IndexOf('/');
        string suffix = word[(idx + 1)..];
        if (suffix.Length == 1 && Suffixes.IndexOf(suffix[0]) is int s && s >= 0)
        {
            call = word[..idx];
            k = 401 + s;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Length rules decide the form. If the part before the slash is up to 4 characters and the
    /// part after is longer than 3, or it is 1-4 characters ending in a digit, it is a prefix: 4
    /// base-37 characters, with the call after it. Otherwise the part after the slash is a suffix
    /// of up to 3 characters. For example, CQ PJ4/K1ABC is a prefix message.
    /// </summary>
    private static bool TryType2(string c1, string c2, string c3, out int nc1, out int nc2, out int ng)
    {
        ng = nc2 = nc1 = 0;
        int idx = c2.IndexOf('/');
        string first = c2[..idx], second = c2[(idx + 1)..];
        if ((first.Length <= 4 && second.Length > 3) || (first.Length is >= 1 and <= 4 && second.Length <= 3 && char.IsDigit(first[^1])))
        {
            if (!PackCall(second, out nc2) || !Base37(first.PadRight(4), out int k)) return false;
            nc1 = (c1 == "CQ" ? CqPrefixBase : c1 == "QRZ" ? QrzPrefixBase : DePrefixBase) + k;
        }
        else
        {
            if (second.Length > 3 || !PackCall(first, out nc2) || !Base37(second.PadRight(3), out int k)) return false;
            nc1 = (c1 == "CQ" ? CqSuffixBase : c1 == "QRZ" ? QrzSuffixBase : DeSuffixBase) + k;
        }
        return PackGrid(c3, out ng);
    }

    /// <summary>
    /// Digits are 0-9, letters 10-35 and space 36, most significant first; for example, "A1 " gives
    /// (10*37+1)*37+36 = 13763.
    /// </summary>
    private static bool Base37(string s, out int k)
    {
        k = 0;
        foreach (char c in s)
        {
            int v = c is >= '0' and <= '9' ? c - '0'
                  : c is >= 'A' and <= 'Z' ? c - 'A' + 10
                  : c == ' ' ? 36 : -1;
            if (v < 0) return false;
            k = k * 37 + v;
        }
        return true;
    }

    /// <summary>
    /// An ordinary callsign must fit six characters with a digit in the third place, after an
    /// optional leading blank; the tokens CQ, QRZ, CQ nnn and DE map to fixed values at or above
    /// NBase.
    /// </summary>
    public static bool PackCall(string call, out int n)
    {
        n = 0;
        if (call == "CQ") { n = NBase + 1; return true; }
        if (call.StartsWith("CQ ", StringComparison.Ordinal) && call.Length == 6
            && call[3..].All(char.IsDigit)) { n = NBase + 3 + int.Parse(call[3..]); return true; }
        if (call == "QRZ") { n = NBase + 2; return true; }
        if (call == "DE") { n = DeAlone; return true; }
        if (call.Length < 3) return false;

        string base6 = call;
        // 3DA0 and 3X calls are shortened to 3D0 and Q forms to fit the six-character pattern;
        // UnpackCall expands them again.
        if (base6.StartsWith("3DA0", StringComparison.Ordinal)) base6 = "3D0" + base6[4..];
        if (base6.Length >= 3 && base6.StartsWith("3X", StringComparison.Ordinal) && char.IsLetter(base6[2]))
            base6 = "Q" + base6[2..];
        if (base6.Length > 6) return false;
        string p6 = base6.PadRight(6);
        if (!char.IsDigit(p6[2]))
        {
            // A call of up to five characters with a digit in the second place gets a leading
            // blank; for example, K1ABC becomes " K1ABC".
            if (char.IsDigit(p6[1]) && p6[5] == ' ') p6 = " " + p6[..5];
            else return false;
        }

        // blank-or-alphanumeric, alphanumeric, digit, then three letters or blanks
        int i1 = Nchar(p6[0]); int i2 = Nchar(p6[1]);
        if (i1 < 0 || i1 > 36 || i2 < 0 || i2 > 35 || !char.IsDigit(p6[2])) return false;
        int i4 = p6[2] - '0';
        int i5 = Letter(p6[3]), i6 = Letter(p6[4]), i7 = Letter(p6[5]);
        if (i5 < 0 || i6 < 0 || i7 < 0) return false;
        // Mixed radix 37,36,10,27,27,27; for example, " K1ABC" (36, 20, 1, 0, 1, 2) gives
        // 259047992.
        n = ((((i1 * 36 + i2) * 10 + i4) * 27 + i5) * 27 + i6) * 27 + i7;
        return true;
    }

    private static int Nchar(char c) => c is >= '0' and <= '9' ? c - '0' : c is >= 'A' and <= 'Z' ? c - 'A' + 10 : c == ' ' ? 36 : -1;

    private static int Letter(char c) => c is >= 'A' and <= 'Z' ? c - 'A' : c == ' ' ? 26 : -1;

    /// <summary>
    /// Empty packs as NgBase+1, -01..-30 as NgBase+2..31 and R-01..R-30 as NgBase+32..61. Other
    /// reports from -50 to +49 become pseudo-locators: "+05" becomes KA55, and the R form uses LA.
    /// </summary>
    public static bool PackGrid(string grid, out int ng)
    {
        ng = 0;
        if (grid.Length == 0) { ng = NgBase + 1; return true; }
        if (grid == "RO") { ng = NgBase + 62; return true; }
        if (grid == "RRR") { ng = NgBase + 63; return true; }
        if (grid == "73") { ng = NgBase + 64; return true; }

        bool plusmode = grid.Length >= 3 && grid[0] == 'R' && (grid[1] is '-' or '+');
        string rest = plusmode ? grid[1..] : grid;
        if ((rest.StartsWith('-') || rest.StartsWith('+')) && rest.Length is >= 2 and <= 3 &&
            int.TryParse(rest, out int k))
        {
            if (k is >= -30 and <= -1) { ng = NgBase + (plusmode ? 31 : 1) + -k; return true; }
            if (k is >= -50 and <= 49) return PackGrid((plusmode ? "LA" : "KA") + (k + 50).ToString("00"), out ng);
            return false;
        }
        if (grid.Length == 4 && grid[0] is >= 'A' and <= 'R' && grid[1] is >= 'A' and <= 'R' && char.IsDigit(grid[2]) && char.IsDigit(grid[3]))
        {
            // The locator is encoded at the centre of its square (subsquare MM), truncated to
            // whole degrees; for example, JR95 gives long1 -19 and lat1 175, so ng = 80*180 + 175
            // = 14575.
            var (dlong, dlat) = Grid2Deg(grid + "MM");
            int long1 = (int)dlong;
            int lat1 = (int)(dlat + 90);
            ng = ((long1 + 180) / 2) * 180 + lat1;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Longitude has the opposite sign to east-positive: field letter A maps to 180, and higher
    /// letters give smaller values.
    /// </summary>
    private static (double dlong, double dlat) Grid2Deg(string g)
    {
        g = g.ToUpperInvariant();
        double dlong = 180 - 20 * (g[0] - 'A') - 2 * (g[2] - '0') - 5.0 * (g[4] - 'A' + 0.5) / 60.0;
        double dlat = -90 + 10 * (g[1] - 'A') + (g[3] - '0') + 2.5 * (g[5] - 'A' + 0.5) / 60.0;
        return (dlong, dlat);
    }

    /// <summary>
    /// Inverse of Grid2Deg with the same sign convention, in 5-minute longitude and 2.5-minute
    /// latitude steps; callers keep only the first four characters.
    /// </summary>
    private static string Deg2Grid(double dlong, double dlat)
    {
        if (dlong < -180) dlong += 360;
        if (dlong > 180) dlong -= 360;
        int nlong = (int)(60.0 * (180.0 - dlong) / 5.0);
        int n1 = nlong / 240;
        int n3 = (nlong - 240 * n1) / 24;
        int n5 = nlong - 240 * n1 - 24 * n3;
        int nlat = (int)(60.0 * (dlat + 90.0) / 2.5);
        int n2 = nlat / 240;
        int n4 = (nlat - 240 * n2) / 24;
        int n6 = nlat - 240 * n2 - 24 * n4;
        return $"{(char)('A' + n1)}{(char)('A' + n2)}{(char)('0' + n3)}{(char)('0' + n4)}{(char)('a' + n5)}{(char)('a' + n6)}";
    }

    /// <summary>
    /// Spreads suffix codes over 2° longitude steps and latitudes 85-89; for example, k = 401 gives
    /// ndeg 80, dlong -19 and dlat 85, which is JR95, and codes above 450 are shifted 180° in
    /// longitude.
    /// </summary>
    private static string K2Grid(int k)
    {
        int ndeg = (k - 1) / 5;
        int dlong = 2 * (ndeg % 90) - 179;
        if (k > 450) dlong += 180;
        int dlat = (k - 1) % 5 + 85;
        return Deg2Grid(dlong, dlat)[..4];
    }

    /// <summary>
    /// Inverse of K2Grid; for example, JR95 rounds to -19 and 85, giving 5*160/2 + 1 = 401, and
    /// latitudes below 85 give 0, meaning a real grid.
    /// </summary>
    private static int Grid2K(string grid4)
    {
        var (dlong, dlat) = Grid2Deg(grid4 + "MA");
        int ilong = (int)Math.Round(dlong);
        int ilat = (int)Math.Round(dlat);
        if (ilat < 85) return 0;
        return 5 * (ilong + 179) / 2 + ilat - 84;
    }

    /// <summary>
    /// Pads or cuts the text to 13 characters: five base-42 digits each for nc1 and nc2, and three
    /// for nc3 (up to 74087, 17 bits). nc3's two high bits move into the low bits of nc1 and nc2,
    /// so nc3 fits in 15 bits.
    /// </summary>
    private static void PackText(string msg, out int nc1, out int nc2, out int nc3)
    {
        int Idx(char c) => TextAlphabet.IndexOf(c) is >= 0 and var v ? v : 36;
        string t = msg.PadRight(13)[..13];
        nc1 = 0;
        for (int i = 0; i < 5; i++) nc1 = 42 * nc1 + Idx(t[i]);
        nc2 = 0;
        for (int i = 5; i < 10; i++) nc2 = 42 * nc2 + Idx(t[i]);
        nc3 = 0;
        for (int i = 10; i < 13; i++) nc3 = 42 * nc3 + Idx(t[i]);
        nc1 = nc1 * 2 + ((nc3 & 32768) != 0 ? 1 : 0);
        nc2 = nc2 * 2 + ((nc3 & 65536) != 0 ? 1 : 0);
        nc3 &= 32767;
    }

    /// <summary>
    /// Concatenates nc1 (28 bits), nc2 (28 bits) and ng (16 bits) into 72 bits, cut into twelve
    /// 6-bit symbols; symbols 4 and 9 straddle field boundaries.
    /// </summary>
    private static int[] ToSymbols(int nc1, int nc2, int ng) => new[]
    {
        (nc1 >> 22) & 0x3f, (nc1 >> 16) & 0x3f, (nc1 >> 10) & 0x3f, (nc1 >> 4) & 0x3f, (nc1 & 0x0f) * 4 + ((nc2 >> 26) & 0x03),
        (nc2 >> 20) & 0x3f, (nc2 >> 14) & 0x3f, (nc2 >> 8) & 0x3f, (nc2 >> 2) & 0x3f, (nc2 & 0x03) * 16 + ((ng >> 12) & 0x0f),
        (ng >> 6) & 0x3f, ng & 0x3f,
    };

    /// <summary>
    /// Expects twelve values in 0..63 and rebuilds the fields by reversing ToSymbols.
    /// </summary>
    public static string Unpack(IReadOnlyList<int> d)
    {
        int nc1 = (d[0] << 22) | (d[1] << 16) | (d[2] << 10) | (d[3] << 4) | ((d[4] >> 2) & 0x0f);
        int nc2 = ((d[4] & 0x03) << 26) | (d[5] << 20) | (d[6] << 14) | (d[7] << 8) | (d[8] << 2) | ((d[9] >> 4) & 0x03);
        int ng = ((d[9] & 0x0f) << 12) | (d[10] << 6) | d[11];

        // The top bit of ng marks free text; trailing padding blanks are trimmed.
        if (ng >= 32768) return UnpackText(nc1, nc2, ng).TrimEnd();

        string grid = UnpackGrid(ng);

        // nc1 values from CqPrefixBase to DeAlone mean an affixed CQ, QRZ or DE message; the
        // switch picks the range by its upper thresholds.
        if (nc1 is >= CqPrefixBase and <= DeAlone)
        {
            string c2 = UnpackCall(nc2);
            if (nc1 == DeAlone) return Join("DE", c2, grid);
            var (prefix, idx, addpfx) = nc1 switch
            {
                < QrzPrefixBase => ("CQ", CqPrefixBase, true),
                < DePrefixBase => ("QRZ", QrzPrefixBase, true),
                < CqSuffixBase => ("DE", DePrefixBase, true),
                < QrzSuffixBase => ("CQ", CqSuffixBase, false),
                < DeSuffixBase => ("QRZ", QrzSuffixBase, false),
                _ => ("DE", DeSuffixBase, false),
            };
            // Prefixes were coded as four base-37 characters and suffixes as three.
            string nc1a = FromBase37(nc1 - idx, addpfx ? 4 : 3).Trim();
            string withAffix = addpfx ? nc1a + "/" + c2 : c2 + "/" + nc1a;
            return Join(prefix, withAffix, grid);
        }

        string call1 = UnpackCall(nc1);
        string call2 = UnpackCall(nc2);

        // a locator in the suffix range carries a callsign suffix instead of a grid
        int k = ng < NgBase && grid.Length == 4 ? Grid2K(grid) : 0;
        if (k is >= 1 and <= 450) { call1 = AddAffix(call1, k); grid = ""; }
        else if (k is >= 451 and <= 900) { call2 = AddAffix(call2, k - 450); grid = ""; }

        string msg = Join(call1, call2, grid);
        if (msg.StartsWith("CQ9DX ", StringComparison.Ordinal)) msg = "CQ DX " + msg[6..];
        // "E9xx" restores CQ + two-letter tag
        if (msg.StartsWith("E9", StringComparison.Ordinal) && msg.Length > 4 && msg[4] == ' ' && char.IsLetter(msg[2]) && char.IsLetter(msg[3]))
            msg = "CQ " + msg[2..];
        // "CQ 00n" restores CQ + single digit
        if (msg.StartsWith("CQ 00", StringComparison.Ordinal) && msg.Length > 5 && char.IsDigit(msg[5]))
            msg = "CQ " + msg[5..];
        return msg;
    }

    private static string Join(params string[] parts) => string.Join(' ', parts.Where(p => p.Length > 0));

    /// <summary>
    /// Codes outside 401..412 are shown as "?/" before the call.
    /// </summary>
    private static string AddAffix(string call, int k) => k is >= 401 and <= 412 ? $"{call}/{Suffixes[k - 401]}" : "?/" + call;

    private static string FromBase37(int k, int len)
    {
        var chars = new char[len];
        for (int i = len - 1; i >= 0; i--)
        {
            int v = k % 37;
            k /= 37;
            chars[i] = v < 10 ? (char)('0' + v) : v < 36 ? (char)('A' + v - 10) : ' ';
        }
        return new string(chars);
    }

    /// <summary>
    /// Takes off PackCall's mixed-radix digits, lowest first; values at or above NBase that match
    /// no token give empty text.
    /// </summary>
    public static string UnpackCall(int n)
    {
        char Ch(int v) => v < 10 ? (char)('0' + v) : v < 36 ? (char)('A' + v - 10) : ' ';
        char L(int v) => v < 26 ? (char)('A' + v) : ' ';
        if (n == NBase + 1) return "CQ";
        if (n == NBase + 2) return "QRZ";
        // NBase+3..NBase+1002 are "CQ 000" to "CQ 999"; Unpack shortens "CQ 00n" to "CQ n".
        if (n is > NBase + 2 and <= NBase + 1002) return "CQ " + (n - (NBase + 3)).ToString("000");
        if (n == DeAlone) return "DE";
        if (n >= NBase) return "";
        int i14 = n % 27; n /= 27;
        int i13 = n % 27; n /= 27;
        int i12 = n % 27; n /= 27;
        int i11 = n % 10; n /= 10;
        int i10 = n % 36; n /= 36;
        int i9 = n;
        string word = $"{Ch(i9)}{Ch(i10)}{(char)('0' + i11)}{L(i12)}{L(i13)}{L(i14)}".Trim();
        if (word.StartsWith("3D0", StringComparison.Ordinal)) word = "3DA0" + word[3..];
        if (word.Length >= 2 && word[0] == 'Q' && char.IsLetter(word[1])) word = "3X" + word[1..];
        return word;
    }

    private static string UnpackGrid(int ng)
    {
        if (ng == NgBase + 1) return "";
        if (ng is >= NgBase + 2 and <= NgBase + 31) return "-" + (ng - (NgBase + 1)).ToString("00");
        if (ng is >= NgBase + 32 and <= NgBase + 61) return "R-" + (ng - (NgBase + 31)).ToString("00");
        if (ng == NgBase + 62) return "RO";
        if (ng == NgBase + 63) return "RRR";
        if (ng == NgBase + 64) return "73";
        if (ng >= NgBase) return "";
        double dlat = ng % 180 - 90;
        // Longitude index ng/180 and latitude ng%180; for example, 14575 gives index 80 and
        // latitude 85, so -18 and 85 give JR95.
        string grid4 = Deg2Grid(2 * (ng / 180) - 178, dlat)[..4];
        // KA and LA pseudo-locators turn back into signed reports; for example, KA55 gives "+05"
        // and LA40 gives "R-10".
        if (grid4.StartsWith("KA", StringComparison.Ordinal) || grid4.StartsWith("LA", StringComparison.Ordinal))
        {
            int k = int.Parse(grid4[2..]) - 50;
            string signed = (k >= 0 ? "+" : "-") + Math.Abs(k).ToString("00");
            return (grid4[0] == 'L' ? "R" : "") + signed;
        }
        return grid4;
    }

    /// <summary>
    /// Restores nc3's two high bits from the low bits of nc1 and nc2, then writes the 13 base-42
    /// digits, most significant first.
    /// </summary>
    private static string UnpackText(int nc1, int nc2, int ng)
    {
        int nc3 = ng & 32767;
        if ((nc1 & 1) != 0) nc3 += 32768;
        nc1 >>= 1;
        if ((nc2 & 1) != 0) nc3 += 65536;
        nc2 >>= 1;
        var sb = new StringBuilder(13);
        void Digits(int v, int count)
        {
            var chars = new char[count];
            for (int i = count - 1; i >= 0; i--) { chars[i] = TextAlphabet[v % 42]; v /= 42; }
            sb.Append(chars);
        }
        // nc1 & nc2 (10 chars) + nc3 (3 chars)
        Digits(nc1, 5);
        Digits(nc2, 5);
        Digits(nc3, 3);
        return sb.ToString();
    }
}
