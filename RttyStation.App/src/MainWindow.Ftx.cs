/*
 * Runs the decoding side of the FT8-family modes in the main window: it builds a live decoder
 * engine for the current protocol, feeds it audio, and later drains the decoded slots that the
 * engine's event has queued into an activity list and a near-Rx list. CQ rows are tinted by worked
 * status, read from an index that is loaded on a background task from ADIF files and optionally a
 * Log4OM database. That index is swapped in on the dispatcher only if no newer load has started
 * since, and a timer reloads it. Clicking a row tunes the Rx frequency and, by mode, the Tx
 * frequency, DX call, report and reply parity. Hound mode and the band selector are kept in step
 * with the config here as well.
 */
using System.Globalization;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RttyStation.App.Controls;
using RttyStation.Core.Ftx;
using RttyStation.Core.Localization;
using RttyStation.Core.Log;
using RttyStation.Core.Rig;

namespace RttyStation.App;

public partial class MainWindow
{
    /// <summary>
    /// Replaces any previous engine; the first matching check wins in the order Q65, JT65, MSK144,
    /// and every other FTX protocol gets an FtxLiveEngine. _lastSlot is cleared so Best S&amp;P
    /// cannot pick from a slot of the old engine.
    /// </summary>
    private void EnsureFtxEngine(int sampleRate, bool fromFile)
    {
        // Stored before the IsFtx check, so the flag is current even when no engine is made;
        // DrainFtxResults reads it to decide whether Dt feeds the signal clock.
        _ftxFromFile = fromFile;
        // With _ftx null, FeedFtx does nothing.
        if (!IsFtx) { _ftx = null; return; }
        var engine = IsQ65
            ? (IFtxLiveEngine)new Core.Q65.Q65LiveEngine(_config.Q65Period, _config.Q65Submode, sampleRate, () => UtcNow)
            : IsJt65
                ? new Core.Jt65.Jt65LiveEngine(_config.Jt65Submode, sampleRate, () => UtcNow)
                : IsMsk144
                    ? new Core.Msk144.Msk144LiveEngine(_config.Msk144Period, sampleRate, () => UtcNow)
                    : new FtxLiveEngine(CurrentProtocol, sampleRate, () => UtcNow);
        if (fromFile) engine.UseFileClock();
        // The handler only enqueues; all list and UI work happens later in DrainFtxResults.
        engine.SlotDecoded += r => _ftxResults.Enqueue(r);
        _ftx = engine;
        _lastSlot = null;
    }

    private void FeedFtx(float[] samples)
    {
        _ftx?.ProcessAudio(samples);
    }

    private void DrainFtxResults()
    {
        while (_ftxResults.TryDequeue(out var slot))
        {
            // Slots queued by an engine of the protocol used before a switch are dropped here.
            if (slot.Protocol != CurrentProtocol) continue;  // protocol switch mid-flight
            // Only matching slots become _lastSlot, which Best S&P reads.
            _lastSlot = slot;
            ProcessFtxSequence(slot);
            // Rows of one slot are added in ascending audio frequency.
            foreach (var msg in slot.Messages.OrderBy(m => m.FrequencyHz))
            {
                var info = FtxMessageInfo.Parse(msg.Text, _config.MyCall);
                // A station counts as heard only when a sender was parsed; the extra field is
                // passed as grid only if it is a 4-character locator.
                if (!string.IsNullOrEmpty(info.From))
                    AddHeard(info.From, Maidenhead.IsGrid4(info.Extra) ? info.Extra : null, msg.Snr,
                        ProtocolName(slot.Protocol), info.Kind == FtxMessageKind.Cq);
                var line = new FtxLine(slot.SlotStartUtc, slot.Protocol, msg, info);
                AddActivity(line);
                // Everything Near target is treated as Rx: own directed calls and replies to other
                // stations; CQ / messages between foreign stations only in the waterfall.
                bool directedCall = info.Kind is FtxMessageKind.ToMe or FtxMessageKind.FromMe;
                if (IsNearRx(msg.FrequencyHz) || directedCall) AddRx(line);
                if (!_ftxFromFile && slot.Protocol != Core.Ftx.FtxProtocol.Msk144)
                    // the precise Dt is the time base for the next slot; MSK144 doesn't use it,
                    // and distance-target measurements would just pollute the average
                    _time?.SignalClock.Add(msg.Dt, DateTime.UtcNow);
            }
        }
    }

    private bool IsNearRx(double freqHz)
    {
        // Example: FT8 with Rx at 1500 Hz takes the default 60 Hz, so a decode at 1560 Hz is near
        // and one at 1561 Hz is not. For Q65 and JT65 half the mode bandwidth is used but never
        // less than 60 Hz.
        double tolerance = CurrentProtocol switch
        {
            Core.Ftx.FtxProtocol.Ft4 => 90,
            Core.Ftx.FtxProtocol.Q65 => Math.Max(60, Core.Q65.Q65Mode.Bandwidth(_config.Q65Period, _config.Q65Submode) / 2.0),
            Core.Ftx.FtxProtocol.Jt65 => Math.Max(60, Core.Jt65.Jt65Mode.Bandwidth(_config.Jt65Submode) / 2.0),
            Core.Ftx.FtxProtocol.Msk144 => 600,
            _ => 60,
        };
        return Math.Abs(freqHz - _config.FtxRxFrequency) <= tolerance;
    }

    private void AddActivity(FtxLine line)
    {
        // One header per slot: a header is added only when the slot time differs from the last
        // header's, and the clear handlers reset that tracker to null so the next line gets a
        // fresh header.
        if (_lastSeparatorSlot != line.SlotUtc)
        {
            _lastSeparatorSlot = line.SlotUtc;
            ActivityList.Items.Add(Separator(line.SlotUtc, CurrentBand()));
        }
        ActivityList.Items.Add(MakeItem(line));
        while (ActivityList.Items.Count > MaxActivityItems) ActivityList.Items.RemoveAt(0);
        ActivityList.ScrollIntoView(ActivityList.Items[^1]);
    }

    /// <summary>
    /// Same scheme as AddActivity, with its own header tracker and item limit.
    /// </summary>
    private void AddRx(FtxLine line)
    {
        if (_lastRxSeparatorSlot != line.SlotUtc)
        {
            _lastRxSeparatorSlot = line.SlotUtc;
            RxList.Items.Add(Separator(line.SlotUtc, CurrentBand()));
        }
        RxList.Items.Add(MakeItem(line));
        while (RxList.Items.Count > MaxRxItems) RxList.Items.RemoveAt(0);
        RxList.ScrollIntoView(RxList.Items[^1]);
    }

    /// <summary>
    /// Null until the rig has reported a VFO, in which case the headers show only the time.
    /// </summary>
    private string? CurrentBand()
    {
        var vfo = Rig.LastVfo;
        return vfo == null ? null : Bands.FromFrequency(vfo.RxMHz);
    }

    private static FrameworkElement Separator(DateTime slotUtc, string? band)
    {
        var text = band == null
            ? $"──── {slotUtc:HH:mm:ss} ────────────────"
            : $"──── {slotUtc:HH:mm:ss} ──── {band} ────────";
        return new TextBlock
        {
            Text = text,
            FontSize = 11,
            Margin = new Thickness(6, 3, 0, 1),
        }.WithResource(TextBlock.ForegroundProperty, "FtxSeparatorBrush");
    }

    /// <summary>
    /// Example: slot 12:30:15, SNR -12, Dt 0.3, 1234.4 Hz gives "123015  -12  0.3  1234  " followed
    /// by the message text.
    /// </summary>
    private FrameworkElement MakeItem(FtxLine line)
    {
        var d = line.Decoded;
        var text = string.Format(CultureInfo.InvariantCulture,
            "{0:HHmmss} {1,4} {2,4:0.0} {3,5:0}  {4}", line.SlotUtc, d.Snr, d.Dt, d.FrequencyHz, d.Text);

        // The FtxLine in Tag is what LineFromEvent looks for when a row is clicked.
        var border = new Border { Padding = new Thickness(6, 1, 4, 1), Tag = line, Cursor = Cursors.Hand };
        // Tints whole lines: CQ (foreground station), messages TO the own call, and messages
        // WE send — so the own TX is visible including its exchange. Replies from others are neutral.
        var worked = line.Info.Kind == FtxMessageKind.Cq
            ? WorkedBrush(_worked.Evaluate(line.Info.From, Maidenhead.IsGrid4(line.Info.Extra) ? line.Info.Extra : null, CurrentBand()))
            : null;
        var tint = line.Info.Kind switch
        {
            FtxMessageKind.Cq => worked ?? "FtxCqBackgroundBrush",
            FtxMessageKind.ToMe => "FtxToMeBackgroundBrush",
            FtxMessageKind.FromMe => "FtxFromMeBackgroundBrush",
            _ => null,
        };
        if (tint != null) border.WithResource(Border.BackgroundProperty, tint);
        // Own-call messages and CQs with a new-status tint share the strong foreground.
        var callFg = line.Info.Kind == FtxMessageKind.ToMe || worked != null ? "FtxToMeForegroundBrush" : "RxForegroundBrush";
        var tb = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis }
            .WithResource(TextBlock.ForegroundProperty, callFg);
        if (line.Info.Kind == FtxMessageKind.ToMe) tb.FontWeight = FontWeights.Bold;

        // Country name docked at the right end of the row.
        var grid = new DockPanel { LastChildFill = true };
        // The country part is skipped when the sender maps to no country.
        var country = Core.Dxcc.CountryLookup.Default.Find(line.Info.From)?.Name;
        if (country != null)
        {
            var cn = new TextBlock { Text = country, Margin = new Thickness(10, 0, 2, 0), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center }
                .WithResource(TextBlock.ForegroundProperty, line.Info.Kind == FtxMessageKind.ToMe || worked != null ? "FtxToMeForegroundBrush" : "TextSecondaryBrush");
            DockPanel.SetDock(cn, Dock.Right);
            grid.Children.Add(cn);
        }
        // Added last, so with LastChildFill the message text takes the space the right-docked
        // country leaves.
        grid.Children.Add(tb);
        border.Child = grid;
        return border;
    }

    /// <summary>Background tints, in the strongest-status order.</summary>
    private static string? WorkedBrush(WorkedStatus status) => status switch
    {
        WorkedStatus.NewDxcc => "FtxNewDxccBrush",
        WorkedStatus.NewDxccOnBand => "FtxNewDxccBandBrush",
        WorkedStatus.NewGrid => "FtxNewGridBrush",
        WorkedStatus.NewGridOnBand => "FtxNewGridBandBrush",
        WorkedStatus.NewCall => "FtxNewCallBrush",
        WorkedStatus.NewCallOnBand => "FtxNewCallBandBrush",
        _ => null,
    };

    /// <summary>Loads the ADIF logs on a background thread and swaps the index in once done, so startup is never blocked.</summary>
    private void LoadWorkedIndex()
    {
        // Each load takes a new generation; the dispatcher step compares it so only the most
        // recent call's result is applied, even if an older task finishes later.
        int generation = ++_workedLoadGeneration;
        var paths = new[] { LogSender.DefaultAdifPath, _config.WorkedAdifPath };
        var index = new WorkedIndex();
        // Captured so the task reads the config instance in use when the load started.
        var config = _config;
        Task.Run(() =>
        {
            index.LoadFiles(paths);
            // A database failure is not thrown: its message becomes the legend info and the error
            // flag picks the warning colour.
            string? info = null; bool error = false;
            if (config.Log4OmDbEnabled)
            {
                try
                {
                    var result = Log4OmDatabase.Read(config);
                    foreach (var q in result.Qsos) index.Add(q.Call, q.Band, q.Grid);
                    info = Strings.T("Log4OmDbRead", result.Qsos.Count, DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture));
                }
                catch (Exception ex) { info = Strings.T("Log4OmDbFailed", ex.Message); error = true; }
            }
            // The index swap and legend rebuild run on the UI thread.
            Dispatcher.InvokeAsync(() =>
            {
                if (generation != _workedLoadGeneration) return;
                _log4OmInfo = info; _log4OmError = error;
                _worked.ReplaceWith(index);
                BuildWorkedLegend();
            });
        });
        // Runs on every load, including timer-driven ones, so each reload restarts the interval.
        ScheduleLog4OmRefresh();
    }

    private void ScheduleLog4OmRefresh()
    {
        // Stopped first so that disabling the database in the config ends periodic reloads.
        _log4OmTimer.Stop();
        if (!_config.Log4OmDbEnabled) return;
        // Clamped to 1–120 minutes; a configured 0 reloads every minute.
        _log4OmTimer.Interval = TimeSpan.FromMinutes(Math.Clamp(_config.Log4OmRefreshMinutes, 1, 120));
        // Removing before adding keeps one subscription no matter how often this runs.
        _log4OmTimer.Tick -= Log4OmTimer_Tick;
        _log4OmTimer.Tick += Log4OmTimer_Tick;
        _log4OmTimer.Start();
    }

    private void Log4OmTimer_Tick(object? sender, EventArgs e) => LoadWorkedIndex();

    /// <summary>The static colour key above the CQ list.</summary>
    private void BuildWorkedLegend()
    {
        // Used on both the no-log path and the full legend path, so the database status shows
        // either way.
        void Log4OmInfo()
        {
            if (_log4OmInfo == null) return;
            WorkedLegend.Children.Add(new TextBlock
            {
                Text = _log4OmInfo,
                FontSize = 11.5,
                Margin = new Thickness(6, 1, 0, 1),
                TextWrapping = TextWrapping.Wrap,
            }.WithResource(TextBlock.ForegroundProperty, _log4OmError ? "TxEchoBrush" : "TextSecondaryBrush"));
        }
        // The legend is rebuilt from scratch on every index swap.
        WorkedLegend.Children.Clear();
        if (_worked.QsoCount == 0)
        {
            // Without a log the CQ tints are meaningless — don't decorate, just say so.
            WorkedLegend.Children.Add(new TextBlock
            {
                Text = Strings.T("WorkedNoLog"),
                FontSize = 11.5,
            }.WithResource(TextBlock.ForegroundProperty, "TextSecondaryBrush"));
            Log4OmInfo();
            return;
        }

        // Dense entries go straight into the legend; the one non-dense entry gets a left margin as
        // separation.
        void Add(string brushKey, string label, bool dense)
        {
            var sample = new Border
            {
                Width = 14, Height = 14,
                Margin = new Thickness(2, 2, 6, 2),
                BorderThickness = new Thickness(1),
            }.WithResource(Border.BackgroundProperty, brushKey)
             .WithResource(Border.BorderBrushProperty, "CardBorderBrush");
            var text = new TextBlock { Text = label, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center }
                .WithResource(TextBlock.ForegroundProperty, "RxForegroundBrush");
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(sample);
            panel.Children.Add(text);
            if (dense) WorkedLegend.Children.Add(panel);
            else
            {
                // "Worked before" sits after a divider — it is the weak background tint, the
                // others are the strong new-… ones.
                panel.Margin = new Thickness(8, 0, 0, 0);
                WorkedLegend.Children.Add(panel);
            }
        }
        // Same order as WorkedBrush, strongest status first.
        Add("FtxNewDxccBrush", Strings.T("WorkedNewDxcc"), true);
        Add("FtxNewDxccBandBrush", Strings.T("WorkedNewDxccBand"), true);
        Add("FtxNewGridBrush", Strings.T("WorkedNewGrid"), true);
        Add("FtxNewGridBandBrush", Strings.T("WorkedNewGridBand"), true);
        Add("FtxNewCallBrush", Strings.T("WorkedNewCall"), true);
        Add("FtxNewCallBandBrush", Strings.T("WorkedNewCallBand"), true);
        Add("FtxCqBackgroundBrush", Strings.T("WorkedBefore"), false);
        var info = new TextBlock
        {
            Text = Strings.T("WorkedLogInfo", _worked.QsoCount, _worked.CountryCount),
            FontSize = 11.5,
            Margin = new Thickness(6, 1, 0, 1),
        }.WithResource(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        WorkedLegend.Children.Add(info);
        Log4OmInfo();
    }

    /// <summary>
    /// Walks up from the clicked element to the first FrameworkElement whose Tag is an FtxLine,
    /// i.e. a row Border from MakeItem; headers carry no Tag, so clicks on them yield null.
    /// </summary>
    private static FtxLine? LineFromEvent(RoutedEventArgs e)
    {
        DependencyObject? dep = e.OriginalSource as DependencyObject;
        while (dep != null)
        {
            if (dep is FrameworkElement fe && fe.Tag is FtxLine line) return line;
            // Content elements such as a Run are not Visuals, so the logical parent is used for
            // them.
            dep = dep is Visual ? VisualTreeHelper.GetParent(dep) : LogicalTreeHelper.GetParent(dep);
        }
        return null;
    }

    /// <summary>
    /// A single click only moves the Rx frequency.
    /// </summary>
    private void FtxList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var line = LineFromEvent(e);
        if (line == null) return;
        SetRxFrequency(line.Decoded.FrequencyHz);
    }

    private void FtxList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var line = LineFromEvent(e);
        if (line == null) return;
        SelectStation(line);
        // Marked handled so the double click is not routed further.
        e.Handled = true;
    }

    /// <summary>Click-to-select (activity list, signal list or Best S&amp;P): Rx frequency follows, the
    /// counter station is put into the DX call (progressive filling) and the matching reply is chosen.</summary>
    private void SelectStation(FtxLine line)
    {
        SetRxFrequency(line.Decoded.FrequencyHz);
        // Normal mode: the reply goes on the clicked frequency.
        // Hold-Tx and Hound stay on their own frequency.
        if (!_config.FtxHoldTxFrequency && !_config.FtxHound)
            SetTxFrequency(line.Decoded.FrequencyHz);
        var from = line.Info.From;
        // The "..." placeholder sender and the own call never go into the DX call box.
        if (!string.IsNullOrEmpty(from) && from != "..." && !FtxMessageInfo.SameCall(from, _config.MyCall))
            CallBox.Text = from;
        // Example: SNR -35 is sent as -30 and shown as "-30"; SNR 5 is shown as "+05".
        _config.FtxReport = Math.Clamp(line.Decoded.Snr, -30, 30);
        ReportSpin.SetValueSilently(_config.FtxReport);
        RstBox.Text = _config.FtxReport.ToString("+00;-00", CultureInfo.InvariantCulture);
        // Reply parity = opposite of the parity of the station's slot
        double slotLen = SlotLength(line.Protocol);
        // Slot index is the seconds since the Unix epoch divided by the slot length; the 0.001
        // keeps a start a hair below a boundary in the right slot. With 15 s slots, 12:00:00 UTC
        // is even and 12:00:15 odd, so replying to the latter sets Tx even.
        bool even = (long)Math.Floor((line.SlotUtc - DateTime.UnixEpoch).TotalSeconds / slotLen + 0.001) % 2 == 0;
        _config.FtxTxEven = !even;
        TxEvenCheck.IsChecked = _config.FtxTxEven;
        SelectStationForTx(line);
    }

    private void BestSp_Click(object sender, RoutedEventArgs e)
    {
        var slot = _lastSlot;
        // Only the most recent accepted slot is searched; the strongest CQ wins, and on equal SNR
        // the first in slot order.
        var cq = slot?.Messages.Select(d => new FtxLine(slot.SlotStartUtc, slot.Protocol, d, FtxMessageInfo.Parse(d.Text, _config.MyCall)))
            .Where(l => l.Info.Kind == FtxMessageKind.Cq && !string.IsNullOrEmpty(l.Info.From) && l.Info.From != "...")
            .OrderByDescending(l => l.Decoded.Snr).FirstOrDefault();
        if (cq == null) { StatusText.Text = Strings.T("NoCqStations"); return; }
        SelectStation(cq);
        // Tx is switched on right after the station is selected.
        EnableFtxTx(true);
    }

    private void FtxClearActivity_Click(object sender, RoutedEventArgs e) { ActivityList.Items.Clear(); _lastSeparatorSlot = null; }
    private void FtxClearRx_Click(object sender, RoutedEventArgs e) { RxList.Items.Clear(); _lastRxSeparatorSlot = null; }

    private void ClearFtxLists()
    {
        ActivityList.Items.Clear();
        RxList.Items.Clear();
        _lastSeparatorSlot = _lastRxSeparatorSlot = null;
        _lastSlot = null;
        // Pending decodes are discarded too, so they cannot refill the cleared lists.
        while (_ftxResults.TryDequeue(out _)) { }
    }

    private void SetRxFrequency(double hz)
    {
        // Example: 3100.6 Hz becomes 2900; 1234.5 rounds half to even, giving 1234.
        _config.FtxRxFrequency = Math.Round(Math.Clamp(hz, 200, 2900));
        // The silent setter matters here since the spin's ValueChanged handler calls back into
        // this method.
        RxFreqSpin.SetValueSilently((int)_config.FtxRxFrequency);
        UpdateRxFrequencyTitle();
        UpdateParamsText();
    }

    private void SetTxFrequency(double hz)
    {
        // Hound mode has its own minimum Tx frequency.
        _config.FtxTxFrequency = Math.Round(Math.Clamp(hz, _config.FtxHound ? HoundMinTxHz : 200, 2900));
        TxFreqSpin.SetValueSilently((int)_config.FtxTxFrequency);
    }

    private void InitFtxParameters()
    {
        TxFreqSpin.SetValueSilently((int)_config.FtxTxFrequency);
        RxFreqSpin.SetValueSilently((int)_config.FtxRxFrequency);
        ReportSpin.SetValueSilently(_config.FtxReport);
        ReportSpin.Prefix = Strings.T("ReportLabel");
        TxEvenCheck.IsChecked = _config.FtxTxEven;
        HoldTxCheck.IsChecked = _config.FtxHoldTxFrequency;
        AutoSeqCheck.IsChecked = _config.FtxAutoSeq;
        BuildCqCombo();
        TxFreqSpin.ValueChanged += v =>
        {
            // In Hound mode a value below the minimum jumps to 1000 Hz instead of being clamped to
            // the minimum.
            if (_config.FtxHound && v < HoundMinTxHz)
                SetTxFrequency(1000);      // Hound: below the minimum the Tx frequency lands at 1000 Hz
            else
                _config.FtxTxFrequency = v;
        };
        HoundCheck.IsChecked = _config.FtxHound;
        InitFtxPanel();  // band select + band buttons + always-visible reply lines
        RxFreqSpin.ValueChanged += v =>
        {
            SetRxFrequency(v);
        };
        ReportSpin.ValueChanged += v =>
        {
            _config.FtxReport = v;
            OnFtxReportChanged(v);
        };
    }

    /// <summary>Refreshes all retranslatable FTX parameter texts after a language change.</summary>
    private void RefreshFtxParameterTexts()
    {
        ReportSpin.Prefix = Strings.T("ReportLabel");
        BuildCqCombo();
    }

    private void BuildCqCombo()
    {
        // Unhooked while rebuilding so that clearing and refilling the items does not write into
        // the config; the handler also ignores index -1.
        CqCombo.SelectionChanged -= CqCombo_SelectionChanged;
        CqCombo.Items.Clear();
        CqCombo.Items.Add(Strings.T("CqNone"));
        CqCombo.Items.Add(Strings.T("CqFirst"));
        CqCombo.Items.Add(Strings.T("CqMaxDist"));
        // The enum value is used as the item index, so the add order above must match the enum
        // order.
        CqCombo.SelectedIndex = (int)_config.FtxCqResponse;
        CqCombo.SelectionChanged += CqCombo_SelectionChanged;
    }

    private void CqCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (CqCombo.SelectedIndex >= 0) _config.FtxCqResponse = (Core.Config.FtxCqResponse)CqCombo.SelectedIndex;
    }

    private void FtxParams_Changed(object sender, RoutedEventArgs e)
    {
        // One handler for all three checkboxes, each read back from its box.
        _config.FtxTxEven = TxEvenCheck.IsChecked == true;
        _config.FtxHoldTxFrequency = HoldTxCheck.IsChecked == true;
        _config.FtxAutoSeq = AutoSeqCheck.IsChecked == true;
    }

    private void Hound_Click(object sender, RoutedEventArgs e)
    {
        _config.FtxHound = HoundCheck.IsChecked == true;
        ApplyHound();
    }

    private void ApplyHound()
    {
        bool hound = _config.FtxHound;
        // These controls stay disabled for as long as Hound is on.
        TxEvenCheck.IsEnabled = !hound;
        AutoSeqCheck.IsEnabled = !hound;
        CqCombo.IsEnabled = !hound;
        if (hound)
        {
            _config.FtxTxEven = false;            // Hound picks the slot itself
            TxEvenCheck.IsChecked = false;
            _config.FtxAutoSeq = true;
            AutoSeqCheck.IsChecked = true;
            if (_config.FtxTxFrequency < 1000)
                SetTxFrequency(Random.Shared.Next(110, 250) * 10);  // a Hound picks its own spot
            // In split mode a Tx frequency above 2000 Hz gets a hint.
            if (_config.SplitMode == Core.Config.SplitMode.Rig && _config.FtxTxFrequency > 2000)
                StatusText.Text = Strings.T("HoundSplitHint");
        }
        // Without a running QSO only the controls and config change.
        if (_qso == null) return;
        _qso.Hound = hound;
        _qso.Generate(_qso.DxCall, _qso.ReportSent);
        // A sequence step of 3 is kept; any other step becomes 1. Leaving Hound without a DX call
        // sets step 6.
        if (hound) _qso.Next = _qso.Next == 3 ? 3 : 1;        // Hound: start tuning / call a Fox
        else if (_qso.DxCall == null) _qso.Next = 6;          // back to CQ mode
        RefreshMessages();
    }

    private void TxFromRx_Click(object sender, RoutedEventArgs e) => SetTxFrequency(_config.FtxRxFrequency);
    private void RxFromTx_Click(object sender, RoutedEventArgs e) => SetRxFrequency(_config.FtxTxFrequency);

    // ---------- band buttons + selector ----------

    private void BuildBandCombo()
    {
        // The flag marks selection changes made during the rebuild; the finally clears it even if
        // building fails.
        _suppressBandEvent = true;
        try
        {
            BandCombo.Items.Clear();
            foreach (var band in FtxBandPlan.Bands)
            {
                // Bands with no dial frequency for the current protocol are left out.
                if (band.For(CurrentProtocol) is not double dial) continue;
                BandCombo.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = $"{band.Band,-5} {dial.ToString("0.000###", CultureInfo.InvariantCulture)} MHz",
                    Tag = band,
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("MonoFont"),
                });
            }
            // Resetting the shown band forces SyncBandCombo to select again even though the band
            // did not change.
            _shownBand = null;
            SyncBandCombo();
        }
        finally { _suppressBandEvent = false; }
        // Called after the finally, so the flag is already cleared.
        BuildBandButtons();
    }

    private void SyncBandCombo()
    {
        var band = CurrentBand();
        // Returns early while the rig's band is unchanged, so repeated calls cost nothing.
        if (band == _shownBand) return;
        _shownBand = band;
        _suppressBandEvent = true;
        try
        {
            // When no item matches the rig's band, including when it is null, the selection is
            // cleared.
            BandCombo.SelectedItem = BandCombo.Items.OfType<System.Windows.Controls.ComboBoxItem>()
                .FirstOrDefault(i => ((FtxBand)i.Tag).Band == band);
            SyncBandButtons();
        }
        finally { _suppressBandEvent = false; }
    }
}
