/*
 * Converts JT65 messages to and from 12 six-bit symbols holding 72 bits: two 28-bit call words and
 * a 16-bit grid word. Pack normalizes the text and tries the standard coding of calls, CQ forms,
 * slash affixes, grids and reports, falling back to 13-character free text. Unpack splits the bits
 * the same way, reads bit 15 of the grid word as the free-text flag, and reverses each standard
 * rewrite. Values from NBase and NgBase upward are reserved for tokens, reports and affix blocks.
 */
using System.Text;

namespace RttyStation.Core.Jt65;

/// <summary>JT65 source messages: packed into 12 six-bit symbols and back.</summary>
public static class Jt65Message
{
    /// <summary>
    /// Equals 37·36·10·27·27·27, the count of ordinary call codes PackCall builds, so codes at or
    /// above it are reserved.
    /// </summary>
    public const int NBase = 262177560;
    /// <summary>
    /// The 180·180 grid codes lie below this; the values just above carry reports and RO, RRR and
    /// 73.
    /// </summary>
    public const int NgBase = 32400;
    /// <summary>
    /// After the CQ nnn codes (NBase + 3 to NBase + 1002) come the CQ, QRZ and DE prefix blocks,
    /// then the suffix blocks; DeAlone is the first value past the last block.
    /// </summary>
    const int CqPrefixBase = NBase + 3 + 1000;
    const int QrzPrefixBase = CqPrefixBase + 1823509;
    const int DePrefixBase = QrzPrefixBase + 1823509;
    const int CqSuffixBase = DePrefixBase + 1823509;
    const int QrzSuffixBase = CqSuffixBase + 49285;
    const int DeSuffixBase = QrzSuffixBase + 49285;
    const int DeAlone = 267796945;

    static readonly string Suffixes = "P0123456789A";
    const string TextAlphabet =
        "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ +-./?";

    /// <summary>Source message → 12 six-bit symbols, encoder-style.</summary>
    public static int[] Pack(string message)
    {
        string msg = Normalize(message);
        if (TryPackStandard(msg, out int nc1, out int nc2, out int ng))
            return ToSymbols(nc1, nc2, ng);
        PackText(msg, out nc1, out nc2, out int nc3);
        // Bit 15 of the grid word marks free text; PackText leaves nc3 below 32768.
        return ToSymbols(nc1, nc2, nc3 + 32768);
    }

    /// <summary>True when the message uses the standard (callsign/grid) coding.</summary>
    public static bool IsStandard(string message)
        => TryPackStandard(Normalize(message), out _, out _, out _);

    /// <summary>
    /// Uppercases and collapses every run of spaces to one, trimming both ends, e.g. " cq  dx "
    /// becomes "CQ DX".
    /// </summary>
    public static string Normalize(string message)
    {
        string[] parts = message.ToUpperInvariant()
                                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', parts);
    }

    static bool TryPackStandard(string msg, out int nc1, out int nc2, out int ng)
    {
        nc1 = nc2 = ng = 0;
        if (msg.Length == 0) return false;
        // "CQ DX" becomes the single call-shaped word "CQ9DX", which PackCall accepts; Unpack
        // turns it back.
        string m = msg.StartsWith("CQ DX ", StringComparison.Ordinal)
            ? "CQ9DX " + msg[6..] : msg;
        string[] words = m.Split(' ');
        string c1, c2, c3;
        int i;
        if (words[0] == "CQ" && words.Length >= 2 && words[1].Length == 3 &&
            words[1].All(char.IsDigit))
        {
            c1 = "CQ " + words[1];
            i = 2;
        }
        else if (words[0] == "CQ" && words.Length >= 3 && words[1].Length == 1 &&
                 char.IsDigit(words[1][0]))
        {
            c1 = "CQ 00" + words[1];
            i = 2;
        }
        else if (words[0] == "CQ" && words.Length >= 3 && words[1].Length == 2 &&
                 words[1].All(char.IsLetter))
        {
            c1 = "E9" + words[1];
            i = 2;
        }
        else
        {
            c1 = words[0];
            i = 1;
        }
        c2 = i < words.Length ? words[i] : "";
        c3 = i + 1 < words.Length ? words[i + 1] : "";
        if (i + 2 < words.Length) return false;
        // "OOO" is dropped here, so the message unpacks without it.
        if (c3 == "OOO") c3 = "";

        int k1 = 0, k2 = 0;
        string rc1 = c1, rc2 = c2;
        if (c1.Contains('/') && !c1.StartsWith("CQ", StringComparison.Ordinal) &&
            !SplitType1(c1, out rc1, out k1)) return false;
        if (c2.Contains('/'))
        {
            // Adding 450 ties the affix to the second call so Unpack knows which call to attach it
            // to.
            if (SplitType1(c2, out rc2, out k2)) k2 += 450;
            else if ((c1 == "CQ" || c1 == "QRZ" || c1 == "DE") &&
                     TryType2(c1, c2, c3, out nc1, out nc2, out ng)) return true;
            else return false;
        }
        // One grid word can carry only one affix code, so affixes on both calls are rejected.
        if (k1 > 0 && k2 > 0) return false;
        if (!PackCall(rc1, out nc1) || !PackCall(rc2, out nc2)) return false;
        if (k1 > 0 || k2 > 0)
        {
            if (c3.Length > 0) return false;
            // The affix code travels in the grid word, so no grid or report may accompany it; e.g.
            // /P on the first call gives k = 401, K2Grid turns that into "JR95", and Grid2K maps
            // "JR95" back to 401.
            return PackGrid(K2Grid(Math.Max(k1, k2)), out ng);
        }
        return PackGrid(c3, out ng);
    }

    static bool SplitType1(string word, out string call, out int k)
    {
        // Only one suffix character from Suffixes is accepted, giving k from 401 to 412; a call
        // followed by /P yields that call and 401.
        call = word; k = 0;
        int slash = word.IndexOf('/');
        string affix = word[(slash + 1)..];
        if (affix.Length == 1 && Suffixes.IndexOf(affix[0]) >= 0)
        {
            call = word[..slash];
            k = 401 + Suffixes.IndexOf(affix[0]);
            return true;
        }
        return false;
    }

    /// <summary>Type 2: prefix or suffix block followed by a grid square.</summary>
    static bool TryType2(string c1, string c2, string c3, out int nc1, out int nc2, out int ng)
    {
        nc1 = nc2 = ng = 0;
        int slash = c2.IndexOf('/');
        string pre = c2[..slash];
        string post = c2[(slash + 1)..];
        // Prefix form when the part before the slash has up to four characters and the part after
        // has more than three, or the prefix has one to four characters ending in a digit and the
        // rest at most three; otherwise the suffix form, limited to three characters.
        if (pre.Length <= 4 && post.Length > 3 ||
            pre.Length is > 0 and <= 4 && post.Length <= 3 && char.IsDigit(pre[^1]))
        {
            // Padding to four gives every prefix the same base-37 width, which Unpack reads back
            // with four digits and trims.
            if (!PackCall(post, out nc2) || !Base37(pre.PadRight(4), out int n1)) return false;
            int prefixBase = c1 == "CQ" ? CqPrefixBase
                           : c1 == "QRZ" ? QrzPrefixBase : DePrefixBase;
            nc1 = prefixBase + n1;
        }
        else
        {
            if (post.Length > 3 || !PackCall(pre, out nc2) ||
                !Base37(post.PadRight(3), out int n1)) return false;
            int suffixBase = c1 == "CQ" ? CqSuffixBase
                           : c1 == "QRZ" ? QrzSuffixBase : DeSuffixBase;
            nc1 = suffixBase + n1;
        }
        return PackGrid(c3, out ng);
    }

    /// <summary>
    /// Digits map to 0–9, letters to 10–35, space to 36, anything else fails; e.g. "W " gives 32·37
    /// + 36 = 1220.
    /// </summary>
    static bool Base37(string s, out int k)
    {
        k = 0;
        foreach (char ch in s)
        {
            int d = ch >= '0' && ch <= '9' ? ch - '0'
                  : ch >= 'A' && ch <= 'Z' ? ch - 'A' + 10
                  : ch == ' ' ? 36 : -1;
            if (d < 0) return false;
            k = k * 37 + d;
        }
        return true;
    }

    /// <summary>
    /// Special tokens map into the reserved range; other calls must fit six positions (char, char,
    /// digit, letter, letter, letter), read as a mixed-radix number in bases 37, 36, 10, 27, 27,
    /// 27.
    /// </summary>
    public static bool PackCall(string call, out int n)
    {
        n = 0;
        if (call == "CQ") { n = NBase + 1; return true; }
        if (call.StartsWith("CQ ", StringComparison.Ordinal) && call.Length == 6 &&
            call[3..].All(char.IsDigit))
        {
            n = NBase + 3 + int.Parse(call[3..]);
            return true;
        }
        if (call == "QRZ") { n = NBase + 2; return true; }
        if (call == "DE") { n = DeAlone; return true; }
        if (call.Length < 3) return false;

        string c = call;
        // The 3DA0 and 3X prefixes are rewritten to fit that layout, and UnpackCall rewrites them
        // back.
        if (c.StartsWith("3DA0", StringComparison.Ordinal)) c = "3D0" + c[4..];
        if (c.Length >= 3 && c.StartsWith("3X", StringComparison.Ordinal) && char.IsLetter(c[2]))
            c = "Q" + c[2..];
        if (c.Length > 6) return false;
        string p = c.PadRight(6);
        if (!char.IsDigit(p[2]))
        {
            // A call with its digit second gets a leading space so the digit lands in the third
            // position.
            if (char.IsDigit(p[1]) && p[5] == ' ') p = " " + p[..5];
            else return false;
        }

        int i1 = Nchar(p[0]), i2 = Nchar(p[1]);
        // The first position may be a space (36) but the second may not, hence the limit of 35.
        if (i1 < 0 || i1 > 36 || i2 < 0 || i2 > 35 || !char.IsDigit(p[2])) return false;
        int i3 = p[2] - '0';
        int i4 = Letter(p[3]), i5 = Letter(p[4]), i6 = Letter(p[5]);
        if (i4 < 0 || i5 < 0 || i6 < 0) return false;
        n = ((((i1 * 36 + i2) * 10 + i3) * 27 + i4) * 27 + i5) * 27 + i6;
        return true;
    }

    static int Nchar(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'A' and <= 'Z' => c - 'A' + 10,
        ' ' => 36,
        _ => -1
    };

    static int Letter(char c) => c switch
    {
        >= 'A' and <= 'Z' => c - 'A',
        ' ' => 26,
        _ => -1
    };

    public static bool PackGrid(string grid, out int ng)
    {
        ng = 0;
        if (grid.Length == 0) { ng = NgBase + 1; return true; }
        if (grid == "RO") { ng = NgBase + 62; return true; }
        if (grid == "RRR") { ng = NgBase + 63; return true; }
        if (grid == "73") { ng = NgBase + 64; return true; }
        bool dec = grid.StartsWith('R') && grid.Length >= 3 &&
                   (grid[1] == '-' || grid[1] == '+');
        string w = dec ? grid[1..] : grid;
        if ((w.StartsWith('-') || w.StartsWith('+')) && w.Length is >= 2 and <= 3 &&
            int.TryParse(w, out int r))
        {
            // Reports −01 to −30 map to NgBase + 2..31 and R−01 to R−30 to NgBase + 32..61; other
            // reports from −50 to +49 become pseudo-grids KA or LA followed by r + 50, e.g. "+05"
            // becomes "KA55" and "R+10" becomes "LA60".
            if (r is >= -30 and <= -1)
                ng = NgBase + (dec ? 31 : 1) + -r;
            else if (r is >= -50 and <= 49)
                return PackGrid($"{(dec ? "LA" : "KA")}{(r + 50):00}", out ng);
            else return false;
            return true;
        }
        if (grid.Length != 4 || grid[0] < 'A' || grid[0] > 'R' || grid[1] < 'A' ||
            grid[1] > 'R' || !char.IsDigit(grid[2]) || !char.IsDigit(grid[3])) return false;
        // The "MM" subsquare places the point inside the square; longitude is counted westward
        // from 180 in 2° steps and latitude from −90 in 1° steps, e.g. "JR95" has truncated
        // longitude −19 and gives (−19 + 180) / 2 · 180 + 175 = 14575.
        var (dlong, dlat) = Grid2Deg(grid + "MM");
        int nlong = (int)dlong, nlat = (int)(dlat + 90);
        ng = (nlong + 180) / 2 * 180 + nlat;
        return true;
    }

    // Maidenhead conversions.
    static (double Long, double Lat) Grid2Deg(string g)
    {
        g = g.ToUpperInvariant();
        // Longitude is positive west here: field, square and subsquare steps move 20°, 2° and 5′
        // east from 180, and latitude steps of 10°, 1° and 2.5′ go north from −90, plus half a
        // subsquare.
        double dlong = 180 - 20 * (g[0] - 'A') - 2 * (g[2] - '0') - 5 * (g[4] - 'A' + 0.5) / 60.0;
        double dlat = -90 + 10 * (g[1] - 'A') + (g[3] - '0') + 2.5 * (g[5] - 'A' + 0.5) / 60.0;
        return (dlong, dlat);
    }

    static string Deg2Grid(double dlong, double dlat)
    {
        if (dlong < -180) dlong += 360;
        if (dlong > 180) dlong -= 360;
        // Both axes are counted in subsquare units: 240 per field and 24 per square, the remainder
        // giving the lowercase subsquare.
        int nlong = (int)(60.0 * (180.0 - dlong) / 5.0);
        int n1 = nlong / 240;
        int n2 = (nlong - 240 * n1) / 24;
        int n3 = nlong - 240 * n1 - 24 * n2;
        int nlat = (int)(60.0 * (dlat + 90) / 2.5);
        int n4 = nlat / 240;
        int n5 = (nlat - 240 * n4) / 24;
        int n6 = nlat - 240 * n4 - 24 * n5;
        return $"{(char)('A' + n1)}{(char)('A' + n4)}{(char)('0' + n2)}{(char)('0' + n5)}" +
               $"{(char)('a' + n3)}{(char)('a' + n6)}";
    }

    static string K2Grid(int k)
    {
        // Places affix code k in the 85°–89° latitude band, five codes per 2° of longitude, with
        // codes above 450 shifted 180°; Grid2K inverts this and returns 0 below 85°.
        int nlong = (k - 1) / 5;
        int dlong = 2 * (nlong % 90) - 179;
        if (k > 450) dlong += 180;
        int dlat = (k - 1) % 5 + 85;
        return Deg2Grid(dlong, dlat)[..4];
    }

    static int Grid2K(string grid4)
    {
        var (dlong, dlat) = Grid2Deg(grid4 + "MA");
        int nlong = (int)Math.Round(dlong), nlat = (int)Math.Round(dlat);
        if (nlat < 85) return 0;
        return 5 * (nlong + 179) / 2 + nlat - 84;
    }

    static void PackText(string msg, out int nc1, out int nc2, out int nc3)
    {
        // Pads or cuts to 13 characters, maps any character outside TextAlphabet to space (36),
        // and reads groups of 5, 5 and 3 as base-42 numbers.
        string m = msg.PadRight(13)[..13];
        int Idx(char ch)
        {
            int index = TextAlphabet.IndexOf(ch);
            return index >= 0 ? index : 36;
        }
        nc1 = 0; nc2 = 0; nc3 = 0;
        for (int k = 0; k < 5; k++) nc1 = 42 * nc1 + Idx(m[k]);
        for (int k = 5; k < 10; k++) nc2 = 42 * nc2 + Idx(m[k]);
        for (int k = 10; k < 13; k++) nc3 = 42 * nc3 + Idx(m[k]);
        // The last group needs 17 bits (42³ = 74088), so its bits 15 and 16 move into the spare
        // low bits of the doubled nc1 and nc2; 2·42⁵ still fits in 28 bits.
        nc1 = nc1 * 2;
        if ((nc3 & 0x8000) > 0) nc1++;
        nc2 = nc2 * 2;
        if ((nc3 & 0x10000) > 0) nc2++;
        nc3 &= 0x7fff;
    }

    /// <summary>Big-endian word pair + grid word to six-bit symbols, encoder-style.</summary>
    static int[] ToSymbols(int nc1, int nc2, int ng)
    {
        // The 72 bits are cut most-significant first into six-bit symbols; symbol 4 joins nc1's
        // low four bits with nc2's top two, and symbol 9 joins nc2's low two bits with ng's top
        // four.
        return new[]
        {
            nc1 >> 22 & 0b111111, nc1 >> 16 & 0b111111, nc1 >> 10 & 0b111111,
            nc1 >> 4 & 0b111111, (nc1 & 0b1111) << 2 | nc2 >> 26 & 3,
            nc2 >> 20 & 0b111111, nc2 >> 14 & 0b111111, nc2 >> 8 & 0b111111,
            nc2 >> 2 & 0b111111, (nc2 & 3) << 4 | ng >> 12 & 0b1111,
            ng >> 6 & 0b111111, ng & 0b111111
        };
    }

    /// <summary>The 12 delivered six-bit symbols back into the source message.</summary>
    public static string Unpack(IReadOnlyList<int> d)
    {
        int nc1 = d[0] << 22 | d[1] << 16 | d[2] << 10 | d[3] << 4 | (d[4] >> 2 & 0b1111);
        int nc2 = (d[4] & 3) << 26 | d[5] << 20 | d[6] << 14 | d[7] << 8 | d[8] << 2 | (d[9] >> 4 & 3);
        int ng = (d[9] & 0b1111) << 12 | d[10] << 6 | d[11];
        // A grid word of 32768 or more is free text; trailing pad spaces are trimmed.
        if (ng >= 32768) return UnpackText(nc1, nc2, ng).TrimEnd();

        string grid = UnpackGrid(ng);
        // Codes in this range are type-2 messages; the block is found by testing bases from the
        // highest down.
        if (nc1 >= CqPrefixBase && nc1 <= DeAlone)
        {
            string call2 = UnpackCall(nc2);
            if (nc1 == DeAlone) return Join("DE", call2, grid);
            var (pfx, sbase, prefix) = nc1 switch
            {
                >= DeSuffixBase   => ("DE",  DeSuffixBase,  false),
                >= QrzSuffixBase  => ("QRZ", QrzSuffixBase, false),
                >= CqSuffixBase   => ("CQ",  CqSuffixBase,  false),
                >= DePrefixBase   => ("DE",  DePrefixBase,  true),
                >= QrzPrefixBase  => ("QRZ", QrzPrefixBase, true),
                _                 => ("CQ",  CqPrefixBase,  true)
            };
            // Prefixes were packed as four base-37 digits and suffixes as three; pad spaces are
            // trimmed.
            string aff = FromBase37(nc1 - sbase, prefix ? 4 : 3).Trim();
            return Join(pfx, prefix ? aff + "/" + call2 : call2 + "/" + aff, grid);
        }

        string c1 = UnpackCall(nc1), c2 = UnpackCall(nc2);
        int k = 0;
        // A received four-character grid whose latitude rounds to 85° or more is read as an affix
        // code instead of a grid.
        if (ng < NgBase && grid.Length == 4) k = Grid2K(grid);
        if (k is >= 1 and <= 450) { c1 = AddAffix(c1, k); grid = ""; }
        else if (k is >= 451 and <= 900) { c2 = AddAffix(c2, k - 450); grid = ""; }

        string msg = Join(c1, c2, grid);
        // These undo the "CQ9DX", "E9xx" and "CQ 00d" rewrites made by TryPackStandard.
        if (msg.StartsWith("CQ9DX ", StringComparison.Ordinal)) msg = "CQ DX " + msg[6..];
        if (msg.StartsWith("E9", StringComparison.Ordinal) && msg.Length > 4 &&
            msg[4] == ' ' && char.IsLetter(msg[2]) && char.IsLetter(msg[3])) msg = "CQ " + msg[2..];
        if (msg.StartsWith("CQ 00", StringComparison.Ordinal) && msg.Length > 5 &&
            char.IsDigit(msg[5])) msg = "CQ " + msg[5..];
        return msg;
    }

    static string Join(params string[] parts)
        => string.Join(' ', parts.Where(p => p.Length > 0));

    /// <summary>
    /// Codes outside 401–412 have no suffix character, so the call is shown with "?/" in front.
    /// </summary>
    static string AddAffix(string call, int k)
        => k < 401 || k > 412 ? "?/" + call : $"{call}/{Suffixes[k - 401]}";

    static string FromBase37(int k, int len)
    {
        var bf = new char[len];
        for (int j = len - 1; j >= 0; j--)
        {
            int d = k % 37;
            k /= 37;
            bf[j] = d switch
            {
                >= 36 => ' ',
                >= 10 => (char)('A' + d - 10),
                _ => (char)('0' + d)
            };
        }
        return new string(bf);
    }

    public static string UnpackCall(int n)
    {
        static char Ch(int v) => v switch { >= 36 => ' ', >= 10 => (char)('A' + v - 10), _ => (char)('0' + v) };
        static char L(int v) => v >= 26 ? ' ' : (char)('A' + v);

        if (n == NBase + 1) return "CQ";
        if (n == NBase + 2) return "QRZ";
        // Other codes at or above NBase, apart from DE, yield an empty call.
        if (n > NBase + 2 && n <= NBase + 2 + 1000) return "CQ " + (n - NBase - 3).ToString("000");
        if (n == DeAlone) return "DE";
        if (n >= NBase) return "";

        int i6 = n % 27; n /= 27;
        int i5 = n % 27; n /= 27;
        int i4 = n % 27; n /= 27;
        int i3 = n % 10; n /= 10;
        int i2 = n % 36; n /= 36;
        int i1 = n;
        // Ch maps 36 to space, so Trim removes the leading pad PackCall added to digit-second
        // calls.
        string c = $"{Ch(i1)}{Ch(i2)}{(char)('0' + i3)}{L(i4)}{L(i5)}{L(i6)}".Trim();
        if (c.StartsWith("3D0", StringComparison.Ordinal)) c = "3DA0" + c[3..];
        if (c.Length >= 2 && c[0] == 'Q' && char.IsLetter(c[1])) c = "3X" + c[1..];
        return c;
    }

    static string UnpackGrid(int ng)
    {
        if (ng == NgBase + 1) return "";
        if (ng is >= NgBase + 2 and <= NgBase + 31) return "-" + (ng - NgBase - 1).ToString("00");
        if (ng is >= NgBase + 32 and <= NgBase + 61) return "R-" + (ng - NgBase - 31).ToString("00");
        if (ng == NgBase + 62) return "RO";
        if (ng == NgBase + 63) return "RRR";
        if (ng == NgBase + 64) return "73";
        if (ng >= NgBase) return "";
        // Inverts PackGrid's formula; e.g. 14575 gives latitude 175 − 90 = 85 and longitude 2·80 −
        // 178 = −18, which Deg2Grid turns back into "JR95".
        double dlat = ng % 180 - 90;
        double dlong = 2 * (ng / 180) - 178;
        string grid = Deg2Grid(dlong, dlat)[..4];
        // KA and LA squares carry reports; e.g. "KA55" becomes "+05" and "LA60" becomes "R+10".
        if (grid.StartsWith("KA", StringComparison.Ordinal) || grid.StartsWith("LA", StringComparison.Ordinal))
        {
            int r = int.Parse(grid[2..]) - 50;
            string rep = (r >= 0 ? "+" : "-") + Math.Abs(r).ToString("00");
            return grid[0] == 'L' ? "R" + rep : rep;
        }
        return grid;
    }

    static string UnpackText(int nc1, int nc2, int ng)
    {
        // The 17-bit last group is rebuilt from ng's 15 bits plus the low bits of nc1 (bit 15) and
        // nc2 (bit 16), each then shifted back.
        int b16 = ng & 0x7fff;
        if ((nc1 & 1) > 0) b16 += 32768;
        nc1 >>= 1;
        if ((nc2 & 1) > 0) b16 += 65536;
        nc2 >>= 1;
        var sb = new StringBuilder(13);
        void Digits(int v, int count)
        {
            var d = new char[count];
            for (int k = count - 1; k >= 0; k--)
            {
                d[k] = TextAlphabet[v % 42];
                v /= 42;
            }
            sb.Append(d);
        }
        Digits(nc1, 5);
        Digits(nc2, 5);
        Digits(b16, 3);
        return sb.ToString();
    }
}
