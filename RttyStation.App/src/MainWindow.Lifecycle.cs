/*
 * Runs the main window's lifecycle and the WSPR receive and transmit cycle. The constructor
 * creates helpers, marker lines and sentinel values before `InitializeComponent`, then builds the
 * bitmaps and a 33 ms render timer. `Window_Loaded` applies the saved config, wires input, player
 * and transmitter events, initialises each mode and starts that timer. Samples from the live input
 * or a WAV file go to the receiver engine and every mode's feed method. `StopSource` and
 * `Window_Closing` undo this: closing stops the timers, disposes the transmitter, stops the source
 * and saves the layout and config unless a flag says not to.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using NAudio.Wave;
using RttyStation.App.Radio;
using RttyStation.Core.Audio;
using RttyStation.Core.Config;
using RttyStation.Core.Display;
using RttyStation.Core.Engine;
using RttyStation.Core.Ftx;
using RttyStation.Core.Imaging;
using RttyStation.Core.Log;
using RttyStation.Core.Map;
using RttyStation.Core.Rotator;
using RttyStation.Core.Text;
using RttyStation.Core.Wspr;
using RttyStation.Core.Sitor;
using static RttyStation.Core.Localization.Strings;

namespace RttyStation.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the WSPR message, prepares any split, synthesizes the audio at 48 kHz and starts it
    /// as one buffer. `lateSeconds` is how far into the period the start already is, so that
    /// lead-in is cut off.
    /// </summary>
    private void StartWsprTransmission(double lateSeconds, long period)
    {
        // A null message halts WSPR transmit instead of sending.
        var message = BuildWsprMessage(false);
        if (message is null)
        {
            HaltWsprTx();
            return;
        }

        // The rig is paused while split setup and buffer start run; the finally clears the pause
        // on success and on failure alike.
        _tx.RigPaused = true;
        try
        {
            // Split setup can take noticeable time, so its duration is added to the lateness
            // before the trim is computed.
            var elapsed = Stopwatch.StartNew();
            var split = _txSplit.Prepare(Rig, _config.SplitMode, _config.WsprTxFrequency);
            lateSeconds += elapsed.Elapsed.TotalSeconds;
            // A split error is only shown in the status bar; transmission still goes ahead with
            // whatever shift and audio frequency the split result holds.
            if (split.Error is not null)
                StatusText.Text = T("SplitFailed", split.Error);
            _ftxTxShiftHz = split.ShiftHz;
            // The split's restore step runs after transmission, returning the rig to its pre-split
            // setting.
            _tx.AfterTx = split.Restore;

            var syms = WsprCodec.Encode(message);
            // The rate here must match the 48000 used for the trim, because the trim counts
            // samples. For example, 1.5 s late gives 72000 samples, capped at a quarter of the
            // buffer.
            var samples = WsprCodec.Synthesize(syms, split.AudioHz, 48000);

            // Trim the time we are already late (including the split setup) so the message
            // stays on schedule inside its own period.
            int skip = Math.Clamp((int)(lateSeconds * 48000.0), 0, samples.Length / 4);
            // The level is clamped to 0.01–1.0, so a config value of 0 sends at 0.01 and 1.5 sends
            // at 1.0.
            float level = (float)Math.Clamp(_config.AfskLevel, 0.01, 1.0);
            // Copies the samples after the trimmed lead-in into a new buffer handed to the
            // transmitter.
            var buffer = new float[samples.Length - skip];
            for (int i = 0; i < buffer.Length; i++) buffer[i] = samples[i + skip];

            // Transmit state is set before starting, and the period goes into `_wsprTxPeriods` so
            // `DrainWsprResults` drops the decode of the period we sent in.
            if (_engine is not null) _engine.TxMonitorActive = true;
            _wsprTransmitting = true;
            _wsprLastTxPeriod = period;
            _wsprTxPeriods.Add(period);
            _tx.StartBuffered(_config, buffer, level);
        }
        catch (Exception ex)
        {
            // Undoes each state change made before `StartBuffered` threw, including the
            // skipped-period entry.
            _wsprTransmitting = false;
            _wsprTxPeriods.Remove(period);
            if (_engine is not null) _engine.TxMonitorActive = false;
            HaltWsprTx();
            MessageBox.Show(this, T("CannotStartTx") + "\n" + ex.Message, "WSPR",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        finally { _tx.RigPaused = false; }

        // Reached only on a successful start; the failure path returns early after halting.
        UpdateWsprState();
    }

    /// <summary>WSPR transmission ended (any reason) or aborted: clear the transmit state.</summary>
    private void OnWsprTxStopped()
    {
        // The period stays in `_wsprTxPeriods`, so its decode is still skipped even when
        // transmission ended early.
        _wsprTransmitting = false;
        if (_engine is not null) _engine.TxMonitorActive = false;
        UpdateWsprState();
    }

    /// <summary>Takes the finished WSPR periods queued by the decode thread and lists
    /// their spots, in the spirit of the other activity lists.</summary>
    private void DrainWsprResults()
    {
        // Empties the whole concurrent queue on the UI thread, handling each finished period in
        // arrival order.
        while (_wsprResults.TryDequeue(out var r))
        {
            // Period index is whole periods since the Unix epoch; the 0.001 keeps a start time a
            // hair below a boundary from rounding down. With a 120 s period, a start at 240 s
            // gives 2.
            long p = (long)Math.Floor((r.PeriodStartUtc - DateTime.UnixEpoch).TotalSeconds / WsprCodec.PeriodSeconds + 0.001);

            // Periods we transmitted in are skipped.
            if (_wsprTxPeriods.Remove(p)) continue;
            // Recorded before the empty check, so the status line can report a period with zero
            // spots.
            _lastWsprPeriod = r;
            if (r.Spots.Count == 0) continue;

            // Without a known receive frequency the band is null and spots show their audio offset
            // instead of an absolute frequency.
            var dialMHz = Rig.LastVfo?.RxMHz;
            string band = dialMHz is double dialMHzValue ? RttyStation.Core.Log.Bands.FromFrequency(dialMHzValue) : null!;
            WsprList.Items.Add(Separator(r.PeriodStartUtc, band));
            var lines = new List<string>();
            // Strongest spots are listed first.
            foreach (var s in r.Spots.OrderByDescending(s => s.Snr))
            {
                string text = FormatWsprSpot(r.PeriodStartUtc, s, dialMHz);
                // The file line gets a yyMMdd prefix because the listing text carries only HHmm.
                lines.Add($"{r.PeriodStartUtc:yyMMdd} {text}");
                WsprList.Items.Add(MakeWsprItem(text, s));
                // SNR is truncated to an integer for the heard-stations list.
                AddHeard(s.Message.Callsign, s.Message.Locator, (int)s.Snr, "WSPR", false);
            }

            while (WsprList.Items.Count > MaxActivityItems) WsprList.Items.RemoveAt(0);
            // The list is never empty here, because a separator was just added.
            WsprList.ScrollIntoView(WsprList.Items[^1]);

            try
            {
                // Creates the log folder if needed; any failure in creating it or appending is
                // swallowed.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(WsprSpotsPath)!);
                File.AppendAllLines(WsprSpotsPath, lines);
            }
            catch { /* logging is best-effort */ }
        }
    }

    /// <summary>One spot as a fixed-column listing line.</summary>
    private string FormatWsprSpot(DateTime periodUtc, WsprSpot s, double? dialMHz)
    {
        // With a dial of 14.095600 MHz and 1500 Hz audio, the frequency column reads 14.097100;
        // without a dial it reads "1500.0 Hz". Distance is blank when no distance can be computed
        // from the two locators.
        var ci = CultureInfo.InvariantCulture;
        string freq = dialMHz is double f ? (f + s.AudioHz / 1e6).ToString("0.000000", ci)
                                          : s.AudioHz.ToString("0.0", ci) + " Hz";
        double? dist = Maidenhead.DistanceKm(_config.MyLocator, s.Message.Locator);
        return string.Format(ci, "{0:HHmm} {1,4:0} {2,4:0.0} {3,11} {4,6}  {5,-10} {6,-4} {7,3} {8,6}",
            periodUtc, s.Snr, s.Dt, freq, s.Drift,
            s.Message.Callsign, s.Message.Locator, s.Message.PowerDbm,
            dist is double d ? d.ToString("0", ci) : "");
    }

    /// <summary>A decoded spot as an activity row: the listing, with the callsign's
    /// country on the right.</summary>
    private FrameworkElement MakeWsprItem(string text, WsprSpot s)
    {
        // The country is added first and docked right, so `LastChildFill` gives the listing the
        // remaining width. A long listing is trimmed with an ellipsis rather than pushing the
        // country out.
        var border = new Border { Padding = new Thickness(6, 1, 4, 1) };
        var panel  = new DockPanel { LastChildFill = true };
        string? country = RttyStation.Core.Dxcc.CountryLookup.Default
            .Find(s.Message.Callsign)?.Name;
        if (country is not null)
        {
            var cs = new TextBlock
            {
                Text = country,
                Margin = new Thickness(10, 0, 2, 0),
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Resource references rather than fixed brushes let the colours follow a theme change.
            cs.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            DockPanel.SetDock(cs, Dock.Right);
            panel.Children.Add(cs);
        }
        var t = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis };
        t.SetResourceReference(TextBlock.ForegroundProperty, "RxForegroundBrush");
        panel.Children.Add(t);
        border.Child = panel;
        return border;
    }

    /// <summary>Per-tick WSPR update: drains decodes, drives transmit, and shows the cycle
    /// position, band and status.</summary>
    private void TickWspr()
    {
        // Decodes are drained first, so the status below reflects the newest period.
        DrainWsprResults();

        var now = UtcNow;
        // Absolute seconds since the epoch, used both to schedule transmit and to place the cycle
        // bar.
        double t = (now - DateTime.UnixEpoch).TotalSeconds;
        TickWsprTx(t);

        const double period = WsprCodec.PeriodSeconds;
        // Position inside the current period; the bar turns to the transmit brush while sending.
        double into = t % period;
        CycleBar.Maximum = period;
        CycleBar.Value = into;
        CycleBar.Foreground = _wsprTransmitting ? CycleTxBrush : CycleRxBrush;
        // For `into` = 75.4 the text reads "1:15"; the "/ 2:00" total is fixed text.
        CycleText.Text = $"{(_wsprTransmitting ? "TX" : "RX")} {(int)into / 60}:{(int)into % 60:00} / 2:00";
        // This uses the selected VFO frequency, while `DrainWsprResults` uses the receive
        // frequency.
        var dialMHz = Rig.LastVfo?.SelectedMHz;
        string band = dialMHz is double dial ? RttyStation.Core.Log.Bands.FromFrequency(dial) : null!;

        // The combo is left alone while its dropdown is open, so the user's choice isn't
        // overwritten mid-selection. `_wsprInit` is true only during this programmatic assignment,
        // and no matching band clears the selection.
        if (!WsprBandCombo.IsDropDownOpen)
        {
            _wsprInit = true;
            WsprBandCombo.SelectedItem = WsprBandCombo.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => (string?)i.Tag == band);
            _wsprInit = false;
        }

        // Seconds until the point 114 s into the period, wrapping around. For `into` = 100 this is
        // 14; for `into` = 118 it is 116.
        double untilStart = (114.0 - into + period) % period;
        string countdown = $"{(int)untilStart / 60}:{(int)untilStart % 60:00}";
        // Shows not listening when stopped; otherwise the last period's time, spot count and
        // decode time, or a waiting message, each with the countdown.
        string status = !_running ? T("FtxNotListening")
            : _lastWsprPeriod is { } r
                ? T("WsprStatus", r.PeriodStartUtc.ToString("HH:mm", CultureInfo.InvariantCulture), r.Spots.Count,
                    r.DecodeMilliseconds.ToString("0", CultureInfo.InvariantCulture), countdown)
                : T("WsprWaiting", countdown);
        StatusText.Text = status + HoverText();
    }

    /// <summary>
    /// Fields are created before `InitializeComponent`, so XAML-triggered handlers find them
    /// non-null. `long.MinValue` and -1 mark "none yet".
    /// </summary>
    public MainWindow()
    {
        _ctyTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        _ftxResults = new ConcurrentQueue<FtxSlotResult>();
        _rxBand = new Rectangle
        {
            Fill = new SolidColorBrush(Color.FromArgb(55, 60, 220, 120)),
            Stroke = new SolidColorBrush(Color.FromArgb(200, 60, 220, 120)),
            StrokeThickness = 1,
            Visibility = Visibility.Hidden,
            IsHitTestVisible = false,
        };
        _txBand = new Rectangle
        {
            Fill = new SolidColorBrush(Color.FromArgb(45, 240, 70, 60)),
            Stroke = new SolidColorBrush(Color.FromArgb(210, 240, 70, 60)),
            StrokeThickness = 1,
            Visibility = Visibility.Hidden,
            IsHitTestVisible = false,
        };
        _worked = new WorkedIndex(null);
        _rttyTxHeight = 170;
        _rttyScopeWidth = 230;
        _log4OmTimer = new DispatcherTimer();
        _rxPost = MakePost(Color.FromRgb(60, 220, 120));
        _txPost = MakePost(Color.FromRgb(240, 70, 60));
        _bandButtons = new List<RadioButton>();
        _lastTxSlot = long.MinValue;
        _ftxTxText = "";
        _watchdogStart = DateTime.UtcNow;
        _msgBoxes = new TextBox[6];
        _nextRadios = new RadioButton[6];
        _txSplit = new TxSplit();
        _imageLock = new object();
        _imageEvents = new ConcurrentQueue<ImageEvent>();
        _faxRows = new List<byte[]>();
        _imageStatus = "";
        _liveLastSent = "";
        _liveLastCall = "";
        _liveLoggedCall = "";
        _heard = new HeardStations();
        _mapView = new MapView();
        _mapShownVersion = -1;
        _navtex = new NavtexScanner();
        _navtexRows = new ObservableCollection<NavtexRow>();
        _powerDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _shownCapabilities = (RadioCapabilities)(-1);
        _recentRows = new ObservableCollection<LogRow>();
        _rotorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _textRate = 48000;
        _cwNotice = "";
        _synop = new RttyStation.Core.Weather.SynopScanner();
        _weatherRows = new ObservableCollection<WeatherRow>();
        _wsprResults = new ConcurrentQueue<WsprPeriodResult>();
        _wsprLastDecidedPeriod = long.MinValue;
        _wsprLastTxPeriod = long.MinValue;
        _wsprTxPeriods = new HashSet<long>();
        _config = new AppConfig();
        _audio = new AudioInput();
        _player = new WavFilePlayer();
        _waterfall = new WaterfallImage(WaterfallWidth, WaterfallHeight);
        _scope = new TuningScopeImage(ScopeSize);
        _scopePoints = new RttyStation.Core.Dsp.ScopePoint[2400];
        _tx = new Transmitter();
        _sentChars = new ConcurrentQueue<char>();
        _macroButtons = new List<Button>();
        _queuedIndexes = new List<int>();
        _markLine = MakeLine(Colors.Red);
        _spaceLine = MakeLine(Colors.DeepSkyBlue);
        _hoverLine = MakeLine(Color.FromArgb(120, 255, 255, 255));
        _maxFrequency = 3000;
        _maxBin = int.MaxValue;
        _hoverHz = -1;
        _lastMacroText = "";

        InitializeComponent();

        // The bitmaps are built after `InitializeComponent` because `WaterfallView` and
        // `ScopeImage` exist only then.
        _waterfallBitmap = new WriteableBitmap(WaterfallWidth, WaterfallHeight, 96, 96, PixelFormats.Bgra32, null);
        _scopeBitmap = new WriteableBitmap(ScopeW, ScopeH, 96, 96, PixelFormats.Bgra32, null);
        WaterfallView.Source = _waterfallBitmap;
        ScopeImage.Source = _scopeBitmap;
        // The 33 ms tick, about 30 per second, runs at Render priority; it is started only at the
        // end of `Window_Loaded`.
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += OnTick;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Replaces the default config from the constructor; everything below reads from the loaded
        // values.
        _config = AppConfig.Load(null);
        Width = _config.WindowWidth;
        Height = _config.WindowHeight;
        RestoreWindowPosition();
        ApplyPanelSizes();
        ApplyWaterfallBand();
        ReverseCheck.IsChecked = _config.Reverse;
        UpdateParamsText();
        SquelchSlider.Value = _config.SquelchDb;
        RangeSlider.Value = _config.WaterfallRangeDb;
        _waterfall.RangeDb = _config.WaterfallRangeDb;
        SquelchText.Text = FormatSquelchForMode(SquelchSlider.Value);

        // The text views wrap XAML boxes, so they are created here and not in the constructor.
        _rx = new RxTextView(RxBox);
        _txView = new TxTextView(TxBox);
        _rx.CallsignClicked += call =>
        {
            CallBox.Text = call;
            AutoTurnAntenna();
        };

        MarkerCanvas.Children.Add(_hoverLine);
        MarkerCanvas.Children.Add(_markLine);
        MarkerCanvas.Children.Add(_spaceLine);

        // Live samples fan out to the recorder, the engine and each mode's feed; `_engine` may be
        // null, hence the null-conditional call.
        _audio.SamplesAvailable += samples =>
        {
            _recorder?.Write(samples);
            _engine?.ProcessAudio(samples);
            FeedFtx(samples);
            FeedWspr(samples);
            FeedText(samples);
            FeedImage(samples);
        };
        // Audio errors may arrive off the UI thread, so stopping and the message box go through
        // the dispatcher.
        _audio.Error += message =>
        {
            Dispatcher.InvokeAsync(() =>
            {
                StopSource();
                MessageBox.Show(this, message, T("AudioError"), MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        };
        // File playback feeds the same chain as live input, minus the recorder.
        _player.SamplesAvailable += samples =>
        {
            _engine?.ProcessAudio(samples);
            FeedFtx(samples);
            FeedWspr(samples);
            FeedText(samples);
            FeedImage(samples);
        };
        // End of file resets the Start button only if playback is still marked running and live
        // input hasn't taken over.
        _player.Finished += () =>
        {
            Dispatcher.InvokeAsync(() =>
            {
                if (!_audio.IsRunning && _running)
                {
                    _running = false;
                    StartButton.SetResourceReference(ContentControl.ContentProperty, "L_Start");
                    SourceText.Text += T("Finished");
                }
            });
        };

        // Pushes the initial waterfall and cleared scope pixels so the images aren't blank before
        // the first tick.
        _waterfallBitmap.WritePixels(new Int32Rect(0, 0, WaterfallWidth, WaterfallHeight), _waterfall.Pixels, WaterfallWidth * 4, 0);
        _scope.Clear();
        _scopeBitmap.WritePixels(new Int32Rect(0, 0, ScopeW, ScopeH), _scope.Pixels, ScopeW * 4, 0);

        // Sent characters are queued on a concurrent queue instead of touching the UI from the
        // transmitter's thread.
        _tx.CharacterSent += c => _sentChars.Enqueue(c);
        _tx.Stopped += OnTxStopped;
        _tx.Error += message =>
        {
            Dispatcher.InvokeAsync(() =>
                MessageBox.Show(this, message, T("Transmit"), MessageBoxButton.OK, MessageBoxImage.Warning));
        };

        BuildMacroButtons();
        _tx.ConfigureRig(_config);
        DarkThemeMenuItem.IsChecked = _config.DarkTheme;
        BuildLanguageMenu();

        // The QSO start time is set at the first non-blank callsign, kept through later edits and
        // cleared when the box is emptied.
        CallBox.TextChanged += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(CallBox.Text))
            {
                _qsoStartUtc = null;
                return;
            }
            _qsoStartUtc ??= DateTime.UtcNow;
        };

        UpdateSerialText();
        InitContest();
        InitRecent();
        InitMap();
        InitWeather();
        InitNavtex();
        InitLogBookLive();
        InitRadio();
        InitRttyTypes();
        InitTextControls();
        InitImage();
        InitWspr();
        InitFtx();
        InitCtyUpdate();
        InitRotor();

        // `_loaded` releases the settings and slider handlers, which ignore changes made during
        // startup.
        _loaded = true;
        DrawScale();
        _timer.Start();

        // Auto-start waits for ApplicationIdle so the window is fully shown, runs quietly, and
        // re-checks `_running` in case the user started first.
        if (_config.AutoStartListening)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                if (!_running) StartListening(true);
            }));
        }
    }

    /// <summary>
    /// The saved position is used only if a 30-pixel strip of the title bar, starting 40 px in,
    /// touches the virtual screen. Its width is at least 80 px. Otherwise the default startup
    /// location stays.
    /// </summary>
    private void RestoreWindowPosition()
    {
        if (_config.WindowLeft is double left && _config.WindowTop is double top)
        {
            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                  SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            var titleBar = new Rect(left + 40, top, Math.Max(80, Width - 80), 30);
            if (screen.IntersectsWith(titleBar))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left;
                Top = top;
            }
        }
        if (_config.WindowMaximized)
            WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Child window bounds are saved before their closing flags are set. Timers stop before the
    /// transmitter and source are torn down, so no tick runs against disposed parts.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        SaveRecentWindowBounds();
        _closingRecentWindow = true;
        SaveMapWindowBounds();
        _closingMapWindow = true;
        _timer.Stop();
        _ctyTimer.Stop();
        ShutdownRotor();
        _tx.Dispose();
        StopSource();
        ShutdownFtx();
        // This skip flag bypasses both layout capture and saving, so nothing from this session is
        // written.
        if (_skipConfigSaveOnClose) return;
        CaptureWindowLayout();
        try { _config.Save(null); }
        catch { /* saving settings is best-effort */ }
    }

    /// <summary>
    /// When maximized or minimized, `RestoreBounds` supplies the normal-state size, so the next
    /// start gets a sensible window.
    /// </summary>
    private void CaptureWindowLayout()
    {
        SaveRecentWindowBounds();
        SaveMapWindowBounds();
        Rect bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;
        if (!bounds.IsEmpty)
        {
            _config.WindowLeft = bounds.Left;
            _config.WindowTop = bounds.Top;
            _config.WindowWidth = bounds.Width;
            _config.WindowHeight = bounds.Height;
        }
        _config.WindowMaximized = WindowState == WindowState.Maximized;
        _config.WaterfallHeight = Math.Round(WaterfallRow.ActualHeight);
        var (txHeight, scopeWidth) = RttyPanelSizes();
        _config.ScopeWidth = Math.Round(scopeWidth);
        _config.TxPanelHeight = Math.Round(txHeight);
        double activity = ActivityColumn.ActualWidth;
        double rxList = RxListColumn.ActualWidth;
        // The share is stored only when both columns have width; 300 and 700 px give 0.3.
        if (activity > 0 && rxList > 0)
            _config.FtxActivityShare = Math.Round(activity / (activity + rxList), 3);
    }

    /// <summary>
    /// Each start builds a fresh engine at the source's sample rate and clears the waterfall, so
    /// old pixels from another rate aren't kept.
    /// </summary>
    private void CreateEngine(int sampleRate)
    {
        _engine = new ReceiverEngine(sampleRate, _config.ToRttySettings());
        ApplyWaterfallBand();
        _waterfall.Clear();
        DrawScale();
    }

    private void StartButton_Click(object sender, RoutedEventArgs e)
    {
        if (_running)
        {
            StopSource();
            return;
        }
        StartListening(false);
    }

    /// <summary>
    /// Prefers the configured device, then any name containing the codec text, then the first
    /// device. It returns -1 only when the list is empty.
    /// </summary>
    private int FindInputDevice(List<string> devices)
    {
        int index = devices.IndexOf(_config.AudioInputDevice ?? "");
        if (index < 0)
            index = devices.FindIndex(d => d.Contains("USB Audio CODEC", StringComparison.OrdinalIgnoreCase));
        if (index < 0 && devices.Count > 0)
            index = 0;
        return index;
    }

    /// <summary>
    /// Engines are created at the configured rate before audio starts, so the first samples find
    /// them ready. Any failure runs `StopSource` to reset the state.
    /// </summary>
    private void StartListening(bool quiet = false)
    {
        var devices = AudioInput.GetDeviceNames();
        int device = FindInputDevice(devices);
        if (device < 0)
        {
            // Quiet mode, used by auto-start, reports in the source text instead of a dialog.
            if (quiet)
            {
                SourceText.Text = T("NoInputDevice");
                return;
            }
            MessageBox.Show(this, T("NoInputDevice"), "RttyStation");
            return;
        }
        try
        {
            CreateEngine(_config.SampleRate);
            EnsureFtxEngine(_config.SampleRate, false);
            EnsureWsprEngine(_config.SampleRate, false);
            EnsureTextDemods(_config.SampleRate);
            EnsureImageDecoders(_config.SampleRate);
            _audio.Start(device, _config.SampleRate);
            _running = true;
            UpdateSitorDecoder();
            StartButton.SetResourceReference(ContentControl.ContentProperty, "L_Stop");
            SourceText.Text = T("ListeningOn", devices[device]);
        }
        catch (Exception ex)
        {
            StopSource();
            if (quiet)
                SourceText.Text = T("CannotOpenInput") + " " + ex.Message;
            else
                MessageBox.Show(this, T("CannotOpenInput") + "\n" + ex.Message, T("AudioError"),
                                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenWavButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = T("WavFilter") };
        if (dialog.ShowDialog(this) != true) return;
        // The current source is stopped before the file is read, so it stays stopped even if
        // reading fails.
        StopSource();
        try
        {
            // Decoders are sized to the file's own sample rate rather than the configured one.
            var wav = WavFile.Read(dialog.FileName, default(WavChannel));
            CreateEngine(wav.SampleRate);
            EnsureFtxEngine(wav.SampleRate, true);
            EnsureWsprEngine(wav.SampleRate, true);
            EnsureTextDemods(wav.SampleRate);
            EnsureImageDecoders(wav.SampleRate);
            _player.Start(wav, false, 1.0);
            _running = true;
            UpdateSitorDecoder();
            StartButton.SetResourceReference(ContentControl.ContentProperty, "L_Stop");
            SourceText.Text = T("FileSource", System.IO.Path.GetFileName(dialog.FileName), wav.SampleRate);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, T("CannotReadFile") + "\n" + ex.Message, "RttyStation",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Nulling the FTx and WSPR engines makes the next start create them afresh. `_engine` is kept
    /// and is replaced only by `CreateEngine`.
    /// </summary>
    private void StopSource()
    {
        _audio.Stop();
        StopRecording(null);
        _player.Stop();
        _ftx = null;
        _wspr = null;
        _running = false;
        StartButton.SetResourceReference(ContentControl.ContentProperty, "L_Start");
        SourceText.Text = "";
        InputLevelBar.Value = 0;
    }

    private void Settings_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored during startup; afterwards the Reverse box is copied to config and the settings
        // are reapplied.
        if (!_loaded) return;
        _config.Reverse = ReverseCheck.IsChecked == true;
        ApplySettings();
    }

    private void SquelchSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Also skipped while the text controls are being set programmatically.
        if (!_loaded || _updatingTextControls) return;
        OnSquelchChangedForMode(SquelchSlider.Value);
    }

    private void RangeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_loaded) return;
        // Config and waterfall get the same value, so the range survives a restart.
        _config.WaterfallRangeDb = RangeSlider.Value;
        _waterfall.RangeDb = RangeSlider.Value;
    }
}
