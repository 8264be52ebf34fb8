namespace RttyStation.Core.Map;

/// <summary>A station heard or worked through the radio, located on the world map.</summary>
/// <param name="Call">Callsign.</param>
/// <param name="Lat">Latitude in degrees (N positive).</param>
/// <param name="Lon">Longitude in degrees (E positive).</param>
/// <param name="Precise">True if the position came from a Maidenhead grid (more accurate than a country centroid).</param>
/// <param name="Locator">Maidenhead grid, if known.</param>
/// <param name="Country">Country name, if known.</param>
/// <param name="Snr">Signal report in dB (from a CQ's SNR), if known.</param>
/// <param name="Mode">Digital mode the station was heard on (e.g. RTTY, MFSK).</param>
/// <param name="Band">Band derived from the frequency (e.g. 40m).</param>
/// <param name="IsCq">True if it was a general CQ call (not directed at us).</param>
/// <param name="LastHeardUtc">When it was last heard (UTC), used for the age/freshness on the map.</param>
public sealed record HeardStation(string Call, double Lat, double Lon, bool Precise, string? Locator,
    string? Country, int? Snr, string Mode, string? Band, bool IsCq, DateTime LastHeardUtc);

/// <summary>History of heard stations, keyed by callsign, with a maximum age for display.</summary>
public sealed class HeardStations
{
    /// <summary>
    /// Callsigns are compared without regard to case, so "dl1abc" and "DL1ABC" update one entry.
    /// </summary>
    private readonly Dictionary<string, HeardStation> _byCall = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <summary>How long a station remains on the map after it was last heard.</summary>
    public TimeSpan MaxAge { get; set; } = TimeSpan.FromHours(3);

    /// <summary>Increments on every change; lets the UI redraw only when needed.</summary>
    public int Version { get; private set; }

    /// <summary>Adds or updates a station (keyed by callsign, newer data replaces older).</summary>
    public void Add(HeardStation s)
    {
        // The lookup and the write share one lock, so two concurrent Adds cannot lose the kept
        // precise position.
        lock (_lock)
        {
            // An exact position (Maidenhead grid) is more accurate than a country centroid:
            // if the station already has a precise position and the new position is not,
            // keep the precise one but update the other fields (SNR, band, timestamp).
            if (_byCall.TryGetValue(s.Call, out var existing) && existing.Precise && !s.Precise)
                s = s with { Lat = existing.Lat, Lon = existing.Lon, Precise = true, Locator = existing.Locator };
            _byCall[s.Call] = s;
            // This bumps on every Add, even when the stored values are unchanged.
            Version++;
        }
    }

    /// <summary>Removes stations older than <see cref="MaxAge"/> and returns a copy of the rest.</summary>
    public List<HeardStation> Snapshot(DateTime nowUtc)
    {
        lock (_lock)
        {
            // The comparison is strictly greater. With a MaxAge of 3 h, a station heard at 10:00
            // is still listed at exactly 13:00 and is dropped after that.
            foreach (var stale in _byCall.Where(p => nowUtc - p.Value.LastHeardUtc > MaxAge).Select(p => p.Key).ToList())
                _byCall.Remove(stale);
            // The new list is the caller's to keep. The records are immutable, so it can be read
            // outside the lock.
            return _byCall.Values.ToList();
        }
    }

    /// <summary>Clears the marked stations from the map.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _byCall.Clear();
            Version++;
        }
    }
}
