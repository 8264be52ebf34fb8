namespace RttyStation.Core.Hell;

/// <summary>
/// A 5×7 dot font for Hell: each glyph is five columns, bit 0 the top dot. A character cell is
/// seven columns of 14 half-pixels, sent bottom to top: the five glyph columns with each dot two
/// half-pixels high, then two blank columns.
/// </summary>
internal static class HellFont
{
    public const int Rows = 14, CellColumns = 7;

    /// <summary>Glyph columns of ASCII 32..90, five hex bytes each.</summary>
    private const string Glyphs =
        "0000000000" + "00005F0000" + "0007000700" + "147F147F14" + "242A7F2A12" + "2313086462" +
        "3649552250" + "0005030000" + "001C224100" + "0041221C00" + "14083E0814" + "08083E0808" +
        "0050300000" + "0808080808" + "0060600000" + "2010080402" + "3E5149453E" + "00427F4000" +
        "4261514946" + "2141454B31" + "1814127F10" + "2745454539" + "3C4A494930" + "0171090503" +
        "3649494936" + "064949291E" + "0036360000" + "0056360000" + "0814224100" + "1414141414" +
        "0041221408" + "0201510906" + "324979413E" + "7E1111117E" + "7F49494936" + "3E41414122" +
        "7F4141221C" + "7F49494941" + "7F09090901" + "3E4149497A" + "7F0808087F" + "00417F4100" +
        "2040413F01" + "7F08142241" + "7F40404040" + "7F020C027F" + "7F0408107F" + "3E4141413E" +
        "7F09090906" + "3E4151215E" + "7F09192946" + "4649494931" + "01017F0101" + "3F4040403F" +
        "1F2040201F" + "3F4038403F" + "6314081463" + "0708700807" + "6151494543";

    /// <summary>The 14 half-pixels (bottom first) of column 0..6 of a character's cell; lower case
    /// is sent as upper case, characters without a glyph as a blank cell.</summary>
    public static bool[] Column(char c, int column)
    {
        c = char.ToUpperInvariant(c);
        int bits = 0;
        if (column < 5 && c is >= ' ' and <= 'Z')
            bits = Convert.ToInt32(Glyphs.Substring((c - ' ') * 10 + column * 2, 2), 16);
        var pixels = new bool[Rows];
        for (int j = 0; j < Rows; j++) pixels[j] = (bits >> (6 - j / 2) & 1) != 0;
        return pixels;
    }
}
