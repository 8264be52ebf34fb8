/*
 * Handles the main window's menu commands, macro keys, settings dialog, QSO logging and panel
 * layout. Macros are expanded by Macros.Prepare, written into the TX view and may start
 * transmission. Settings and macro dialogs change the shared _config, after which the window
 * reapplies the affected UI and saves. A QSO is built from the entry boxes and the rig VFO,
 * confirmed in a summary dialog, then written to the local file and each configured log
 * destination, with failures gathered into one warning. Dialogs that would change transmission or
 * logging are refused while _tx is transmitting, and every _config.Save failure is silently
 * ignored.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using RttyStation.App.Radio;
using RttyStation.Core.Config;
using RttyStation.Core.Ftx;
using RttyStation.Core.Localization;
using RttyStation.Core.Log;
using RttyStation.Core.Rig;
using RttyStation.Core.Tx;
using Effects = System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace RttyStation.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs macro number index from the current mode's set; indexes outside the list are ignored,
    /// and nothing happens outside a text mode.
    /// </summary>
    private void RunMacro(int index)
    {
        var macros = CurrentMacros;
        if (index < 0 || index >= macros.Count || !IsTextMode) return;

        var def = macros[index].Item2;
        var prepared = Macros.Prepare(def.Text, BuildMacroContext());
        if (prepared.ClearRx)
            ClearRx_Click(this, new RoutedEventArgs());
        if (prepared.SerialDelta != 0)
        {
            // Applies the serial change requested by the macro, never going below 1: serial 1 with
            // a delta of -1 gives 0, which is raised to 1.
            _config.ContestSerial = Math.Max(1, _config.ContestSerial + prepared.SerialDelta);
            UpdateSerialText();
        }
        // The TX text is cleared only while idle, so text that is being sent is never wiped
        // mid-transmission.
        if (prepared.ClearTx || def.EraseTx)
            if (!_tx.IsTransmitting)
                _txView?.Clear();

        var text = prepared.Text;
        // Starts the macro on a fresh line only when the TX view already has text that does not
        // end in a newline, and the macro itself does not begin with one.
        if (def.StartOnNewLine &&
            _txView is not null &&
            _txView.Text.Length > 0 &&
            !_txView.Text.EndsWith('\n') &&
            !text.StartsWith('\n'))
            text = "\n" + text;

        // The <RX> and <LOG> markers are removed before remembering the text, so a macro made only
        // of markers or spaces leaves the previous _lastMacroText in place.
        var stripped = text.Replace("<RX>", "").Replace("<LOG>", "").Trim();
        if (stripped.Length > 0)
            _lastMacroText = stripped;
        _txView?.AppendAtEnd(text);
        // A macro set to send immediately starts TX only when idle; otherwise the text just waits
        // in the TX view, which gets focus.
        if (def.SendImmediately && !_tx.IsTransmitting)
            StartTx();
        else
            _txView?.Focus();
    }

    /// <summary>
    /// Edits one visible macro key; out-of-range indexes are ignored.
    /// </summary>
    private void EditMacro(int index)
    {
        var macros = CurrentMacros;
        if (index < 0 || index >= macros.Count)
            return;

        // Each CurrentMacros entry pairs a visible key with its position in AllMacros, so the
        // edited macro is stored back at globalIndex, not at index.
        var (globalIndex, def) = macros[index];
        var dialog = new MacroEditWindow(
            Strings.T("MacroTitle", MacroManagerWindow.KeyName(index)),
            def,
            MacroManagerWindow.DefaultFor(_config.Mode, def))
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
            return;

        _config.AllMacros[globalIndex] = dialog.Result;
        BuildMacroButtons();
        // A failed save is ignored; the edited macro still stays in memory and on the buttons.
        try { _config.Save(); } catch { }
    }

    private void MenuMacros_Click(object sender, RoutedEventArgs e)
    {
        // Buttons are rebuilt and the configuration saved only when the manager dialog is
        // accepted.
        var dialog = new MacroManagerWindow(_config, _config.Mode) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;

        BuildMacroButtons();
        try { _config.Save(); } catch { }
    }

    private void MenuSettings_Click(object sender, RoutedEventArgs e)
    {
        // The menu Tag carries the tab number as a string; a missing or non-numeric Tag opens the
        // Receive tab (the first).
        var tab = sender is MenuItem mi && mi.Tag is string t && int.TryParse(t, out var tabIndex)
            ? (SettingsTab)tabIndex
            : SettingsTab.Receive;
        OpenSettings(tab);
    }

    /// <summary>
    /// Opens the settings dialog on the given tab, but refuses while transmitting.
    /// </summary>
    private void OpenSettings(SettingsTab tab)
    {
        if (_tx.IsTransmitting)
        {
            MessageBox.Show(this, Strings.T("StopTxFirstSettings"), Strings.T("SettingsTitle"));
            return;
        }

        // These values are taken before the dialog, which edits _config directly, so that
        // afterwards the code can tell what changed.
        var oldDevice = _config.AudioInputDevice;
        var oldWorkedSource = WorkedSourceSignature();
        var oldSplitMode = _config.SplitMode;
        var dialog = new SettingsWindow(_config, tab, _tx) { Owner = this };

        if (dialog.ShowDialog() != true)
            return;

        // drop split when the user disables it
        if (oldSplitMode == SplitMode.Rig && _config.SplitMode != SplitMode.Rig)
            _txSplit.Clear(Rig);
        // The rig is reconfigured after any split has been cleared, so the cleared split is not
        // left behind on the radio.
        _tx.ConfigureRig(_config);

        ApplySettings();
        ApplyWaterfallBand();
        DrawScale();
        ApplyContestUi();
        ApplyRecentLayout();
        UpdateContestFiles();
        UpdateParamsText();
        // The worked-before index is reloaded only when a setting that feeds it has changed,
        // comparing the joined signature from before and after.
        if (oldWorkedSource != WorkedSourceSignature())
            LoadWorkedIndex();
        if (IsTextMode)
            ApplyTextModeControls();
        // re-align the RTTY type with the current baud rate and shift
        _config.RttyType = RttyPresets.Match(_config.BaudRate, _config.Shift, _config.RttyType);
        SyncRttyTypeControls();
        UpdateSitorDecoder();
        if (_qso is not null)
        {
            // regenerate with the new station data, keeping DxCall, report sent and the current step
            var next = _qso.Next;
            _qso.SetStation(_config.MyCall, _config.MyLocator);
            _qso.Generate(_qso.DxCall, _qso.ReportSent);
            _qso.Next = next;
            RefreshMessages();
        }

        try { _config.Save(); } catch { }

        // Audio is restarted only if it was running and the input device changed; otherwise the
        // stream is left alone.
        if (_audio.IsRunning && oldDevice != _config.AudioInputDevice)
        {
            StopSource();
            StartListening(false);
        }
    }

    /// <summary>
    /// Joins every setting that decides where worked-before data comes from into one "|"-separated
    /// string; a change to any field changes the string.
    /// </summary>
    private string WorkedSourceSignature()
    {
        return string.Join("|",
            _config.WorkedAdifPath,
            _config.Log4OmDbEnabled,
            _config.Log4OmDbType,
            _config.Log4OmDbHost,
            _config.Log4OmDbPort,
            _config.Log4OmDbName,
            _config.Log4OmDbUser,
            _config.Log4OmDbPasswordProtected,
            _config.Log4OmSqlitePath,
            _config.Log4OmRefreshMinutes);
    }
    /// <summary>
    /// Chooses the status line by mode, checked in this order with the first match winning; RTTY is
    /// the fallback.
    /// </summary>
    private void UpdateParamsText()
    {
        if (IsSstv)
        {
            ParamsText.Text = Strings.T("SstvParams");
            return;
        }

        if (IsFax)
        {
            ParamsText.Text = Strings.T("FaxParams",
                _config.FaxLpm,
                _config.FaxIoc,
                _config.FaxAutomatic ? "APT" : Strings.T("FaxManualShort"));
            return;
        }

        if (IsToneMode)
        {
            ParamsText.Text = TextParamsText();
            return;
        }

        if (IsWspr)
        {
            ParamsText.Text = "WSPR · 2 min · 1400-1600 Hz · 1.46 baud · 4-FSK";
            return;
        }

        if (IsFtx)
        {
            ParamsText.Text = Strings.T("FtxParams",
                ProtocolLabel,
                SlotSeconds.ToString("0.#", CultureInfo.InvariantCulture),
                _config.FtxRxFrequency.ToString("0", CultureInfo.InvariantCulture));
            return;
        }

        // For RTTY at 45.45 baud and 170 Hz shift with ATC on, this gives the preset short name
        // plus "45.45 Bd · 170 Hz · ATC"; invariant culture keeps a decimal point in every
        // language.
        var baud = _config.BaudRate.ToString(CultureInfo.InvariantCulture);
        var shift = _config.Shift.ToString(CultureInfo.InvariantCulture);
        var parts = new List<string>
        {
            RttyPresets.ShortName(_config.RttyType) + " " + baud + " Bd",
            shift + " Hz"
        };
        if (_config.Atc) parts.Add("ATC");
        if (_config.Afc) parts.Add("AFC");
        // USOS is shown only when enabled and the current RTTY preset allows unshift-on-space.
        if (_config.UnshiftOnSpace && RttyPresets.AllowsUnshiftOnSpace(_config.RttyType)) parts.Add("USOS");
        ParamsText.Text = string.Join(" · ", parts);
    }

    /// <summary>
    /// FTx modes use their own manual logging path; all other modes open the QSO summary.
    /// </summary>
    private void LogButton_Click(object sender, RoutedEventArgs e)
    {
        if (IsFtx)
            OpenFtxLogManually();
        else
            OpenQsoSummary();
    }

    private void NewQso_Click(object sender, RoutedEventArgs e)
    {
        ClearQsoFields();
    }

    /// <summary>
    /// Builds a QSO record from the entry boxes and the rig, and logs it once the user confirms the
    /// summary dialog.
    /// </summary>
    private void OpenQsoSummary()
    {
        if (_tx.IsTransmitting)
        {
            MessageBox.Show(this, Strings.T("StopTxFirstLog"), "Log");
            return;
        }
        var now = DateTime.UtcNow;
        var vfo = Rig.ReadVfo();
        // An RX frequency is recorded only when the rig reports split; the main frequency is the
        // rig's TX frequency, otherwise the last used one, and may be null.
        var frequencyRx = vfo?.Split == true ? vfo.RxMHz : (double?)null;
        var mhz = vfo?.TxMHz ?? _config.LastFrequencyMHz;
        // The origin label tells the user where the frequency came from: entered by hand, last
        // used, from the radio, or from the radio in split.
        var freqOrigin = vfo is null
            ? (_config.LastFrequencyMHz is null ? Strings.T("FreqEnter") : Strings.T("FreqLastUsed"))
            : (vfo.Split == true ? Strings.T("FreqFromRadioSplit") : Strings.T("FreqFromRadio"));
        var qso = new QsoRecord
        {
            Call = CallBox.Text.Trim(),
            Mode = TextModeName,
            TimeOnUtc = _qsoStartUtc ?? now,
            TimeOffUtc = now,
            FrequencyMHz = mhz,
            FrequencyRxMHz = frequencyRx,
            RstSent = string.IsNullOrWhiteSpace(RstBox.Text) ? "599" : RstBox.Text.Trim(),
            RstReceived = string.IsNullOrWhiteSpace(RstRcvdBox.Text) ? "599" : RstRcvdBox.Text.Trim(),
            Name = NameBox.Text.Trim(),
            Qth = QthBox.Text.Trim(),
            ExchangeSent = _config.MyExchange,
            ExchangeReceived = ExchRcvdBox.Text.Trim(),
            SerialSent = ContestSerialForNewQso(),
            ContestId = ContestIdForNewQso(),
            StationCallsign = _config.MyCall,
            MyGridsquare = _config.MyLocator
        };

        var dialog = new QsoSummaryWindow(qso, freqOrigin) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;

        LogQso(qso, clearFields: true);
    }

    /// <summary>
    /// Logs a QSO locally and to every configured destination; no failure stops the steps that
    /// follow, and each failure adds one line to a single warning.
    /// </summary>
    private void LogQso(QsoRecord qso, bool clearFields)
    {
        string? message = null;

        try
        {
            // The local file is written first, and the log window is told only when that succeeds.
            LogSender.AppendToFile(qso, null);
            LogWindow.NotifyChanged();
        }
        catch (Exception ex)
        {
            message = Strings.T("AdifCopyFailed") + ex.Message;
        }

        foreach (var (destination, error) in LogSender.SendAll(qso, _config.LogDestinations, AboutWindow.AppVersion))
            message = (message is null ? "" : message + "\n") +
                      Strings.T("LogSendFailed", destination.Target) + error;

        // Contest files are updated only for QSOs that carry a contest ID.
        if (qso.ContestId.Length > 0)
        {
            var error = UpdateContestFiles();
            if (error is not null)
                message = (message is null ? "" : message + "\n") + error;
        }

        // A QSO without a frequency leaves the remembered last frequency unchanged.
        if (qso.FrequencyMHz is not null)
            _config.LastFrequencyMHz = qso.FrequencyMHz;

        // The worked index and legend are updated at once, so the new call shows as worked without
        // waiting for a reload.
        _worked.Add(qso.Call, qso.Band, qso.Gridsquare);
        BuildWorkedLegend();
        CountLoggedQso(qso);

        try { _config.Save(); } catch { }
        CheckDupe();
        _liveLoggedCall = qso.Call;

        // ClearQsoFields refreshes the serial text itself, so only the keep-fields path needs the
        // explicit call.
        if (clearFields)
            ClearQsoFields();
        else
            UpdateSerialText();

        // With no errors, the window title shows the logged call and end time, for example a QSO
        // ended at 14:07 UTC shows 14:07.
        if (message is not null)
            MessageBox.Show(this, message, "Log", MessageBoxButton.OK, MessageBoxImage.Warning);
        else
            Title = Strings.T("LastQsoTitle", qso.Call, qso.TimeOffUtc.ToString("HH:mm", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Resets the entry boxes for the next contact, with both RST fields back to 599; clearing
    /// _qsoStartUtc makes the next QSO use its logging time as start time.
    /// </summary>
    private void ClearQsoFields()
    {
        CallBox.Clear();
        RstBox.Text = "599";
        RstRcvdBox.Text = "599";
        NameBox.Clear();
        QthBox.Clear();
        ExchRcvdBox.Clear();
        _qsoStartUtc = null;
        UpdateSerialText();
    }

    private void MenuQsoLog_Click(object sender, RoutedEventArgs e)
    {
        OpenQsoLog();
    }

    /// <summary>
    /// Keeps a single log window: a loaded one is brought forward, and the Closed handler clears
    /// the field so the next call creates a new window.
    /// </summary>
    private void OpenQsoLog()
    {
        if (_logWindow is { IsLoaded: true })
        {
            _logWindow.Activate();
            return;
        }
        _logWindow = new LogWindow(_config) { Owner = this };
        _logWindow.Closed += (_, _) => _logWindow = null;
        _logWindow.Show();
    }

    /// <summary>
    /// In contest mode shows the contest serial padded to three digits (7 becomes "007") with the
    /// contest log count, in bold accent colour; the resource reference makes the colour follow
    /// theme changes.
    /// </summary>
    private void UpdateSerialText()
    {
        if (_config.ContestMode)
        {
            SerialText.Text = Strings.T("ContestSerialText",
                _config.ContestSerial.ToString("000", CultureInfo.InvariantCulture),
                _config.ContestLog.Count);
            SerialText.FontWeight = FontWeights.Bold;
            SerialText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        }
        else
        {
            // Clearing the local values lets the style and theme decide weight and colour again.
            SerialText.Text = $"NR {_config.NextSerial:000}";
            SerialText.ClearValue(TextBlock.FontWeightProperty);
            SerialText.ClearValue(TextBlock.ForegroundProperty);
        }
    }

    private void ApplyPanelSizes()
    {
        // Saved sizes are clamped to the current limits, so a saved waterfall height of 1200 opens
        // at 900.
        WaterfallRow.Height = new GridLength(Math.Clamp(_config.WaterfallHeight, WaterfallRow.MinHeight, 900));
        ScopeColumn.Width = new GridLength(Math.Clamp(_config.ScopeWidth, ScopeColumn.MinWidth, ScopeColumn.MaxWidth));
        TxRow.Height = new GridLength(Math.Clamp(_config.TxPanelHeight, TxRow.MinHeight, 700));
        SetFtxListShare(_config.FtxActivityShare);
    }

    /// <summary>
    /// Recomputes the largest heights for the TX and waterfall rows so that dragging one cannot
    /// push the fixed rows out of view; it needs at least nine rows and a measured window.
    /// </summary>
    private void MainArea_LayoutUpdated(object? sender, EventArgs e)
    {
        var rows = MainArea.RowDefinitions;
        if (rows.Count < 9 || MainArea.ActualHeight <= 0) return;

        // Keep the row being dragged growable; measure how large the other elastic
        // row can become without squeezing the mandatory controls and TX soft keys.
        double controlsHeight = rows[0].ActualHeight + rows[2].ActualHeight + rows[4].ActualHeight +
                                rows[6].ActualHeight + rows[7].ActualHeight + rows[8].ActualHeight;
        // Example: an 800 px area with 300 px of fixed rows and a 100 px minimum for row 3 leaves
        // 400 px; with the waterfall at 262 px, the TX row may grow to 138 px, or its minimum if
        // larger.
        double available = MainArea.ActualHeight - controlsHeight - rows[3].MinHeight;
        double maxTx = IsFtx ? FtxTxMaxHeight : double.PositiveInfinity;
        double txMax = Math.Max(TxRow.MinHeight, Math.Min(maxTx, available - WaterfallRow.ActualHeight));
        double waterfallMax = Math.Max(WaterfallRow.MinHeight, available - TxRow.ActualHeight);

        // Writing MaxHeight only when it moves by more than half a pixel keeps the handler from
        // setting it again on each layout pass that the change itself triggers.
        if (Math.Abs(TxRow.MaxHeight - txMax) > 0.5) TxRow.MaxHeight = txMax;
        if (Math.Abs(WaterfallRow.MaxHeight - waterfallMax) > 0.5) WaterfallRow.MaxHeight = waterfallMax;
    }

    /// <summary>
    /// Splits the FTx area between the activity list and RX list as star widths; the share is held
    /// between 0.15 and 0.85, so 0.6 gives 0.6* and 0.4*.
    /// </summary>
    private void SetFtxListShare(double share)
    {
        share = Math.Clamp(share, 0.15, 0.85);
        ActivityColumn.Width = new GridLength(share, GridUnitType.Star);
        RxListColumn.Width = new GridLength(1 - share, GridUnitType.Star);
    }

    /// <summary>
    /// Double-clicking a splitter restores that panel's default size; the FTx TX case must be
    /// tested before the plain TX case, or the plain one would catch it.
    /// </summary>
    private void Splitter_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender == WaterfallSplitter)
            WaterfallRow.Height = new GridLength(262);
        else if (sender == ScopeSplitter)
            ScopeColumn.Width = new GridLength(230);
        else if (sender == TxSplitter && IsFtx)
        {
            _config.FtxTxPanelHeight = 0;
            TxRow.Height = GridLength.Auto;
        }
        else if (sender == TxSplitter)
            TxRow.Height = new GridLength(170);
        else if (sender == FtxListSplitter)
            SetFtxListShare(0.6);
        e.Handled = true;
    }

    /// <summary>
    /// Languages and LanguageNames are parallel arrays read by the same index, and only the current
    /// language is checked.
    /// </summary>
    private void BuildLanguageMenu()
    {
        LanguageMenuItem.Items.Clear();
        for (int i = 0; i < Strings.Languages.Length; i++)
        {
            var code = Strings.Languages[i];
            var item = new MenuItem { Header = Strings.LanguageNames[i], IsCheckable = true, IsChecked = code == Strings.Current };
            item.Click += (_, _) => ChangeLanguage(code);
            LanguageMenuItem.Items.Add(item);
        }
    }

    private void ChangeLanguage(string language)
    {
        // Clicking a checkable item toggles its tick, so choosing the current language just
        // rebuilds the menu to restore the correct tick.
        if (language == Strings.Current)
        {
            BuildLanguageMenu();
            return;
        }

        LanguageManager.Apply(language);
        _config.Language = language;

        // values set in code-behind are snapshot from the current language,
        // so rebuild the ones that main-window code writes programmatically
        SquelchText.Text = FormatSquelchForMode(SquelchSlider.Value);
        UpdateSerialText();
        UpdateRxFrequencyTitle();
        UpdateParamsText();
        RefreshFtxParameterTexts();
        BuildWorkedLegend();
        BuildMacroButtons();
        RefreshImageTexts();
        BuildModeCombo();
        RefreshWeatherTexts();
        RefreshNavtexTexts();
        _serviceListType = null;
        UpdateServiceFrequencies();
        BuildLanguageMenu();

        try { _config.Save(); } catch { }
    }

    /// <summary>
    /// The menu item has already toggled its check state, which becomes the new theme setting.
    /// </summary>
    private void DarkThemeMenu_Click(object sender, RoutedEventArgs e)
    {
        _config.DarkTheme = DarkThemeMenuItem.IsChecked;
        ThemeManager.Apply(_config.DarkTheme);

        SMeter.Refresh();
        UpdateFrequencyDisplay();
        DrawScale();
        _txView?.ApplyTheme();
        // The TX badge brushes are set in code while transmitting, so they are fetched again from
        // the new theme.
        if (_tx.IsTransmitting)
        {
            TxBorder.BorderBrush = ThemeManager.Get("TxBadgeBrush");
            TxStateText.Foreground = ThemeManager.Get("TxBadgeBrush");
        }

        try { _config.Save(); } catch { }
    }

    private void MenuExit_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void MenuResetLayout_Click(object sender, RoutedEventArgs e)
    {
        // The FTx TX height is reset in the configuration in every mode, but the row switches to
        // automatic height only while FTx is shown.
        _config.FtxTxPanelHeight = 0;
        if (IsFtx)
        {
            TxRow.Height = GridLength.Auto;
        }
        WaterfallRow.Height = new GridLength(262);
        SetFtxListShare(0.6);
        if (_rttyLayoutSaved)
        {
            // the RTTY geometry is held aside: reset the saved values
            _rttyScopeWidth = 230;
            _rttyTxHeight = 170;
        }
        else
        {
            // the RTTY geometry is live: reset the panels directly
            ScopeColumn.Width = new GridLength(230);
            TxRow.Height = new GridLength(170);
        }
    }

    /// <summary>
    /// Writes the manual for the current language to a temporary HTML file, overwriting the last
    /// copy, and opens it with the shell; any failure is shown as a warning.
    /// </summary>
    private void MenuManual_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = Path.Combine(Path.GetTempPath(),
                "RttyStation-" + Strings.Current + ".html");
            File.WriteAllText(path, Manual.BuildHtml(Strings.Current, AboutWindow.AppVersion),
                System.Text.Encoding.UTF8);
            AboutWindow.OpenWithShell(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Strings.T("OpenFailed") + ex.Message, "RttyStation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void MenuAbout_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Clears the RX text and the Hell tape when present; RunMacro also calls this for macros that
    /// ask to clear RX.
    /// </summary>
    private void ClearRx_Click(object sender, RoutedEventArgs e)
    {
        _rx?.Clear();
        _hellTape?.Clear();
    }
}
