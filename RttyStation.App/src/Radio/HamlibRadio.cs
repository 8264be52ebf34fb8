using System.Net.Sockets;
using System.Globalization;
using System.IO;
using RttyStation.Core.Config;
using RttyStation.Core.Localization;
using RttyStation.Core.Rig;

namespace RttyStation.App.Radio;

/// <summary>
/// Any Hamlib-supported radio through rigctld. Frequency/mode are Hamlib abstractions; no
/// vendor frames or protocol timing here.
///
/// Spectrum and waterfall are not available this way - rigctl cannot return a panadapter
/// frame.
/// </summary>
public sealed class HamlibRadio : IRadio
{
    /// <summary>
    /// What is assumed of a rig until its capability dump has been read.
    /// </summary>
    public const RadioCapabilities Assumed = RadioCapabilities.Frequency | RadioCapabilities.Split
        | RadioCapabilities.Mode | RadioCapabilities.DataMode | RadioCapabilities.CatPtt;

    /// <summary>
    /// The same interval sets the reconnect back-off and the freshness allowance on Vfo.
    /// </summary>
    const int RetrySeconds = 5;

    readonly bool _network;
    readonly Func<bool> _isTransmitting;
    readonly Func<bool> _isCwActive;

    AppConfig? _config;
    Timer? _vfoTimer;
    Timer? _stateTimer;
    int _vfoBusy, _stateBusy;
    int _stateTick;
    RadioCapabilities _capabilities = Assumed;
    /// <summary>The radio's own S-meter callibration honoured over our standard scale</summary>
    bool _rawSMeter;
    volatile VfoStatus? _vfo;
    RadioState _state = new();
    volatile RigctldConnection? _connection;
    RigctldProcess? _process;
    readonly object _connectLock = new();
    DateTime _retryAfter = DateTime.MinValue;
    volatile string? _lastError;
    string? _pttLine;

    public HamlibRadio(bool network, Func<bool> isTransmitting, Func<bool> isCwActive)
    {
        _network = network;
        _isTransmitting = isTransmitting;
        _isCwActive = isCwActive;
    }

    public string Name => _network ? "Hamlib NET rigctl" : "Hamlib";
    public RadioCapabilities Capabilities => _capabilities;

    public VfoStatus? Vfo
    {
        get
        {
            var v = _vfo;
            // A reading counts as current for the retry interval plus one poll period, so it
            // survives one failed reconnect. With a 2 s poll a reading older than 7 s reads as
            // null; before Start the period is taken as 1 s.
            return v != null
                && (DateTime.UtcNow - v.ReadUtc).TotalSeconds < RetrySeconds + (_config?.RigPollSeconds ?? 1)
                ? v : null;
        }
    }

    /// <summary>The last reading whatever its age - briefly stale is fine for the tap check</summary>
    public VfoStatus? LastVfo => _vfo;

    public RadioState State => _state;

    /// <summary>Why the link is down, in plain words</summary>
    public string? LastError => _lastError;

    public void Start(AppConfig config)
    {
        _config = config;
        // Clamped to 1-10 s: 0 becomes 1000 ms and 30 becomes 10000 ms. Because of the ??= below,
        // a second Start changes only the config and not the timer periods.
        int ms = Math.Clamp(config.RigPollSeconds, 1, 10) * 1000;

        // First reads come up quickly so the top of the window is not blank at launch.
        _vfoTimer ??= new Timer(_ => PollVfo(), null, 300, ms);

        // The control strip polls on its own timer; its slower reads run only every seventh tick.
        _stateTimer ??= new Timer(_ => PollState(), null, 900, 300);
    }

    public void Reset()
    {
        _vfo = null;
        Disconnect();
        // Clearing the back-off lets the next call dial at once.
        _retryAfter = DateTime.MinValue;
    }

    public void Dispose()
    {
        _vfoTimer?.Dispose();
        _vfoTimer = null;
        _stateTimer?.Dispose();
        _stateTimer = null;
        Disconnect();
    }

    /// <summary>A local rigctld owns its radio's port - two masters on one serial line is the failure this layer exists to avoid</summary>
    public bool OwnsPort(string? portName) =>
        !_network && _config is { } config
        && !string.IsNullOrWhiteSpace(portName)
        && string.Equals(config.CivPort, portName, StringComparison.OrdinalIgnoreCase);

    private void Disconnect()
    {
        lock (_connectLock)
        {
            _connection?.Dispose();
            _connection = null;
            _process?.Dispose();
            _process = null;
        }
    }

    /// <returns>A live connection, starting rigctld first when the mode is local</returns>
    RigctldConnection Connection()
    {
        var connection = _connection;
        if (connection is { Connected: true })
            return connection;

        // Never waits for the lock. While another thread dials, which can take up to 8 s for a
        // local start, callers fail at once instead of stalling a timer or the UI.
        if (!Monitor.TryEnter(_connectLock))
            throw new InvalidOperationException(Strings.T("HamlibConnecting"));

        try
        {
            // Checked again under the lock, because another thread may have finished dialling
            // since the first check.
            connection = _connection;
            if (connection is { Connected: true })
                return connection;

            // Back-off after a failure: for 5 s every caller gets the last error without a new
            // dial or a new rigctld.
            if (DateTime.UtcNow < _retryAfter)
                throw new InvalidOperationException(_lastError ?? Strings.T("HamlibNoAnswer"));

            _connection?.Dispose();
            _connection = null;

            try
            {
                var fresh = _network ? ConnectNetwork() : ConnectLocal();
                // Capabilities are read before the connection is published, so no poll runs
                // against the wrong feature set. A failed dump does not fail the connect.
                ReadCapabilities(fresh);
                _connection = fresh;
                _lastError = null;
                return fresh;
            }
            catch (Exception ex)
            {
                // A rigctld that started but never answered is stopped here, and the next try
                // starts a fresh one.
                _process?.Dispose();
                _process = null;
                _lastError = ex.Message;
                _retryAfter = DateTime.UtcNow.AddSeconds(RetrySeconds);
                throw new InvalidOperationException(ex.Message, ex);
            }
        }
        finally
        {
            Monitor.Exit(_connectLock);
        }
    }

    RigctldConnection ConnectNetwork()
    {
        var config = _config ?? throw new InvalidOperationException(Strings.T("CatPortMissing"));
        var (host, port) = ParseServer(config.HamlibServer);
        return RigctldConnection.TryConnect(host, port, 2000)
            ?? throw new InvalidOperationException(Strings.T("HamlibServerNoAnswer", $"{host}:{port}"));
    }

    RigctldConnection ConnectLocal()
    {
        var config = _config ?? throw new InvalidOperationException(Strings.T("CatPortMissing"));
        if (string.IsNullOrWhiteSpace(config.CivPort))
            throw new InvalidOperationException(Strings.T("CatPortMissing"));
        if (config.HamlibModel <= 0)
            throw new InvalidOperationException(Strings.T("HamlibNoModel"));

        var path = HamlibCatalog.FindRigctld(config.HamlibPath)
            ?? throw new InvalidOperationException(Strings.T("HamlibNotFound"));

        // rigctld is told to drive RTS or DTR only when the PTT port is the CAT port it already
        // holds. That port cannot be opened a second time here.
        _pttLine = config.PttMethod is PttMethod.Rts or PttMethod.Dtr
                && OwnsPort(config.PttPort)
            ? config.PttMethod == PttMethod.Dtr ? "DTR" : "RTS"
            : null;

        // Any earlier rigctld is stopped before a new one takes its place.
        _process?.Dispose();
        _process = RigctldProcess.Start(path, config, _pttLine);

        var wait = System.Diagnostics.Stopwatch.StartNew();
        // Each try is a 300 ms connect plus a 150 ms pause, inside 8 s overall.
        while (wait.ElapsedMilliseconds < 8000)
        {
            // An early exit reports rigctld's own errors instead of waiting out the full 8 s.
            if (_process.HasExited)
                throw new InvalidOperationException(Strings.T("HamlibExited", _process.LastErrors));

            var connection = RigctldConnection.TryConnect("127.0.0.1", _process.Port, 300);
            if (connection != null)
            {
                // rigctld opens the model lazily, so connecting proves nothing - ask, and a
                // refused or empty answer means the port or the baud rate is wrong.
                try
                {
                    var probe = connection.Send("f");
                    if (probe.Ok)
                        return connection;
                    connection.Dispose();
                    throw new InvalidOperationException(
                        Strings.T("HamlibRigNoAnswer") + $" (RPRT {probe.Code})");
                }
                catch (IOException)
                {
                    connection.Dispose();
                    var errors = _process.LastErrors;
                    throw new InvalidOperationException(
                        Strings.T("HamlibRigNoAnswer") + (errors.Length > 0 ? ": " + errors : ""));
                }
            }
            System.Threading.Thread.Sleep(150);
        }

        throw new InvalidOperationException(Strings.T("HamlibNoAnswer"));
    }

    /// <summary>"host:port" as typed in settings, with the rigctld default</summary>
    public static (string Host, int Port) ParseServer(string? text)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return ("127.0.0.1", 4532);

        int colon = trimmed.LastIndexOf(':');
        if (colon < 0)
            return int.TryParse(trimmed, out int only) ? ("127.0.0.1", only) : (trimmed, 4532);

        string host = trimmed[..colon].Trim();
        return (
            host.Length == 0 ? "127.0.0.1" : host,
            int.TryParse(trimmed[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) ? port : 4532);
    }

    void ReadCapabilities(RigctldConnection connection)
    {
        RigctldReply reply;
        // Any failure of the dump keeps the capabilities already held, which is Assumed on the
        // first connect.
        try { reply = connection.Send(@"\dump_caps"); }
        catch { return; }

        if (!reply.Ok)
            return;

        _capabilities = ParseCapabilities(reply.Lines);
        _rawSMeter = SMeterIsRaw(reply.Lines);
    }

    /// <summary>
    /// True when the caps say the radio's own callibration is to be read rather than
    /// Hamlib's standard one - read straight through the same choice the meter uses, so the
    /// two can never disagree about which scale a reading is in.
    /// </summary>
    public static bool SMeterIsRaw(IEnumerable<string> lines)
        => HamlibSMeter.Choose(lines) == HamlibSMeterSource.Raw;

    /// <summary>Which features a rig reports a "Y" for in its capability dump</summary>
    public static RadioCapabilities ParseCapabilities(IEnumerable<string> lines)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            // Lines without a colon, or starting with one, are ignored. A repeated key keeps its
            // last value.
            int colon = line.IndexOf(':');
            if (colon > 0)
                map[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        bool yes(string key) => map.TryGetValue(key, out var v) && v.StartsWith("Y", StringComparison.OrdinalIgnoreCase);
        // A token matches whole or with a parenthesised range. "RFPOWER(0..1/0)" matches RFPOWER,
        // while "RFPOWER_METER" does not.
        bool has(string key, string token) =>
            map.TryGetValue(key, out var v)
            && v.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Any(t => t.Equals(token, StringComparison.OrdinalIgnoreCase)
                       || t.StartsWith(token + "(", StringComparison.OrdinalIgnoreCase));

        // Built from None, so a rig whose dump lacks a line loses that feature, even one that
        // Assumed granted.
        var caps = RadioCapabilities.None;
        if (yes("Can set Frequency") && yes("Can get Frequency")) caps |= RadioCapabilities.Frequency;
        if (yes("Can get Split VFO")) caps |= RadioCapabilities.Split;
        if (yes("Can set Mode") && yes("Can get Mode")) caps |= RadioCapabilities.Mode;
        if (has("Mode list", "PKTUSB")) caps |= RadioCapabilities.DataMode;
        if (yes("Can set PTT")) caps |= RadioCapabilities.CatPtt;
        if (has("Get level", "STRENGTH") || has("Get level", "RAWSTR")) caps |= RadioCapabilities.SMeter;
        if (has("Get level", "RFPOWER_METER")) caps |= RadioCapabilities.PowerMeter;
        if (has("Set level", "RFPOWER") && has("Get level", "RFPOWER")) caps |= RadioCapabilities.RfPower;
        if (has("Set functions", "TUNER")) caps |= RadioCapabilities.Tuner;
        if (has("Set functions", "NB")) caps |= RadioCapabilities.NoiseBlanker;
        if (has("Set functions", "NR")) caps |= RadioCapabilities.NoiseReduction;
        if (yes("Can send Morse")) caps |= RadioCapabilities.CwKeyer;
        if (has("Get level", "CWPITCH")) caps |= RadioCapabilities.CwPitch;
        if (yes("Can get VFO")) caps |= RadioCapabilities.VfoName;
        return caps;
    }

    RigctldReply Send(string command) => Connection().Send(command);

    /// <summary>A command for the strip, in plain words; null when sent</summary>
    string? Command(string command)
    {
        // The CW stream holds the same connection, so strip commands wait until it stops.
        if (_isCwActive())
            return Strings.T("StopTxFirstSettings");
        try
        {
            var reply = Send(command);
            // Resetting the counter makes the next strip tick do the slow reads, so the result of
            // the command shows at once.
            _stateTick = 0;
            return reply.Ok ? null : Strings.T("HamlibRefused", reply.Code);
        }
        catch (Exception ex)
        {
            DropOnIoError(ex);
            return ex.Message;
        }
    }

    /// <summary>
    /// A failed socket has to drop its connection - otherwise the dead one is handed back
    /// until the next retry and every read after a network stall throws instead of dialling.
    /// </summary>
    void DropOnIoError(Exception ex)
    {
        // Only socket-level failures drop the connection. Refusals and back-off errors leave it in
        // place.
        if (ex is not (System.IO.IOException or SocketException or ObjectDisposedException))
            return;

        _lastError = ex.Message;

        // Skipped, not waited on, while another thread is dialling: that one either
        // replaces the connection or drops it itself when its own send fails.
        if (Monitor.TryEnter(_connectLock))
        {
            try
            {
                _connection?.Dispose();
                _connection = null;
            }
            finally
            {
                Monitor.Exit(_connectLock);
            }
        }
    }

    /// <summary>rigctl moves Hz, not the MHz the rest of the app holds</summary>
    static string Hz(double mhz) => ((long)Math.Round(mhz * 1_000_000.0))
        .ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Zero, negative and unparseable answers all give null, so an empty reply never reads as 0
    /// MHz.
    /// </summary>
    static double? ParseHz(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double hz)
        && hz > 0 ? hz / 1_000_000.0 : null;

    static double? ParseNumber(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;

    /// <summary>
    /// Our mode and data flag in Hamlib's vocabulary; anything not listed is USB.
    /// </summary>
    public static string HamlibMode(byte mode, bool data) => mode switch
    {
        0 => data ? "PKTLSB" : "LSB",
        3 => "CW",
        7 => "CWR",
        4 => "RTTY",
        8 => "RTTYR",
        _ => data ? "PKTUSB" : "USB",
    };

    /// <summary>Hamlib's mode reported as (mode, data flag) in our vocabulary, or null mode when unknown</summary>
    public static (byte? Mode, bool? Data) ProgramMode(string? hamlib) => hamlib?.Trim().ToUpperInvariant() switch
    {
        "USB" => ((byte)1, false),
        "LSB" => ((byte)0, false),
        "PKTUSB" => ((byte)1, true),
        "PKTLSB" => ((byte)0, true),
        "CW" => ((byte)3, false),
        "CWR" => ((byte)7, false),
        "RTTY" => ((byte)4, false),
        "RTTYR" => ((byte)8, false),
        _ => (null, null),
    };

    void PollVfo()
    {
        // Skips a tick while the previous read is still running, for example when a slow rigctld
        // takes longer than the poll period.
        if (Interlocked.Exchange(ref _vfoBusy, 1) == 1)
            return;
        try
        {
            if (_config is null || _isTransmitting())
                return;

            var status = ReadVfoFromRadio();
            // Checked again after the read, so a reading that straddles keying is thrown away.
            if (status is not null && !_isTransmitting())
                _vfo = status;
        }
        finally
        {
            Interlocked.Exchange(ref _vfoBusy, 0);
        }
    }

    /// <summary>The last good reading, else a fresh one when rigctld has not been polled yet</summary>
    public VfoStatus? ReadVfo() => Vfo ?? (!_isTransmitting() && _config is not null ? ReadVfoFromRadio() : null);

    VfoStatus? ReadVfoFromRadio()
    {
        try
        {
            var freqReply = Send("f");
            // Without a usable frequency the whole reading is dropped, even when split or VFO name
            // could be read.
            double? vfoA = freqReply.Ok ? ParseHz(freqReply.Value("Frequency")) : null;
            if (vfoA is null)
                return null;

            // Split is optional: without the capability the rig has one VFO in use and the
            // TX marker simply does not draw.
            bool? split = null;
            double? tx = null;
            if (_capabilities.HasFlag(RadioCapabilities.Split))
            {
                var split_reply = Send("s");
                if (split_reply.Ok)
                {
                    var text = split_reply.Value("Split");
                    if (text is not null)
                        split = text.Trim() == "1";
                }

                // A second read of a VFO that is not there depends on the model, so it is
                // only asked for when split is actually reported on.
                if (split == true)
                {
                    var tx_reply = Send("i");
                    if (tx_reply.Ok)
                        tx = ParseHz(tx_reply.Value("TX Frequency"));
                }
            }

            // Which VFO the radio is on, so the header can name the one being tuned.
            string? vfoName = null;
            if (_capabilities.HasFlag(RadioCapabilities.VfoName))
            {
                var name_reply = Send("v");
                if (name_reply.Ok)
                    vfoName = VfoDisplayName(name_reply.Value("VFO") ?? name_reply.Bare);
            }

            return new VfoStatus(vfoA.Value, tx, split, DateTime.UtcNow) { VfoName = vfoName };
        }
        catch (Exception ex)
        {
            DropOnIoError(ex);
            return null;
        }
    }

    /// <summary>
    /// Hamlib's VFO name worded for a person. Unknown names return null so a rig this has
    /// not seen before cannot print a misleading one.
    /// </summary>
    public static string? VfoDisplayName(string? hamlib) => hamlib?.Trim().ToUpperInvariant() switch
    {
        "VFOA" => "A",
        "VFOB" => "B",
        "VFOC" => "C",
        "MAIN" or "MAINA" => "MAIN",
        "SUBA" or "SUB" => "SUB",
        _ => null,
    };

    /// <summary>
    /// The meters on every tick, the slower reads of the strip on every seventh.
    /// </summary>
    void PollState()
    {
        if (Interlocked.Exchange(ref _stateBusy, 1) == 1)
            return;
        try
        {
            var config = _config;
            // The strip's reads would contend with the CW stream for the connection.
            if (config is null || !config.ShowRadioControls || _isCwActive())
                return;

            // A tick without a live connection is skipped. Dialling is left to the VFO poll and to
            // commands.
            var connection = _connection;
            if (connection is not { Connected: true })
                return;

            bool transmitting = _isTransmitting();

            // RFPOWER is a transmitted-power setting, so it is not read while the radio is
            // keyed. While keyed only the power meter is asked for.
            bool rfPowerTick = !transmitting && (_stateTick++ % 7) == 0;
            var caps = _capabilities;
            var next = _state;

            if (transmitting)
            {
                if (caps.HasFlag(RadioCapabilities.PowerMeter))
                {
                    var reply = Send("l RFPOWER_METER");
                    // The S-meter is zeroed while keyed and the power meter while receiving, so
                    // neither bar freezes at its last value.
                    next = next with
                    {
                        PoMeter = reply.Ok && ParseNumber(reply.Bare) is double v ? PoLevel(v) : next.PoMeter,
                        SMeter = 0,
                    };
                }
            }
            else if (caps.HasFlag(RadioCapabilities.SMeter))
            {
                if (_rawSMeter)
                {
                    // A valid RAWSTR decodes through the radio's own table; an absent or
                    // invalid one keeps the previous value and never falls back to STRENGTH.
                    var reply = Send("l RAWSTR");
                    next = next with
                    {
                        SMeter = reply.Ok && ParseNumber(reply.Bare) is double v ? HamlibSMeter.FromRaw(v) : next.SMeter,
                        PoMeter = 0,
                    };
                }
                else
                {
                    var reply = Send("l STRENGTH");
                    next = next with
                    {
                        SMeter = reply.Ok && ParseNumber(reply.Bare) is double v ? SMeterLevel(v) : next.SMeter,
                        PoMeter = 0,
                    };
                }
            }

            if (rfPowerTick)
            {
                int? rf = next.RfPower;
                if (caps.HasFlag(RadioCapabilities.RfPower))
                {
                    var reply = Send("l RFPOWER");
                    if (reply.Ok && ParseNumber(reply.Bare) is double v)
                        rf = RadioMeters.RfPowerLevel((int)Math.Round(v * 100));
                }

                // Mode is read on the same tick so the strip shows what the radio is in.
                var (mode, data) = (next.Mode, next.DataMode);
                var modeReply = Send("m");
                if (modeReply.Ok)
                    (mode, data) = ProgramMode(modeReply.Value("Mode"));

                next = next with
                {
                    RfPower = rf,
                    // False is a real answer for the toggles - "the button should be off" -
                    // so only an unreadable or unsupported function leaves null behind.
                    Nb = ReadFunction(RadioCapabilities.NoiseBlanker, "NB", caps),
                    Nr = ReadFunction(RadioCapabilities.NoiseReduction, "NR", caps),
                    Tuner = ReadFunction(RadioCapabilities.Tuner, "TUNER", caps),
                    Mode = mode,
                    DataMode = data,

                    // Filter width means different tables on different rigs - no single
                    // read covers them.
                    Filter = null,
                };
            }

            // State is replaced once, at the end. A tick that throws partway leaves the previous
            // state whole.
            _state = next;
        }
        catch (Exception ex)
        {
            DropOnIoError(ex);
        }
        finally
        {
            Interlocked.Exchange(ref _stateBusy, 0);
        }
    }

    /// <summary>
    /// Hamlib's STRENGTH, in dB over S9, to the 0-255 scale every meter here uses.
    /// </summary>
    public static int SMeterLevel(double dbOverS9) => HamlibSMeter.FromStrength(dbOverS9);

    /// <summary>
    /// 0-1 Hamlib RFPOWER_METER to the 0-255 TX meter scale, by a piecewise-linear power law.
    /// </summary>
    public static int PoLevel(double fraction)
    {
        // Worked values: 0.25 gives 25%, which rounds to 72; 0.5 gives 143; 1.0 gives 213;
        // anything from 1.2 up is capped at 241. Negative input gives 0.
        double percent = Math.Clamp(fraction, 0, 1.2) * 100;
        return (int)Math.Round(percent <= 50
            ? percent / 50 * 143
            : 143 + (percent - 50) / 50 * 70);
    }

    /// <param name="txMHz">Null returns to simplex</param>
    public string? SetSplit(double? txMHz) => txMHz is not { } tx
        ? Command("S 0 VFOA") // back to a single VFO in use
        : Command("S 1 VFOB") ?? Command("I " + Hz(tx));

    /// <summary>
    /// Sets the dial absolutely in MHz through F; the name implies nothing relative.
    /// </summary>
    public string? ShiftVfo(double mhz) => Command("F " + Hz(mhz));

    /// <summary>0-100 as the slider sends it, onto Hamlib's 0-1 RFPOWER scale</summary>
    public string? SetRfPower(int percent) =>
        Command("L RFPOWER " + (Math.Clamp(percent, 0, 100) / 100.0).ToString("0.###", CultureInfo.InvariantCulture));

    /// <summary>Filter width is not set through Hamlib</summary>
    public string? SetFilter(int filter) => Strings.T("HamlibNoFilters");

    /// <summary>TUNER is on/off</summary>
    public string? SetTuner(bool on) => Command("U TUNER " + (on ? "1" : "0"));

    /// <summary>
    /// Hamlib's TUNE operation.
    /// </summary>
    public string? StartTune() => Command("G TUNE");

    public string? SetNoiseBlanker(bool on) => Command("U NB " + (on ? "1" : "0"));

    public string? SetNoiseReduction(bool on) => Command("U NR " + (on ? "1" : "0"));

    /// <inheritdoc />
    /// <remarks>
    /// Frequency first, then for data the packet mode - plain USB where the rig refuses it.
    /// </remarks>
    public string? SetFrequency(double mhz, bool usbData)
    {
        if (_isTransmitting())
            return Strings.T("StopTxFirstSettings");
        try
        {
            var reply = Send("F " + Hz(mhz));
            if (!reply.Ok)
                return Strings.T("HamlibRefused", reply.Code);

            // -1 leaves the passband unchanged in Hamlib. The USB fallback's own answer is not
            // checked.
            if (usbData && Send("M PKTUSB -1") is { Ok: false })
                Send("M USB -1");

            // Clearing the reading hides the old frequency until the next poll.
            _vfo = null;
            return null;
        }
        catch (Exception ex)
        {
            DropOnIoError(ex);
            return ex.Message;
        }
    }

    /// <inheritdoc />
    public (TuneDecision? Decision, string? Error) Tune(
        Func<double?, byte?, bool?, TuneDecision?> decide)
    {
        if (_isTransmitting())
            return (null, Strings.T("StopTxFirstSettings"));

        try
        {
            var freqReply = Send("f");
            var modeReply = Send("m");
            var mhz = freqReply.Ok ? ParseHz(freqReply.Value("Frequency")) : null;
            // A failed read reaches the decision as null rather than aborting.
            var (mode, data) = modeReply.Ok ? ProgramMode(modeReply.Value("Mode")) : (null, null);

            var decision = decide(mhz, mode, data);
            if (decision is null)
                return (null, null);

            if (decision.Rig is { } set)
            {
                // Mode is sent before the dial. A refusal returns the decision with the error and
                // sends no frequency.
                var setModeReply = Send("M " + HamlibMode(set.Mode, set.Data) + " -1");
                if (!setModeReply.Ok)
                    return (decision, Strings.T("HamlibRefused", setModeReply.Code));
            }

            if (decision.DialMHz is { } dial)
            {
                var setFreqReply = Send("F " + Hz(dial));
                if (!setFreqReply.Ok)
                    return (decision, Strings.T("HamlibRefused", setFreqReply.Code));
            }

            _vfo = null;
            return (decision, null);
        }
        catch (Exception ex)
        {
            DropOnIoError(ex);
            return (null, ex.Message);
        }
    }

    /// <inheritdoc />
    public (byte? Mode, int? Pitch, string? Error) ReadCwState()
    {
        if (_isTransmitting())
            return (null, null, Strings.T("StopTxFirstSettings"));

        try
        {
            var modeReply = Send("m");
            if (!modeReply.Ok)
                return (null, null, Strings.T("HamlibRefused", modeReply.Code));

            int? pitch = null;
            if (_capabilities.HasFlag(RadioCapabilities.CwPitch))
            {
                var reply = Send("l CWPITCH");
                // A pitch of zero or below is treated as unread.
                if (reply.Ok && ParseNumber(reply.Bare) is double hz && hz > 0)
                    pitch = (int)Math.Round(hz);
            }

            return (ProgramMode(modeReply.Value("Mode")).Mode, pitch, null);
        }
        catch (Exception ex)
        {
            DropOnIoError(ex);
            return (null, null, ex.Message);
        }
    }

    /// <inheritdoc />
    public IPtt CreateCatPtt(string portName)
    {
        // The CAT port is the same rigctld, so unlike the serial method this opens no
        // second port: it forwards T to the rig.
        Connection();
        // Each key change goes through Send, so a dropped connection is redialled on the next PTT
        // change.
        return new HamlibPtt(this);
    }

    /// <inheritdoc />
    public IRadioCwKeyer OpenCwKeyer(string portName, int wpm)
    {
        if (!_capabilities.HasFlag(RadioCapabilities.CwKeyer))
            throw new InvalidOperationException(Strings.T("RigNoCwKeyer"));

        var connection = Connection();
        // Speed is clamped to 5-50 WPM, so 60 is sent as 50. The reply is not checked.
        connection.Send("L KEYSPD " + Math.Clamp(wpm, 5, 50).ToString(CultureInfo.InvariantCulture));
        return new HamlibCwKeyer(connection);
    }

    /// <summary>
    /// One read of a toggle, null where the rig has no such control or the read is refused.
    /// </summary>
    bool? ReadFunction(RadioCapabilities cap, string func, RadioCapabilities caps)
    {
        if (!caps.HasFlag(cap))
            return null;

        var reply = Send("u " + func);
        // "0" is off and any other answer is on. A missing bare value gives null, just like a
        // refusal.
        return !reply.Ok || reply.Bare is not { } v ? null : v != "0";
    }

    sealed class HamlibPtt : IPtt
    {
        readonly HamlibRadio _radio;

        public HamlibPtt(HamlibRadio radio) => _radio = radio;

        public void Set(bool transmit)
        {
            var reply = _radio.Send("T " + (transmit ? "1" : "0"));
            if (!reply.Ok)
                throw new InvalidOperationException(Strings.T("HamlibRefused", reply.Code));
        }
    }

    sealed class HamlibCwKeyer : IRadioCwKeyer
    {
        readonly RigctldConnection _connection;

        public HamlibCwKeyer(RigctldConnection connection) => _connection = connection;

        public void Send(string text)
        {
            // A prosign in angle brackets is sent without them
            var body = text.StartsWith('<') && text.EndsWith('>') ? text[1..^1] : text;

            _connection.Send("b " + body);
        }

        public void Stop() => _connection.Send(@"\stop_morse");
    }

}
