/*
 * Drives an Icom transceiver over the CI-V serial protocol. It borrows its port from a shared pool
 * and holds the pool's lock for every exchange, so bytes from the two timers and from UI commands
 * never interleave on the wire. Start creates one timer that refreshes a cached VFO reading at the
 * configured interval and another that samples meters and switches every 200 ms into an immutable
 * RadioState, which is replaced as a whole. Control methods send a command, turn the radio's reply
 * into null on success or a localized message, then clear the VFO cache or the tick counter so the
 * next poll reflects the change.
 */
using System.Diagnostics;
using System.IO.Ports;
using RttyStation.Core.Config;
using RttyStation.Core.Rig;

namespace RttyStation.App.Radio;

/// <summary>Icom CI-V через общий пул портов (порт не открывается дважды).
/// Работает на COM «Частота/CI-V»: VFO, измерители, переключатели и команды управления.</summary>
public sealed class IcomCivRadio : IRadio
{
    /// <summary>
    /// Every port access below happens inside lock (_ports.Lock), including the CW keyer's writes,
    /// so one request/reply exchange finishes before another starts.
    /// </summary>
    private readonly SharedSerialPorts _ports;
    /// <summary>
    /// These delegates are called on each use rather than cached, so pollers and commands see the
    /// current transmit and CW state.
    /// </summary>
    private readonly Func<bool> _isTransmitting;
    private readonly Func<bool> _isCwActive;
    private AppConfig? _config;
    private System.Threading.Timer? _vfoTimer;
    private System.Threading.Timer? _stateTimer;
    /// <summary>
    /// 0/1 re-entry guards set with Interlocked.Exchange: a timer callback that fires while the
    /// previous one is still running returns at once instead of queuing behind the lock.
    /// </summary>
    private int _vfoBusy;
    private int _stateBusy;
    /// <summary>
    /// Counts receive ticks of PollState: every tenth one also does the heavy reads. Command sets
    /// it to 0, so the next receive tick is heavy.
    /// </summary>
    private int _stateTick;
    /// <summary>
    /// Written by timer threads and read by the UI, hence volatile; PollVfo, SetFrequency and Tune
    /// replace it whole.
    /// </summary>
    private volatile VfoStatus? _vfo;
    /// <summary>
    /// Never mutated in place: PollState builds a new record with "with" and swaps the reference.
    /// </summary>
    private RadioState _state = new();
    /// <summary>
    /// null until the radio first answers the selected-VFO read; true or false afterwards, and
    /// Reset returns it to null.
    /// </summary>
    private bool? _dualVfoSupported;

    public IcomCivRadio(SharedSerialPorts ports, Func<bool> isTransmitting, Func<bool> isCwActive)
    {
        _ports = ports;
        _isTransmitting = isTransmitting;
        _isCwActive = isCwActive;
    }

    public string Name => "Icom CI-V";

    public RadioCapabilities Capabilities => RadioFactory.KnownCapabilities(RigTypes.IcomCiv);

    /// <summary>COM «Частота/CI-V» использует общий пул портов (SharedSerialPorts).</summary>
    public bool OwnsPort(string portName) => false;
    public string? LastError => null;
    /// <summary>
    /// Only readings younger than 5 s count: a reading taken 4.9 s ago is returned, one taken 5.1 s
    /// ago gives null, while LastVfo keeps it regardless of age.
    /// </summary>
    public VfoStatus? Vfo => _vfo is { } d && (DateTime.UtcNow - d.ReadUtc).TotalSeconds < 5 ? d : null;
    public VfoStatus? LastVfo => _vfo;
    public RadioState State => _state;

    public void Start(AppConfig config)
    {
        _config = config;
        // RigPollSeconds is clamped to 1..10 and turned into milliseconds, so 0 becomes 1000 ms
        // and 30 becomes 10000 ms.
        var polling = Math.Clamp(config.RigPollSeconds, 1, 10) * 1000;
        // ??= means a second Start only swaps _config; the existing timers keep the period they
        // were created with.
        _vfoTimer ??= new System.Threading.Timer(_ => PollVfo(), null, 500, polling);
        _stateTimer ??= new System.Threading.Timer(_ => PollState(), null, 800, 200);
    }

    /// <summary>Сброс кэша VFO и признака поддержки двух VFO при смене рига.</summary>
    public void Reset()
    {
        _vfo = null;
        _dualVfoSupported = null;
    }

    public void Dispose()
    {
        _vfoTimer?.Dispose();
        _vfoTimer = null;
        _stateTimer?.Dispose();
        _stateTimer = null;
    }

    private void PollVfo()
    {
        if (Interlocked.Exchange(ref _vfoBusy, 1) == 1) return;
        try
        {
            var config = _config;
            // Skipped while transmitting, and the result is checked again afterwards so a reading
            // taken as transmit began is not stored.
            if (config is null || _isTransmitting()) return;
            var status = ReadVfoFromRadio(config, 300);
            if (status is not null && !_isTransmitting()) _vfo = status;
        }
        finally
        {
            Interlocked.Exchange(ref _vfoBusy, 0);
        }
    }

    // Свежее значение из кэша опроса, иначе прямое чтение с рига (не во время передачи).
    public VfoStatus? ReadVfo()
    {
        // A stale or missing cache falls through to a direct read with the longer 500 ms timeout;
        // during transmit or before Start it returns null without touching the port.
        return Vfo ?? (_isTransmitting() || _config is null ? null : ReadVfoFromRadio(_config, 500));
    }

    private VfoStatus? ReadVfoFromRadio(AppConfig config, int timeoutMs)
    {
        if (string.IsNullOrWhiteSpace(config.FrequencyPort)) return null;
        try
        {
            // An unparsable address throws here and is swallowed by the catch below, giving null.
            var address = ParseCivAddress(config.CivAddress);
            lock (_ports.Lock)
            {
                // Checked again after acquiring the lock, because waiting for the lock may have
                // spanned the start of a transmission.
                if (_isTransmitting()) return null;
                var port = _ports.Pool.Get(config.FrequencyPort, config.CivBaudRate);
                double? frequency = null;
                double? otherFrequency = null;
                bool? split = null;

                // Не все риги знают чтение выбранного/невыбранного VFO;
                // после отказа эту команду больше не запрашиваем.
                if (_dualVfoSupported != false)
                {
                    var selected = Query(port, address, CivProtocol.ReadSelectedVfo, timeoutMs);
                    if (selected.Status == CivStatus.Ok)
                    {
                        frequency = CivProtocol.DecodeFrequency(selected.Payload);
                        _dualVfoSupported = true;
                    }
                    else if (selected.Status == CivStatus.NotSupported) _dualVfoSupported = false;
                }
                // Fallback when the radio refused the selected-VFO read, timed out on it, or was
                // already known not to support it.
                if (frequency is null)
                {
                    var current = Query(port, address, CivProtocol.ReadFrequency, timeoutMs);
                    if (current.Status == CivStatus.Ok)
                        frequency = CivProtocol.DecodeFrequency(current.Payload);
                }
                if (frequency is null) return null;

                // The other VFO is read only after the radio has accepted the selected-VFO read;
                // otherwise otherFrequency stays null.
                if (_dualVfoSupported == true)
                {
                    var unselected = Query(port, address, CivProtocol.ReadUnselectedVfo, timeoutMs);
                    if (unselected.Status == CivStatus.Ok)
                        otherFrequency = CivProtocol.DecodeFrequency(unselected.Payload);
                }

                // Split is true only when the first payload byte is 1; a failed or empty reply
                // leaves it null rather than false.
                var splitState = Query(port, address, CivProtocol.ReadSplit, timeoutMs);
                if (splitState.Status == CivStatus.Ok && splitState.Payload.Length >= 1)
                    split = splitState.Payload[0] == 1;

                return new VfoStatus(frequency.Value, otherFrequency, split, DateTime.UtcNow);
            }
        }
        catch
        {
            // Any failure, such as the port not opening, yields null; PollVfo then keeps the
            // previous cache.
            return null;
        }
    }

    private void PollState()
    {
        if (Interlocked.Exchange(ref _stateBusy, 1) == 1) return;
        try
        {
            var config = _config;
            // Nothing is polled while radio controls are hidden or CW is active.
            if (config is null || !config.ShowRadioControls || _isCwActive()) return;
            var port = config.FrequencyPort;
            if (string.IsNullOrWhiteSpace(port)) return;
            var address = ParseCivAddress(config.CivAddress);
            var transmitting = _isTransmitting();
            // The && short-circuits, so the counter advances only on receive ticks and stays put
            // during transmit.
            var heavy = !transmitting && _stateTick++ % 10 == 0; // Мощность, режим и переключатели — раз в ~2 с на приёме.
            lock (_ports.Lock)
            {
                var serial = _ports.Pool.Get(port, config.CivBaudRate);
                // Starting from the previous state means a read that fails or times out keeps the
                // old value.
                var current = _state;
                if (transmitting)
                {
                    var po = Query(serial, address, CivProtocol.ReadPoMeter, 150);
                    // During transmit the S-meter is shown as 0; on receive, below, the power-out
                    // meter is.
                    current = current with { PoMeter = po.Status == CivStatus.Ok ? CivProtocol.DecodeLevel(po.Payload) : current.PoMeter, SMeter = 0 };
                }
                else
                {
                    var smeter = Query(serial, address, CivProtocol.ReadSMeter, 150);
                    current = current with { SMeter = smeter.Status == CivStatus.Ok ? CivProtocol.DecodeLevel(smeter.Payload) : current.SMeter, PoMeter = 0 };
                }
                // NB, NR and tuner come from ReadToggle, which gives null on failure, so unlike
                // RfPower, Mode and Filter these are cleared rather than kept when a read fails.
                if (heavy)
                {
                    var level = Query(serial, address, CivProtocol.ReadRfPower, 150);
                    var mode = Query(serial, address, CivProtocol.ReadMode, 150);
                    var data = Query(serial, address, CivProtocol.ReadDataMode, 150);
                    current = current with
                    {
                        RfPower = level.Status == CivStatus.Ok ? CivProtocol.DecodeLevel(level.Payload) : current.RfPower,
                        Nb = ReadToggle(CivProtocol.ReadNb, address, serial),
                        Nr = ReadToggle(CivProtocol.ReadNr, address, serial),
                        Tuner = ReadToggle(CivProtocol.ReadTuner, address, serial),
                        Mode = mode.Status == CivStatus.Ok && mode.Payload.Length >= 1 ? mode.Payload[0] : current.Mode,
                        Filter = mode.Status == CivStatus.Ok && mode.Payload.Length >= 2 ? mode.Payload[1] : current.Filter,
                        DataMode = data.Status == CivStatus.Ok && data.Payload.Length >= 1 ? data.Payload[0] != 0 : current.DataMode
                    };
                }
                // A single reference assignment publishes all the fields at once to readers of
                // State.
                _state = current;
            }
        }
        catch
        {
            // Следующий цикл опроса повторит попытку.
        }
        finally
        {
            Interlocked.Exchange(ref _stateBusy, 0);
        }
    }

    public string? SetSplit(double? txMHz)
    {
        // The transmit frequency goes to the unselected VFO first; if that is refused, split is
        // left unchanged and SplitRigUnsupported is returned. A null txMHz only turns split off.
        if (txMHz is double tx && Command(CivProtocol.SetUnselectedFrequency(tx)) is not null)
            return RttyStation.Core.Localization.Strings.T("SplitRigUnsupported");
        return Command(CivProtocol.SetSplit(txMHz is not null));
    }

    /// <summary>
    /// Passes mhz straight to CivProtocol.SetFrequency; unlike SetFrequency it does not check
    /// transmit or clear the VFO cache.
    /// </summary>
    public string? ShiftVfo(double mhz) => Command(CivProtocol.SetFrequency(mhz));
    /// <summary>
    /// The percentage is converted by RadioMeters.RfPowerLevel before encoding.
    /// </summary>
    public string? SetRfPower(int percent) => Command(CivProtocol.SetRfPower(RadioMeters.RfPowerLevel(percent)));
    public string? SetFilter(int filter)
    {
        // The filter command depends on state from the last heavy poll: data mode on uses the
        // data-filter command; otherwise a known mode byte is needed. Before the first heavy poll
        // it returns CivNotConfigured.
        var current = _state;
        if (current.DataMode == true) return Command(CivProtocol.SetDataFilter(filter));
        if (current.Mode is { } mode) return Command(CivProtocol.SetModeFilter(mode, filter));
        return RttyStation.Core.Localization.Strings.T("CivNotConfigured");
    }

    public string? SetTuner(bool on) => Command(CivProtocol.SetTuner(on));
    public string? StartTune() => Command(CivProtocol.StartTune);
    public string? SetNoiseBlanker(bool on) => Command(CivProtocol.SetNb(on));
    public string? SetNoiseReduction(bool on) => Command(CivProtocol.SetNr(on));

    /// <summary>Общий путь для команд управления: выполнить и сбросить счётчик тиков, чтобы состояние переключателей обновилось сразу.</summary>
    private string? Command(byte[] body)
    {
        // Only active CW blocks commands here; transmit state is not checked.
        if (_isCwActive()) return RttyStation.Core.Localization.Strings.T("StopTxFirstSettings");
        var config = _config;
        if (config is null || string.IsNullOrWhiteSpace(config.FrequencyPort)) return RttyStation.Core.Localization.Strings.T("CivNotConfigured");
        try
        {
            var address = ParseCivAddress(config.CivAddress);
            CivStatus status;
            lock (_ports.Lock)
            {
                var port = _ports.Pool.Get(config.FrequencyPort, config.CivBaudRate);
                status = Execute(port, address, body, 400);
            }
            // The next receive tick of PollState becomes heavy, so changed switches show within
            // about 200 ms.
            _stateTick = 0;
            // A timeout (Incomplete) is reported as refused as well.
            return status == CivStatus.Ok ? null : RttyStation.Core.Localization.Strings.T("CivCommandRefused");
        }
        catch (Exception ex)
        {
            // Parse and port exceptions reach the caller as their message text instead of being
            // thrown.
            return ex.Message;
        }
    }

    public string? SetFrequency(double mhz, bool usbData)
    {
        if (_isTransmitting()) return RttyStation.Core.Localization.Strings.T("StopTxFirstSettings");
        var config = _config;
        if (config is null || string.IsNullOrWhiteSpace(config.FrequencyPort)) return RttyStation.Core.Localization.Strings.T("CivNotConfigured");
        try
        {
            var address = ParseCivAddress(config.CivAddress);
            lock (_ports.Lock)
            {
                var port = _ports.Pool.Get(config.FrequencyPort, config.CivBaudRate);
                // The frequency is set first; if it is refused, the mode is left untouched.
                if (Execute(port, address, CivProtocol.SetFrequency(mhz), 500) != CivStatus.Ok)
                    return RttyStation.Core.Localization.Strings.T("CivCommandRefused");
                if (usbData)
                {
                    // The USB and data-mode results are not checked: success depends only on the
                    // frequency command.
                    Execute(port, address, CivProtocol.SetModeUsb, 500);
                    Execute(port, address, CivProtocol.SetDataModeOn, 500);
                }
            }
            // Clearing the cache makes Vfo return null until the next poll, so ReadVfo reads the
            // new frequency directly.
            _vfo = null;
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Reads frequency, mode and data mode, passing each as null if unavailable, and lets decide
    /// choose. A null decision returns (null, null) with nothing changed; otherwise it sets mode,
    /// then data filter, then dial frequency, stopping at the first refusal.
    /// </summary>
    public (TuneDecision? Decision, string? Error) Tune(Func<double?, byte?, bool?, TuneDecision?> decide)
    {
        if (_isTransmitting()) return (null, RttyStation.Core.Localization.Strings.T("StopTxFirstSettings"));
        var config = _config;
        if (config is null || string.IsNullOrWhiteSpace(config.FrequencyPort)) return (null, RttyStation.Core.Localization.Strings.T("CivNotConfigured"));
        try
        {
            var address = ParseCivAddress(config.CivAddress);
            TuneDecision? decision;
            lock (_ports.Lock)
            {
                var port = _ports.Pool.Get(config.FrequencyPort, config.CivBaudRate);
                var frequency = Query(port, address, CivProtocol.ReadFrequency, 400);
                var mode = Query(port, address, CivProtocol.ReadMode, 400);
                var data = Query(port, address, CivProtocol.ReadDataMode, 400);
                decision = decide(
                    frequency.Status == CivStatus.Ok ? CivProtocol.DecodeFrequency(frequency.Payload) : null,
                    mode.Status == CivStatus.Ok ? CivProtocol.DecodeMode(mode.Payload) : null,
                    data.Status == CivStatus.Ok && data.Payload.Length >= 1 ? data.Payload[0] != 0 : null);
                if (decision is null) return (null, null);
                if (decision.Rig is { } rig)
                {
                    // Keeps the radio's current filter byte, or uses 1 when the mode reply lacks
                    // one.
                    var filter = mode.Status == CivStatus.Ok && mode.Payload.Length >= 2 ? mode.Payload[1] : 1;
                    if (Execute(port, address, CivProtocol.SetModeFilter(rig.Mode, filter), 500) != CivStatus.Ok)
                        return (decision, RttyStation.Core.Localization.Strings.T("CivCommandRefused"));
                    // The result of the data-filter command is not checked.
                    if (rig.Data) Execute(port, address, CivProtocol.SetDataFilter(filter), 500);
                }
                if (decision.DialMHz is double dial && Execute(port, address, CivProtocol.SetFrequency(dial), 500) != CivStatus.Ok)
                    return (decision, RttyStation.Core.Localization.Strings.T("CivCommandRefused"));
            }
            _vfo = null;
            return (decision, null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// The mode reply is required and its failure is reported as refused; a missing pitch reply
    /// only makes Pitch null.
    /// </summary>
    public (byte? Mode, int? Pitch, string? Error) ReadCwState()
    {
        if (_isTransmitting()) return (null, null, RttyStation.Core.Localization.Strings.T("StopTxFirstSettings"));
        var config = _config;
        if (config is null || string.IsNullOrWhiteSpace(config.FrequencyPort)) return (null, null, RttyStation.Core.Localization.Strings.T("CivNotConfigured"));
        try
        {
            var address = ParseCivAddress(config.CivAddress);
            lock (_ports.Lock)
            {
                var port = _ports.Pool.Get(config.FrequencyPort, config.CivBaudRate);
                var mode = Query(port, address, CivProtocol.ReadMode, 400);
                var pitch = Query(port, address, CivProtocol.ReadCwPitch, 400);
                if (mode.Status != CivStatus.Ok)
                    return (null, null, RttyStation.Core.Localization.Strings.T("CivCommandRefused"));
                return (CivProtocol.DecodeMode(mode.Payload),
                    pitch.Status == CivStatus.Ok ? CivProtocol.DecodeCwPitch(pitch.Payload) : null,
                    null);
            }
        }
        catch (Exception ex)
        {
            return (null, null, ex.Message);
        }
    }

    /// <summary>PTT по CI-V через порт из общего пула.</summary>
    public IPtt CreateCatPtt(string portName)
    {
        // Throws before Start, when no configuration is known yet.
        var config = _config ?? throw new InvalidOperationException(RttyStation.Core.Localization.Strings.T("CivNotConfigured"));
        SerialPort port;
        lock (_ports.Lock)
            port = _ports.Pool.Get(portName, config.CivBaudRate);
        return new CivPtt(port, ParseCivAddress(config.CivAddress));
    }

    public IRadioCwKeyer OpenCwKeyer(string portName, int wpm)
    {
        var config = _config ?? throw new InvalidOperationException(RttyStation.Core.Localization.Strings.T("CivNotConfigured"));
        var address = ParseCivAddress(config.CivAddress);
        SerialPort port;
        lock (_ports.Lock)
            port = _ports.Pool.Get(portName, config.CivBaudRate);
        // The keyer receives the pool's lock object, so its writes are serialized with the pollers
        // and commands.
        var keyer = new CivCwKeyer(_ports.Lock, port, address);
        // Keyer speed is sent immediately on open, without waiting for an acknowledgement.
        keyer.SendCommand(CivProtocol.SetKeyerSpeed(wpm));
        return keyer;
    }

    public static byte ParseCivAddress(string text)
    {
        // Strips spaces, any "0x" and a trailing h, then parses hex: "0x94" and "94h" both give
        // 148, and " 7C " gives 124. Non-hex text or values above FF throw InvalidCiv.
        var hex = text.Trim().Replace("0x", "", StringComparison.OrdinalIgnoreCase).TrimEnd('h', 'H');
        if (byte.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out var value)) return value;
        throw new InvalidOperationException(RttyStation.Core.Localization.Strings.T("InvalidCiv", text));
    }

    private sealed class CivCwKeyer : IRadioCwKeyer
    {
        private readonly object _lock;
        private readonly SerialPort _port;
        private readonly byte _address;

        public CivCwKeyer(object portLock, SerialPort port, byte address)
        {
            _lock = portLock;
            _port = port;
            _address = address;
        }

        public void Send(string text)
        {
            // Text wrapped in angle brackets has them replaced by a leading caret: "<AR>" is sent
            // as "^AR". Other text is sent unchanged.
            var raw = text.StartsWith('<') && text.EndsWith('>')
                ? "^" + text[1..^1] : text;
            SendCommand(CivProtocol.SendCw(raw));
        }

        public void Stop() => SendCommand(CivProtocol.StopCw);

        public void SendCommand(byte[] body)
        {
            // Writes only; no reply is read, so a refusal from the radio goes unseen.
            lock (_lock)
            {
                var command = CivProtocol.Command(_address, body);
                _port.Write(command, 0, command.Length);
            }
        }
    }

    private static CivStatus Execute(SerialPort port, byte address, byte[] body, int timeoutMs)
    {
        // Bytes left from an earlier exchange are dropped so a late reply is not mistaken for this
        // one.
        port.DiscardInBuffer();
        var command = CivProtocol.Command(address, body);
        port.Write(command, 0, command.Length);
        var response = new List<byte>();
        var timer = Stopwatch.StartNew();
        // Polls every 5 ms until an acknowledgement or refusal arrives. On timeout it returns
        // Incomplete, which callers treat as a failure.
        while (timer.ElapsedMilliseconds < timeoutMs)
        {
            var count = port.BytesToRead;
            if (count <= 0) { Thread.Sleep(5); continue; }
            var buffer = new byte[count];
            int read = port.Read(buffer, 0, count);
            response.AddRange(buffer.Take(read));
            // The whole buffer is re-parsed on each arrival, because a reply may come in several
            // chunks.
            var status = CivProtocol.TryGetAck(response, address);
            if (status != CivStatus.Incomplete) return status;
        }
        return CivStatus.Incomplete;
    }

    private static (CivStatus Status, byte[] Payload) Query(SerialPort port, byte address, byte[] body, int timeoutMs)
    {
        port.DiscardInBuffer();
        var command = CivProtocol.Command(address, body);
        port.Write(command, 0, command.Length);
        var response = new List<byte>();
        var timer = Stopwatch.StartNew();
        while (timer.ElapsedMilliseconds < timeoutMs)
        {
            var count = port.BytesToRead;
            if (count <= 0) { Thread.Sleep(5); continue; }
            var buffer = new byte[count];
            int read = port.Read(buffer, 0, count);
            response.AddRange(buffer.Take(read));
            // The reply is matched against the command body that was sent, so an answer to a
            // different request is not taken as this one.
            var status = CivProtocol.TryGetResponse(response, address, body, out var payload);
            if (status != CivStatus.Incomplete) return (status, payload);
        }
        // On timeout it returns Incomplete with an empty payload; callers compare against Ok, so
        // this counts as failure.
        return (CivStatus.Incomplete, Array.Empty<byte>());
    }

    private static bool? ReadToggle(byte[] cmd, byte address, SerialPort port)
    {
        var result = Query(port, address, cmd, 150);
        // Any nonzero first byte means on; a failed or empty reply gives null.
        return result.Status == CivStatus.Ok && result.Payload.Length >= 1 ? result.Payload[0] != 0 : null;
    }
}
