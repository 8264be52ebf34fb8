using RttyStation.Core.Config;
using RttyStation.Core.Rig;

namespace RttyStation.App.Radio;

/// <summary>A rig driver the app can run.</summary>
public interface IRadio : IDisposable
{
    string Name { get; }
    /// <summary>The routines this driver implements.</summary>
    RadioCapabilities Capabilities { get; }
    Core.Rig.VfoStatus Vfo { get; }
    /// <summary>
    /// Prepare reads RxMHz and Split from here. A null status or RxMHz counts as an unknown dial,
    /// and nothing is changed.
    /// </summary>
    VfoStatus LastVfo { get; }
    RadioState State { get; }
    void Start(AppConfig config);
    /// <summary>Fresh read of the VFO status.</summary>
    VfoStatus ReadVfo();
    /// <summary>Sets the dial frequency and whether USB data mode is used.</summary>
    string? SetFrequency(double mhz, bool usbData);
    /// <summary>Runs a tune; the callback decides what to do. Returns the
    /// decision and the error, null when none.</summary>
    (TuneDecision Decision, string? Error) Tune(Func<double?, byte?, bool?, TuneDecision> decide);
    /// <summary>Reads the CW keyer mode and pitch, with the error if any.</summary>
    (byte? Mode, int? Pitch, string? Error) ReadCwState();
    /// <summary>Sets the TX split — null clears.</summary>
    string? SetSplit(double? txMHz);
    /// <summary>Moves the VFO to the given frequency.</summary>
    string? ShiftVfo(double mhz);
    /// <summary>
    /// Like the other setters, this returns null on success and the error text otherwise. TxSplit
    /// hands a non-null result back as the failure.
    /// </summary>
    string? SetRfPower(int percent);
    string? SetFilter(int filter);
    string? SetTuner(bool on);
    string? StartTune();
    string? SetNoiseBlanker(bool on);
    string? SetNoiseReduction(bool on);
    /// <summary>Opens the radio's own CW keyer on the given port.</summary>
    IRadioCwKeyer OpenCwKeyer(string portName, int wpm);
    /// <summary>Creates a CAT PTT on the given port.</summary>
    IPtt CreateCatPtt(string portName);
    void Reset();
    /// <summary>Whether this driver's link uses the given port.</summary>
    bool OwnsPort(string portName);
    /// <summary>The last error reported by the driver.</summary>
    string LastError { get; }
}

/// <summary>Live CW keyer handle: each Send keys a line of text, Stop halts it.</summary>
public interface IRadioCwKeyer
{
    void Send(string text);
    void Stop();
}

/// <summary>A flag per routine a driver implements.</summary>
[Flags]
public enum RadioCapabilities
{
    None = 0,
    /// <summary>
    /// Each routine has its own bit, so flags combine. For example, Frequency | Split is 5; test
    /// with HasFlag.
    /// </summary>
    Frequency = 1 << 0,
    DualVfo = 1 << 1,
    Split = 1 << 2,
    Mode = 1 << 3,
    DataMode = 1 << 4,
    CatPtt = 1 << 5,
    SMeter = 1 << 6,
    PowerMeter = 1 << 7,
    RfPower = 1 << 8,
    Filters = 1 << 9,
    Tuner = 1 << 10,
    NoiseBlanker = 1 << 11,
    NoiseReduction = 1 << 12,
    CwKeyer = 1 << 13,
    CwPitch = 1 << 14,
    VfoName = 1 << 15,
}
