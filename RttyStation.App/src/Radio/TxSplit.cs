using RttyStation.App.Radio;
using RttyStation.Core.Config;
using RttyStation.Core.Rig;

namespace RttyStation.App.Radio;

/// <summary>
/// Split handling at TX start. Remembers which radio and TX frequency it set
/// split on, so a repeated start on the same radio and frequency reuses it and
/// Clear only drops a split this instance set.
/// </summary>
public sealed class TxSplit
{
    private IRadio? _splitRadio;
    private double? _splitTxMHz;
    public double? RxDialMHz { get; private set; }

    /// <summary>Prepares the radio at TX start so the audio tone lands on the
    /// intended RF. Split: sets the TX VFO to the shifted frequency and returns
    /// the audio frequency moved down by the shift. Otherwise the VFO itself is
    /// shifted and the returned revert action puts the dial frequency back.
    /// With split off or no known dial frequency nothing is changed. A radio
    /// error is returned in the result and the audio stays on its line.</summary>
    public SplitStart Prepare(IRadio rig, SplitMode mode, double audioHz)
    {
        // Cleared first so a dial frequency from an earlier start is never reported when this call
        // changes nothing.
        RxDialMHz = null;
        if (mode == SplitMode.None || rig.LastVfo?.RxMHz is not {} dial)
            return new(audioHz, 0, null, null);
        RxDialMHz = dial;
        var shift = SplitPlan.ShiftHz(audioHz);
        // Rounded to 1 Hz so the reuse check compares exactly. Example: 14.080 MHz with a 1500 Hz
        // shift gives 14.0815.
        var txMHz = Math.Round(dial + shift / 1e6, 6);

        if (mode == SplitMode.Rig) {
            // Reuse the split already set on this radio for the same TX frequency.
            if (!ReferenceEquals(_splitRadio, rig) || _splitTxMHz != txMHz
                || rig.LastVfo?.Split != true) {
                // On failure the remembered split is forgotten, so the next start retries and
                // Clear leaves the radio alone.
                if (rig.SetSplit(txMHz) is { } s)
                            { Forget(); return new(audioHz, 0, null, s); }
                _splitRadio = rig; _splitTxMHz = txMHz;
            }
            // The tone drops by the shift, so TX VFO plus tone still equals the intended RF.
            return new(audioHz - shift, shift, null, null);
        }
        if (shift == 0) return new(audioHz, 0, null, null);
        if (rig.ShiftVfo(txMHz) is { } v)
            return new(audioHz, 0, null, v);
        // The revert restores the dial read at this start.
        return new(audioHz - shift, shift, () => rig.ShiftVfo(dial), null);
    }

    /// <summary>Drops split on the given radio if this instance set it there,
    /// then forgets the remembered split.</summary>
    public void Clear(IRadio rig) {
        if (_splitRadio != null && ReferenceEquals(_splitRadio, rig))
            rig.SetSplit(null);
        // Runs even for another radio, so a later Clear on the first radio no longer drops its
        // split.
        Forget();
    }

    /// <summary>Resets the remembered split radio and TX frequency.</summary>
    private void Forget() {
        _splitRadio = null;
        _splitTxMHz = null;
    }
}
