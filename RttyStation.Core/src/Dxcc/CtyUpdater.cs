using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using RttyStation.Core.Config;

namespace RttyStation.Core.Dxcc;

/// <summary>Esito del tentativo di aggiornamento del database cty.dat.</summary>
/// <param name="Outcome">Cosa è successo</param>
/// <param name="Version">Versione in uso dopo l'operazione (la più recente tra le due)</param>
/// <param name="Error">Motivo dell'errore, se Failed</param>
public sealed record CtyUpdateResult(CtyUpdateOutcome Outcome, string? Version = null, string? Error = null);

/// <summary>
/// Aggiornamento automatico del file cty.dat (database DXCC) dal sito Country Files.
/// Il file scaricato viene validato prima di essere messo in uso e il programma
/// riprende a funzionare automaticamente se una versione aggiornata non più valida
/// è stata scaricata per errore.
/// </summary>
public static class CtyUpdater {
    public const string Url = "https://www.country-files.com/cty/cty.dat";
    public static readonly TimeSpan Interval = TimeSpan.FromDays(7);

    /// <summary>True se l'aggiornamento automatico è abilitato e non è stato già fatto di recente.</summary>
    public static bool IsDue(AppConfig config, DateTime nowUtc) {
        if (!config.CtyAutoUpdate) return false;
        if (config.CtyLastCheckUtc is not { } last) return true;
        // A last check in the future, after the clock moved back, counts as due rather than
        // blocking updates.
        return nowUtc - last >= Interval || last > nowUtc;
    }

    public static async Task<CtyUpdateResult> CheckAsync(AppConfig config, string userAgent, bool force = false,
        HttpMessageHandler? handler = null, string url = Url, CancellationToken cancel = default) {
        DateTime now = DateTime.UtcNow;
        if (!force && !IsDue(config, now)) return new(CtyUpdateOutcome.Skipped);

        try {
            // An injected handler is left undisposed so the caller can reuse it.
            using var client = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
            client.Timeout = TimeSpan.FromSeconds(30);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd(userAgent);
            // Condizionale: se il file non è cambiato il server risponde 304 e non scarica nulla
            if (!force && File.Exists(CountryLookup.UserFilePath)
                && DateTimeOffset.TryParse(config.CtyLastModified, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var previous))
                request.Headers.IfModifiedSince = previous;

            using var response = await client.SendAsync(request, cancel).ConfigureAwait(false);
            // Stamped once any response arrives, even an error status, so a failing server waits a
            // full interval; exceptions before this point leave the stamp unchanged.
            config.CtyLastCheckUtc = now;

            if (response.StatusCode == HttpStatusCode.NotModified)
                return new(CtyUpdateOutcome.UpToDate, CountryLookup.Default.Version);
            if (!response.IsSuccessStatusCode)
                return new(CtyUpdateOutcome.Failed, Error: $"HTTP {(int)response.StatusCode}");

            byte[] bytes = await response.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false);
            // Controlli sulla dimensione prima di mettere in uso il file
            if (bytes.Length < 20000 || bytes.Length > 5000000)
                return new(CtyUpdateOutcome.Failed, Error: $"file di {bytes.Length} byte");

            string text = Encoding.Latin1.GetString(bytes);
            CountryLookup candidate = CountryLookup.Parse(text);
            // Sanity probe: a usable file has at least 300 entities and resolves an ordinary
            // Italian call to prefix "I".
            if (candidate.EntityCount < 300 || candidate.Find("I2ABC")?.PrimaryPrefix != "I")
                return new(CtyUpdateOutcome.Failed, Error: $"file non valido ({candidate.EntityCount} paesi)");

            string? current = CountryLookup.Default.Version;
            // Saved before the version check so an unchanged file can later be answered with 304.
            config.CtyLastModified = response.Content.Headers.LastModified?.ToString("R");
            // Il file non è più recente di quello in uso: niente da fare
            if (current is not null && candidate.Version is not null
                && string.CompareOrdinal(candidate.Version, current) <= 0)
                return new(CtyUpdateOutcome.UpToDate, current);

            string path = CountryLookup.UserFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written to a temporary file and moved over, so a reader of the user file never sees
            // a partial download.
            string temp = path + ".tmp";
            await File.WriteAllBytesAsync(temp, bytes, cancel).ConfigureAwait(false);
            File.Move(temp, path, overwrite: true);
            // Only a successful move reaches Reload, so Default switches to the new data.
            CountryLookup.Reload();
            return new(CtyUpdateOutcome.Updated, candidate.Version);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                                                or IOException or UnauthorizedAccessException) {
            // Other exception types propagate to the caller; timeouts arrive as
            // TaskCanceledException.
            return new(CtyUpdateOutcome.Failed, Error: exception.Message);
        }
    }
}
