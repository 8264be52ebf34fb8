namespace RttyStation.Core.Time;

/// <summary>Stima dell'errore dell'orologio di sistema a partire dagli scarti (dt) misurati
/// sui segnali decodificati: si usa la mediana delle misurazioni recenti.</summary>
public sealed class DecodedSignalClock
{
    private readonly object _lock = new();
    private readonly List<(DateTime rxUtc, double dt)> _samples = new();

    /// <summary>Quante misurazioni raccogliere prima di proporre una correzione.</summary>
    public int MinSamples { get; set; } = 20;

    /// <summary>Correzioni più piccole di questa (in secondi) non sono proposte.</summary>
    public double MinCorrection { get; set; } = 0.15;

    /// <summary>Scarto massimo accettabile per una misurazione, in secondi: oltre, la
    /// misurazione viene scartata.</summary>
    public double MaxAbsDt { get; set; } = 2.5;

    public TimeSpan Window { get; set; } = TimeSpan.FromMinutes(5);

    public void Add(double dt, DateTime utc)
    {
        // NaN and infinite values are rejected here, since infinity fails the MaxAbsDt test.
        if (double.IsNaN(dt) || Math.Abs(dt) > MaxAbsDt) return;
        lock (_lock)
        {
            _samples.Add((utc, dt));
            // Age is measured against the newest sample's timestamp, not the clock. Old samples
            // are removed only when another one is added.
            _samples.RemoveAll(s => utc - s.rxUtc > Window);
        }
    }

    public void Reset() { lock (_lock) { _samples.Clear(); } }

    public int Count { get { lock (_lock) return _samples.Count; } }

    /// <summary>Mediana delle misurazioni, in secondi.</summary>
    public double? MedianDt
    {
        get
        {
            List<double> v;
            lock (_lock)
            {
                if (_samples.Count == 0) return null;
                v = _samples.Select(s => s.dt).OrderBy(x => x).ToList();
            }
            // For an even count the two middle values are averaged: 0.1, 0.3, 0.5, 0.9 gives 0.4.
            return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2;
        }
    }

    /// <summary>Stima della correzione da proporre (la mediana cambiata di segno). Ritorna
    /// null se non ci sono abbastanza misurazioni o se l'errore è minore di
    /// <see cref="MinCorrection"/>.</summary>
    public (double correctionSeconds, int samples)? Estimate()
    {
        int n = Count;
        if (n < MinSamples) return null;
        double? med = MedianDt;
        if (med is null || Math.Abs(med.Value) < MinCorrection) return null;
        // A median of +0.4 s is proposed as a correction of -0.4 s.
        return (correctionSeconds: -med.Value, samples: n);
    }
}
