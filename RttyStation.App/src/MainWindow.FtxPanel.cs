/*
 * Handles the FTx side of the main window: choosing a band retunes the rig, the RX and TX signal
 * bands are drawn and dragged on the waterfall, and the panel shows the UTC clock, a tune tone, TX
 * power, period and submode selectors and transmit setup. TickFtx is the periodic entry point. It
 * passes the QSO context to Q65 and JT65 engines, drains decode results, advances transmit,
 * redraws the bands and refreshes the status line. Drag state in _dragBand and _dragOffsetHz is
 * shared by the press, move, release and lost-capture handlers. The _syncingDx and _syncingQ65
 * flags stop the control updates made here from feeding back into their own change handlers.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RttyStation.Core.Config;
using RttyStation.Core.Engine;
using RttyStation.Core.Ftx;
using RttyStation.Core.Jt65;
using RttyStation.Core.Localization;
using RttyStation.Core.Msk144;
using RttyStation.Core.Q65;
using RttyStation.Core.Time;

namespace RttyStation.App;

public partial class MainWindow : Window
{
    // --- FT8 band selection / rig frequency ---

    private void BandCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic selections (while _suppressBandEvent is set), items without an
        // FtxBand tag, and bands that give no frequency for the current protocol.
        if (_suppressBandEvent
            || BandCombo.SelectedItem is not ComboBoxItem { Tag: FtxBand band }
            || band.For(CurrentProtocol) is not { } mhz)
            return;

        // The band is recorded as shown before the rig answers, so the UI treats it as chosen
        // right away; a failure clears it again below.
        _shownBand = band.Band;
        // The rig call runs on a thread-pool thread so a slow rig exchange cannot stall the UI;
        // the task itself is not awaited.
        _ = Task.Run(() =>
        {
            // A non-null result means the rig refused. The warning has to be marshalled back
            // through the Dispatcher because this code runs off the UI thread.
            if (Rig.SetFrequency(mhz, true) is { } err)
                Dispatcher.InvokeAsync(() =>
                {
                    _shownBand = null;  // let it be proposed again on the next pass
                    MessageBox.Show(this, Strings.T("BandSetFailed", err), "RttyStation",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                });
        });
    }

    // --- Waterfall markers (FT8) ---

    private void UpdateRxFrequencyTitle()
    {
        // The frequency is shown with no decimals in invariant culture, so 1500.4 Hz displays as
        // "1500".
        string title = Strings.T("RxFrequencyTitle",
            _config.FtxRxFrequency.ToString("0", CultureInfo.InvariantCulture));
        if (_qso?.DxCall is { } dx)
            title += "  ·  " + Strings.T("RxQsoWith", dx);
        RxFrequencyTitle.Text = title;
    }

    /// <summary>
    /// Both bands are drawn on every pass, each with its own height share. Post rows 0 and 1 put
    /// their brackets on separate lines of the scale so they never overlap.
    /// </summary>
    private void PlaceRxBand()
    {
        PlaceBand(_rxBand, _config.FtxRxFrequency, RxBandShare, _rxPost, postRow: 0);
        PlaceBand(_txBand, _config.FtxTxFrequency, TxBandShare, _txPost, postRow: 1);
    }

    /// <summary>Positions one signal band's rectangle at its audio frequency.</summary>
    private void PlaceBand(Rectangle rect, double hz, double heightShare, Polyline post, int postRow)
    {
        double width = MarkerCanvas.ActualWidth;
        // Before the first layout the canvas width is 0, so both the band and its bracket stay
        // hidden until there is room to draw them.
        if (!IsFtx || width <= 0)
        {
            rect.Visibility = Visibility.Collapsed;
            PlacePost(post, 0, 0, row: postRow, visible: false);
            return;
        }

        // Sets the band width in Hz for each protocol, so an FT8 band at 1500 Hz spans 1500 to
        // 1550 Hz.
        double bandwidth = CurrentProtocol switch
        {
            FtxProtocol.Ft4 => 83.333336f,                   // FT4
            FtxProtocol.Q65 => Q65Mode.Bandwidth(_config.Q65Period, _config.Q65Submode),
            FtxProtocol.Jt65 => Jt65Mode.Bandwidth(_config.Jt65Submode),
            _ => 50,                                         // FT8
        };
        // For MSK144 the requested frequency is ignored and a fixed block from 1000 to 2000 Hz is
        // drawn.
        if (IsMsk144) { hz = 1000; bandwidth = 1000; }       // fixed ~1 kHz wide output
        double x1 = HzToX(hz, width);
        double x2 = HzToX(hz + bandwidth, width);

        double gridTop = ScaleCanvas.ActualHeight;           // band markers start below the scale
        double gridHeight = Math.Max(0, MarkerCanvas.ActualHeight - gridTop);
        Canvas.SetLeft(rect, x1);
        Canvas.SetTop(rect, gridTop);
        // A minimum width of 2 px keeps a narrow band visible and possible to grab.
        rect.Width = Math.Max(2, x2 - x1);
        // The height is a share of the grid below the scale, so a share of 0.5 with a 200 px grid
        // gives a 100 px rectangle.
        rect.Height = gridHeight * heightShare;
        rect.Visibility = Visibility.Visible;
        // The bracket is at least 2 px wide, which matches the rectangle's minimum width.
        PlacePost(post, x1, Math.Max(x1 + 2, x2), row: postRow, visible: true);
    }

    // --- Clock (UTC status panel + Time synchronization) ---

    private static Brush ClockGood => ThemeManager.Get("ClockGoodBrush");
    private static Brush ClockWarn => ThemeManager.Get("ClockWarnBrush");
    private static Brush ClockBad => ThemeManager.Get("ClockBadBrush");

    /// <summary>
    /// Each brush is fetched from ThemeManager on every access rather than stored in a field.
    /// </summary>
    private void UpdateClock()
    {
        DateTime now = UtcNow;
        ClockText.Text = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

        // The time readout is always shown; the offset and severity part needs the time-sync
        // service.
        if (_time == null) return;
        TimeSyncStatus status = _time.Status;
        string source = status.Source switch
        {
            TimeSource.Ntp => Strings.T("ClockSourceNtp"),
            TimeSource.DecodedSignals => Strings.T("ClockSourceSignals"),
            TimeSource.Manual => Strings.T("ClockSourceManual"),
            _ => Strings.T("ClockSourceNone"),
        };
        // The sign is always shown, so 0.237 becomes "+0.24 s · …" and an exact zero shows "0.00".
        ClockOffsetText.Text = status.Source == TimeSource.None
            ? source
            : status.OffsetSeconds.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) + " s · " + source;

        // Severity: signal-clock deviation and sync age drive the colour.
        double? dev = _time.SignalClock.Count >= 10 ? _time.SignalClock.MedianDt : null;
        // Checks run in order. A median signal dt beyond ±1 s, once at least 10 samples exist, is
        // red even if NTP is fresh. NTP synced within the last two hours is good. No source plus a
        // recorded error is red. Anything else is a warning.
        ClockOffsetText.Foreground = dev is double d && Math.Abs(d) > 1.0
            ? ClockBad
            : status.Source == TimeSource.Ntp && status.LastSyncUtc is DateTime at
              && DateTime.UtcNow - at < TimeSpan.FromHours(2) ? ClockGood
            : status.Source == TimeSource.None && !string.IsNullOrEmpty(status.LastError) ? ClockBad
            : ClockWarn;
    }

    private void ClockPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => OpenTimeSync();

    private void MenuTimeSync_Click(object sender, RoutedEventArgs e) => OpenTimeSync();

    private void OpenTimeSync()
    {
        // Without a time-sync service there is nothing to configure, so the click does nothing.
        if (_time == null) return;
        new TimeSyncWindow(_config, _time) { Owner = this }.ShowDialog();
    }

    private void TickFtx()
    {
        // Q65 and JT65 engines get the RX frequency, own call and current DX call and grid on
        // every tick, because any of these can change between ticks.
        if (_ftx is Q65LiveEngine q65)
            q65.SetContext(_config.FtxRxFrequency, _config.MyCall, _qso?.DxCall, _qso?.DxGrid);
        else if (_ftx is Jt65LiveEngine jt65)
            jt65.SetContext(_config.FtxRxFrequency, _config.MyCall, _qso?.DxCall, _qso?.DxGrid);
        DrainFtxResults();
        TickFtxTx();
        PlaceRxBand();
        SyncBandCombo();

        var culture = CultureInfo.InvariantCulture;
        double slot = SlotSeconds;
        // Slots are aligned to whole multiples of the slot length, counted from the Unix epoch.
        double t = (UtcNow - DateTime.UnixEpoch).TotalSeconds;
        UpdateCycleBar(slot, t);

        TickFtxPanel();

        // With a 15 s slot and t % 15 = 3.2, the countdown is Ceiling(11.8) = 12 seconds to the
        // next boundary.
        int countdown = (int)Math.Ceiling(slot - t % slot);
        string text;
        if (!_running)
            text = Strings.T("FtxNotListening");
        else if (_lastSlot is { } r)
            text = Strings.T("FtxStatus", r.SlotStartUtc.ToString("HH:mm:ss", culture), r.Messages.Count,
                r.DecodeMilliseconds.ToString("0", culture), _ftx?.Callsigns.Count ?? 0, countdown);
        else
            text = Strings.T("FtxWaiting", countdown);
        StatusText.Text = text + HoverText();
    }

    // ===================== Waterfall tuning (drag the signal bands) =====================

    /// <summary>The bracket drawn at the foot of the scale above a band.</summary>
    private static Polyline MakePost(Color color)
    {
        // The bracket is not hit-testable, so mouse presses pass through it to the canvas beneath.
        return new Polyline
        {
            Stroke = new SolidColorBrush(color),
            StrokeThickness = 2,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
    }

    private void PlacePost(Polyline post, double x1, double x2, int row, bool visible)
    {
        // A bracket is added to MarkerCanvas the first time it is placed, so MakePost callers
        // never add it themselves.
        if (!MarkerCanvas.Children.Contains(post))
            MarkerCanvas.Children.Add(post);
        double gridTop = ScaleCanvas.ActualHeight;
        // The bracket sits in the strip above the grid, so it is hidden until the scale has a
        // height.
        if (!visible || gridTop <= 0)
        {
            post.Visibility = Visibility.Collapsed;
            return;
        }
        // legs down at both band edges, the bar across the band's width
        const double leg = 5;
        const double upright = 10;
        // Y grows downward. With gridTop = 30, row 0 draws its bar at 20 with leg tips at 25, and
        // row 1 draws its bar at 25 with tips at 30, so each bracket is a bar with legs pointing
        // down.
        double feet = row == 0 ? gridTop - upright : gridTop - leg;
        double tips = row == 0 ? gridTop - leg : gridTop;
        post.Points = new PointCollection
        {
            new Point(x1, tips), new Point(x1, feet), new Point(x2, feet), new Point(x2, tips),
        };
        post.Visibility = Visibility.Visible;
    }

    /// <summary>Which band (if any) of the two the cursor is over, across both bars.</summary>
    private DragBand BandAtWaterfall(Point p)
    {
        if (!CanDragBands) return DragBand.None;
        double h = WaterfallView.ActualHeight;
        // TX is tested first, so where the two bands overlap within the TX height share, TX wins
        // the drag.
        bool inTx = IsOverBand(_txBand, p.X) && p.Y <= h * TxBandShare;
        bool inRx = IsOverBand(_rxBand, p.X) && p.Y <= h * RxBandShare;
        if (inTx) return DragBand.Tx;
        return inRx ? DragBand.Rx : DragBand.None;
    }

    /// <summary>On the scale the two label lines are the upper and lower half of the strip.</summary>
    private DragBand BandAtScale(Point p)
    {
        if (!CanDragBands) return DragBand.None;
        bool inRx = IsOverBand(_rxBand, p.X);
        bool inTx = IsOverBand(_txBand, p.X);
        // Where the bands overlap on the scale, the upper half picks RX and the lower half picks
        // TX.
        if (inRx && inTx) return p.Y < ScaleCanvas.ActualHeight / 2 ? DragBand.Rx : DragBand.Tx;
        if (inTx) return DragBand.Tx;
        if (inRx) return DragBand.Rx;
        return DragBand.None;
    }

    /// <summary>
    /// Dragging needs an FTx mode with laid-out bands. MSK144 is excluded because its band is
    /// fixed.
    /// </summary>
    private bool CanDragBands => IsFtx && !IsMsk144 && _rxBand.Visibility == Visibility.Visible;

    private static bool IsOverBand(Rectangle band, double x)
    {
        if (band.Visibility != Visibility.Visible) return false;
        double left = Canvas.GetLeft(band);
        // GrabMarginPx widens the hit area by the same amount on both sides of the rectangle.
        return x >= left - GrabMarginPx && x <= left + band.Width + GrabMarginPx;   // a few px of grab margin
    }

    private bool TryStartBandDrag(DragBand band, double mouseX, IInputElement captureOn)
    {
        if (band == DragBand.None) return false;
        double mouseHz = XToHz(mouseX, WaterfallView.ActualWidth);
        double bandHz = band == DragBand.Rx ? _config.FtxRxFrequency : _config.FtxTxFrequency;
        // The offset keeps the band from jumping under the cursor: grabbing a band at 1500 Hz at
        // 1520 Hz gives an offset of 20, so moving to 1620 sets 1600.
        _dragOffsetHz = mouseHz - bandHz;
        _dragBand = band;
        // Capture is taken on the element that started the drag, so moves and release still arrive
        // after the pointer leaves it.
        Mouse.Capture(captureOn);     // keep tracking even off the image
        return true;
    }

    private bool ContinueBandDrag(double mouseX)
    {
        if (_dragBand == DragBand.None) return false;
        if (Mouse.LeftButton != MouseButtonState.Pressed)
        {
            EndBandDrag();   // capture already lost — e.g. the window lost focus
            return false;
        }
        double hz = XToHz(mouseX, WaterfallView.ActualWidth) - _dragOffsetHz;
        if (_dragBand == DragBand.Rx) SetRxFrequency(hz); else SetTxFrequency(hz);
        // The bands are redrawn at once rather than waiting for the next tick.
        PlaceRxBand();
        return true;
    }

    private void EndBandDrag()
    {
        if (_dragBand == DragBand.None) return;
        _dragBand = DragBand.None;
        // Releasing capture raises LostMouseCapture, which clears _dragBand again; that is
        // harmless because it is already None.
        if (Mouse.Captured != null)
            Mouse.Capture(null);
    }

    private static Cursor CursorFor(DragBand band) =>
        band == DragBand.None ? Cursors.Cross : Cursors.SizeWE;

    // --- the RX rectangle itself (waterfall image path) ---

    private void WaterfallImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => EndBandDrag();

    /// <summary>
    /// When capture is lost, the drag ends without touching capture again.
    /// </summary>
    private void WaterfallImage_LostMouseCapture(object sender, MouseEventArgs e) =>
        _dragBand = DragBand.None;

    // --- frequency scale (touch screens, and the only handle when the waterfall is off) ---
    private void ScaleCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Point p = e.GetPosition(ScaleCanvas);
        // The event is only marked handled when a drag actually began.
        if (TryStartBandDrag(BandAtScale(p), p.X, ScaleCanvas))
            e.Handled = true;   // keep it from reaching the window chrome
    }

    private void ScaleCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        Point p = e.GetPosition(ScaleCanvas);
        // During a drag the cursor is left as it is. Otherwise SizeWE is shown over a band, and
        // null falls back to the inherited cursor.
        if (ContinueBandDrag(p.X)) return;
        ScaleCanvas.Cursor = BandAtScale(p) == DragBand.None ? null : Cursors.SizeWE;
    }

    private void ScaleCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => EndBandDrag();

    private void ScaleCanvas_LostMouseCapture(object sender, MouseEventArgs e) =>
        _dragBand = DragBand.None;

    // ===================== FTx TX/RX Frequency panel (replaces the Hz box while an FTx mode is on) =====================

    /// <summary>Wire the TX-power slider and keep the two call boxes in step.</summary>
    private void InitFtxPanel()
    {
        // The stored level is clamped to the slider's range. If this runs before the window is
        // loaded, the ValueChanged handler ignores the assignment.
        FtxPwrSlider.Value = Math.Clamp(_config.AfskLevel, FtxPwrSlider.Minimum, FtxPwrSlider.Maximum);
        UpdatePwrText();

        // Each handler writes into the other box, which raises that box's TextChanged. The
        // _syncingDx flag breaks the loop.
        DxCallBox.TextChanged += (_, _) =>
        {
            if (_syncingDx) return;
            _syncingDx = true;
            CallBox.Text = DxCallBox.Text.Trim();      // mirror DX-panel → QSO panel
            _syncingDx = false;
        };
        CallBox.TextChanged += (_, _) =>
        {
            // The trimmed-equality check skips the write when the boxes already agree, so spacing
            // typed into CallBox is not pushed back when nothing changed.
            if (_syncingDx || DxCallBox.Text.Trim() == CallBox.Text.Trim()) return;
            _syncingDx = true;
            DxCallBox.Text = CallBox.Text.Trim();      // mirror QSO panel → DX panel
            _syncingDx = false;
        };
        DxGridBox.LostFocus += DxGridBox_LostFocus;
    }

    /// <summary>The FT8/FT4 band row, one selector button per band in the same order.</summary>
    private void BuildBandButtons()
    {
        FtxBandButtons.Children.Clear();
        _bandButtons.Clear();
        // The buttons mirror the combo, which stays the single source of truth. A click sets
        // SelectedItem, which runs BandCombo_SelectionChanged.
        foreach (ComboBoxItem item in BandCombo.Items)
        {
            if (item.Tag is not FtxBand band) continue;
            // Labels drop a trailing "m" ("20m" becomes "20") but keep centimetre bands whole
            // ("70cm" stays as it is).
            var button = new RadioButton        // a toggle style gives it a checked state to paint
            {
                Content = band.Band.EndsWith("cm", StringComparison.Ordinal)
                    ? band.Band : band.Band.TrimEnd('m'),
                Tag = item,
                GroupName = "FtxBandButtons",
                Style = (Style)FindResource("ModeButton"),
                Margin = new Thickness(0, 0, 3, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                ToolTip = item.Content,
            };
            button.Click += (_, _) => BandCombo.SelectedItem = item;
            _bandButtons.Add(button);
            FtxBandButtons.Children.Add(button);
        }
        SyncBandButtons();
    }

    private void SyncBandButtons()
    {
        // A button is checked only when its Tag is the selected combo item itself, compared by
        // reference.
        foreach (var button in _bandButtons)
            button.IsChecked = ReferenceEquals(button.Tag, BandCombo.SelectedItem);
    }

    private void FtxClearAll_Click(object sender, RoutedEventArgs e)
    {
        // Clears the activity list first, then the RX list.
        FtxClearActivity_Click(sender, e);
        FtxClearRx_Click(sender, e);
    }

    // --- Tune (test tone); the button becomes Stop while tuning ---

    private void FtxTune_Click(object sender, RoutedEventArgs e)
    {
        // While tuning, the button acts as Stop and aborts the tone. A normal transmission already
        // keying blocks a new tune.
        if (_ftxTuning) { _tx.Abort(); return; }
        if (_tx.IsTransmitting) return;

        const int rate = 48000;
        // The tone lasts TuneSeconds at 48 kHz, as a buffer of rate × TuneSeconds samples.
        var tone = new float[rate * TuneSeconds];
        double gain = Math.Clamp(_config.AfskLevel, 0.01, 1.0);
        // This is the phase step per sample: at 1500 Hz it is 2π·1500/48000, about 0.196 rad.
        double w = 2 * Math.PI * _config.FtxTxFrequency / rate;
        int ramp = rate / 100;          // 10 ms fade in / out — avoids clicks at start and end
        for (int n = 0; n < tone.Length; n++)
        {
            // With a 480-sample ramp, sample 240 gets gain 0.5 and the middle gets 1. The distance
            // to the last sample mirrors the fade at the end.
            double env = Math.Min(1.0, Math.Min(n, tone.Length - 1 - n) / (double)ramp);
            tone[n] = (float)(env * Math.Sin(w * n));
        }
        try
        {
            // The flag is set before starting and reset if StartBuffered throws, so a failed start
            // does not leave the button in Stop mode.
            _ftxTuning = true;
            _tx.StartBuffered(_config, tone, (float)gain);
            FtxTuneButton.SetResourceReference(BackgroundProperty, "TxButtonBrush");
            FtxTuneButton.Foreground = System.Windows.Media.Brushes.White;
        }
        catch (Exception ex)
        {
            _ftxTuning = false;
            MessageBox.Show(this, Strings.T("CannotStartTx") + "\n" + ex.Message, "RttyStation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Tune has ended — by Stop, or because the tone ran out. Restores the Tune
    /// button; returns whether tuning was on.
    /// </summary>
    private bool OnFtxTuneStopped()
    {
        // Returns false when tuning was not on, so a second call does nothing.
        if (!_ftxTuning) return false;
        _ftxTuning = false;
        FtxTuneButton.ClearValue(BackgroundProperty);
        FtxTuneButton.ClearValue(ForegroundProperty);
        return true;
    }

    // --- TX power ---

    private void FtxPwrSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores value changes that come before the window is loaded, including the initial
        // assignment.
        if (!IsLoaded) return;
        // The level is stored to two decimals, so 0.456 becomes 0.46. It is applied live when a
        // transmission or tune is running.
        _config.AfskLevel = Math.Round(FtxPwrSlider.Value, 2);
        UpdatePwrText();
        if (_ftxTransmitting || _ftxTuning)
            _tx.SetBufferedGain(_config.AfskLevel);
    }

    /// <summary>
    /// A slider value of 0.46 shows as "46%".
    /// </summary>
    private void UpdatePwrText() =>
        FtxPwrText.Text = $"{FtxPwrSlider.Value * 100:0}%";

    // --- period / submode ---

    private void SyncQ65Combos()
    {
        // The flag makes Q65Params_SelectionChanged ignore the selections made here; finally
        // resets it even if filling the combos throws.
        _syncingQ65 = true;
        try
        {
            int[] periods = IsMsk144 ? Msk144Code.Periods : Q65Mode.Periods;
            // The combo is only rebuilt when the item count changes, which is how a switch between
            // mode lists is detected.
            if (Q65PeriodCombo.Items.Count != periods.Length)
            {
                Q65PeriodCombo.Items.Clear();
                foreach (int p in periods) Q65PeriodCombo.Items.Add($"{p} s");
            }
            string[] submodes = IsJt65 ? Jt65Mode.SubmodeNames : Q65Mode.SubmodeNames;
            if (Q65SubmodeCombo.Items.Count != submodes.Length)
            {
                Q65SubmodeCombo.Items.Clear();
                foreach (string s in submodes) Q65SubmodeCombo.Items.Add(s);
            }
            // A stored period not found in the list gives IndexOf -1, so the first entry is
            // selected.
            Q65PeriodCombo.SelectedIndex = Math.Max(0, Array.IndexOf(
                periods, IsMsk144 ? _config.Msk144Period : _config.Q65Period));
            // Submode indexes are clamped to 0–2 for JT65 and 0–4 for Q65.
            Q65SubmodeCombo.SelectedIndex = IsJt65 ? Math.Clamp(_config.Jt65Submode, 0, 2)
                                                   : Math.Clamp(_config.Q65Submode, 0, 4);
        }
        finally { _syncingQ65 = false; }
    }

    private void Q65Params_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingQ65 || !IsLoaded
            || Q65PeriodCombo.SelectedIndex < 0 || Q65SubmodeCombo.SelectedIndex < 0) return;
        // The period index is capped at 1 for MSK144 and 4 for Q65 before the array is read.
        int period = (IsMsk144 ? Msk144Code.Periods : Q65Mode.Periods)
            [Math.Min(Q65PeriodCombo.SelectedIndex, IsMsk144 ? 1 : 4)];
        int submode = Math.Max(0, Q65SubmodeCombo.SelectedIndex);
        // Only the fields the active mode uses count: the period for MSK144, the submode for JT65,
        // and both for Q65.
        bool changed = IsMsk144 ? period != _config.Msk144Period
            : IsJt65 ? submode != _config.Jt65Submode
            : period != _config.Q65Period || submode != _config.Q65Submode;
        if (!changed) return;

        // The sequence boundary moves with the period, so anything in flight belongs to
        // a frame another node will never decode.
        if (_ftxTransmitting)
        {
            MessageBox.Show(this, Strings.T("StopTxFirstSettings"), "RttyStation");
            // Puts the combos back to the stored settings, because the change is rejected.
            SyncQ65Combos();
            return;
        }
        // An armed but idle transmit is halted before the timing changes.
        if (_ftxTxEnabled) HaltFtxTx();

        if (IsMsk144) _config.Msk144Period = period;
        else if (IsJt65) _config.Jt65Submode = submode;
        else { _config.Q65Period = period; _config.Q65Submode = submode; }
        ClearFtxLists();      // the slot length just changed
        ApplyMode();
        // A failed save is ignored; the new settings still apply for this session.
        try { _config.Save(null); } catch { }
    }

    // --- Monitor / clock readout ---

    private void TickFtxPanel()
    {
        // The Monitor button is highlighted while receiving and falls back to its style otherwise.
        if (_running) FtxMonitorButton.SetResourceReference(BackgroundProperty, "RxBadgeBrush");
        else FtxMonitorButton.ClearValue(BackgroundProperty);

        FtxPeriodText.Text = string.Format(CultureInfo.InvariantCulture, "T/R {0} s", SlotSeconds);
    }

    /// <summary>Show the distance the logged grid gives, and refresh the rotor buttons.</summary>
    private void UpdateDxFields()
    {
        // Does nothing until InitFtxTx has created the QSO sequencer.
        if (_qso is null) return;
        // Leave the gridsquare box alone while it is being edited.
        if (!DxGridBox.IsKeyboardFocusWithin)
            DxGridBox.Text = _qso.DxGrid ?? "";
        // Distance is shown only when a grid is logged and DistanceKm returns a value, rounded to
        // whole kilometres.
        DxInfoText.Text = _qso.DxGrid is { } g && Maidenhead.DistanceKm(_config.MyLocator, g) is { } km
            ? string.Format(CultureInfo.InvariantCulture, "{0:0} km", km) : "";
        UpdateRotorButtons();
    }
    // ===================== FTx transmit path =====================

    /// <summary>Sets up the QSO sequencer, its message rows and the TX audio monitor.</summary>
    private void InitFtxTx()
    {
        // The sequencer takes the own call and locator at this point, and the message rows are
        // built on top of it.
        _qso = new FtxQso(_config.MyCall, _config.MyLocator);
        BuildMessageRows();
        ApplyHound();
        // Feed our own transmitted audio to the receiver's TX monitor while we key
        // (FTx only without a TX shift).
        _tx.TxAudioPlayed += block =>
        {
            // && binds tighter than ||, so FTx audio is monitored only with no TX shift, while
            // PSK, image and WSPR audio is always forwarded when an engine exists.
            if (_ftxTransmitting && _ftxTxShiftHz == 0 || _pskTransmitting || _imageTransmitting || _wsprTransmitting)
                _engine?.ProcessTxMonitor(block);
        };
    }
}
