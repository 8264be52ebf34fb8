/*
 * Covers several main-window features. It retunes the rig so a heard CW signal sits on the rig's
 * pitch before sending, and builds the TX state key and one-line parameter summary for each text
 * mode. It lays out the top bar, runs the weather report list and map entries, and runs the WSPR
 * panel. Weather rows live in _weatherRows, which is shared with the separate weather window, and
 * panel sizes and options are written back to _config. WSPR needs InitWspr to fill its controls,
 * EnsureWsprEngine to build an engine per audio source, FeedWspr to push samples, and TickWsprTx
 * to decide each period's transmission from the _wsprTxEnabled and _wsprTxNext flags.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RttyStation.Core.Config;
using RttyStation.Core.Cw;
using RttyStation.Core.Localization;
using Brushes = System.Windows.Media.Brushes;
using Control = System.Windows.Controls.Control;
using MessageBox = System.Windows.MessageBox;

namespace RttyStation.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Moves the rig dial so the CW signal heard at rx.Frequency lands on the rig's pitch, then
    /// moves the receiver and the stored CW frequency onto that pitch. Each unmet precondition
    /// returns silently; only the unverified side case shows a notice.
    /// </summary>
    private void ZeroBeatBeforeTx()
    {
        // A CW receiver with a signal present is required; otherwise there is nothing to
        // zero-beat.
        if (_cwRx is not { } rx || !CwSignalPresent(rx))
        {
            return;
        }
        // The correction below depends on _config.CwSideSign, so until that side is verified the
        // user is asked to calibrate and nothing is retuned.
        if (!_config.CwSideVerified)
        {
            CwNotice(Strings.T("ZeroBeatCalibrateFirst"));
            return;
        }
        var (rigMode, rigPitch, error) = Rig.ReadCwState();
        // Only rig modes 3 and 7 continue, and any read error stops here; mode 7 is passed on
        // below as the flag to EffectiveSide.
        if (error is not null || rigMode is not (3 or 7))
        {
            return;
        }
        // With no pitch reported by the rig, 600 Hz is assumed.
        double pitch = rigPitch ?? 600;
        double heard = rx.Frequency;
        // Within 8 Hz counts as already zero-beat: heard 605 Hz against pitch 600 gives 5, so
        // nothing is changed.
        if (Math.Abs(heard - pitch) < 8)
        {
            return;
        }
        // The last VFO reading supplies the dial in MHz; without it there is no base to correct
        // from.
        if (Rig.LastVfo?.SelectedMHz is not { } dial)
        {
            return;
        }
        double correction = CwZeroBeat.DialCorrectionHz(heard, pitch, CwZeroBeat.EffectiveSide(_config.CwSideSign, rigMode == 7));
        // The correction is in Hz and the dial in MHz, so it is divided by one million: 7.030000
        // MHz plus +150 Hz becomes 7.030150. A null result counts as success, and only then are
        // the receiver and config moved, so a failed set leaves them where they were.
        if (Rig.SetFrequency(dial + correction / 1_000_000.0, false) is null)
        {
            rx.RetuneTo(pitch);
            _config.CwFrequency = pitch;
            // Formatted with an explicit sign and no decimals, for example "+150" or "-150".
            CwNotice(Strings.T("ZeroBeatDone", correction.ToString("+0;-0", System.Globalization.CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// The first matching mode wins in this chain; any mode not matched falls back to the FSK or
    /// AFSK key according to _config.TxMode.
    /// </summary>
    private string TextTxStateKey => IsPsk ? "L_StateTxPsk" : IsCw ? "L_StateTxCw"
        : IsHell ? "L_StateTxHell" : IsOlivia ? "L_StateTxOlivia"
        : IsMfsk ? "L_StateTxMfsk" : IsDomino ? "L_StateTxDomino"
        : IsThor ? "L_StateTxThor"
        : _config.TxMode == TxMode.Fsk ? "L_StateTxFsk" : "L_StateTxAfsk";

    /// <summary>
    /// Uses invariant culture so the decimal point never changes with the locale. Modes are checked
    /// in the order PSK, Olivia, THOR, Domino, MFSK, Hell, and anything else gets the CW summary.
    /// </summary>
    private string TextParamsText()
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (IsPsk)
        {
            return string.Format(inv, "{0} · {1:0} Hz · AFC",
                Core.Psk.PskModes.Name(_config.PskSpeed), _config.PskFrequency);
        }
        if (IsOlivia)
        {
            var mode = _config.OliviaMode;
            // Example: a spacing of 31.25 shows as "31.25 baud" and 1.2 characters per second as
            // "1.2 car/s"; the frequency is rounded to whole Hz.
            return string.Format(inv, "{0} · {1:0} Hz · {2:0.##} baud · {3:0.0} car/s",
                mode.Name, _config.OliviaFrequency, mode.Spacing, mode.CharsPerSecond);
        }
        if (IsThor)
        {
            var mode = _config.ThorMode;
            return string.Format(inv, "{0} · {1:0} Hz · {2:0.###} baud · {3:0} Hz · IFK+ FEC",
                mode.Name, _config.ThorFrequency, mode.Baud, mode.Bandwidth);
        }
        if (IsDomino)
        {
            var mode = _config.DominoexMode;
            return string.Format(inv, "{0} · {1:0} Hz · {2:0.###} baud · {3:0} Hz · IFK+",
                mode.Name, _config.DominoexFrequency, mode.Baud, mode.Bandwidth);
        }
        if (IsMfsk)
        {
            var mode = _config.MfskMode;
            return string.Format(inv, "{0} · {1:0} Hz · {2:0.###} baud · {3:0} Hz · FEC",
                mode.Name, _config.MfskFrequency, mode.Baud, mode.Bandwidth);
        }
        if (IsHell)
        {
            return string.Format(inv, "{0} · {1:0} Hz · {2:0.#} baud",
                Core.Hell.HellModes.Name(_config.HellSpeed), _config.HellFrequency, Core.Hell.HellModes.Baud(_config.HellSpeed));
        }
        // DTR and RTS are shown by name; any other keying method shows the localized CI-V text.
        string key = _config.CwKeying switch
        {
            CwKeyMethod.Dtr => "DTR",
            CwKeyMethod.Rts => "RTS",
            _ => Strings.T("CwKeyerCiv"),
        };
        // Example: 600 Hz, 20 WPM, DTR keying gives "CW · 600 Hz · TX 20 WPM · DTR".
        return string.Format(inv, "CW · {0:0} Hz · TX {1} WPM · {2}",
            _config.CwFrequency, _config.CwWpm, key);
    }

    // --- Responsive top bar ---------------------------------
    // The clock, frequency and meter panels share one row while they fit; otherwise the
    // frequency display moves to a second row below the clock and the meters.
    private void TopBar_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e) => QueueDisplayLayout();

    /// <summary>
    /// Collapses a burst of size changes into one layout pass at Loaded priority; while a pass is
    /// pending the flag makes further calls return at once.
    /// </summary>
    private void QueueDisplayLayout()
    {
        if (_displayLayoutQueued)
        {
            return;
        }
        _displayLayoutQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() =>
            {
                // The flag is cleared before the layout runs, so a size change caused by the
                // relayout itself can queue a fresh pass.
                _displayLayoutQueued = false;
                UpdateDisplayLayout();
            }));
    }

    private void UpdateDisplayLayout()
    {
        // Only the width left beside TopControls is shared by the three panels.
        double available = TopBarGrid.ActualWidth - TopControls.ActualWidth;
        if (available <= 0)
        {
            return;
        }
        double clockWidth = ClockPanel.DesiredSize.Width;
        double vfoWidth = VfoPanel.DesiredSize.Width;
        double meterWidth = SMeterPanel.DesiredSize.Width;
        // Desired sizes are zero before the panels are measured, and scaling against zero would be
        // meaningless, so the pass waits.
        if (clockWidth <= 0 || vfoWidth <= 0 || meterWidth <= 0)
        {
            return;
        }

        // Scale needed to fit all three panels side by side, capped at 1.
        double oneRowScale = Math.Min(1, available / (clockWidth + vfoWidth + meterWidth));
        // When stacked, row 0 holds the clock and meters and row 1 the frequency display, so the
        // wider of those two rows sets the scale.
        double clockMeterScale = Math.Min(1, available / Math.Max(clockWidth + meterWidth, vfoWidth));
        // Stacks only when one row would shrink below 90% and stacking gives more room. Example:
        // available 900, clock 300, VFO 500, meter 300 gives one-row 0.82 and stacked 1.0, so it
        // stacks.
        bool stacked = oneRowScale < 0.9 && clockMeterScale > oneRowScale;
        _displaysStacked = stacked;

        SetCell(ClockPanel, 0, 0, 1);
        if (stacked)
        {
            SetCell(SMeterPanel, 0, 1, 1);
            // The frequency display spans both columns of row 1, with an 8-pixel top gap from the
            // row above.
            SetCell(VfoPanel, 1, 0, 2);
            VfoPanel.Margin = new System.Windows.Thickness(12, 8, 0, 0);
        }
        else
        {
            SetCell(VfoPanel, 0, 1, 1);
            SetCell(SMeterPanel, 0, 2, 1);
            VfoPanel.Margin = new System.Windows.Thickness(12, 0, 0, 0);
        }
    }

    /// <summary>
    /// Row, column and span are always set together, so a span of 2 left over from the stacked
    /// layout is reset to 1 in the single-row layout.
    /// </summary>
    private static void SetCell(System.Windows.UIElement element, int row, int column, int columnSpan)
    {
        System.Windows.Controls.Grid.SetRow(element, row);
        System.Windows.Controls.Grid.SetColumn(element, column);
        System.Windows.Controls.Grid.SetColumnSpan(element, columnSpan);
    }

    // --- Weather reports ------------------------------------

    /// <summary>One weather/ship report, saved on a line of its own apart from the normal log.</summary>
    private static string SynopFilePath => Path.Combine(DataPaths.DataFolder, "synop.txt");

    /// <summary>
    /// Hooks the decoder's report event, binds the grid to the shared rows, and keeps the count
    /// text in step with every collection change; the final call shows the starting count.
    /// </summary>
    private void InitWeather()
    {
        _synop.ReportDecoded += OnSynopReport;
        SynopGrid.ItemsSource = _weatherRows;
        WeatherWindow.SetupGrid(SynopGrid);
        SynopPanelMenuItem.IsChecked = _config.ShowSynopPanel;
        _weatherRows.CollectionChanged += (_, _) => UpdateSynopCount();
        UpdateSynopCount();
    }

    private void UpdateSynopCount() => SynopCount.Text = Strings.T("WeatherCount", _weatherRows.Count);

    /// <summary>
    /// Fax and the receive-only RTTY broadcast types reuse the RTTY chain without transmitting.
    /// </summary>
    private bool IsReceiveOnly => IsFax || (_config.Mode == DigitalMode.Rtty && _config.RttyType is >= RttyType.Dwd50 and <= RttyType.Navtex);
    // NAVTEX has its own panel rather than the weather panel.
    private bool ShowsSynopPanel => _config.ShowSynopPanel && _config.Mode == DigitalMode.Rtty && IsReceiveOnly
        && _config.RttyType != RttyType.Navtex;

    /// <summary>Uses whichever classic weather or NAVTEX panel matches the selected RTTY broadcast.</summary>
    private void ApplyReceiveOnlyLayout()
    {
        // Collapsed rather than hidden, so the hidden parts give up their layout space.
        static System.Windows.Visibility Show(bool visible) => visible
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        bool ftx = IsFtx;
        // The transmission panel shows only for text modes, and not for the receive-only ones.
        bool txBar = IsTextMode;
        bool receiveOnly = txBar && IsReceiveOnly;
        // The TX panel is hidden for non-text modes and for receive-only text modes.
        bool hidden = !txBar || receiveOnly;
        RttyTxPanel.Visibility = Show(!hidden);
        // FTx keeps the splitter even though the text TX panel is hidden.
        TxSplitter.Visibility = Show(!hidden || ftx);
        // On the first hide, the current TX row height and scope width are saved (the actual size
        // if laid out, else the declared one); _rttyLayoutSaved makes this happen once per hide
        // and show cycle.
        if (hidden && !_rttyLayoutSaved)
        {
            _rttyTxHeight = TxRow.ActualHeight > 0 ? TxRow.ActualHeight : TxRow.Height.Value;
            _rttyScopeWidth = ScopeColumn.ActualWidth > 0 ? ScopeColumn.ActualWidth : ScopeColumn.Width.Value;
            _rttyLayoutSaved = true;
        }
        else if (!hidden && _rttyLayoutSaved)
        {
            // Restored within 130 to 700 pixels, so a saved 900 comes back as 700.
            TxRow.MinHeight = 130;
            TxRow.Height = new System.Windows.GridLength(Math.Clamp(_rttyTxHeight, 130, 700));
            _rttyLayoutSaved = false;
        }

        // Non-text modes collapse the scope column; the width is saved first only while the column
        // is open, so a zero is never stored as the user's width.
        if (!txBar)
        {
            if (ScopeColumn.Width.Value > 0)
            {
                _rttyScopeWidth = ScopeColumn.ActualWidth > 0 ? ScopeColumn.ActualWidth : ScopeColumn.Width.Value;
            }
            ScopeColumn.MinWidth = 0;
            ScopeColumn.Width = new System.Windows.GridLength(0);
        }
        else if (ScopeColumn.Width.Value < 1)
        {
            // A column under 1 pixel is reopened at the saved width, kept within 160 to 520.
            ScopeColumn.MinWidth = 160;
            ScopeColumn.Width = new System.Windows.GridLength(Math.Clamp(_rttyScopeWidth, 160, 520));
        }
        if (ftx)
        {
            // FTx uses its saved panel height, clamped to its limits, or Auto when no height is
            // saved (zero or less).
            TxRow.MinHeight = FtxTxMinHeight;
            TxRow.Height = _config.FtxTxPanelHeight > 0
                ? new System.Windows.GridLength(Math.Clamp(_config.FtxTxPanelHeight, FtxTxMinHeight, FtxTxMaxHeight))
                : System.Windows.GridLength.Auto;
        }
        else if (hidden)
        {
            TxRow.MinHeight = 0;
            // Non-text modes leave the row on Auto; receive-only text modes shrink it to zero.
            TxRow.Height = !txBar ? System.Windows.GridLength.Auto : new System.Windows.GridLength(0);
        }

        UpdateQsoPanelVisibility();
        UpdateServiceFrequencies();
        // A floating recent-QSO panel handles its own visibility; only the docked one is set here,
        // and it stays hidden in receive-only modes.
        if (!_config.RecentQsosFloating)
        {
            RecentPanel.Visibility = Show(_config.ShowRecentQsos && !IsReceiveOnly);
        }
        ApplySynopPanel();
    }

    /// <summary>
    /// The weather and NAVTEX panels share SynopRow and one splitter. The menu checks are synced to
    /// the config each time, and both collapse to zero height when neither panel shows.
    /// </summary>
    private void ApplySynopPanel()
    {
        bool weatherVisible = ShowsSynopPanel;
        bool navtexVisible = ShowsNavtexPanel;
        bool visible = weatherVisible || navtexVisible;
        SynopPanelMenuItem.IsChecked = _config.ShowSynopPanel;
        NavtexPanelMenuItem.IsChecked = _config.ShowNavtexPanel;
        SynopPanel.Visibility = weatherVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        NavtexPanel.Visibility = navtexVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        SynopSplitter.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        SynopSplitterRow.Height = new System.Windows.GridLength(visible ? 8 : 0);
        SynopRow.MinHeight = visible ? 80 : 0;
        // The NAVTEX height is used whenever its panel shows; either height is kept within 80 to
        // 900 pixels.
        double preferredHeight = navtexVisible ? _config.NavtexPanelHeight : _config.SynopPanelHeight;
        SynopRow.Height = new System.Windows.GridLength(visible ? Math.Clamp(preferredHeight, 80, 900) : 0);
        // Brings the newest row into view when a panel is shown.
        if (weatherVisible && _weatherRows.Count > 0)
        {
            SynopGrid.ScrollIntoView(_weatherRows[^1]);
        }
        if (navtexVisible && _navtexRows.Count > 0)
        {
            NavtexGrid.ScrollIntoView(_navtexRows[^1]);
        }
    }

    /// <summary>
    /// Stores the dragged height, rounded to whole pixels, for whichever panel is showing; a zero
    /// height is ignored so a collapsed row never overwrites the setting.
    /// </summary>
    private void SynopSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        if (SynopRow.ActualHeight <= 0)
        {
            return;
        }
        if (ShowsNavtexPanel)
        {
            _config.NavtexPanelHeight = Math.Round(SynopRow.ActualHeight);
            return;
        }
        _config.SynopPanelHeight = Math.Round(SynopRow.ActualHeight);
    }

    private void SynopHide_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _config.ShowSynopPanel = false;
        ApplySynopPanel();
        // A failed save is ignored, so the change still applies for this session.
        try { _config.Save(); } catch { }
    }

    private void SynopPanelMenu_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The menu item's check state becomes the new setting.
        _config.ShowSynopPanel = SynopPanelMenuItem.IsChecked;
        ApplySynopPanel();
        try { _config.Save(); } catch { }
    }


    /// <summary>Passes a decoded character on to the weather decoder.</summary>
    private void FeedWeather(char c) => _synop.Feed(c);

    private void SynopClear_Click(object sender, System.Windows.RoutedEventArgs e) => _weatherRows.Clear();

    private void OnSynopReport(RttyStation.Core.Weather.SynopReport report)
    {
        // The row is stamped with the current UTC time.
        var row = new WeatherRow(report, DateTime.UtcNow);
        // a report heard again among the recent rows moves to the end instead of appearing twice
        int duplicate = -1;
        // Searches from the newest row back over at most the last 400: with 1000 rows it checks
        // indices 999 down to 600. A match older than that stays, and the new row is simply added.
        for (int i = _weatherRows.Count - 1; i >= 0 && i >= _weatherRows.Count - 400; i--)
        {
            if (_weatherRows[i].Key == row.Key)
            {
                duplicate = i;
                break;
            }
        }
        // a dubious report never replaces a clean one, however recent it is
        if (duplicate >= 0)
        {
            // In every other duplicate case the old row is removed and the new one appended, so a
            // repeated report ends up last.
            if (report.Dubious && !_weatherRows[duplicate].Report.Dubious)
            {
                return;
            }
            _weatherRows.RemoveAt(duplicate);
        }
        _weatherRows.Add(row);
        // Oldest rows are dropped from the front until the list is back within MaxWeatherRows.
        while (_weatherRows.Count > MaxWeatherRows)
        {
            _weatherRows.RemoveAt(0);
        }
        // The weather window was given the same collection, so it only needs to scroll to the new
        // last row.
        _weatherWindow?.ScrollToLast();
        // only scroll the list itself to the new line when the panel is actually visible
        if (SynopPanel.IsVisible)
        {
            SynopGrid.ScrollIntoView(row);
        }
        ShowWeatherOnMap(report);
        // Appends the UTC time with the raw report, then the decoded line indented, to synop.txt
        // in UTF-8. A write failure is ignored, so the report still reaches the list and the
        // status bar.
        try { File.AppendAllText(SynopFilePath, $"{row.ReceivedUtc:yyyy-MM-dd HH:mm:ss} UTC  {report.Raw}{Environment.NewLine}    {row.Line}{Environment.NewLine}", System.Text.Encoding.UTF8); } catch { }
        StatusText.Text = row.Line;
    }

    /// <summary>Places the reporting station on the map, next to stations heard over digital modes.</summary>
    private void ShowWeatherOnMap(RttyStation.Core.Weather.SynopReport r)
    {
        // Needs the map option on and both latitude and longitude present.
        if (!_config.WeatherOnMap || r.Lat is not { } lat || r.Lon is not { } lon)
        {
            return;
        }
        // the station index supplies both the name and the country; a ship describes its own place
        string name = r.Info is not null
            ? r.Info.Name + " (" + r.Info.Country + ")"
            : r.IsShip ? RttyStation.Core.Weather.SynopText.Describe(r).Place : r.Station;
        // Added to the heard stations with the label "SYNOP" and the current UTC time.
        _heard.Add(new Core.Map.HeardStation(r.Station, lat, lon, true, null, name, null, "SYNOP", null, false, DateTime.UtcNow));
    }

    /// <summary>
    /// Keeps a single weather window: an open one is brought forward, and its Closed handler clears
    /// the reference so the next click builds a new one.
    /// </summary>
    private void WeatherMenu_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_weatherWindow is not null)
        {
            _weatherWindow.Activate();
            return;
        }
        _weatherWindow = new WeatherWindow(_config, _weatherRows) { Owner = this };
        _weatherWindow.ClearRequested += () => _weatherRows.Clear();
        // Turning the map option on places every current row on the map; the config is saved after
        // any change to the option.
        _weatherWindow.MapOptionChanged += () =>
        {
            if (_config.WeatherOnMap)
            {
                foreach (var row in _weatherRows)
                {
                    ShowWeatherOnMap(row.Report);
                }
            }
            try { _config.Save(); } catch { }
        };
        _weatherWindow.Closed += (_, _) => _weatherWindow = null;
        _weatherWindow.Show();
    }

    /// <summary>
    /// Redraws the decoded weather cells with the language now in effect; the rows are rebuilt from their
    /// decoded reports, so nothing is lost in translation.
    /// </summary>
    private void RefreshWeatherTexts()
    {
        // Report and receive time are copied before Clear empties the list, so the rebuilt rows
        // keep their original times while their text follows the new language.
        var kept = _weatherRows.Select(r => (r.Report, r.ReceivedUtc)).ToList();
        _weatherRows.Clear();
        foreach (var (report, received) in kept)
        {
            _weatherRows.Add(new WeatherRow(report, received));
        }
        WeatherWindow.SetupGrid(SynopGrid);
        UpdateSynopCount();
        // Closing raises Closed, which clears _weatherWindow, so the menu handler then builds a
        // fresh window in the new language instead of bringing the old one forward.
        if (_weatherWindow is not null)
        {
            _weatherWindow.Close();
            WeatherMenu_Click(this, new System.Windows.RoutedEventArgs());
        }
    }

    // --- WSPR panel ---------------------------------------

    /// <summary>WSPR panel: weak-signal beacon reception and automatic TX.</summary>
    private bool IsWspr => _config.Mode == DigitalMode.Wspr;
    private static string WsprSpotsPath => Path.Combine(DataPaths.DataFolder, "wspr-spots.txt");

    private void InitWspr()
    {
        // While true, the selection handlers ignore the programmatic changes below; the finally
        // block resets it even if filling fails.
        _wsprInit = true;
        try
        {
            foreach (int dbm in WsprPowers)
            {
                // dBm to watts is 10^((dBm−30)/10): 37 dBm gives 5.01 W, shown as "5 W"; 23 dBm
                // gives 0.1995 W, shown as "200 mW".
                double watts = Math.Pow(10, (dbm - 30) / 10.0);
                string label = watts >= 1
                    ? watts.ToString(watts >= 10 ? "0" : "0.#", CultureInfo.InvariantCulture) + " W"
                    : (watts * 1000).ToString(watts * 1000 >= 10 ? "0" : "0.#", CultureInfo.InvariantCulture) + " mW";
                WsprPowerCombo.Items.Add(new ComboBoxItem { Content = $"{dbm} dBm  ({label})", Tag = dbm });
            }
            // Selects the item tagged with the configured power; if none matches, nothing is
            // selected.
            WsprPowerCombo.SelectedItem = WsprPowerCombo.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => i.Tag is int d && d == _config.WsprPowerDbm);
            foreach (var (band, mhz) in Core.Wspr.WsprBandPlan.Bands)
            {
                WsprBandCombo.Items.Add(new ComboBoxItem
                {
                    Content = $"{band,-6} {mhz.ToString("0.0000", CultureInfo.InvariantCulture)} MHz",
                    Tag = band,
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("MonoFont"),
                });
            }
            WsprTxFreqSpin.SetValueSilently((int)_config.WsprTxFrequency);
            WsprTxPctSpin.SetValueSilently(_config.WsprTxPercent);
            // Spinner values set after this point pass through SetWsprTxFrequency and its clamp.
            WsprTxFreqSpin.ValueChanged += v => SetWsprTxFrequency(v);
            WsprTxPctSpin.ValueChanged += v =>
            {
                _config.WsprTxPercent = v;
                UpdateWsprState();
            };
        }
        finally
        {
            _wsprInit = false;
        }
        RefreshWsprMessage();
    }

    /// <param name="fromFile">True when the audio comes from a file; the engine then follows the file's clock.</param>
    private void EnsureWsprEngine(int sampleRate, bool fromFile)
    {
        // In any other mode the engine is dropped. In WSPR mode each call replaces it with a new
        // engine that reads time from UtcNow unless it follows a file.
        if (!IsWspr)
        {
            _wspr = null;
            return;
        }
        var engine = new Core.Wspr.WsprLiveEngine(sampleRate, () => UtcNow);
        if (fromFile)
        {
            engine.UseFileClock();
        }
        // Decoded periods are only queued in _wsprResults here, not handled.
        engine.PeriodDecoded += r => _wsprResults.Enqueue(r);
        _wspr = engine;
    }

    /// <summary>
    /// Does nothing while no engine exists.
    /// </summary>
    private void FeedWspr(float[] samples) => _wspr?.ProcessAudio(samples);

    private void SetWsprTxFrequency(double hz)
    {
        // Rounded and kept within 1400 to 1600 Hz, so 1623.4 becomes 1600; the spinner is updated
        // silently so the clamped value shows without firing again.
        _config.WsprTxFrequency = Math.Round(Math.Clamp(hz, 1400, 1600));
        WsprTxFreqSpin.SetValueSilently((int)_config.WsprTxFrequency);
    }

    private void WsprPower_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made while filling the list and items without an int tag.
        if (_wsprInit || WsprPowerCombo.SelectedItem is not ComboBoxItem { Tag: int dbm })
        {
            return;
        }
        _config.WsprPowerDbm = dbm;
        RefreshWsprMessage();
    }

    private void WsprBand_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_wsprInit || WsprBandCombo.SelectedItem is not ComboBoxItem { Tag: string band })
        {
            return;
        }
        TuneToBandPlan(band);
    }

    private void WsprEnable_Click(object sender, RoutedEventArgs e)
    {
        // Turning on needs a message that encodes, and an error is shown otherwise; turning off is
        // always allowed.
        if (!_wsprTxEnabled && BuildWsprMessage(true) is null)
        {
            return;
        }
        _wsprTxEnabled = !_wsprTxEnabled;
        UpdateWsprState();
    }

    private void WsprTxNext_Click(object sender, RoutedEventArgs e)
    {
        // Queues one transmission for the next period even while the automatic beacon is off, but
        // only for a message that encodes.
        if (BuildWsprMessage(true) is null)
        {
            return;
        }
        _wsprTxNext = true;
        UpdateWsprState();
    }

    private void WsprHalt_Click(object sender, RoutedEventArgs e) => HaltWsprTx();

    private void HaltWsprTx()
    {
        // Both flags are cleared; the running transmission is aborted only when it is a WSPR one.
        _wsprTxEnabled = false;
        _wsprTxNext = false;
        if (_wsprTransmitting)
        {
            _tx.Abort();            // the current transmission ends here
        }
        UpdateWsprState();
    }

    private void WsprClear_Click(object sender, RoutedEventArgs e) => WsprList.Items.Clear();

    private Core.Wspr.WsprMessage? BuildWsprMessage(bool showError)
    {
        // Call and locator are trimmed and upper-cased, and the locator is cut to four characters:
        // "jo22ab" becomes "JO22". A shorter locator is passed on unchanged.
        string locator = (_config.MyLocator ?? "").Trim().ToUpperInvariant();
        var m = new Core.Wspr.WsprMessage((_config.MyCall ?? "").Trim().ToUpperInvariant(),
            locator.Length >= 4 ? locator[..4] : locator, _config.WsprPowerDbm);
        try
        {
            // Encoding serves only as a check, and its result is discarded; an ArgumentException
            // marks the message invalid, while other exceptions are not caught.
            Core.Wspr.WsprCodec.Encode(m);
            return m;
        }
        catch (ArgumentException ex)
        {
            if (showError)
            {
                MessageBox.Show(this, Strings.T("WsprBadMessage", ex.Message), "WSPR",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return null;
        }
    }

    private void RefreshWsprMessage()
    {
        var m = BuildWsprMessage(false);
        // An invalid message shows the raw call and locator followed by "?" in the warning brush.
        WsprMessageText.Text = m?.ToString() ?? _config.MyCall + " " + _config.MyLocator + " ?";
        WsprMessageText.SetResourceReference(TextBlock.ForegroundProperty, m is null ? "TxEchoBrush" : "TextPrimaryBrush");
        UpdateWsprState();
    }

    private void UpdateWsprState()
    {
        // While transmitting, the state text and colour come from resources; otherwise the text is
        // set directly.
        if (_wsprTransmitting)
        {
            WsprStateText.SetResourceReference(TextBlock.TextProperty, "L_WsprStateTx");
            WsprStateText.SetResourceReference(TextBlock.ForegroundProperty, "TxBadgeBrush");
        }
        else
        {
            WsprStateText.Text = _wsprTxNext ? Strings.T("WsprStateNext")
                : _wsprTxEnabled ? Strings.T("WsprStateEnabled", _config.WsprTxPercent) : Strings.T("");
            WsprStateText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        }
        WsprBadge.SetResourceReference(Border.BackgroundProperty, _wsprTransmitting ? "TxBadgeBrush" : "RxBadgeBrush");
        // The enable button is highlighted while automatic TX is on; ClearValue returns it to its
        // style defaults.
        if (_wsprTxEnabled)
        {
            WsprEnableButton.SetResourceReference(Control.BackgroundProperty, "TxButtonBrush");
            WsprEnableButton.Foreground = Brushes.White;
        }
        else
        {
            WsprEnableButton.ClearValue(Control.BackgroundProperty);
            WsprEnableButton.ClearValue(Control.ForegroundProperty);
        }
    }

    /// <summary>
    /// WSPR automatic transmission: decided once per two-minute period, shortly after it begins. A queued message is
    /// always sent; otherwise the enabled beacon sends with a WsprTxPercent chance, never in the period right after
    /// its last transmission.
    /// </summary>
    private void TickWsprTx(double now)
    {
        // Nothing happens while the transmitter is busy or when neither the beacon nor a queued
        // message is active.
        if (_tx.IsTransmitting || (!_wsprTxEnabled && !_wsprTxNext))
        {
            return;
        }
        // Whole periods since the epoch and the seconds into the current one: with 120-second
        // periods, now = 250 gives period 2 and 10 seconds in.
        long period = (long)Math.Floor(now / Core.Wspr.WsprCodec.PeriodSeconds);
        double into = now - period * Core.Wspr.WsprCodec.PeriodSeconds;
        double start = 1 - Transmitter.BufferedStartLeadSeconds;
        // The decision window runs from 1 second minus the buffered start lead for 2 seconds; with
        // a 0.5 s lead that is 0.5 to 2.5 s into the period.
        if (into < start || into > start + 2 || period == _wsprLastDecidedPeriod)
        {
            return;
        }
        // The period is recorded before the random draw, so repeated ticks inside the window
        // cannot roll again.
        _wsprLastDecidedPeriod = period;
        // A queued message always sends. The beacon skips the period right after its last
        // transmission and otherwise sends when Next(100), which gives 0 to 99, is below the
        // percent: at 20, one draw in five sends.
        bool send = _wsprTxNext
            || (_wsprTxEnabled && period != _wsprLastTxPeriod + 1 && Random.Shared.Next(100) < _config.WsprTxPercent);
        if (!send)
        {
            return;
        }
        _wsprTxNext = false;
        // Passes how far this tick fell past the window start, along with the period.
        StartWsprTransmission(into - start, period);
    }
}
