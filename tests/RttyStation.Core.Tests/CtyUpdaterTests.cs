/*
 * Runs CtyUpdater.CheckAsync against an HttpListener on a random loopback port. The listener
 * serves a valid country file, a broken copy of it, and a 404 for any other path. The first check
 * must install the file, so CountryLookup.Default finds the new entities and the config gets a
 * check time. The two failing checks that follow must leave the installed version and the stored
 * user file exactly as the first download left them.
 */
using System.Net;
using System.Text;
using RttyStation.Core.Config;
using RttyStation.Core.Dxcc;

namespace RttyStation.Core.Tests;

/// <summary>CtyUpdater against a local HTTP server serving a cty.dat, a 404 and a broken file.</summary>
[Collection("DataFolder")]
public sealed class CtyUpdaterTests
{
    [Fact]
    public async Task NewFileIsStoredAndUsedWhileFailuresKeepTheOldOne()
    {
        CountryLookup.Reload();
        var good = CtyFile("29991231", "Testland");
        using var server = new HttpListener();
        // The upper bound of Next is exclusive, so the port lies between 20000 and 59999.
        int port = Random.Shared.Next(20000, 60000);
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // Serves one request at a time until the listener stops. Paths other than the two files
        // get a 404 with no body.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                // Swapping every colon for a semicolon breaks the field separators of every entry,
                // which gives the broken file.
                var body = context.Request.Url!.AbsolutePath switch
                {
                    "/cty.dat" => good,
                    "/broken.dat" => good.Replace(':', ';'),
                    _ => null,
                };
                context.Response.StatusCode = body is null ? 404 : 200;
                // Latin-1 bytes, the same encoding the test uses to read the stored user file
                // back.
                if (body is not null) await context.Response.OutputStream.WriteAsync(Encoding.Latin1.GetBytes(body));
                context.Response.Close();
            }
        });
        var config = new AppConfig();
        string Url(string file) => $"http://127.0.0.1:{port}/{file}";

        var updated = await CtyUpdater.CheckAsync(config, "test", force: true, url: Url("cty.dat"));
        Assert.Equal(new CtyUpdateResult(CtyUpdateOutcome.Updated, "29991231"), updated);
        // CtyFile gives entity 7 the prefix TL7, so a call starting TL7 resolves to it only once
        // the new file is in use.
        Assert.Equal("Testland 7", CountryLookup.Default.Find("TL7ABC")?.Name);
        Assert.NotNull(config.CtyLastCheckUtc);

        var missing = await CtyUpdater.CheckAsync(config, "test", force: true, url: Url("none.dat"));
        Assert.Equal(new CtyUpdateResult(CtyUpdateOutcome.Failed, Error: "HTTP 404"), missing);
        var broken = await CtyUpdater.CheckAsync(config, "test", force: true, url: Url("broken.dat"));
        Assert.Equal(CtyUpdateOutcome.Failed, broken.Outcome);
        Assert.Contains("non valido", broken.Error);
        // After both failures, the version and the file on disk are still the ones from the first
        // download.
        Assert.Equal("29991231", CountryLookup.Default.Version);
        Assert.Equal(good, File.ReadAllText(CountryLookup.UserFilePath, Encoding.Latin1));
        server.Stop();
    }

    /// <summary>A cty.dat with Italy, as a real file holds it, and 320 made-up entities, versioned by an =VER entry.</summary>
    private static string CtyFile(string version, string name)
    {
        var text = new StringBuilder();
        text.Append($"Italy: 15: 28: EU: 42.82: -12.58: -1.0: I:\n    I,IK,IZ,=VER{version};\n");
        for (int i = 0; i < 320; i++)
            text.Append($"{name} {i}: 1: 1: EU: 10.00: -10.00: -1.0: T{i:000}:\n    T{i:000},TL{i};\n");
        return text.ToString();
    }
}
