/*
 * Checks the localized string table, the built-in manual, the embedded country file and the world
 * map data. The string test switches Strings.Current through every language and puts the previous
 * one back in finally, so later tests keep their language. It then checks that each key's text in
 * every language uses the same placeholder numbers as the English text.
 */
using System.Text;
using System.Text.RegularExpressions;
using RttyStation.Core.Dxcc;
using RttyStation.Core.Localization;
using RttyStation.Core.Map;

namespace RttyStation.Core.Tests;

public sealed class LocalizationDataTests
{
    [Fact]
    public void StringsGiveEveryLanguageAndFillArguments()
    {
        string before = Strings.Current;
        try
        {
            // One expected word per entry of Strings.Languages, in that order; a sixth language
            // would index past the end of this array.
            string[] expected = ["Chiudi", "Close", "Schließen", "Fermer", "Cerrar"];
            for (int i = 0; i < Strings.Languages.Length; i++)
            {
                Strings.Current = Strings.Languages[i];
                Assert.Equal(expected[i], Strings.T("Close"));
                // Placeholder {0} must be filled with the argument in every language.
                Assert.Contains("IK0ABC", Strings.T("FtxLogged", "IK0ABC"));
            }
        }
        finally { Strings.Current = before; }

        // Every row has a text in each language with the same placeholders as the English one.
        foreach (string key in Strings.Keys)
        {
            // Sorted list of the {n} placeholders; for example, "{1} de {0}" gives "{0},{1}".
            // Languages may reorder the placeholders but not change the set.
            string holes(string s) => string.Join(",", Regex.Matches(s, @"\{\d+\}").Select(m => m.Value).Order());
            string en = holes(Strings.Get(key, "en"));
            foreach (string lang in Strings.Languages)
                Assert.Equal(en, holes(Strings.Get(key, lang)));
        }
    }

    [Theory]
    [InlineData("en", "Macros")]
    [InlineData("it", "Macro")]
    [InlineData("es", "Macros")]
    public void ManualHasSectionsAndMacroTagTable(string language, string macroHeading)
    {
        // The macro tag table must be filled in, with no {{MACROTAGS}} marker left, and the tag
        // must appear HTML-escaped.
        string html = Manual.BuildHtml(language, "1.0");
        Assert.True(Manual.SectionCount(language) >= 5);
        Assert.Contains($"<h2>{macroHeading}</h2>", html);
        Assert.Contains("<td><code>&lt;MYCALL&gt;</code></td>", html);
        Assert.Contains(Strings.Get("MacroTagsHis", language), html);
        Assert.DoesNotContain("{{MACROTAGS}}", html);
    }

    [Fact]
    public void BuiltInCountryFileFindsCommonCalls()
    {
        // The country file is embedded in the core assembly and read as Latin-1, as the downloaded
        // file is.
        using var stream = typeof(CountryLookup).Assembly.GetManifestResourceStream("RttyStation.cty.dat");
        var lookup = CountryLookup.Parse(new StreamReader(stream!, Encoding.Latin1).ReadToEnd());
        Assert.Equal("Italy", lookup.Find("IK0ABC")?.Name);
        Assert.Equal("Sardinia", lookup.Find("IS0XYZ")?.Name);
        Assert.Equal("Germany", lookup.Find("DL1ABC/P")?.Name);
        Assert.Equal("United States", lookup.Find("W1AW")?.Name);
        Assert.Equal("Japan", lookup.Find("JA1XYZ")?.Name);
        // The prefix before the slash decides the entity, so this portable call counts as Canary
        // Islands and not Italy, while a /P suffix leaves Germany unchanged.
        Assert.Equal("Canary Islands", lookup.Find("EA8/IK0ABC")?.Name);
        var russia = lookup.Find("UA9ABC");
        Assert.Equal(("Asiatic Russia", "AS"), (russia?.Name, russia?.Continent));
        Assert.True(lookup.Find("VK2ABC") is { CqZone: 30, Longitude: > 100 });
    }

    [Fact]
    public void WorldMapHasCoastlines()
    {
        Assert.NotEmpty(WorldMap.Rings);
        // Every ring point must be a valid latitude and longitude in degrees.
        Assert.All(WorldMap.Rings.SelectMany(r => r), p => Assert.True(Math.Abs(p.lat) <= 90 && Math.Abs(p.lon) <= 180));
    }
}
