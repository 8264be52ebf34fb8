/*
 * Runs the main window's periodic refresh and the text-mode transmit cycle. OnTick runs on each
 * tick and does the rolling work: it polls the transmitter, pumps editor text into the TX queue,
 * echoes sent and received characters, places the marker lines, copies spectrum rows into the
 * waterfall and hands off to the tick routine for the current mode. StartTx builds a TX monitor
 * and starts the transmitter. BeginTxUi and OnTxStopped switch the panel between its TX and RX
 * looks. PumpTxText, StartTx and OnTxStopped share _endRequested, _endQueued and _queuedIndexes,
 * which the start and stop paths reset around each transmission. Waterfall clicks, keys and macro
 * buttons feed frequencies and macros into the same state.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NAudio.Wave;
using RttyStation.Core;
using RttyStation.Core.Dsp;
using RttyStation.Core.Dxcc;
using RttyStation.Core.Engine;
using RttyStation.Core.Log;
using RttyStation.Core.Localization;
using RttyStation.Core.Msk144;
using RttyStation.Core.Olivia;
using RttyStation.Core.Dominoex;
using RttyStation.Core.Mfsk;
using RttyStation.Core.Sitor;
using RttyStation.Core.Thor;
using RttyStation.Core.Wspr;
using RttyStation.Core.Psk;
using RttyStation.Core.Rig;
using RttyStation.Core.Config;
using RttyStation.Core.Tx;
using RttyStation.Core.Audio;

namespace RttyStation.App;

public partial class MainWindow
{
    /// <summary>
    /// Pushes the RTTY settings into the engine when one exists and then refreshes the SITOR
    /// decoder. The waterfall click handler calls it after changing MarkFrequency.
    /// </summary>
    private void ApplySettings()
    {
        _engine?.UpdateSettings(_config.ToRttySettings());
        UpdateSitorDecoder();
    }

    /// <summary>
    /// Zero or a negative level shows the localized "off" text. Any other level shows whole dB, so
    /// 6.4 becomes "6 dB".
    /// </summary>
    private static string FormatSquelch(double db) =>
        db <= 0 ? Strings.T("SquelchOff") : $"{db:F0} dB";

    // --- Waterfall ---
    private void WaterfallImage_MouseLeftButtonDown(object _, MouseButtonEventArgs e)
    {
        // The click is converted to Hz before any mode check, so every branch below works in the
        // same frequency units.
        var hz = XToHz(e.GetPosition(WaterfallView).X, WaterfallView.ActualWidth);
        if (IsImage)
        {
            return;
        }
        if (IsWspr)
        {
            // WSPR は 1400〜1600 Hz の指定だけ受ける
            if (hz is >= 1400 and <= 1600)
            {
                SetWsprTxFrequency(hz);
            }
            return;
        }
        // In FT modes a plain click first tries to grab a band for dragging. If that succeeds, the
        // click is consumed and no frequency changes.
        if (IsFtx && Keyboard.Modifiers == ModifierKeys.None &&
            TryStartBandDrag(BandAtWaterfall(e.GetPosition(WaterfallView)), e.GetPosition(WaterfallView).X, WaterfallView))
        {
            e.Handled = true;
            return;
        }
        if (IsFtx)
        {
            var mods = Keyboard.Modifiers;
            if (IsMsk144)
            {
                return; // MSK144 はクリックでは周波数を動かさない
            }
            else if (mods.HasFlag(ModifierKeys.Shift))
            {
                SetTxFrequency(hz); // Shift クリック: TX だけ
            }
            else if (mods.HasFlag(ModifierKeys.Control))
            {
                SetRxFrequency(hz); // Ctrl クリック: RX と TX を揃える
                SetTxFrequency(hz);
            }
            else
            {
                return; // 素のクリックでは TX を動かさない
            }
            // The RX band is only redrawn after a Shift or Ctrl click, because MSK144 and plain
            // clicks return before this point.
            PlaceRxBand();
            return;
        }
        if (IsToneMode)
        {
            SetTextFrequency(hz);
            return;
        }
        // In RTTY the click is taken as the centre between mark and space, so mark = hz − shift/2,
        // kept at 100 Hz or above and rounded to 0.1 Hz. Example: a click at 1700 Hz with a 170 Hz
        // shift gives mark 1615.0. A click at 150 Hz would give 65, which is raised to 100.
        _config.MarkFrequency = Math.Round(Math.Max(100, hz - _config.Shift / 2), 1);
        ApplySettings();
    }

    private void WaterfallImage_MouseMove(object _, MouseEventArgs e)
    {
        var pos = e.GetPosition(WaterfallView);
        // The hover frequency feeds the hover line and the status text. MouseLeave sets it to −1,
        // which hides both.
        _hoverHz = XToHz(pos.X, WaterfallView.ActualWidth);
        // While a band drag is active the move goes to the drag and the cursor is left unchanged.
        if (ContinueBandDrag(pos.X))
        {
            return;
        }
        WaterfallView.Cursor = CursorFor(BandAtWaterfall(pos));
    }

    private void WaterfallImage_MouseLeave(object _, MouseEventArgs e) => _hoverHz = -1;

    /// <summary>
    /// Maps a pixel linearly onto the visible span. A zero width returns 0 instead of dividing by
    /// zero. Example: span 0–3000 Hz, width 600, x 300 gives 1500 Hz.
    /// </summary>
    private double XToHz(double x, double width) =>
        width <= 0 ? 0 : _minFrequency + (x / width) * (_maxFrequency - _minFrequency);

    /// <summary>
    /// Inverse of XToHz. It relies on ApplyWaterfallBand keeping _maxFrequency above _minFrequency,
    /// which holds in both of that method's branches.
    /// </summary>
    private double HzToX(double hz, double width) =>
        (hz - _minFrequency) / (_maxFrequency - _minFrequency) * width;

    private void ApplyWaterfallBand()
    {
        // The lower edge is limited to 0–1000 Hz and the upper edge to 2000–5000 Hz.
        var low = Math.Clamp(_config.WaterfallMinHz, 0, 1000);
        var high = Math.Clamp(_config.WaterfallMaxHz, 2000, 5000);
        var binHz = _engine?.SpectrumBinHz ?? 0;
        // With no engine, or no bin width yet, the raw limits are used and the bin range covers
        // whole rows.
        if (binHz <= 0)
        {
            _minFrequency = low;
            _maxFrequency = high;
            _minBin = 0;
            _maxBin = int.MaxValue;
            return;
        }
        // The upper edge is capped at the spectrum's top frequency, and both edges are snapped to
        // bin boundaries so the scale matches the bins OnTick copies. Example: bin 10 Hz, low 105,
        // high 2995 gives bins 10–300 and a displayed span of 100–3000 Hz.
        high = Math.Min(high, _engine!.SpectrumMaxFrequency);
        _minBin = (int)Math.Floor(low / binHz);
        // The range is kept at least one bin wide.
        _maxBin = Math.Max(_minBin + 1, (int)Math.Ceiling(high / binHz));
        _minFrequency = _minBin * binHz;
        _maxFrequency = _maxBin * binHz;
    }

    private void ScaleCanvas_SizeChanged(object _, SizeChangedEventArgs e) => DrawScale();

    private void DrawScale()
    {
        if (!_loaded)
        {
            return;
        }
        ScaleCanvas.Children.Clear();
        var w = ScaleCanvas.ActualWidth;
        var h = ScaleCanvas.ActualHeight;
        if (w <= 0)
        {
            return;
        }
        var tickBrush = ThemeManager.Get("TextSecondaryBrush");
        // Ticks start at the first multiple of 100 at or above the lower edge, for example 200
        // when the edge is 130. Multiples of 500 are major: they are drawn 8 px tall instead of 4
        // px and get a label.
        for (var hz = (int)Math.Ceiling(_minFrequency / 100) * 100; hz <= _maxFrequency; hz += 100)
        {
            var x = HzToX(hz, w);
            var major = hz % 500 == 0;
            ScaleCanvas.Children.Add(new Line
            {
                X1 = x,
                X2 = x,
                Y1 = h - (major ? 8 : 4),
                Y2 = h,
                Stroke = tickBrush,
                StrokeThickness = 1,
            });
            // Labels within 20 Hz of either edge are skipped. Each label is shifted 12 px left of
            // its tick.
            if (major && hz > _minFrequency + 20 && hz < _maxFrequency - 20)
            {
                var label = new TextBlock { Text = hz.ToString(), FontSize = 10, Foreground = tickBrush };
                Canvas.SetLeft(label, x - 12);
                Canvas.SetTop(label, 0);
                ScaleCanvas.Children.Add(label);
            }
        }
    }

    /// <summary>
    /// Creates a dashed marker line that starts collapsed. PlaceLine later shows it and positions
    /// it.
    /// </summary>
    private static Line MakeLine(Color color) => new()
    {
        Stroke = new SolidColorBrush(color),
        StrokeThickness = 1.5,
        StrokeDashArray = new DoubleCollection { 4, 3 },
        Visibility = Visibility.Collapsed,
    };

    /// <summary>
    /// A negative frequency hides the line; OnTick passes −1 for lines that do not apply to the
    /// current mode. A visible line runs from the scale canvas height down to the marker canvas
    /// height.
    /// </summary>
    private void PlaceLine(Line line, double hz)
    {
        var w = MarkerCanvas.ActualWidth;
        if (hz < 0 || w <= 0)
        {
            line.Visibility = Visibility.Collapsed;
            return;
        }
        var x = HzToX(hz, w);
        line.X1 = line.X2 = x;
        line.Y1 = ScaleCanvas.ActualHeight;
        line.Y2 = MarkerCanvas.ActualHeight;
        line.Visibility = Visibility.Visible;
    }

    // --- Tick ---
    private void OnTick(object? _, EventArgs __)
    {
        TickRadio();
        TickMap();
        UpdateClock();
        _tx.Poll();
        UpdateFrequencyDisplay();
        PumpTxText();

        var charsChanged = false;
        // Characters the transmitter reports as sent are echoed into the receive view, with one
        // scroll per batch rather than one per character.
        while (_sentChars.TryDequeue(out var c))
        {
            _rx?.Append(c);
            charsChanged = true;
        }
        if (charsChanged)
        {
            _rx?.ScrollToEnd();
        }

        var engine = _engine;
        var txMonitor = _txMonitor;

        // During TX the scope shows the monitor's latest samples in TX colours. This step runs
        // even when there is no engine.
        if (_tx.IsTransmitting && txMonitor != null)
        {
            _scope.TxColors = true;
            var n = txMonitor.Scope.CopyLatest(_scopePoints);
            _scope.Render(_scopePoints.AsSpan(0, n));
            _scopeBitmap.WritePixels(new Int32Rect(0, 0, ScopeW, ScopeH), _scope.Pixels, ScopeW * 4, 0);
        }

        // The AFC offset moves the mark, and space = mark + shift. Reverse swaps which of the two
        // is drawn as the "above" line. Example: mark 2125, shift 170, AFC +3 gives 2128 and 2298
        // Hz.
        var offset = engine?.AfcOffsetHz ?? 0.0;
        var mark = _config.MarkFrequency + offset;
        var space = mark + _config.Shift;
        var above = _config.Reverse ? space : mark;
        var below = _config.Reverse ? mark : space;
        // Each mode block below overwrites above and below, so the last block that matches decides
        // the markers.
        if (IsToneMode)
        {
            above = TextFrequency(); // トーン系: そのモードの使用帯
        }
        if (IsOlivia)
        {
            var om = _config.OliviaMode;
            // Olivia's markers span from tone 0 to its last tone.
            above = om.ToneFrequency(_config.OliviaFrequency, 0);
            below = om.ToneFrequency(_config.OliviaFrequency, om.Tones - 1);
        }
        if (IsThor)
        {
            var tm = _config.ThorMode;
            // The base frequency includes the offset tracked by the receiver, and the markers are
            // tones 0 and 17. DominoEX below works the same way; MFSK uses tones 0 and 15.
            var baseHz = _config.ThorFrequency + (_thorRx?.OffsetHz ?? 0.0);
            above = tm.ToneFrequency(baseHz, 0);
            below = tm.ToneFrequency(baseHz, 17);
        }
        if (IsDomino)
        {
            var dm = _config.DominoexMode;
            var baseHz = _config.DominoexFrequency + (_dominoRx?.OffsetHz ?? 0.0);
            above = dm.ToneFrequency(baseHz, 0);
            below = dm.ToneFrequency(baseHz, 17);
        }
        if (IsMfsk)
        {
            var mm = _config.MfskMode;
            var baseHz = _config.MfskFrequency + (_mfskRx?.OffsetHz ?? 0.0);
            above = mm.ToneFrequency(baseHz, 0);
            below = mm.ToneFrequency(baseHz, 15);
        }
        if (IsWspr)
        {
            above = _config.WsprTxFrequency; // WSPR: 送信音
        }
        if (IsImage)
        {
            // Image mode marks a fixed 1500–2300 Hz band.
            above = 1500;
            below = 2300;
        }
        PlaceLine(_markLine, IsFtx ? -1 : above);
        // The space line is hidden for FT, WSPR and every tone mode except Olivia, MFSK, DominoEX
        // and Thor, because those modes use only one marker.
        PlaceLine(_spaceLine, IsFtx || IsWspr || (IsToneMode && !IsOlivia && !IsMfsk && !IsDomino && !IsThor) ? -1 : below);
        PlaceLine(_hoverLine, _hoverHz);

        // Without an engine, only the mode tick or the hover status runs. The waterfall, RX scope
        // and level bars are skipped.
        if (engine is null)
        {
            if (IsFtx)
            {
                TickFtx();
            }
            else if (IsWspr)
            {
                TickWspr();
            }
            else if (IsImage)
            {
                TickImage();
            }
            else if (IsToneMode)
            {
                TickText();
            }
            else
            {
                StatusText.Text = HoverText();
            }
            return;
        }

        var rows = 0;
        while (engine.SpectrumRows.TryDequeue(out var row))
        {
            // Copies each row's slice between _minBin and _maxBin, clamped to the row length with
            // at least one bin. Example: a 1024-bin row with bins 10–300 gives src 10, len 290.
            // With _maxBin at int.MaxValue the whole row is used.
            var src = Math.Min(_minBin, row.Db.Length - 1);
            var len = Math.Max(1, Math.Min(_maxBin, row.Db.Length) - src);
            _waterfall.AddRow(row.Db.AsSpan(src, len), row.Tx);
            rows++;
        }
        // The bitmap is written at most once per tick, and only if rows arrived.
        if (rows > 0)
        {
            _waterfallBitmap.WritePixels(new Int32Rect(0, 0, WaterfallWidth, WaterfallHeight), _waterfall.Pixels, WaterfallWidth * 4, 0);
        }

        // The RX scope is drawn only for RTTY while running and not transmitting.
        if (_running && !_tx.IsTransmitting && _config.Mode == DigitalMode.Rtty)
        {
            _scope.TxColors = false;
            var n = engine.CopyScope(_scopePoints);
            _scope.Render(_scopePoints.AsSpan(0, n));
            _scopeBitmap.WritePixels(new Int32Rect(0, 0, ScopeW, ScopeH), _scope.Pixels, ScopeW * 4, 0);
        }

        // Received characters are always dequeued so the queue cannot grow. They are shown and fed
        // to FeedWeather only when receiving RTTY without the SITOR decoder; otherwise they are
        // dropped.
        var receiveText = !_tx.IsTransmitting && _config.Mode == DigitalMode.Rtty && _sitorRx is null;
        var receivedChanged = false;
        while (engine.ReceivedChars.TryDequeue(out var rc))
        {
            if (!receiveText)
            {
                continue;
            }
            _rx?.Append(rc);
            FeedWeather(rc);
            receivedChanged = true;
        }
        if (receivedChanged)
        {
            _rx?.ScrollToEnd();
        }

        // SNR is clamped to the bar's range, and the input level reads 0 when not running.
        SignalBar.Value = Math.Clamp(engine.SnrDb, 0, SignalBar.Maximum);
        InputLevelBar.Value = _running ? engine.InputPeak : 0;

        // Mode dispatch runs in a fixed order: FT, WSPR, tone modes, image, then SITOR. The RTTY
        // status line is built only when TickSitor returns false.
        if (IsFtx)
        {
            TickFtx();
            return;
        }
        if (IsWspr)
        {
            TickWspr();
            return;
        }
        if (IsToneMode)
        {
            TickText(); // ステータスバーはテキスト欄から
            return;
        }
        if (IsImage)
        {
            TickImage();
            return;
        }
        if (TickSitor())
        {
            return;
        }

        // AFC always shows a sign, and the squelch tag is padded with spaces when off, so the
        // status line keeps a stable width.
        StatusText.Text = $"Mark {above,7:F1} Hz   Space {below,7:F1} Hz   AFC {offset,5:+0.0;-0.0;0.0} Hz   {Strings.T("Signal")} {engine.SnrDb,4:F1} dB{(engine.Squelched ? " [SQL]" : "      ")}   {Strings.T("Chars")} {engine.CharactersDecoded}   Framing {engine.FramingErrors}   {Strings.T("Sampling")} {engine.SamplingCorrectionPercent:+0;-0;0}%" + HoverText();
    }

    private static Brush LcdBright => ThemeManager.Get("LcdBrightBrush");
    private static Brush LcdDim => ThemeManager.Get("LcdDimBrush");
    private static Brush LcdOff => ThemeManager.Get("LcdOffBrush");
    private static Brush LcdSplit => ThemeManager.Get("LcdSplitBrush");

    /// <summary>
    /// Freezing makes the brush unmodifiable, which lets it be shared freely.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static string FormatFrequency(double mhz)
    {
        // MHz are rounded to whole Hz and grouped as MHz.kHz.Hz. Example: 14.0805 becomes
        // 14080500, shown as "14.080.500".
        var hz = (long)Math.Round(mhz * 1_000_000);
        return $"{hz / 1_000_000}.{(hz / 1_000) % 1_000:000}.{hz % 1_000:000}";
    }

    private void UpdateFrequencyDisplay()
    {
        var transmitting = _tx.IsTransmitting;
        // While transmitting the display uses LastVfo, otherwise Vfo. If there is no status, every
        // field shows a placeholder.
        var status = transmitting ? Rig.LastVfo : Rig.Vfo;
        if (status is null)
        {
            FreqText.Text = "--.---.---";
            VfoLabel.Text = "VFO";
            BandText.Text = "";
            SubFreqText.Text = "--.---.---";
            SubBandText.Text = "";
            MainRoleText.Text = "VFO";
            MainRoleBadge.Background = LcdOff;
            SubRoleBadge.Visibility = Visibility.Hidden;
            SplitText.Foreground = LcdOff;
            return;
        }

        // Split is nullable, and only an explicit true counts as split.
        var splitOn = status.Split == true;
        VfoLabel.Text = status.VfoName is { } name ? $"VFO {name}" : "VFO";
        FreqText.Text = FormatFrequency(status.SelectedMHz);
        BandText.Text = Bands.FromFrequency(status.SelectedMHz) ?? "";
        if (status.UnselectedMHz is { } subFreq)
        {
            SubFreqText.Text = FormatFrequency(subFreq);
            SubBandText.Text = Bands.FromFrequency(subFreq) ?? "";
        }
        else
        {
            SubFreqText.Text = Strings.T("NotAvailable");
            SubBandText.Text = "";
        }

        // Without split, the main badge means both RX and TX and turns TX-coloured while sending.
        // With split, the sub badge and sub frequency carry the TX role.
        MainRoleText.Text = splitOn ? "RX" : "RX·TX";
        MainRoleBadge.Background = !splitOn && transmitting ? RoleTxActive : RoleRx;
        SubRoleBadge.Visibility = splitOn ? Visibility.Visible : Visibility.Hidden;
        SubRoleBadge.Background = transmitting ? RoleTxActive : RoleTxIdle;
        SubFreqText.Foreground = splitOn ? LcdBright : LcdDim;
        SubBandText.Foreground = splitOn ? LcdBright : LcdDim;
        SplitText.Foreground = splitOn ? LcdSplit : LcdOff;
    }

    private string HoverText() => _hoverHz < 0 ? "" : $"   {Strings.T("Cursor")} {_hoverHz:F0} Hz";

    // --- TX ---
    private void StartTx()
    {
        // Nothing happens if already transmitting or not in a text mode.
        if (_tx.IsTransmitting || !IsTextMode)
        {
            return;
        }
        // Other text modes go through StartTextTx, and the TX look is applied only if it reports
        // success.
        if (_config.Mode != DigitalMode.Rtty)
        {
            if (!StartTextTx())
            {
                return;
            }
            BeginTxUi();
            return;
        }
        if (!RttyTxAllowed())
        {
            return;
        }

        // The transmit mark adds the current AFC offset, so the TX tone follows the tracked mark.
        var tune = _config.ToRttySettings();
        tune.MarkFrequency = _config.MarkFrequency + (_engine?.AfcOffsetHz ?? 0);
        var engine = _engine;
        // The monitor uses the engine's sample rate, or 48000 with no engine. Its sample callback
        // exists only when there is an engine and uses the engine captured here.
        _txMonitor = new TxMonitor(tune, engine?.SampleRate ?? 48000, engine is null ? null : samples =>
        {
            engine.ProcessTxMonitor(samples);
        });
        if (engine is not null)
        {
            engine.TxMonitorActive = true;
        }

        // If starting fails, the monitor is torn down and a warning is shown, and the UI stays in
        // RX.
        try
        {
            _tx.Start(_config, tune, _txMonitor.AddElement);
        }
        catch (Exception ex)
        {
            StopTxMonitor();
            MessageBox.Show(this, Strings.T("CannotStartTx") + "\n" + ex.Message, Strings.T("Transmit"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        BeginTxUi();
    }

    private void BeginTxUi()
    {
        // Clears the pump state so the new transmission reads the editor from index 0.
        _endRequested = false;
        _endQueued = false;
        _queuedIndexes.Clear();
        _txView?.SetConsumed(0);
        _rx?.BeginTx();

        TxBorder.BorderBrush = ThemeManager.Get("TxBadgeBrush");
        TxBorder.BorderThickness = new Thickness(2);
        RxBadge.Opacity = 0.35;
        TxButton.Content = "RX";
        TxStateText.SetResourceReference(TextBlock.TextProperty, TextTxStateKey);
        TxStateText.Foreground = ThemeManager.Get("TxBadgeBrush");
    }

    /// <summary>
    /// Disposes the monitor, clears the engine's monitor flag and resets the scope. When not
    /// running, the scope is blanked because no RX data will redraw it.
    /// </summary>
    private void StopTxMonitor()
    {
        _txMonitor?.Dispose();
        _txMonitor = null;
        if (_engine is not null)
        {
            _engine.TxMonitorActive = false;
        }
        _scope.TxColors = false;
        if (!_running)
        {
            _scope.Clear();
            _scopeBitmap.WritePixels(new Int32Rect(0, 0, ScopeW, ScopeH), _scope.Pixels, ScopeW * 4, 0);
        }
    }

    /// <summary>
    /// The FT tune, FT, image and WSPR stop handlers are checked first in this order. The text-TX
    /// cleanup below runs only when none of them applies.
    /// </summary>
    private void OnTxStopped()
    {
        if (OnFtxTuneStopped())
        {
            return;
        }
        if (_ftxTransmitting)
        {
            OnFtxTxStopped();
            return;
        }
        if (_imageTransmitting)
        {
            OnImageTxStopped();
            return;
        }
        if (_wsprTransmitting)
        {
            OnWsprTxStopped();
            return;
        }

        StopTxMonitor();
        _pskTransmitting = false;
        HoldTextRx(false);
        _endRequested = false;
        _endQueued = false;
        _queuedIndexes.Clear();
        _txView?.Clear(); // RXトークン後の未送信分は捨てて受信待ちへ戻る
        // Remaining sent characters are drained before EndTx, so they land inside the transmitted
        // block.
        while (_sentChars.TryDequeue(out var c))
        {
            _rx?.Append(c);
        }
        _rx?.EndTx();
        _rx?.ScrollToEnd();

        TxBorder.SetResourceReference(Border.BorderBrushProperty, "PanelBorderBrush");
        TxBorder.BorderThickness = new Thickness(1);
        RxBadge.Opacity = 1;
        TxButton.Content = "TX";
        TxStateText.SetResourceReference(TextBlock.TextProperty, "L_StateRx");
        TxStateText.ClearValue(TextBlock.ForegroundProperty);
        // A deferred <LOG> request opens the QSO summary at background priority, after this update
        // has run.
        if (_logAfterTx)
        {
            _logAfterTx = false;
            _ = Dispatcher.InvokeAsync(OpenQsoSummary, DispatcherPriority.Background);
        }
    }

    /// <summary>エディタの本文を TX キューへ送り出す（<LOG>・<RX> 対応）</summary>
    private void PumpTxText()
    {
        var queue = _tx.Queue;
        if (!_tx.IsTransmitting || queue is null || _txView is null)
        {
            return;
        }
        // Keeps at most two characters pending; the rest stays in the editor for later ticks.
        // Tokens match case-insensitively. <LOG> is skipped and sets a flag, and <RX> requests the
        // end and stops reading. Each queued character's editor index is recorded in
        // _queuedIndexes.
        if (!_endRequested && queue.Pending < 2)
        {
            var text = _txView.Text;
            var pos = _txView.ConsumedCount;
            while (queue.Pending < 2 && pos < text.Length)
            {
                if (TokenAt(text, pos, "<LOG>"))
                {
                    pos += "<LOG>".Length;
                    _logAfterTx = true; // 送信完了後にログを開く（送らない）
                    continue;
                }
                if (TokenAt(text, pos, "<RX>"))
                {
                    pos += "<RX>".Length;
                    queue.RequestEnd();
                    _endRequested = true;
                    _endQueued = true;
                    break;
                }
                queue.Enqueue(text[pos]);
                _queuedIndexes.Add(pos);
                pos++;
            }
            // The consumed position also covers skipped tokens, so they are never read twice.
            _txView.SetConsumed(pos);
        }
        // 送出済み＝キュー消化ぶんだけ色を変える（<RX> はセンチネル扱い）
        var realPending = queue.Pending;
        // A queued end request counts as one pending item and is subtracted. Example: 5 indexes, 2
        // pending with the end queued gives 1 real pending and 4 sent, so colouring runs through
        // the 4th character's index.
        if (_endQueued && realPending > 0)
        {
            realPending--;
        }
        var sent = _queuedIndexes.Count - realPending;
        if (sent > 0)
        {
            _txView.SetColored(_queuedIndexes[sent - 1] + 1);
        }
    }

    /// <summary>
    /// Ordinal, case-insensitive compare over the token's length. Near the end of the text the
    /// shorter substring simply does not match.
    /// </summary>
    private static bool TokenAt(string text, int pos, string token) =>
        string.Compare(text, pos, token, 0, token.Length, StringComparison.OrdinalIgnoreCase) == 0;

    // --- TX / RX ---
    /// <summary>
    /// TX/RX ボタン。
    /// 送信中に押したら末尾に <RX> を加えて受信へ戻る。待機中なら送信を始める。
    /// </summary>
    private void TxButton_Click(object _, RoutedEventArgs e)
    {
        // While transmitting, <RX> is appended only if the editor does not already contain it, so
        // a second press adds nothing.
        if (_tx.IsTransmitting)
        {
            if (_txView is not null && !_txView.Text.Contains("<RX>", StringComparison.OrdinalIgnoreCase))
            {
                _txView.AppendAtEnd("<RX>");
            }
        }
        else
        {
            StartTx();
        }
        _txView?.Focus();
    }

    /// <summary>快速停止ボタン</summary>
    private void AbortButton_Click(object _, RoutedEventArgs e) => AbortTx();

    /// <summary>
    /// Clears any pending log request, aborts the transmitter and discards the editor text.
    /// </summary>
    private void AbortTx()
    {
        _logAfterTx = false;
        _tx.Abort();
        _txView?.Clear();
    }

    // --- Keys ---
    private void Window_PreviewKeyDown(object _, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key >= Key.F1 && key <= Key.F12 && !IsFtx)
        {
            // F1–F12 run macros 0–11, and with Shift they run 12–23. FT modes do not use these
            // keys for macros.
            RunMacro(key - Key.F1 + (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 12 : 0));
            e.Handled = true;
            return;
        }
        if (key == Key.M && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ToggleMap();
            e.Handled = true;
            return;
        }
        if (key == Key.G && Keyboard.Modifiers == ModifierKeys.Control)
        {
            OpenQsoLog();
            e.Handled = true;
            return;
        }
        if (key == Key.L && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (IsFtx)
            {
                OpenFtxLogManually();
            }
            else
            {
                OpenQsoSummary();
            }
            e.Handled = true;
            return;
        }
        // Escape halts FT or WSPR whatever the TX state. In other modes it aborts only an active
        // text transmission.
        if (key == Key.Escape && IsFtx)
        {
            HaltFtxTx();
            e.Handled = true;
            return;
        }
        if (key == Key.Escape && IsWspr)
        {
            HaltWsprTx();
            e.Handled = true;
            return;
        }
        if (key == Key.Escape && _tx.IsTransmitting)
        {
            AbortTx();
            e.Handled = true;
        }
    }

    // --- Macros ---
    private void BuildMacroButtons()
    {
        MacroGrid.Children.Clear();
        _macroButtons.Clear();
        var count = CurrentMacros.Count;
        // The grid has at most 12 columns, so macros 13 and up wrap to a second row, which gets a
        // 4 px top margin.
        MacroGrid.Columns = Math.Clamp(count, 1, 12);
        MacroGrid.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        for (var index = 0; index < count; index++)
        {
            var button = new Button
            {
                Margin = new Thickness(2, index >= 12 ? 4 : 0, 2, 0),
                Padding = new Thickness(4, 5, 6, 5),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            // Copies the loop index so each handler captures its own value rather than the shared
            // loop variable.
            var i = index;
            button.Click += (_, _) => RunMacro(i);
            button.MouseRightButtonUp += (_, args) =>
            {
                EditMacro(i);
                args.Handled = true;
            };
            _macroButtons.Add(button);
            MacroGrid.Children.Add(button);
            UpdateMacroButton(index);
        }
    }

    /// <summary>ボタン = キー印＋ラベル。本文はツールチップ</summary>
    private void UpdateMacroButton(int index)
    {
        // Item2 of the macro entry holds the macro itself.
        var macro = CurrentMacros[index].Item2;
        var button = _macroButtons[index];
        var keyBadge = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 0, 5, 0),
            Margin = new Thickness(0, 0, 6, 0),
            Child = new TextBlock
            {
                Text = MacroManagerWindow.KeyName(index),
                FontWeight = FontWeights.Bold,
                FontSize = 11,
            },
        };
        keyBadge.SetResourceReference(Border.BackgroundProperty, "MacroKeyBrush");
        ((TextBlock)keyBadge.Child).SetResourceReference(TextBlock.ForegroundProperty, "MacroKeyForegroundBrush");
        var label = new TextBlock
        {
            Text = Macros.LocalizedLabel(macro.Label),
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = FontWeights.SemiBold,
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "ButtonForegroundBrush");
        var content = new DockPanel();
        DockPanel.SetDock(keyBadge, Dock.Left);
        content.Children.Add(keyBadge);
        content.Children.Add(label);
        button.Content = content;
        // Line breaks in the tooltip text are shown as ↵ and followed by the edit hint.
        button.ToolTip = macro.Text.Replace("\n", " ↵ ") + "\n\n" + Strings.T("MacroEditHint");
    }

    private MacroContext BuildMacroContext()
    {
        // Call, RST and name are trimmed before use. The country is looked up only for a non-empty
        // call.
        var ctx = _config.ToMacroContext(CallBox.Text.Trim(), RstBox.Text.Trim(), NameBox.Text.Trim());
        ctx.RstReceived = RstRcvdBox.Text.Trim();
        ctx.Qth = QthBox.Text.Trim();
        ctx.ExchangeReceived = ExchRcvdBox.Text.Trim();
        ctx.Country = string.IsNullOrEmpty(ctx.Call)
            ? "" : CountryLookup.Default.Find(ctx.Call)?.Name ?? "";
        // Band and frequency are filled only when the last VFO reports a positive frequency,
        // formatted with three decimals in the invariant culture.
        if (Rig.LastVfo?.SelectedMHz is { } mhz && mhz > 0)
        {
            ctx.Band = Bands.FromFrequency(mhz) ?? "";
            ctx.Frequency = mhz.ToString("0.000", CultureInfo.InvariantCulture);
        }
        ctx.Mode = TextModeName;
        ctx.LastSent = _lastMacroText;
        var mode = TextModeName;
        // The counts are delegates, so the log is read each time one is invoked; the mode is
        // captured when the context is built.
        ctx.QsoCount = () => LoadLogSafe().Count;
        ctx.QsoCountMode = () => LoadLogSafe().Count(q => string.Equals(q.Mode, mode, StringComparison.OrdinalIgnoreCase));
        return ctx;
    }

    /// <summary>
    /// Any failure while loading yields an empty list, so the counts become 0.
    /// </summary>
    private static List<QsoRecord> LoadLogSafe()
    {
        try
        {
            return QsoLog.Load(LogSender.DefaultAdifPath).Records;
        }
        catch
        {
            return new List<QsoRecord>();
        }
    }
}
