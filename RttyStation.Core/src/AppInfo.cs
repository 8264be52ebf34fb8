namespace RttyStation.Core;

/// <summary>
/// Identità del programma: il nome, l'autore e il sito.
/// </summary>
public static class AppInfo
{
    /// <summary>Nome col quale il programma si presenta.</summary>
    public const string Name = "RttyStation";

    /// <summary>
    /// Constants are compiled into callers, so other assemblies must be rebuilt after a change.
    /// </summary>
    public const string Author = "BRALAZO";

    public const string WebsiteUrl = "https://www.bralazo.it";
}
