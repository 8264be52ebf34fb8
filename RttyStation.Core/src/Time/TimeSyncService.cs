using System.Globalization;

namespace RttyStation.Core.Time;

/// <summary>
/// Gestione del tempo della finestra pannelli digitali. Attorno a un UTC base
/// del PC, in ordine di preferenza, applica (1) il delta di un server NTP
/// pubblico, (2) la correzione decodificata dai segnali (WWV/THOR/MSF/DCF77
/// accumulata dal SignalClock) o (3) lo scostamento manuale. Con la correzione
/// attivata un servizio in background mantiene l'offset aggiornato.
/// </summary>
public sealed class TimeSyncService : IDisposable
{
    /// <summary>Interroga un server NTP (host, timeout in millisecondi) e ne restituisce il risultato.</summary>
    public Func<string, int, CancellationToken, Task<NtpResult>> Query { get; set; } =
        (host, timeout, ct) => NtpClient.QueryAsync(host, timeout, ct);

    /// <summary>UTC del PC (sostituibile nei test per stimare senza attese reali).</summary>
    public Func<DateTime> PcUtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>Raccoglitore delle ore decodificate dai segnali, usato per la stima offline.</summary>
    public DecodedSignalClock SignalClock { get; } = new();

    /// <summary>
    /// _lock guards all mutable state below; Changed is always raised after the lock is released.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// This gate has one slot. A second SyncNowAsync, whether manual or from the loop, returns
    /// false at once instead of queuing behind the first.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    private readonly List<TimeSyncLogEntry> _log = new();

    private TimeSyncSettings _settings;
    private double _offset;
    private TimeSource _source;
    private DateTime? _lastSyncUtc;
    private string? _lastServer;
    private double _lastDelay;
    private int _lastStratum;
    private string? _lastError;
    private DateTime? _nextSyncLocal;
    private bool _busy;
    private CancellationTokenSource? _loopCts;
    private Task? _loop;

    /// <summary>Quanto tengo del registro consultazioni visibile nella finestra.</summary>
    public const int MaxLogEntries = 200;

    /// <summary>Notifica dei cambi di stato (sincronizzazione in corso, esito, ora dei segnali): aggiornano la barra di stato e il log nella finestra.</summary>
    public event Action? Changed;

    /// <summary>Impostatore dell'ora di sistema (sotto Windows); in sua assenza la modalità "Orologio di sistema" ricade in "Finestra pannelli".</summary>
    public ISystemClockSetter? ClockSetter { get; set; }

    /// <summary>Scostamento NTP rifiutato perché oltre il limite di sicurezza dell'ultima sincronizzazione (secondi, con il segno); null se non ce n'è stato.</summary>
    public double? LastRejectedOffset { get; private set; }

    /// <summary>
    /// The settings are copied, so later edits to the caller's object take effect only through
    /// UpdateSettings.
    /// </summary>
    public TimeSyncService(TimeSyncSettings settings, ISystemClockSetter? clockSetter = null)
    {
        _settings = settings.Clone();
        ClockSetter = clockSetter;
    }

    /// <summary>
    /// This returns a copy, so changing it does not affect the service.
    /// </summary>
    public TimeSyncSettings Settings { get { lock (_lock) return _settings.Clone(); } }

    /// <summary>Scostamento da sommare all'ora di sistema del PC (secondi, con il segno).</summary>
    public double OffsetSeconds { get { lock (_lock) return _offset; } }

    /// <summary>UTC corrente per la finestra pannelli: ora di sistema del PC + scostamento.</summary>
    public DateTime UtcNow
    {
        // Only the offset is read under the lock. For example, an offset of 0.25 s adds 2,500,000
        // ticks to the PC time.
        get { double o; lock (_lock) o = _offset; return PcUtcNow().AddTicks((long)(o * TimeSpan.TicksPerSecond)); }
    }

    public TimeSyncStatus Status
    {
        get
        {
            lock (_lock)
                return new TimeSyncStatus(_source, _offset, _lastSyncUtc, _lastServer,
                    _lastDelay, _lastStratum, _nextSyncLocal, _busy, _lastError);
        }
    }

    /// <summary>
    /// This is a snapshot copy, so the window can enumerate it while the loop keeps appending.
    /// </summary>
    public IReadOnlyList<TimeSyncLogEntry> Log { get { lock (_lock) return _log.ToList(); } }
    public void ClearLog() { lock (_lock) _log.Clear(); Changed?.Invoke(); }

    /// <summary>Applica subito impostazioni modificate, riavviando il ciclo periodico se era avviato.</summary>
    public void UpdateSettings(TimeSyncSettings settings)
    {
        bool restart;
        lock (_lock)
        {
            _settings = settings.Clone();
            // Correzione da internet spenta: via lo scostamento NTP.
            if (!_settings.Enabled && _source == TimeSource.Ntp)
            {
                _offset = 0;
                _source = TimeSource.None;
            }
            // Only a loop that was running is restarted. The new loop syncs about 1.5 s later, so
            // a changed interval applies straight away.
            restart = _loop is not null;
        }
        if (restart) { Stop(); Start(); }
        Changed?.Invoke();
    }

    /// <summary>
    /// Avvia il ciclo periodico (se la correzione è attivata). Da chiamare quando
    /// si apre la finestra pannelli — il servizio vive nell'applicazione, quindi la
    /// correzione prosegue anche a finestra chiusa finché l'applicazione è in funzione.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            // Calling Start twice leaves the running loop alone.
            if (_loop is not null) return;
            _loopCts = new CancellationTokenSource();
            var ct = _loopCts.Token;
            _loop = Task.Run(() => LoopAsync(ct));
        }
    }

    public void Stop()
    {
        Task? loop;
        // _loop is cleared under the lock, so Start can create a new loop right away even if the
        // old one has not finished.
        lock (_lock) { _loopCts?.Cancel(); loop = _loop; _loop = null; _nextSyncLocal = null; }
        // This waits at most 3 s for the loop to see the cancellation, and any error from the wait
        // is swallowed.
        try { loop?.Wait(3000); } catch { /* chiusura: non blocco oltre */ }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(1500, ct); // respiro allo avvio dell'applicazione
            while (!ct.IsCancellationRequested)
            {
                var s = Settings;
                bool ok = false;
                if (s.Enabled) ok = await SyncNowAsync(ct);
                else ApplyDecodedSignalsIfUseful(s);

                // When correction is disabled, decoded signals are polled every minute. A success
                // waits IntervalMinutes and a failure waits RetryMinutes; zero or negative values
                // become 1 minute.
                int wait = !s.Enabled ? 1 : ok ? Math.Max(1, s.IntervalMinutes) : Math.Max(1, s.RetryMinutes);
                lock (_lock) _nextSyncLocal = DateTime.Now.AddMinutes(wait);
                Changed?.Invoke();
                await Task.Delay(TimeSpan.FromMinutes(wait), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Interroga i server NTP abilitati (con un secondo tentativo dopo un timeout),
    /// si ferma a <see cref="TimeSyncSettings.ServersPerSync"/> risultati riusciti,
    /// scarta quelli a più di mezzo secondo dal mediano degli scostamenti e applica
    /// il delta della risposta a ritardo minimo. Scostamenti oltre
    /// <see cref="TimeSyncSettings.MaxOffsetSeconds"/> sono rifiutati salvo forzatura
    /// manuale. Ritorna false se è già in corso una sincronizzazione o se nulla viene applicato.
    /// </summary>
    public async Task<bool> SyncNowAsync(CancellationToken ct = default, bool allowLargeOffset = false)
    {
        // A timeout of 0 means this never waits. The return sits before the try, so the finally
        // releases only a gate this call acquired.
        if (!await _syncGate.WaitAsync(0, ct)) return false;
        try
        {
            var s = Settings;
            lock (_lock) _busy = true;
            LastRejectedOffset = null;
            Changed?.Invoke();

            var hosts = s.Servers.Where(x => x.Enabled && !string.IsNullOrWhiteSpace(x.Host))
                                 .Select(x => x.Host.Trim())
                                 .ToList();
            // With no usable host, this falls back on the decoded signals and otherwise leaves the
            // offset as it is.
            if (hosts.Count == 0) { SetError(Localization.Strings.T("NtpNoServers")); ApplyDecodedSignalsIfUseful(s); return false; }

            var good = new List<NtpResult>();
            foreach (var host in hosts)
            {
                if (ct.IsCancellationRequested) break;
                var r = await Query(host, s.TimeoutMs, ct);
                // Only a timeout earns a retry, so a silent host costs at most twice TimeoutMs.
                if (!r.Success && r.Kind == NtpErrorKind.Timeout)
                    r = await Query(host, s.TimeoutMs, ct); // secondo giro per il rumore estemporaneo
                AddLog(new TimeSyncLogEntry(DateTime.Now, host, r.Success, r.OffsetSeconds,
                    r.DelaySeconds, r.Stratum,
                    r.Success ? Localization.Strings.T("NtpReplyInfo", r.Stratum, string.IsNullOrEmpty(r.ReferenceId) ? "-" : r.ReferenceId)
                              : r.Error ?? "?", false));
                if (r.Success) good.Add(r);
                // Hosts are tried in list order; with ServersPerSync at 3, the first three that
                // answer are used. A value of zero or less still stops at the first success.
                if (good.Count >= Math.Max(1, s.ServersPerSync)) break; // abbastanza risposte valide
            }

            if (good.Count == 0) { SetError(Localization.Strings.T("NtpNoReply")); ApplyDecodedSignalsIfUseful(s); return false; }

            // Scostamento di riferimento tra le risposte: mediano sicuro. Scostamenti
            // troppo lontani (server scorretto, percorso asimmetrico) non partecipano.
            double median = Median(good.Select(g => g.OffsetSeconds));
            // Example: offsets 0.10, 0.12 and 2.00 give a median of 0.12, so 2.00 is dropped. Two
            // replies at 0 and 2 give a median of 1; both are dropped, and all replies are kept
            // instead.
            var agreed = good.Where(g => Math.Abs(g.OffsetSeconds - median) <= 0.5).ToList();
            if (agreed.Count == 0) agreed = good;
            // Among the agreeing replies, the shortest round trip wins.
            var chosen = agreed.OrderBy(g => g.DelaySeconds).First();

            // A rejected offset leaves the current offset and source unchanged. The caller can
            // retry with allowLargeOffset.
            if (Math.Abs(chosen.OffsetSeconds) > s.MaxOffsetSeconds && !allowLargeOffset)
            {
                SetError(Localization.Strings.T("NtpTooLarge",
                    chosen.OffsetSeconds.ToString("+0.0;-0.0", CultureInfo.InvariantCulture),
                    s.MaxOffsetSeconds.ToString("0", CultureInfo.InvariantCulture)));
                LastRejectedOffset = chosen.OffsetSeconds;
                return false;
            }

            string? clockError = null;
            lock (_lock)
            {
                // This is recorded on the real PC clock, matching the one-hour check in
                // ApplyDecodedSignalsIfUseful.
                _lastSyncUtc = DateTime.UtcNow;
                _lastServer = chosen.Server;
                _lastDelay = chosen.DelaySeconds;
                _lastStratum = chosen.Stratum;
                _lastError = null;
            }

            // Orologio di sistema: a Windows corregge l'ora del PC, in caso di esito
            // negativo (assente, privilegi) ricade sulla finestra pannelli.
            if (s.Mode == TimeCorrectionMode.SystemClock && ClockSetter is not null
                && Math.Abs(chosen.OffsetSeconds) >= 0.010)
            {
                // This is reached only at 10 ms or more. Smaller offsets go to the window even in
                // system-clock mode.
                clockError = ClockSetter.Adjust(chosen.OffsetSeconds);
                lock (_lock)
                    if (clockError is null) _offset = 0;                 // sul PC, niente da sommare
                    else { _offset = chosen.OffsetSeconds; _lastError = Localization.Strings.T("NtpSystemFailed", clockError); }
            }
            else
                lock (_lock) _offset = chosen.OffsetSeconds;

            lock (_lock) _source = TimeSource.Ntp;
            // Signal samples gathered under the previous offset are dropped, so they are not later
            // added on top of the NTP result.
            SignalClock.Reset();
            AddLog(new TimeSyncLogEntry(DateTime.Now, chosen.Server, true, chosen.OffsetSeconds,
                chosen.DelaySeconds, chosen.Stratum,
                s.Mode == TimeCorrectionMode.SystemClock && clockError is null && ClockSetter is not null
                    ? Localization.Strings.T("NtpAppliedSystem")
                    : Localization.Strings.T("NtpApplied"),
                true));
            return true;
        }
        finally { lock (_lock) _busy = false; _syncGate.Release(); Changed?.Invoke(); }
    }

    /// <summary>
    /// Applica la correzione stimata dai segnali decodificati (WWV/THOR/MSF/DCF77)
    /// se abilitata, se l'ultima sincronizzazione NTP risale a più di un'ora fa e se
    /// esiste una stima. Ritorna vero se applicata; in tal caso l'accumulo dei segnali
    /// viene azzerato, per non sommare due volte la stessa stima.
    /// </summary>
    public bool ApplyDecodedSignalsIfUseful(TimeSyncSettings? s = null)
    {
        s ??= Settings;
        if (!s.UseDecodedSignals) return false;
        // A successful NTP sync less than an hour old takes precedence over the signals.
        lock (_lock) { if (_source == TimeSource.Ntp && _lastSyncUtc is { } k && DateTime.UtcNow - k < TimeSpan.FromHours(1.0)) return false; }
        var est = SignalClock.Estimate();
        if (est is null) return false;
        double add;
        // The estimate is added to the offset in force, not substituted for it.
        lock (_lock) { add = est.Value.correctionSeconds; _offset += add; _source = TimeSource.DecodedSignals; _lastError = null; }
        SignalClock.Reset();
        AddLog(new TimeSyncLogEntry(DateTime.Now, Localization.Strings.T("ClockSourceSignals"), true, add, 0, 0,
            Localization.Strings.T("NtpSignalEstimate", est.Value.samples), true));
        return true;
    }

    /// <summary>Imposta uno scostamento manuale (sviluppo o test).</summary>
    public void SetManualOffset(double offsetSeconds)
    {
        // An offset of exactly zero counts as no correction.
        lock (_lock) { _offset = offsetSeconds; _source = offsetSeconds == 0 ? TimeSource.None : TimeSource.Manual; }
        AddLog(new TimeSyncLogEntry(DateTime.Now, Localization.Strings.T("ClockSourceManual"), true, offsetSeconds, 0, 0,
            Localization.Strings.T("NtpManual"), true));
    }

    private void SetError(string message)
    {
        lock (_lock) _lastError = message;
        AddLog(new TimeSyncLogEntry(DateTime.Now, "-", false, 0, 0, 0, message, false));
    }

    private void AddLog(TimeSyncLogEntry entry)
    {
        lock (_lock)
        {
            _log.Add(entry);
            // Only the newest 200 entries are kept; the oldest are dropped first.
            if (_log.Count > MaxLogEntries) _log.RemoveRange(0, _log.Count - MaxLogEntries);
        }
        Changed?.Invoke();
    }

    private static double Median(IEnumerable<double> values)
    {
        var v = values.OrderBy(x => x).ToList();
        // An even count averages the two middle values, so 0.1, 0.2, 0.4 and 0.9 give 0.3. At
        // least one value is needed, and both callers pass a non-empty list.
        return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2;
    }

    public void Dispose()
    {
        // The loop is stopped before the gate it uses is disposed.
        Stop();
        _syncGate.Dispose();
    }
}
