using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.InteropServices;
using NAudio.Wave;
using RttyStation.App.Radio;
using RttyStation.Core;
using RttyStation.Core.Config;
using RttyStation.Core.Cw;
using RttyStation.Core.Tx;
using static RttyStation.Core.Localization.Strings;

namespace RttyStation.App;

/// <summary>
/// Runs every transmission: keys PTT by the configured method, plays the audio on the output device
/// (RTTY AFSK, the text modes, buffered FTx/WSPR/SSTV/Tune audio) or keys the FSK or CW line, and
/// releases PTT when it ends. Holds the radio driver and the serial ports shared with it.
/// One transmission at a time; the start methods and Poll run on the UI thread.
/// </summary>
public sealed class Transmitter : IDisposable
{
    /// <summary>Silence played after PTT is keyed, before the signal, so the relay has settled.</summary>
    private const double PttLeadSeconds = 0.1;
    private const int OutputLatencyMs = 120;
    private const int SampleRate = 48000;

    /// <summary>
    /// How long after a buffered start its first sample leaves the sound card: the PTT lead plus
    /// about the output latency. Slot modes start their audio this much early.
    /// </summary>
    public const double BufferedStartLeadSeconds = 0.2;

    private readonly SharedSerialPorts _ports = new();
    private readonly ConcurrentQueue<char> _sent = new();
    private volatile Session? _session;

    /// <summary>The radio driver; NoRadio until ConfigureRig.</summary>
    public IRadio Rig { get; private set; } = new NoRadio();

    /// <summary>True from a start until Poll has raised Stopped for it.</summary>
    public bool IsTransmitting => _session is not null;

    /// <summary>Set while a buffered transmission prepares the rig (split); the rig's polling pauses.</summary>
    public bool RigPaused { get; set; }

    /// <summary>Run once on the UI thread when the transmission ends, after PTT is released.</summary>
    public Action? AfterTx { get; set; }

    /// <summary>The text queue of the running text transmission; null for buffered audio.</summary>
    public ITextTxQueue? Queue => _session?.Queue;

    /// <summary>Raised by Poll when a transmission has ended, however it ended.</summary>
    public event Action? Stopped;
    /// <summary>Raised by Poll for each character sent.</summary>
    public event Action<char>? CharacterSent;
    /// <summary>Why the device, the lines or the transmission failed; on any thread.</summary>
    public event Action<string>? Error;
    /// <summary>Each block of audio as the modulator made it (before the output gain), on the audio thread.</summary>
    public event Action<float[]>? TxAudioPlayed;

    /// <summary>Disposes the old radio driver, closes the shared ports (new port settings take effect)
    /// and starts the configured driver.</summary>
    public void ConfigureRig(AppConfig config)
    {
        var old = Rig;
        Rig = new NoRadio();
        old.Dispose();
        _ports.Pool.Dispose();
        var rig = RadioFactory.Create(config, _ports, () => IsTransmitting || RigPaused, () => _session?.Keyer is not null);
        try
        {
            rig.Start(config);
            Rig = rig;
        }
        catch (Exception ex)
        {
            rig.Dispose();
            Error?.Invoke(ex.Message);
        }
    }

    /// <summary>RTTY: the TxController's elements as AFSK audio, or keying the FSK pin by TxMode.
    /// onElement gets every element as it is handed out (the TX monitor).</summary>
    public void Start(AppConfig config, RttySettings settings, Action<bool, double> onElement)
    {
        var tx = new TxController(settings);
        tx.ElementStarted += onElement;
        Begin(config, tx, s =>
        {
            tx.Start();
            if (config.TxMode == TxMode.Fsk)
            {
                var line = new SerialKeyLine(KeyPort(config, config.FskPort), config.FskLine, config.FskInvert);
                StartKeying(s, line, true, tx.Next, 1 / tx.BaudRate);
            }
            else
            {
                var synth = new AfskElementSynth(settings, SampleRate, tx.Next);
                Play(config, s, synth.Read, config.AfskLevel);
            }
        });
    }

    /// <summary>Any audio text source (PSK, Olivia, MFSK, DominoEX, Thor, Hell) played until Finished.</summary>
    public void StartPsk(AppConfig config, IAudioTextSource source)
    {
        source.Amplitude = 1.0;
        Begin(config, source, s =>
        {
            source.Start();
            Play(config, s, (b, o, c) => source.Finished ? 0 : source.Read(b, o, c), config.AfskLevel);
        });
    }

    /// <summary>Keyed CW by CwKeying: the radio's keyer gets each character as the element source
    /// times it, or the element source keys the DTR/RTS pin of CwPort.</summary>
    public void StartCw(AppConfig config, CwElementSource source)
    {
        Begin(config, source, s =>
        {
            SerialKeyLine? line = null;
            if (config.CwKeying == CwKeyMethod.CivKeyer)
            {
                var keyer = Rig.OpenCwKeyer(config.FrequencyPort ?? config.CwPort, config.CwWpm);
                s.Keyer = keyer;
                // A tag such as <AR> goes to the keyer whole, as the radio's keyer sends a prosign.
                var tag = new System.Text.StringBuilder();
                source.CharacterSent += c =>
                {
                    if (c == '<' || tag.Length > 0) tag.Append(c);
                    if (tag.Length == 0) keyer.Send(c is '\r' or '\n' ? " " : c.ToString());
                    else if (c == '>' || tag.Length >= 5) { keyer.Send(tag.ToString()); tag.Clear(); }
                };
            }
            else
            {
                line = new SerialKeyLine(KeyPort(config, config.CwPort),
                    config.CwKeying == CwKeyMethod.Rts ? SerialLine.Rts : SerialLine.Dtr, true);
            }
            StartKeying(s, line, false, source.Next, 0.001);
        });
    }

    /// <summary>Finished audio (FTx, WSPR, SSTV, Tune) at 48 kHz, played once at the given gain.</summary>
    public void StartBuffered(AppConfig config, float[] samples, float gain)
    {
        int position = 0;
        Begin(config, null, s => Play(config, s, (b, o, c) =>
        {
            int n = Math.Min(c, samples.Length - position);
            Array.Copy(samples, position, b, o, n);
            position += n;
            return n;
        }, gain));
    }

    /// <summary>Changes the output gain of the audio now playing.</summary>
    public void SetBufferedGain(double gain)
    {
        if (_session?.Player is { } player) player.Gain = (float)Math.Clamp(gain, 0, 1);
    }

    /// <summary>Hands sent characters to CharacterSent, ends a transmission past TxTimeoutSeconds and,
    /// once one has ended, runs AfterTx and raises Stopped. Called on every UI tick.</summary>
    public void Poll()
    {
        while (_sent.TryDequeue(out var c)) CharacterSent?.Invoke(c);
        var s = _session;
        if (s is null) return;
        if (!s.StopRequested && s.TimeoutSeconds > 0 && s.Clock.Elapsed.TotalSeconds > s.TimeoutSeconds)
            Stop(s, T("TxTimeout", s.TimeoutSeconds));
        if (!s.Ended) return;
        Close(s);
        Stopped?.Invoke();
    }

    /// <summary>Ends the transmission at once: audio and keying stop, PTT drops. Poll raises Stopped.</summary>
    public void Abort()
    {
        if (_session is { } s) Stop(s, null);
    }

    public void Dispose()
    {
        if (_session is { } s)
        {
            Stop(s, null);
            s.Keying?.Join(1000);
            Close(s);
        }
        Rig.Dispose();
        _ports.Dispose();
    }

    /// <summary>Output device names; the order is the device number.</summary>
    public static List<string> GetOutputDeviceNames()
    {
        var names = new List<string>();
        // WaveOut's own helpers live in NAudio.WinForms; these are the WinMM calls they make.
        for (int i = 0; i < WaveInterop.waveOutGetNumDevs(); i++)
        {
            NAudio.MmException.Try(WaveInterop.waveOutGetDevCaps(i, out var caps, Marshal.SizeOf<WaveOutCapabilities>()), "waveOutGetDevCaps");
            names.Add(caps.ProductName);
        }
        return names;
    }

    /// <summary>Keys PTT and runs the mode's start; a failed start releases everything again and throws.</summary>
    private void Begin(AppConfig config, ITextTxQueue? queue, Action<Session> start)
    {
        if (_session is not null) throw new InvalidOperationException(T("StopTxFirstSettings"));
        var s = new Session { Queue = queue, TimeoutSeconds = config.TxTimeoutSeconds };
        if (queue is not null) queue.CharacterSent += _sent.Enqueue;
        try
        {
            s.Ptt = CreatePtt(config);
            SetPtt(s.Ptt, true);
            _session = s;
            start(s);
        }
        catch
        {
            Finish(s, null, true);
            Close(s);
            throw;
        }
    }

    /// <summary>Plays read (48 kHz mono) on the configured output device after the PTT lead;
    /// the transmission ends when the device has played the last sample.</summary>
    private void Play(AppConfig config, Session s, Func<float[], int, int, int> read, double gain)
    {
        var player = new Player(read, (int)(PttLeadSeconds * SampleRate), block => TxAudioPlayed?.Invoke(block))
        {
            Gain = (float)Math.Clamp(gain, 0, 1),
        };
        var output = new WaveOutEvent
        {
            DeviceNumber = FindOutputDevice(config.AudioOutputDevice),
            DesiredLatency = OutputLatencyMs,
            NumberOfBuffers = 3,
        };
        s.Player = player;
        s.Output = output;
        output.PlaybackStopped += (_, e) => Finish(s, e.Exception?.Message, false);
        output.Init(new NAudio.Wave.SampleProviders.SampleToWaveProvider16(player));
        output.Play();
    }

    /// <summary>Order of choice: the saved name exactly, then the first "USB Audio CODEC", then the
    /// first device, as for the input.</summary>
    private static int FindOutputDevice(string? name)
    {
        var devices = GetOutputDeviceNames();
        int index = devices.IndexOf(name ?? "");
        if (index < 0) index = devices.FindIndex(d => d.Contains("USB Audio CODEC", StringComparison.OrdinalIgnoreCase));
        if (index < 0 && devices.Count > 0) index = 0;
        return index >= 0 ? index : throw new InvalidOperationException(T("NoOutputDevice"));
    }

    /// <summary>Walks the elements on a thread of its own on an absolute schedule (each element lasts
    /// length × unitSeconds), setting the line to each element's level; null line: timing only.
    /// Only this thread touches the line; it leaves it at idle and then finishes the transmission.</summary>
    private void StartKeying(Session s, IKeyLine? line, bool idle, NextElement next, double unitSeconds)
    {
        line?.SetMark(idle);
        s.Keying = new Thread(() =>
        {
            string? error = null;
            try
            {
                // 1 ms sleeps on Windows; the last 2 ms of each element are spun.
                try { timeBeginPeriod(1); } catch { }
                var clock = Stopwatch.StartNew();
                double due = 0;
                while (!s.StopRequested && next(out bool mark, out double length))
                {
                    line?.SetMark(mark);
                    due += length * unitSeconds;
                    for (double left; !s.StopRequested && (left = due - clock.Elapsed.TotalSeconds) > 0;)
                    {
                        if (left > 0.002) Thread.Sleep(1);
                        else Thread.SpinWait(100);
                    }
                }
                line?.SetMark(idle);
            }
            catch (Exception ex) { error = ex.Message; }
            finally { try { timeEndPeriod(1); } catch { } }
            Finish(s, error ?? s.StopError, s.StopRequested || error is not null);
        }) { IsBackground = true, Priority = ThreadPriority.Highest, Name = "TX keying" };
        s.Keying.Start();
    }

    /// <summary>Asks the transmission to end now: the text source stops, and the keying thread or,
    /// for audio, Finish ends it.</summary>
    private void Stop(Session s, string? error)
    {
        s.StopError = error;
        s.StopRequested = true;
        s.Queue?.Abort();
        if (s.Keying is null) Finish(s, error, true);
    }

    /// <summary>Once per transmission, on any thread: stops the audio and the radio keyer (when
    /// aborting) and releases PTT.</summary>
    private void Finish(Session s, string? error, bool abort)
    {
        if (Interlocked.Exchange(ref s.Finishing, 1) == 1) return;
        try
        {
            if (abort) s.Output?.Stop();
            if (abort) s.Keyer?.Stop();
        }
        catch (Exception ex) { error ??= ex.Message; }
        try { SetPtt(s.Ptt, false); }
        catch (Exception ex) { error ??= ex.Message; }
        s.Ended = true;
        if (error is not null) Error?.Invoke(error);
    }

    /// <summary>UI thread, after Finish: frees the device, clears the transmission, runs AfterTx.</summary>
    private void Close(Session s)
    {
        s.Output?.Dispose();
        if (_session == s) _session = null;
        var after = AfterTx;
        AfterTx = null;
        try { after?.Invoke(); }
        catch (Exception ex) { Error?.Invoke(ex.Message); }
    }

    /// <summary>PTT by PttMethod: a pin of PttPort as set, as HamlibRadio reads it (through the rig
    /// when its driver holds that port), the rig's CAT PTT, CI-V 1C 00 on PttPort when no rig is
    /// controlled, or none. CAT and CI-V fall back to the CAT port when PttPort is blank.</summary>
    private IPtt? CreatePtt(AppConfig config)
    {
        var port = string.IsNullOrWhiteSpace(config.PttPort) ? config.FrequencyPort : config.PttPort;
        return config.PttMethod switch
        {
            PttMethod.None => null,
            PttMethod.Rts or PttMethod.Dtr when Rig.OwnsPort(config.PttPort) => Rig.CreateCatPtt(config.PttPort),
            PttMethod.Rts => new SerialKeyLine(Serial(config, config.PttPort), SerialLine.Rts, true),
            PttMethod.Dtr => new SerialKeyLine(Serial(config, config.PttPort), SerialLine.Dtr, true),
            _ when Rig is NoRadio => new CivPtt(Serial(config, port), IcomCivRadio.ParseCivAddress(config.CivAddress)),
            _ => Rig.CreateCatPtt(port),
        };
    }

    private void SetPtt(IPtt? ptt, bool on)
    {
        if (ptt is null) return;
        lock (_ports.Lock) ptt.Set(on);
    }

    /// <summary>A key line's port; one the radio driver holds can't be keyed from here.</summary>
    private SerialPort KeyPort(AppConfig config, string? port) =>
        Rig.OwnsPort(port) ? throw new InvalidOperationException(T("PortInUse", port)) : Serial(config, port);

    private SerialPort Serial(AppConfig config, string? port)
    {
        if (string.IsNullOrWhiteSpace(port)) throw new InvalidOperationException(T("PortNotSet"));
        lock (_ports.Lock) return _ports.Pool.Get(port, config.CivBaudRate);
    }

    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint milliseconds);

    [DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint milliseconds);

    /// <summary>What one transmission holds.</summary>
    private sealed class Session
    {
        public readonly Stopwatch Clock = Stopwatch.StartNew();
        public ITextTxQueue? Queue;
        public int TimeoutSeconds;
        public IPtt? Ptt;
        public Thread? Keying;
        public IRadioCwKeyer? Keyer;
        public Player? Player;
        public WaveOutEvent? Output;
        public int Finishing;
        public volatile bool StopRequested, Ended;
        public volatile string? StopError;
    }

    /// <summary>The sample stream the device reads: the PTT lead in silence, then the source
    /// (fewer samples than asked ends it), each block reported and scaled by Gain.</summary>
    private sealed class Player : ISampleProvider
    {
        private readonly Func<float[], int, int, int> _read;
        private readonly Action<float[]> _played;
        private int _lead;

        public Player(Func<float[], int, int, int> read, int leadSamples, Action<float[]> played)
        {
            _read = read;
            _lead = leadSamples;
            _played = played;
        }

        public volatile float Gain;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1);

        public int Read(float[] buffer, int offset, int count)
        {
            int n = Math.Min(count, _lead);
            Array.Clear(buffer, offset, n);
            _lead -= n;
            if (n < count) n += _read(buffer, offset + n, count - n);
            if (n == 0) return 0;
            _played(buffer[offset..(offset + n)]);
            float gain = Gain;
            for (int i = offset; i < offset + n; i++) buffer[i] *= gain;
            return n;
        }
    }
}
