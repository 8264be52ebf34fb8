namespace RttyStation.Core.Ftx;

/// <summary>
/// Calls heard or sent, looked up by the 22-, 12- and 10-bit hashes that FT8/FT4 messages carry
/// in place of a full call. Safe to use from the decode threads and the UI thread at once.
/// </summary>
public sealed class FtxCallsignHashTable
{
    private const string Chars = " 0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ/";
    private readonly object _lock = new();
    private readonly Dictionary<int, (string Call, int Age)> _calls = new();

    /// <summary>Number of calls held.</summary>
    public int Count { get { lock (_lock) return _calls.Count; } }

    /// <summary>Adds a call (or makes an old entry young again). Calls that cannot be hashed are ignored.</summary>
    public void Add(string call)
    {
        call = call.Trim('<', '>');
        if (Hash22(call) is not int h || call.Length < 3) return;
        lock (_lock) _calls[h] = (call, 0);
    }

    /// <summary>The call whose hash of the given width is <paramref name="hash"/>, or null.</summary>
    public string? Lookup(FtxCallsignHashType type, int hash)
    {
        int shift = type switch { FtxCallsignHashType.Bits12 => 10, FtxCallsignHashType.Bits10 => 12, _ => 0 };
        lock (_lock)
            foreach (var (h, e) in _calls)
                if (h >> shift == hash) return e.Call;
        return null;
    }

    /// <summary>Ages every entry by one and drops those older than <paramref name="maxAge"/>.</summary>
    public void Cleanup(int maxAge)
    {
        lock (_lock)
            foreach (var (h, e) in _calls.ToList())
                if (e.Age + 1 > maxAge) _calls.Remove(h);
                else _calls[h] = (e.Call, e.Age + 1);
    }

    /// <summary>
    /// The 22-bit hash: the call left-aligned in 11 characters of " 0-9A-Z/" read as a base-38
    /// number, times 47055833459 (mod 2^64), top 22 bits. Null for a call that does not fit.
    /// The 12- and 10-bit hashes are its top 12 and 10 bits.
    /// </summary>
    public static int? Hash22(string call)
    {
        if (call.Length > 11) return null;
        ulong n = 0;
        for (int i = 0; i < 11; i++)
        {
            int j = Chars.IndexOf(i < call.Length ? call[i] : ' ');
            if (j < 0) return null;
            n = n * 38 + (ulong)j;
        }
        return (int)(unchecked(47055833459UL * n) >> 42);
    }
}
