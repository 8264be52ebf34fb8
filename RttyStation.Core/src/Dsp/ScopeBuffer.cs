namespace RttyStation.Core.Dsp;

/// <summary>Un punto per lo scope XY di Lissajous del demodulatore.</summary>
public readonly record struct ScopePoint(float X, float Y);

/// <summary>
/// Buffer circolare protetto da lock (un solo produttore) per il diagramma XY: il
/// demodulatore scrive, l'interfaccia utente legge.
/// </summary>
public sealed class ScopeBuffer
{
    private readonly ScopePoint[] _points;
    private int _write;
    private int _count;
    private readonly object _lock = new();

    public ScopeBuffer(int capacity = 2048)
    {
        _points = new ScopePoint[capacity];
    }

    public void Add(ScopePoint p)
    {
        lock (_lock)
        {
            _points[_write] = p;
            // When full, the oldest point is overwritten and the count stays at capacity.
            _write = (_write + 1) % _points.Length;
            if (_count < _points.Length) _count++;
        }
    }

    /// <summary>Copia gli ultimi punti (fino a destination.Length) ordinati dal più vecchio.</summary>
    public int CopyLatest(Span<ScopePoint> destination)
    {
        // Copying under the same lock means the reader never sees a write position and count from
        // different updates.
        lock (_lock)
        {
            int n = Math.Min(destination.Length, _count);
            // Adding the length keeps the modulo non-negative. For example, capacity 8, write 2
            // and n 5 give start 5.
            int start = (_write - n + _points.Length) % _points.Length;
            for (int i = 0; i < n; i++)
                destination[i] = _points[(start + i) % _points.Length];
            return n;
        }
    }
}
