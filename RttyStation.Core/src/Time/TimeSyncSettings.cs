namespace RttyStation.Core.Time;

public sealed class NtpServerEntry
{
    /// <summary>Host del server: nome DNS o indirizzo IPv4/IPv6.</summary>
    public string Host { get; set; } = "";
    /// <summary>
    /// Disabled entries, and entries with a blank host, are skipped by the sync. Hosts are trimmed
    /// before querying.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Appunto per l'utente (es. paese o "accesso limitato").</summary>
    public string? Note { get; set; }

    public NtpServerEntry() { }
    public NtpServerEntry(string host, string? note = null, bool enabled = true)
        { Host = host; Note = note; Enabled = enabled; }

    public NtpServerEntry Clone() => new(Host, Note, Enabled);
}

public sealed class TimeSyncSettings
{
    /// <summary>Ora ufficiale italiana (INRiM) in cima; seguono pool pubblici
    /// italiani e mondiali e i server dei grandi gruppi.</summary>
    public static List<NtpServerEntry> DefaultServers() => new()
    {
        new("ntp1.inrim.it", "INRiM, Torino: ora ufficiale italiana"),
        new("ntp2.inrim.it", "INRiM, Torino"),
        new("it.pool.ntp.org", "Pool NTP, server in Italia"),
        new("pool.ntp.org", "Pool NTP mondiale"),
        new("time.cloudflare.com", "Cloudflare"),
        new("time.google.com", "Google"),
        new("time.windows.com", "Microsoft"),
    };

    /// <summary>Se false, la correzione da internet non viene applicata.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// List order is query order. With ServersPerSync at 3, the first three hosts that answer
    /// decide the result.
    /// </summary>
    public List<NtpServerEntry> Servers { get; set; } = DefaultServers();
    /// <summary>Intervallo tra una sincronizzazione e l'altra (minuti).</summary>
    public int IntervalMinutes { get; set; } = 15;
    /// <summary>Attesa prima di un nuovo tentativo se nessuno risponde (minuti).</summary>
    public int RetryMinutes { get; set; } = 2;
    /// <summary>Risposte valide da raccogliere per sincronizzazione prima di
    /// calcolarne il mediano.</summary>
    public int ServersPerSync { get; set; } = 3;
    /// <summary>
    /// This applies per query. A timeout gets one retry, so a silent host can take 2 × 2000 = 4000
    /// ms.
    /// </summary>
    public int TimeoutMs { get; set; } = 2000;
    /// <summary>Scostamenti oltre questo valore sono rifiutati salvo forzatura manuale.</summary>
    public double MaxOffsetSeconds { get; set; } = 3600;
    /// <summary>Se usare anche la correzione ricavata dai segnali decodificati quando il server non risponde.</summary>
    public bool UseDecodedSignals { get; set; } = true;

    /// <summary>
    /// Server entries are cloned too, so edits to a copy never reach another copy's list.
    /// </summary>
    public TimeSyncSettings Clone() => new()
    {
        Enabled = Enabled,
        Servers = Servers.Select(s => s.Clone()).ToList(),
        IntervalMinutes = IntervalMinutes,
        RetryMinutes = RetryMinutes,
        ServersPerSync = ServersPerSync,
        TimeoutMs = TimeoutMs,
        MaxOffsetSeconds = MaxOffsetSeconds,
        Mode = Mode,
        UseDecodedSignals = UseDecodedSignals,
    };

    /// <summary>Come applicare la correzione (finestra pannelli o orologio di sistema).</summary>
    public TimeCorrectionMode Mode { get; set; }
}
