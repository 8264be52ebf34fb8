namespace RttyStation.Core.Fec;

/// <summary>
/// Diagonal interleaver: a depth-D bank of SIZE×SIZE tables read along diagonals.
/// The same class does RX (deinterleave) and TX (interleave). The diagonal pattern
/// is the same going in and coming out, which is what makes it a *diagonal*
/// interleaver rather than a plain one.
/// </summary>
public sealed class DiagonalInterleaver
{
    private readonly int _size, _depth;
    private readonly bool _reverse;
    private readonly double[,,] _table; // [depth][size][size]

    /// <param name="reverse">Reads the diagonal in the opposite direction.</param>
    public DiagonalInterleaver(int size, int depth, bool reverse)
    {
        _size = size; _depth = depth; _reverse = reverse;
        _table = new double[depth, size, size];
    }

    /// <summary>
    /// Each of the depth stages shifts every row one column left, appends group[i] and then
    /// overwrites group with one diagonal, so stage d+1 sees stage d's output. group must hold at
    /// least size values.
    /// </summary>
    public void Process(Span<double> group)
    {
        for (int d = 0; d < _depth; d++)
        {
            for (int i = 0; i < _size; i++)
            {
                for (int j = 0; j < _size - 1; j++) _table[d, i, j] = _table[d, i, j + 1];
                _table[d, i, _size - 1] = group[i];
            }
            // Row i reads column i (or size-1-i when reversed), which holds the value pushed
            // size-1-i (or i) calls ago. The delay per row therefore differs, and the reverse
            // setting flips it.
            for (int i = 0; i < _size; i++)
                group[i] = _reverse ? _table[d, i, _size - 1 - i] : _table[d, i, i];
        }
    }

    /// <summary>
    /// After clearing, the first outputs are zeros until the rows refill.
    /// </summary>
    public void Clear() => Array.Clear(_table);
}
