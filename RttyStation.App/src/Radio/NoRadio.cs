/*
 * Stands in for IRadio when no rig is controlled. It reports no VFO, no capabilities and a default
 * state, and its lifecycle calls do nothing. Every control method returns the localized
 * RigNotControlled message, while the CAT PTT and CW keyer factories throw, so callers asking for
 * those objects get an exception rather than a status string.
 */
using RttyStation.Core.Config;
using RttyStation.Core.Rig;

namespace RttyStation.App.Radio;

/// <summary>«Без управления» — нуль-объект рига: ничего не опрашивает и не открывает портов,
/// команды управления возвращают сообщение о недоступности.</summary>
public sealed class NoRadio : IRadio
{
    public string Name => RttyStation.Core.Localization.Strings.T("RigNone");
    public RadioCapabilities Capabilities => RadioCapabilities.None;
    public VfoStatus? Vfo => null;
    public VfoStatus? LastVfo => null;
    public string? LastError => null;
    /// <summary>"Без управления" не открывает никаких портов.</summary>
    public bool OwnsPort(string portName) => false;
    public void Start(AppConfig config) { }
    public void Reset() { }
    public void Dispose() { }
    public VfoStatus? ReadVfo() => null;
    /// <summary>
    /// One default RadioState is created per instance, and the same object is returned on every
    /// read.
    /// </summary>
    public RadioState State { get; } = new();
    /// <summary>
    /// Looked up on each access, so the message follows the current localization.
    /// </summary>
    private static string NotAvailable => RttyStation.Core.Localization.Strings.T("RigNotControlled");
    public string? SetFrequency(double mhz, bool usbData) => NotAvailable;
    public (RttyStation.Core.Rig.TuneDecision? Decision, string? Error) Tune(
        Func<double?, byte?, bool?, RttyStation.Core.Rig.TuneDecision?> decide) => (null, NotAvailable);
    public (byte? Mode, int? Pitch, string? Error) ReadCwState() => (null, null, NotAvailable);
    public string? SetSplit(double? txMHz) => NotAvailable;
    public string? ShiftVfo(double mhz) => NotAvailable;
    public string? SetRfPower(int percent) => NotAvailable;
    public string? SetFilter(int filter) => NotAvailable;
    public string? SetTuner(bool on) => NotAvailable;
    public string? StartTune() => NotAvailable;
    public string? SetNoiseBlanker(bool on) => NotAvailable;
    public string? SetNoiseReduction(bool on) => NotAvailable;
    /// <summary>
    /// Both factories throw InvalidOperationException with their own localized message.
    /// </summary>
    public IPtt CreateCatPtt(string portName) =>
        throw new InvalidOperationException(RttyStation.Core.Localization.Strings.T("RigNoCatPtt"));
    public IRadioCwKeyer OpenCwKeyer(string portName, int wpm) =>
        throw new InvalidOperationException(RttyStation.Core.Localization.Strings.T("RigNoCwKeyer"));
}
