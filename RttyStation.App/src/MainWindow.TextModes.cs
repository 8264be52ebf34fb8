using System.Windows;
using RttyStation.Core.Config;
using RttyStation.Core.Cw;
using RttyStation.Core.Dominoex;
using RttyStation.Core.Dsp;
using RttyStation.Core.Hell;
using RttyStation.Core.Mfsk;
using RttyStation.Core.Localization;
using RttyStation.Core.Olivia;
using RttyStation.Core.Psk;
using RttyStation.Core.Thor;

namespace RttyStation.App;

public partial class MainWindow : Window {
    private void SetTextFrequency(double hz) {
        // The input is first clamped to 100–2900 Hz and rounded to 0.1 Hz, so 3000 becomes 2900
        // and 1234.56 becomes 1234.6. Olivia, THOR, DominoEX and MFSK then clamp again to
        // 300–2700, and Hell to 200–2800. PSK and CW keep the first result.
        hz = Math.Round(Math.Clamp(hz, 100.0, 2900.0), 1);
        if (IsPsk) {
            _config.PskFrequency = hz;
            _pskRx?.SetFrequency(hz);
        } else if (IsOlivia) {
            _config.OliviaFrequency = Math.Clamp(hz, 300.0, 2700.0);
            // These demodulators pick up a new frequency only when rebuilt, so they are rebuilt
            // while running. PSK, Hell and CW retune the live receiver instead.
            if (_running) EnsureTextDemods(_textRate);
        } else if (IsThor) {
            _config.ThorFrequency = Math.Clamp(hz, 300.0, 2700.0);
            if (_running) EnsureTextDemods(_textRate);
        } else if (IsDomino) {
            _config.DominoexFrequency = Math.Clamp(hz, 300.0, 2700.0);
            if (_running) EnsureTextDemods(_textRate);
        } else if (IsMfsk) {
            _config.MfskFrequency = Math.Clamp(hz, 300.0, 2700.0);
            if (_running) EnsureTextDemods(_textRate);
        } else if (IsHell) {
            _config.HellFrequency = Math.Clamp(hz, 200.0, 2800.0);
            _hellRx?.SetFrequency(_config.HellFrequency);
        } else if (IsCw) {
            _config.CwFrequency = hz;
            _cwRx?.Acquire(hz, 150.0);
        }
        UpdateParamsText();
    }

    private void ApplyTextModeControls() {
        // While this flag is set, the selection and value handlers ignore the changes made here.
        // The finally clears it even on an exception, otherwise every handler would stay muted.
        _updatingTextControls = true;
        try {
            ReverseCheck.Visibility = _config.Mode == DigitalMode.Rtty ? Visibility.Visible : Visibility.Collapsed;
            RttyParamsPanel.Visibility = _config.Mode == DigitalMode.Rtty ? Visibility.Visible : Visibility.Collapsed;
            PskSpeedCombo.Visibility = IsPsk ? Visibility.Visible : Visibility.Collapsed;
            CwWpmPanel.Visibility = IsCw ? Visibility.Visible : Visibility.Collapsed;
            HellPanel.Visibility = IsHell ? Visibility.Visible : Visibility.Collapsed;
            OliviaVariantCombo.Visibility = IsOlivia ? Visibility.Visible : Visibility.Collapsed;
            // The list is filled only while empty, so repeated calls add no duplicate entries.
            if (OliviaVariantCombo.Items.Count == 0) foreach (var mode in OliviaMode.Standard) OliviaVariantCombo.Items.Add(mode.Name);
            OliviaVariantCombo.SelectedItem = _config.OliviaMode.Name;
            MfskVariantCombo.Visibility = IsMfsk ? Visibility.Visible : Visibility.Collapsed;
            if (MfskVariantCombo.Items.Count == 0) foreach (var mode in MfskMode.Standard) MfskVariantCombo.Items.Add(mode.Name);
            MfskVariantCombo.SelectedItem = _config.MfskMode.Name;
            DominoVariantCombo.Visibility = IsDomino ? Visibility.Visible : Visibility.Collapsed;
            if (DominoVariantCombo.Items.Count == 0) foreach (var mode in DominoexMode.Standard) DominoVariantCombo.Items.Add(mode.Name);
            DominoVariantCombo.SelectedItem = _config.DominoexMode.Name;
            ThorVariantCombo.Visibility = IsThor ? Visibility.Visible : Visibility.Collapsed;
            if (ThorVariantCombo.Items.Count == 0) foreach (var mode in ThorMode.Standard) ThorVariantCombo.Items.Add(mode.Name);
            ThorVariantCombo.SelectedItem = _config.ThorMode.Name;
            SquelchPanel.Visibility = IsHell ? Visibility.Collapsed : Visibility.Visible;
            HellViewBorder.Visibility = IsHell ? Visibility.Visible : Visibility.Collapsed;
            RxBox.Visibility = IsHell ? Visibility.Collapsed : Visibility.Visible;
            if (HellSpeedCombo.Items.Count == 0) foreach (HellMode mode in Enum.GetValues<HellMode>()) HellSpeedCombo.Items.Add(HellModes.Name(mode));
            // The cast only matches when the enum values run 0..n−1. The combo is filled from
            // Enum.GetValues, which returns them in value order.
            HellSpeedCombo.SelectedIndex = (int)_config.HellSpeed;
            HellGainSlider.Value = _config.HellGain;
            if (PskSpeedCombo.Items.Count == 0) foreach (PskMode mode in Enum.GetValues<PskMode>()) PskSpeedCombo.Items.Add(PskModes.Name(mode));
            PskSpeedCombo.SelectedIndex = (int)_config.PskSpeed;
            CwWpmSpin.SetValueSilently(_config.CwWpm);
            CwRxWpmSpin.SetValueSilently(_config.CwRxWpm);
            CwRxFixedCheck.IsChecked = _config.CwRxFixed;
            // The slider range depends on the mode: 0–100 for the quality-scaled modes, 0–20 for
            // CW, and 0–12 dB for everything else.
            var (maximum, tick, value) = _config.Mode switch {
                DigitalMode.Psk => (100.0, 5.0, _config.PskSquelch),
                DigitalMode.Olivia => (100.0, 2.0, _config.OliviaSquelch),
                DigitalMode.Mfsk => (100.0, 2.0, _config.MfskSquelch),
                DigitalMode.Dominoex => (100.0, 2.0, _config.DominoexSquelch),
                DigitalMode.Thor => (100.0, 2.0, _config.ThorSquelch),
                DigitalMode.Cw => (20.0, 1.0, _config.CwSquelch),
                _ => (12.0, 1.0, _config.SquelchDb),
            };
            SquelchSlider.Maximum = maximum;
            SquelchSlider.TickFrequency = tick;
            SquelchSlider.Value = value;
            SquelchText.Text = FormatSquelchForMode(value);
        } finally {
            _updatingTextControls = false;
        }
        BuildMacroButtons();
    }

    private string FormatSquelchForMode(double v) =>
        v <= 0 ? Strings.T("SquelchOff") :
        IsPsk || IsOlivia || IsMfsk || IsDomino || IsThor ? v.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : $"{v:F0} dB";

    private void OnSquelchChangedForMode(double value) {
        if (IsThor) {
            _config.ThorSquelch = value;
            // These decoders take a fraction, so a slider value of 40 becomes 0.40. PSK and CW
            // below take the raw value.
            if (_thorRx != null) _thorRx.Squelch = value / 100.0;
        } else if (IsDomino) {
            _config.DominoexSquelch = value;
            if (_dominoRx != null) _dominoRx.Squelch = value / 100.0;
        } else if (IsMfsk) {
            _config.MfskSquelch = value;
            if (_mfskRx != null) _mfskRx.Squelch = value / 100.0;
        } else if (IsOlivia) {
            _config.OliviaSquelch = value;
            if (_oliviaRx != null) _oliviaRx.Squelch = value / 100.0;
        } else if (IsPsk) {
            _config.PskSquelch = value;
            if (_pskRx != null) _pskRx.SquelchLevel = value;
        } else if (IsCw) {
            _config.CwSquelch = value;
            if (_cwRx != null) _cwRx.SquelchDb = value;
        } else {
            _config.SquelchDb = value;
            // The remaining modes take squelch through the general settings path.
            ApplySettings();
        }
        SquelchText.Text = FormatSquelchForMode(value);
    }

    private void OliviaVariantCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        if (_updatingTextControls || OliviaVariantCombo.SelectedItem is not string name) return;
        _config.OliviaVariant = name;
        // Only the rebuild depends on the condition. UpdateParamsText always runs.
        if (_running && IsOlivia) EnsureTextDemods(_textRate); UpdateParamsText();
    }

    private void MfskVariantCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        if (_updatingTextControls || MfskVariantCombo.SelectedItem is not string name) return;
        _config.MfskVariant = name;
        if (_running && IsMfsk) EnsureTextDemods(_textRate); UpdateParamsText();
    }

    private void ThorVariantCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        if (_updatingTextControls || ThorVariantCombo.SelectedItem is not string name) return;
        _config.ThorVariant = name;
        if (_running && IsThor) EnsureTextDemods(_textRate); UpdateParamsText();
    }

    private void DominoVariantCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        if (_updatingTextControls || DominoVariantCombo.SelectedItem is not string name) return;
        _config.DominoexVariant = name;
        if (_running && IsDomino) EnsureTextDemods(_textRate); UpdateParamsText();
    }

    private void HellSpeedCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        // SelectedIndex is −1 when the selection is cleared, and that case is ignored.
        if (_updatingTextControls || HellSpeedCombo.SelectedIndex < 0) return;
        _config.HellSpeed = (HellMode)HellSpeedCombo.SelectedIndex;
        if (_running && IsHell) EnsureTextDemods(_textRate); UpdateParamsText();
    }

    private void HellGainSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
        if (_updatingTextControls) return;
        // The gain is stored to two decimals, so 1.2345 becomes 1.23, and it is applied live
        // without a rebuild.
        _config.HellGain = Math.Round(HellGainSlider.Value, 2);
        if (_hellRx != null) _hellRx.Gain = _config.HellGain;
    }

    private void PskSpeedCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        if (_updatingTextControls || PskSpeedCombo.SelectedIndex < 0) return;
        _config.PskSpeed = (PskMode)PskSpeedCombo.SelectedIndex;
        if (_running && IsPsk) EnsureTextDemods(_textRate); UpdateParamsText();
    }

    private void ApplyCwRxSpeed(bool seed) {
        if (_cwRx == null) return;
        if (_config.CwRxFixed) _cwRx.FixedWpm = _config.CwRxWpm;
        else {
            // Zero is written whenever the fixed speed is off. The receive speed is seeded only
            // when the spin changes, not when the checkbox is clicked.
            _cwRx.FixedWpm = 0.0;
            if (seed) _cwRx.SeedWpm(_config.CwRxWpm);
        }
    }

    private void CwRxFixed_Click(object sender, RoutedEventArgs e) {
        _config.CwRxFixed = CwRxFixedCheck.IsChecked == true;
        _config.CwRxWpm = CwRxWpmSpin.Value;
        ApplyCwRxSpeed(false);
    }

    private void InitTextControls() {
        HellViewBorder.SizeChanged += (_, e) => {
            // Sizes below 50×20 are ignored. A tape that still fits is kept. Otherwise a new tape
            // gets Height / LineHeight rows, and the view is rebound to its new bitmap.
            if (e.NewSize.Width < 50 || e.NewSize.Height < 20) return;
            if (_hellTape != null && _hellTape.Fits(e.NewSize.Width, e.NewSize.Height)) return;
            _hellTape = new HellTape((int)e.NewSize.Width, (int)(e.NewSize.Height / HellTape.LineHeight));
            HellView.Source = _hellTape.Bitmap;
        };
        CwRxWpmSpin.ValueChanged += v => { _config.CwRxWpm = v; ApplyCwRxSpeed(true); };
        CwWpmSpin.ValueChanged += v => { _config.CwWpm = v; UpdateParamsText(); };
    }

    private void TickText() {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // Any mode not listed here reads the CW queue, and the queue may be null.
        var queue = IsPsk ? _pskRx?.ReceivedChars : IsOlivia ? _oliviaRx?.ReceivedChars :
            IsMfsk ? _mfskRx?.ReceivedChars : IsDomino ? _dominoRx?.ReceivedChars : IsThor ? _thorRx?.ReceivedChars : _cwRx?.ReceivedChars;
        bool any = false;
        if (queue != null) {
            while (queue.TryDequeue(out var ch)) {
                // Characters arriving during transmission are still dequeued but discarded, so no
                // backlog appears when transmission ends.
                if (!_tx.IsTransmitting) {
                    _rx?.Append(ch);
                    any = true;
                }
            }
        }
        if (any) _rx?.ScrollToEnd();
        if (IsHell && _hellTape is { } tape && _hellRx is { } hell) {
            while (hell.Columns.TryDequeue(out var col)) tape.AddColumn(col);
            tape.Flush();
            // Hell signal is scaled by one third, so 30 dB fills 10 units of the bar.
            SignalBar.Value = Math.Clamp(hell.SignalDb / 3.0, 0, SignalBar.Maximum);
            StatusText.Text = string.Format(ci, "{0}   {1,7:F1} Hz   {2} {3,4:F1} dB",
                HellModes.Name(hell.Mode), hell.Frequency, Strings.T("Signal"), hell.SignalDb) + HoverText();
        } else if (IsOlivia && _oliviaRx is { } olivia) {
            // Quality here is 0–1, and the text shows it ×100. PSK quality below is already 0–100.
            SignalBar.Value = Math.Clamp(olivia.Quality * SignalBar.Maximum, 0, SignalBar.Maximum);
            StatusText.Text = string.Format(ci, "{0}   {1,7:F1} Hz   {2} {3,3:0}   {4} {5,4:+0;-0;0} Hz   {6} {7}",
                olivia.Mode.Name, olivia.Frequency, Strings.T("Quality"), olivia.Quality * 100, Strings.T("OliviaOffset"), olivia.OffsetHz, Strings.T("OliviaBlocks"), olivia.BlocksDecoded) + HoverText();
        } else if (IsThor && _thorRx is { } thor) {
            SignalBar.Value = Math.Clamp(thor.Quality * SignalBar.Maximum, 0, SignalBar.Maximum);
            StatusText.Text = string.Format(ci, "{0}   {1,7:F1} Hz   {2} {3,3:0}   AFC {4,5:+0.0;-0.0;0.0} Hz",
                thor.Mode.Name, thor.Frequency, Strings.T("Quality"), thor.Quality * 100, thor.OffsetHz) + HoverText();
        } else if (IsDomino && _dominoRx is { } dominoex) {
            SignalBar.Value = Math.Clamp(dominoex.Quality * SignalBar.Maximum, 0, SignalBar.Maximum);
            string secondary = dominoex.SecondaryText.Trim();
            StatusText.Text = string.Format(ci, "{0}   {1,7:F1} Hz   {2} {3,3:0}   AFC {4,5:+0.0;-0.0;0.0} Hz{5}",
                dominoex.Mode.Name, dominoex.Frequency, Strings.T("Quality"), dominoex.Quality * 100, dominoex.OffsetHz,
                secondary.Length > 0 ? "   ID: " + secondary : "") + HoverText();
        } else if (IsMfsk && _mfskRx is { } mfsk) {
            SignalBar.Value = Math.Clamp(mfsk.Quality * SignalBar.Maximum, 0, SignalBar.Maximum);
            StatusText.Text = string.Format(ci, "{0}   {1,7:F1} Hz   {2} {3,3:0}   AFC {4,5:+0.0;-0.0;0.0} Hz",
                mfsk.Mode.Name, mfsk.Frequency, Strings.T("Quality"), mfsk.Quality * 100, mfsk.OffsetHz) + HoverText();
        } else if (IsPsk && _pskRx is { } psk) {
            if (!_tx.IsTransmitting) {
                int count = 0;
                // At most _scopePoints.Length points are drawn per tick. The rest stay queued for
                // the next tick.
                while (count < _scopePoints.Length && psk.PhasePoints.TryDequeue(out var point))
                    _scopePoints[count++] = new ScopePoint(point.Item1, point.Item2);
                if (count > 0) {
                    _scope.TxColors = false;
                    _scope.Render(_scopePoints.AsSpan(0, count));
                    // The stride of 800 bytes is 200 pixels × 4 bytes for the 200×200 scope area.
                    _scopeBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, ScopeW, ScopeH), _scope.Pixels, ScopeW * 4, 0);
                }
            }
            SignalBar.Value = Math.Clamp(psk.Quality / 100.0 * SignalBar.Maximum, 0, SignalBar.Maximum);
            StatusText.Text = string.Format(ci, "{0}   {1,7:F1} Hz   AFC {2,5:+0.0;-0.0;0.0} Hz   {3} {4,3:0}{5}   {6} {7}",
                PskModes.Name(psk.Mode), psk.Frequency, psk.AfcOffsetHz, Strings.T("Quality"), psk.Quality, psk.Squelched ? " [SQL]" : "      ",
                Strings.T("Chars"), psk.CharactersDecoded) + HoverText();
        } else if (IsCw && _cwRx is { } cw) {
            // Only once acquisition is over is the tracked frequency saved back, rounded to 0.1
            // Hz.
            if (!cw.Acquiring) _config.CwFrequency = Math.Round(cw.Frequency, 1);
            // The spin follows the decoded speed only in adaptive mode, only after something has
            // been decoded, and not while the user is editing it.
            if (!_config.CwRxFixed && !CwRxWpmSpin.IsKeyboardFocusWithin && cw.CharactersDecoded > 0) CwRxWpmSpin.SetValueSilently((int)Math.Round(cw.Wpm));
            SignalBar.Value = Math.Clamp(cw.SignalDb, 0, SignalBar.Maximum);
            // A notice from CwNotice replaces the status line for 6 seconds.
            if (DateTime.UtcNow < _cwNoticeUntil) StatusText.Text = _cwNotice + HoverText();
            else StatusText.Text = string.Format(ci, "CW   {0,7:F1} Hz   AFC {1,5:+0.0;-0.0;0.0} Hz   {2} {3,3:0} WPM   {4} {5,4:F1} dB{6}   {7} {8}",
                cw.Frequency, cw.AfcOffsetHz, Strings.T("CwRxSpeed"), cw.Wpm, Strings.T("Signal"), cw.SignalDb, cw.Squelched ? " [SQL]" : "      ",
                Strings.T("Chars"), cw.CharactersDecoded) + HoverText();
        } else {
            StatusText.Text = HoverText();
        }
    }

    private void HoldTextRx(bool hold) {
        if (_pskRx != null) _pskRx.Hold = hold;
        if (_cwRx != null) _cwRx.Hold = hold;
        if (_hellRx != null) _hellRx.Hold = hold;
        if (_oliviaRx != null) _oliviaRx.Hold = hold;
        if (_mfskRx != null) _mfskRx.Hold = hold;
        if (_dominoRx != null) _dominoRx.Hold = hold;
        if (_thorRx != null) _thorRx.Hold = hold;
    }

    private bool StartTextTx() {
        // Receivers are held before the transmit source is built. On any exception, the hold, the
        // transmitting flag and the monitor are undone so receive resumes.
        HoldTextRx(true);
        try {
            if (IsPsk) {
                var pskTx = new PskTxSource(_config.PskSpeed, TextFrequency(), 48000);
                if (_engine != null) _engine.TxMonitorActive = true;
                _pskTransmitting = true;
                _tx.StartPsk(_config, pskTx);
            } else if (IsOlivia) {
                var oliviaTx = new OliviaTxSource(_config.OliviaMode, _config.OliviaFrequency, 48000);
                if (_engine != null) _engine.TxMonitorActive = true;
                _pskTransmitting = true;
                _tx.StartPsk(_config, oliviaTx);
            } else if (IsThor) {
                // The transmit carrier includes the receiver's AFC offset, so 1500 Hz plus 3.2 Hz
                // sends on 1503.2 Hz. PSK uses TextFrequency(), and Olivia and Hell use the
                // configured frequency without an offset.
                double carrier = _config.ThorFrequency + (_thorRx?.OffsetHz ?? 0.0);
                var thorTx = new ThorTxSource(_config.ThorMode, carrier, 48000);
                if (_engine != null) _engine.TxMonitorActive = true;
                _pskTransmitting = true;
                _tx.StartPsk(_config, thorTx);
            } else if (IsDomino) {
                double carrier = _config.DominoexFrequency + (_dominoRx?.OffsetHz ?? 0.0);
                var dominoTx = new DominoexTxSource(_config.DominoexMode, carrier, 48000, _config.MyCall);
                if (_engine != null) _engine.TxMonitorActive = true;
                _pskTransmitting = true;
                _tx.StartPsk(_config, dominoTx);
            } else if (IsMfsk) {
                double carrier = _config.MfskFrequency + (_mfskRx?.OffsetHz ?? 0.0);
                var mfskTx = new MfskTxSource(_config.MfskMode, carrier, 48000);
                if (_engine != null) _engine.TxMonitorActive = true;
                _pskTransmitting = true;
                _tx.StartPsk(_config, mfskTx);
            } else if (IsHell) {
                var hellTx = new HellTxSource(_config.HellSpeed, _config.HellFrequency, 48000);
                if (_engine != null) _engine.TxMonitorActive = true;
                _pskTransmitting = true;
                _tx.StartPsk(_config, hellTx);
            } else {
                if (_config.CwAutoZeroBeat) ZeroBeatBeforeTx();
                _tx.StartCw(_config, new CwElementSource(_config.CwWpm));
            }
            return true;
        } catch (Exception ex) {
            _pskTransmitting = false;
            HoldTextRx(false);
            if (_engine != null) _engine.TxMonitorActive = false;
            MessageBox.Show(this, Strings.T("CannotStartTx") + "\n" + ex.Message, Strings.T("Transmit"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private void CwNotice(string text) {
        _cwNotice = text; _cwNoticeUntil = DateTime.UtcNow.AddSeconds(6); StatusText.Text = text;
    }

    /// <summary>
    /// A signal needs SignalDb of at least max(8, squelch), so squelch 5 needs 8 dB and squelch 12
    /// needs 12 dB.
    /// </summary>
    private bool CwSignalPresent(CwDecoder cw) => !cw.Acquiring && cw.SignalDb >= Math.Max(8.0, _config.CwSquelch);

    private async void ZeroBeat_Click(object sender, RoutedEventArgs e) => await ZeroBeatAsync();

    // Another version's copy of MainWindow.ZeroBeat.cs's ZeroBeatAsync, kept out of the build (README).
#if ZEROBEAT_V6
    private async Task ZeroBeatAsync() {
        // This requires a CW receiver and either receive running or a transmission active.
        if (_cwRx == null || (!_running && !_pskTransmitting)) { CwNotice(Strings.T("CwNeedRunning")); return; }
        if (_config.Mode != DigitalMode.Cw) { CwNotice(Strings.T("CwNeedCw")); return; }
        var cw = _cwRx;
        var passband = WideCwEstimator.Passband(_config.CwAudioLow, _config.CwAudioHigh);
        double fixedAfc = cw.AfcEnabled ? cw.AfcOffsetHz : 0.0;
        var estimator = new WideCwEstimator(BandFrequency(), passband.LowHz, passband.HighHz, fixedAfc);
        var analyzer = new CwStationAnalyzer(passband.LowHz, passband.HighHz, fixedAfc);
        // The wideband estimate runs on the thread pool. After the await, execution returns to the
        // WPF UI thread.
        var coarse = await Task.Run(estimator.Estimate);
        var observation = analyzer.Observe(coarse, cw.Frequency, cw.SampleRate);
        // The tuning limit is at least 0.45 Hz.
        double limit = Math.Max(0.45, _config.CwReceiverTuningRange);
        if (Math.Abs(observation.CurrentOffsetHz - cw.FixedAfcOffsetHz) > limit ||
            (observation.HasTarget && Math.Abs(observation.TargetOffsetHz - cw.FixedAfcOffsetHz) > limit)) {
            CwNotice(Strings.T("CwZeroRange")); return;
        }
        // The target score must reach max(3, 11 − sensitivity), so sensitivity 5 needs 6 and
        // sensitivity 9 or more needs 3. The target must also have been stable for 120 ms.
        if (!observation.HasTarget || observation.TargetScore < Math.Max(3.0, 11.0 - _config.CwZeroFindSensitivity) ||
            UtcNow < observation.StableSince + TimeSpan.FromMilliseconds(120)) { CwNotice(Strings.T("CwStrongPlayback")); return; }
        // The final analysis is capped at the passband top or the target plus the limit, whichever
        // is lower.
        var analysis = estimator.Finalize(Math.Min(passband.HighHz, observation.TargetTx + limit));
        // A null analysis also fails here, because null?.Length is not 1. Exactly one station, the
        // strongest, must be found.
        if (analysis?.Stations.Length != 1 || analysis.Stations[0].Role != WideCwStationRole.Strongest) {
            CwNotice(Strings.T("CwStrongPlayback")); return;
        }
        double target = observation.TargetOffsetHz;
        // The current offset is set as the fixed offset before the new target is requested. If the
        // decoder lands 1 Hz or more away, the method returns with that offset still in place, and
        // the target is neither committed nor saved for transmit.
        cw.FixedAfcOffsetHz = observation.CurrentOffsetHz;
        double applied = cw.SetAfcTargetOffset(target);
        if (Math.Abs(applied - target) >= 1.0) { CwNotice(Strings.T("CwZeroRange")); return; }
        cw.FixedAfcOffsetHz = target;
        // The zero-beat offset is kept for later CW transmissions.
        _config.CwTxOffsetHz = target;
        CwNotice(Strings.T("CwAligned", Math.Abs(target - 0.5)));
    }
#endif
}
