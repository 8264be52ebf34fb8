/*
 * Drives the transmit side of the FT8/FT4/MSK144/Q65/JT65 panel and sets up the SSTV/FAX panel
 * from the config. BuildMessageRows creates six editable message rows that write into
 * _qso.Messages and _qso.Next, and RefreshMessages copies _qso back into them while
 * _refreshingMessages silences those handlers. TickFtxTx, run periodically, applies the watchdog,
 * slot parity and late-start window before handing off to StartFtxTransmission. That method
 * encodes the text, prepares the split through _txSplit, then has StartFtxAudio synthesize a 48
 * kHz buffer, trim its late part, start _tx and advance the QSO with OnTransmitted.
 * ProcessFtxSequence passes each decoded slot to _qso.OnSlotDecoded for auto-sequencing, and
 * finished QSOs reach LogFtxQso through a deferred dispatcher call.
 */
using System.Globalization;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RttyStation.App.Radio;
using RttyStation.Core;
using RttyStation.Core.Config;
using RttyStation.Core.Dsp;
using RttyStation.Core.Ftx;
using RttyStation.Core.Jt65;
using RttyStation.Core.Log;
using RttyStation.Core.Localization;
using RttyStation.Core.Msk144;
using RttyStation.Core.Q65;
using RttyStation.Core.Rig;
using RttyStation.Core.Sstv;
using RttyStation.Core.Fax;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace RttyStation.App;

public partial class MainWindow
{
    // ========================================================================
    // FT8/FT4/MSK144/Q65 UI: RX list and TX interface.
    // ========================================================================

    /// <summary>Composes the six message rows of the FT8 TX interface.</summary>
    private void BuildMessageRows()
    {
        // Clearing first keeps a rebuild from duplicating rows; _msgBoxes and _nextRadios are
        // overwritten slot by slot, so they always point at the current controls.
        FtxMsgGrid.Children.Clear();
        for (int i = 0; i < 6; i++)
        {
            // A C# for loop shares one variable across iterations, so each handler captures this
            // copy; with i itself every handler would see 6 after the loop.
            int index = i;
            // The shared GroupName makes WPF keep at most one of the six radios checked, so only
            // one message can be marked as next.
            var onButton = new RadioButton { GroupName = "FtxNext", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            onButton.SetResourceReference(ToolTipProperty, "L_FtxNextTooltip");
            onButton.Checked += (_, _) =>
            {
                // RefreshMessages sets IsChecked in code while _refreshingMessages is true; the
                // guard keeps that from writing Next back and re-entering UpdateFtxTxState.
                if (_refreshingMessages || _qso is null)
                {
                    return;
                }

                // Next is 1-based: the first row (index 0) is Tx1 and the sixth is Tx6.
                _qso.Next = index + 1;
                UpdateFtxTxState();
            };
            var nowButton = new Button { Content = $"Tx {i + 1}", Width = 64, Padding = new Thickness(4, 1, 4, 1) };
            nowButton.SetResourceReference(ToolTipProperty, "L_FtxNowTooltip");
            nowButton.Click += (_, _) =>
            {
                if (_qso is null)
                {
                    return;
                }

                // Unlike the radio, this sets Next even during a refresh and also enables TX; the
                // transmission itself still waits for TickFtxTx to find a matching slot.
                _qso.Next = index + 1;
                RefreshMessages();
                EnableFtxTx(true);
            };
            var box = new TextBox
            {
                FontFamily = (FontFamily)FindResource("MonoFont"),
                FontSize = 14,
                CharacterCasing = CharacterCasing.Upper,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Only edits made by the user reach the QSO, trimmed. Text set by RefreshMessages is
            // skipped, so it is not written back over itself.
            box.TextChanged += (_, _) =>
            {
                if (!_refreshingMessages && _qso is not null)
                {
                    _qso.Messages[index] = box.Text.Trim();
                }
            };
            var leftPanel = new Grid { Width = 70 };
            leftPanel.Children.Add(onButton);
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            // DockPanel docks children in the order they are added: nowButton takes the far right,
            // leftPanel docks just left of it, and the last child, box, fills the rest.
            DockPanel.SetDock(nowButton, Dock.Right);
            DockPanel.SetDock(leftPanel, Dock.Right);
            row.Children.Add(nowButton);
            row.Children.Add(leftPanel);
            row.Children.Add(box);
            _msgBoxes[i] = box;
            _nextRadios[i] = onButton;
            FtxMsgGrid.Children.Add(row);
        }
    }

    /// <summary>Updates messages, MyCall, remote call and signal reports in the TX interface.</summary>
    private void RefreshMessages()
    {
        if (_qso is null)
        {
            return;
        }
        // The flag is held for the whole update, and finally clears it even if a setter throws, so
        // the row handlers are not left muted.
        _refreshingMessages = true;
        try
        {
            for (int i = 0; i < 6; i++)
            {
                _msgBoxes[i].Text = _qso.Messages[i];
                _nextRadios[i].IsChecked = _qso.Next == i + 1;
            }
            if (_qso.DxCall is not null)
            {
                // CallBox is overwritten only when it names a different call by SameCall, so text
                // the user typed for the same station is kept.
                if (!FtxMessageInfo.SameCall(CallBox.Text.Trim().ToUpperInvariant(), _qso.DxCall))
                {
                    CallBox.Text = _qso.DxCall;
                }
                RstBox.Text = FtxQso.FormatReport(_qso.ReportSent);
                // A received report is copied only when one exists, so an earlier value in
                // RstRcvdBox survives while the exchange has none yet.
                if (_qso.ReportReceived is not null)
                {
                    RstRcvdBox.Text = _qso.ReportReceived;
                }
            }
        }
        finally
        {
            _refreshingMessages = false;
        }
        // These run after the flag is cleared, so anything they set counts as a normal change.
        UpdateRxFrequencyTitle();
        UpdateFtxTxState();
        UpdateDxFields();
    }

    private void FtxEnable_Click(object sender, RoutedEventArgs e)
        => EnableFtxTx(!_ftxTxEnabled);

    private void FtxHalt_Click(object sender, RoutedEventArgs e)
        => HaltFtxTx();

    private void HaltFtxTx()
    {
        EnableFtxTx(false);
        // Abort is needed only while audio is playing or tuning; otherwise clearing _ftxTxEnabled
        // is enough to stop further starts.
        if (_ftxTransmitting || _ftxTuning)
        {
            _tx.Abort();
        }
    }

    private void EnableFtxTx(bool enable)
    {
        _ftxTxEnabled = enable;
        // Every enable or disable restarts the watchdog, so a freshly enabled transmitter gets a
        // full watchdog period before TickFtxTx turns it off.
        _watchdogStart = DateTime.UtcNow;
        if (enable)
        {
            // A resource reference, not a fixed brush, so the button follows theme changes while
            // enabled.
            FtxEnableButton.SetResourceReference(Control.BackgroundProperty, "TxButtonBrush");
            FtxEnableButton.Foreground = Brushes.White;
        }
        else
        {
            FtxEnableButton.ClearValue(Control.BackgroundProperty);
            FtxEnableButton.ClearValue(Control.ForegroundProperty);
        }
        UpdateFtxTxState();
    }

    private void FtxGenerate_Click(object sender, RoutedEventArgs e)
    {
        if (_qso is null)
        {
            return;
        }
        string call = CallBox.Text.Trim().ToUpperInvariant();
        // An empty call box passes null to Generate and makes Tx6 next; with a call entered, Tx1
        // is next.
        _qso.Generate(call.Length == 0 ? null : call, _config.FtxReport);
        _qso.Next = call.Length == 0 ? 6 : 1;
        RefreshMessages();
    }

    /// <summary>Report control has changed: regenerates the messages, keeping the next one.</summary>
    private void OnFtxReportChanged(int report)
    {
        if (_qso is null)
        {
            return;
        }
        // Next is saved before and restored after Generate, so changing the report does not move
        // the exchange to a different message.
        int next = _qso.Next;
        _qso.Generate(_qso.DxCall, report);
        _qso.Next = next;
        RefreshMessages();
    }

    /// <summary>Double-clicked decode line: calling a station or tuning onto its frequency.</summary>
    private void SelectStationForTx(FtxLine line)
    {
        if (_qso is null)
        {
            return;
        }
        // Own call and locator are reloaded from the config first, so any messages built by
        // SelectStation use the current settings.
        _qso.SetStation(_config.MyCall, _config.MyLocator);
        // The decode SNR is clamped to -30..30 before use; for example -35 becomes -30.
        _qso.SelectStation(line.Info, Math.Clamp(line.Decoded.Snr, -30, 30), UtcNow);
        _watchdogStart = DateTime.UtcNow;
        RefreshMessages();
        AutoTurnAntenna();
        // TX is armed only when the selection produced a DX call; a line without one only updates
        // the panel.
        if (_qso.DxCall is not null)
        {
            EnableFtxTx(true);
        }
    }

    /// <summary>Starts transmission when the slot and message are due.</summary>
    private void TickFtxTx()
    {
        if (_qso is null || !IsFtx)
        {
            return;
        }
        // The watchdog fires only when it is enabled (minutes > 0), TX is armed and no FT message
        // is playing. For example, with 6 minutes and the last reset 6.1 minutes ago, TX is
        // disabled and the status bar says why.
        if (_ftxTxEnabled && _config.FtxWatchdogMinutes > 0 && !_ftxTransmitting
            && DateTime.UtcNow - _watchdogStart > TimeSpan.FromMinutes(_config.FtxWatchdogMinutes))
        {
            EnableFtxTx(false);
            StatusText.Text = Strings.T("FtxWatchdog", _config.FtxWatchdogMinutes);
            return;
        }
        // _tx.IsTransmitting also blocks a start while any other transmission is running.
        if (!_ftxTxEnabled || _tx.IsTransmitting)
        {
            return;
        }
        double period = SlotSeconds;
        double utcSeconds = (UtcNow - DateTime.UnixEpoch).TotalSeconds;
        // Slots are counted from the Unix epoch. For example, with a 15 s period and utcSeconds =
        // 1000.3: slot = 66 and phase = 1000.3 - 990 = 10.3 s into the slot.
        long slot = (long)Math.Floor(utcSeconds / period);
        double phase = utcSeconds - slot * period;
        // Even-configured stations send only on even slot numbers and odd ones only on odd. The
        // _lastTxSlot check allows one start per slot.
        if (slot % 2 != (_config.FtxTxEven ? 0 : 1) || slot == _lastTxSlot)
        {
            return;
        }
        // Time within the slot at which the message starts.
        double messageStartSeconds = IsQ65 ? Q65Mode.StartOffset(_config.Q65Period)
            : IsJt65 ? 1
            : IsMsk144 ? Transmitter.BufferedStartLeadSeconds : 0.5;
        // The buffered-start lead is subtracted so the audio queued ahead lands on the message
        // start. For MSK144 the message start equals the lead, so start is 0.
        double start = messageStartSeconds - Transmitter.BufferedStartLeadSeconds;
        // Window after it in which a late start is still allowed: FT8 0.6 s,
        // Q65 1.5–8 s depending on the period, JT65 and MSK144 3 s, otherwise 1.5 s.
        double window = CurrentProtocol switch
        {
            FtxProtocol.Ft8 => 0.6,
            FtxProtocol.Q65 => _config.Q65Period switch { 15 => 1.5, 30 => 2, 60 => 3, 120 => 4, _ => 8 },
            FtxProtocol.Jt65 => 3,
            FtxProtocol.Msk144 => 3,
            _ => 1.5
        };
        // Outside [start, start + window] nothing is sent. For FT8 the window is 0.6 s, so a phase
        // 0.7 s past start waits for a later slot.
        if (phase < start || phase > start + window)
        {
            return;
        }
        // The slot is recorded before encoding, so a failed or rejected message is not retried
        // within the same slot.
        _lastTxSlot = slot;
        DateTime slotStartUtc = DateTime.UnixEpoch.AddSeconds(slot * period);
        // phase - start is how far behind schedule the message already is; StartFtxAudio cuts that
        // much from the front of the buffer.
        StartFtxTransmission(_qso.Next, phase - start, slotStartUtc);
    }

    /// <param name="lateSeconds">Seconds already elapsed since the message's scheduled start.</param>
    private void StartFtxTransmission(int index, double lateSeconds, DateTime slotStartUtc)
    {
        if (_qso is null)
        {
            return;
        }
        // index is the 1-based Next, so Tx1 reads Messages[0].
        string text = _qso.Messages[index - 1].Trim().ToUpperInvariant();
        if (text.Length == 0)
        {
            // An empty message turns TX off and is reported in the status bar instead of a dialog.
            EnableFtxTx(false);
            StatusText.Text = Strings.T("FtxEncodeError", "Tx" + index);
            return;
        }
        // The FT packer is given the known callsign table when a decoder exists. Its payload also
        // feeds the MSK144 and Q65 tone builders.
        var encodeRc = FtxMessage.Encode(text, _ftx?.Callsigns, out var message);
        if (IsJt65)   // JT65 packs 72 bits: free text up to 13 characters
        {
            // For JT65 this check replaces the FT packing result, since the JT65 tones are built
            // later from the raw text rather than from the payload.
            encodeRc = Jt65Message.IsStandard(text) || text.Length <= 13
                ? FtxMessageRc.Ok : FtxMessageRc.InvalidCharacters;
        }
        if (encodeRc != FtxMessageRc.Ok)
        {
            EnableFtxTx(false);
            MessageBox.Show(this, Strings.T("FtxEncodeError", text), "RttyStation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The rig is paused for the split commands, and finally releases it even if Prepare
        // throws.
        _tx.RigPaused = true;
        try
        {
            // Time spent on rig commands is added to the lateness, so the audio trim still lines
            // up with the slot.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var split = _txSplit.Prepare(Rig, _config.SplitMode, _config.FtxTxFrequency);
            lateSeconds += stopwatch.Elapsed.TotalSeconds;
            // A split error is shown but does not stop the transmission; the values Prepare
            // returned are still used.
            if (split.Error is not null)
            {
                StatusText.Text = Strings.T("SplitFailed", split.Error);
            }
            _ftxTxShiftHz = split.ShiftHz;
            // The restore action is left with the transmitter to run after this transmission.
            _tx.AfterTx = split.Restore;
            StartFtxAudio(index, text, message, split.AudioHz, lateSeconds, slotStartUtc);
        }
        finally
        {
            _tx.RigPaused = false;
        }
    }

    /// <summary>Renders the tone buffer and starts the audio.</summary>
    /// <param name="lateSeconds">Seconds already elapsed since the message's scheduled start</param>
    /// <param name="audioHz">Transmit audio frequency</param>
    private void StartFtxAudio(int index, string text, FtxMessage message, double audioHz,
        double lateSeconds, DateTime slotStartUtc)
    {
        if (_qso is null)
        {
            return;
        }
        FtxProtocol protocol = CurrentProtocol;
        float[] buffer;
        if (protocol == FtxProtocol.Msk144)
        {
            byte[] tones = Msk144Code.Tones(Msk144Code.FrameBitsFor(message.Payload));
            // The MSK144 tone centre is 1000 Hz moved by the split's audio shift. For example,
            // audioHz 1700 and FtxTxFrequency 1500 give 1200 Hz; the duration is the configured
            // period minus 0.4 s.
            double centre = 1000 + (audioHz - _config.FtxTxFrequency);
            buffer = Msk144Code.Synthesize(tones, _config.Msk144Period - 0.4, 48000, centre);
        }
        else if (protocol == FtxProtocol.Jt65)
        {
            buffer = Jt65Encoder.Synthesize(Jt65Code.Tones(text), _config.Jt65Submode,
                audioHz, 48000);
        }
        else if (protocol == FtxProtocol.Q65)
        {
            buffer = Q65Encoder.Synthesize(Q65Code.Tones(message.Payload),
                _config.Q65Period, _config.Q65Submode, audioHz, 48000);
        }
        else
        {
            int[] tones = FtxEncoder.Tones(message.Payload, protocol);
            buffer = FtxEncoder.Synthesize(tones, protocol, audioHz, 48000);
        }
        // Skip what has already passed when the transmission starts late,
        // at most half of the message.
        int skip = Math.Clamp((int)(lateSeconds * 48000), 0, buffer.Length / 2);
        // The level is clamped to 0.01..1, so a zero or out-of-range setting still gives an
        // audible, unclipped output.
        float level = (float)Math.Clamp(_config.AfskLevel, 0.01, 1);
        var trimmed = new float[buffer.Length - skip];
        for (int i = 0; i < trimmed.Length; i++)
        {
            trimmed[i] = buffer[i + skip];
        }
        try
        {
            // The monitor flag and _ftxTransmitting are set before StartBuffered, so the catch
            // block must undo both when starting fails.
            if (_engine is not null)
            {
                _engine.TxMonitorActive = true;
            }
            _ftxTransmitting = true;
            _ftxTxText = text;
            _tx.StartBuffered(_config, trimmed, level);
        }
        catch (Exception ex)
        {
            _ftxTransmitting = false;
            if (_engine is not null)
            {
                _engine.TxMonitorActive = false;
            }
            EnableFtxTx(false);
            MessageBox.Show(this, Strings.T("CannotStartTx") + "\n" + ex.Message, "RttyStation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The own row is stamped with the slot start, not the actual start time, matching how
        // decoded lines are timed.
        AddOwnTransmission(slotStartUtc, text);
        // OnTransmitted advances the exchange; its result decides below whether to stop TX and
        // whether to log.
        var result = _qso.OnTransmitted(index, UtcNow);
        RefreshMessages();
        if (result.StopAfterThis)
        {
            // _watchdogStart is deliberately kept at the previous exchange: it was
            // reset when the QSO began and again on each accepted reply.
            _ftxTxEnabled = false;
            // EnableFtxTx is bypassed here so the watchdog start is not reset; the button styling
            // is cleared by hand instead.
            FtxEnableButton.ClearValue(Control.BackgroundProperty);
            FtxEnableButton.ClearValue(Control.ForegroundProperty);
        }
        if (result.LogNow && result.Snapshot is { } snapshot)
        {
            // Logging is queued at Background priority, so it runs after this handler returns and
            // a prompt dialog cannot delay the transmission start. FtxLogMode is read when the
            // queued call runs.
            Dispatcher.BeginInvoke(DispatcherPriority.Background,
                () => LogFtxQso(snapshot, _config.FtxLogMode == FtxLogMode.Prompt));
        }
        UpdateFtxTxState();
    }

    /// <summary>
    /// Undoes the transmitting and monitor flags set in StartFtxAudio, then repaints the TX panel
    /// state.
    /// </summary>
    private void OnFtxTxStopped()
    {
        _ftxTransmitting = false;
        if (_engine is not null)
        {
            _engine.TxMonitorActive = false;
        }
        UpdateFtxTxState();
    }

    /// <summary>Adds our transmission to the RX list (from-me row).</summary>
    private void AddOwnTransmission(DateTime slotUtc, string text)
    {
        var ci = CultureInfo.InvariantCulture;
        var row = new Border { Padding = new Thickness(6, 1, 4, 1) };
        row.SetResourceReference(Border.BackgroundProperty, "FtxFromMeBackgroundBrush");
        var textBlock = new TextBlock
        {
            Text = string.Format(ci, "{0:HHmmss}  Tx      {1,5:0}  {2}", slotUtc, _config.FtxTxFrequency, text),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        textBlock.SetResourceReference(TextBlock.ForegroundProperty, "RxForegroundBrush");
        row.Child = textBlock;
        RxList.Items.Add(row);
        // The oldest rows are dropped until the list holds at most MaxRxItems.
        while (RxList.Items.Count > MaxRxItems)
        {
            RxList.Items.RemoveAt(0);
        }
        RxList.ScrollIntoView(row);
    }

    /// <summary>TX panel title and status – next message, stopped, transmitting.</summary>
    private void UpdateFtxTxState()
    {
        if (_qso is null)
        {
            return;
        }
        // The title names the current protocol and adds a Hound marker when Hound mode is on.
        FtxTxTitle.Text = Strings.T("FtxTxTitle", ProtocolLabel) + (_config.FtxHound ? " · Hound" : "");
        if (_ftxTransmitting)
        {
            FtxTxStateText.Text = Strings.T("FtxStateTx", _ftxTxText);
            FtxTxStateText.SetResourceReference(TextBlock.ForegroundProperty, "TxBadgeBrush");
            FtxTxPanel.SetResourceReference(Border.BorderBrushProperty, "TxBadgeBrush");
            FtxTxPanel.BorderThickness = new Thickness(2);
        }
        else
        {
            FtxTxPanel.SetResourceReference(Border.BorderBrushProperty, "PanelBorderBrush");
            FtxTxPanel.BorderThickness = new Thickness(1);
            FtxTxStateText.ClearValue(TextBlock.ForegroundProperty);
            // While armed but not playing, the text shows the slot parity and the 1-based next
            // message number.
            FtxTxStateText.Text = _ftxTxEnabled
                ? Strings.T("FtxStateWaiting", _config.FtxTxEven ? Strings.T("FtxEven") : Strings.T("FtxOdd"), _qso.Next)
                : Strings.T("FtxStateIdle");
        }
    }

    /// <summary>Hound mode and the automatic Tx2-Tx5 exchange after each RX slot.</summary>
    private void ProcessFtxSequence(FtxSlotResult result)
    {
        // Automatic sequencing runs only when it is enabled in the config and TX is armed;
        // otherwise decodes leave the QSO as it is.
        if (_qso is null || !_config.FtxAutoSeq || !_ftxTxEnabled)
        {
            return;
        }
        // Each decode is parsed once against MyCall and passed to OnSlotDecoded alongside its
        // original decode.
        var parsed = result.Messages
            .Select(d => (decoded: d, info: FtxMessageInfo.Parse(d.Text, _config.MyCall))).ToList();
        _qso.SetStation(_config.MyCall, _config.MyLocator);
        FtxSequenceResult status = _qso.OnSlotDecoded(parsed, _config.FtxCqResponse, _config.MyLocator, UtcNow);
        // The watchdog restarts on any progress or newly selected station, so an active exchange
        // does not time out.
        if (status.Progress || status.NewStation)
        {
            _watchdogStart = DateTime.UtcNow;
        }
        if (status.NewStation)
        {
            // Hound: the calling Fox station was selected – tune to its frequency offset.
            var fox = result.Messages.FirstOrDefault(d =>
            {
                string? c = FtxMessageInfo.Parse(d.Text, _config.MyCall).From;
                return c is not null && _qso.DxCall is not null
                    && FtxMessageInfo.SameCall(c, _qso.DxCall);
            });
            if (fox is not null)
            {
                SetRxFrequency(fox.FrequencyHz);
                // The report chosen by the QSO is saved to the config and shown on the spin
                // control.
                _config.FtxReport = _qso.ReportSent;
                ReportSpin.SetValueSilently(_qso.ReportSent);
            }
        }
        FtxQsoSnapshot? logNow = status.LogNow;
        // A completed QSO is announced at once, while the logging itself is queued behind the
        // current handler.
        if (logNow is not null)
        {
            StatusText.Text = Strings.T("HoundQsoComplete", logNow.DxCall);
            Dispatcher.BeginInvoke(DispatcherPriority.Background,
                () => LogFtxQso(logNow, _config.FtxLogMode == FtxLogMode.Prompt));
        }
        // StopTx is applied after logging is queued, and RefreshMessages still runs so the panel
        // shows the final state.
        if (status.StopTx)
        {
            EnableFtxTx(false);
        }
        RefreshMessages();
    }

    /// <summary>Logs a completed FT QSO, prompting first when required.</summary>
    private void LogFtxQso(FtxQsoSnapshot s, bool prompt)
    {
        // In split mode the RX dial is used, from the rig or else from _txSplit; otherwise the
        // rig's TX VFO. Either way the config's last frequency is the fallback.
        double? dial = _config.SplitMode != SplitMode.None
            ? (Rig.LastVfo?.RxMHz ?? _txSplit.RxDialMHz)
            : Rig.LastVfo?.TxMHz;
        double? frequency = dial ?? _config.LastFrequencyMHz;
        // The audio offset is added to the dial. For example, 14.074 MHz + 1500 Hz / 1,000,000 =
        // 14.0755 MHz, rounded to 6 decimals. With no known dial, no frequency is logged.
        double? txFrequency = frequency is null
            ? null : Math.Round(frequency.Value + _config.FtxTxFrequency / 1_000_000.0, 6);
        var record = new QsoRecord
        {
            Call = s.DxCall,
            Gridsquare = s.DxGrid ?? "",
            TimeOnUtc = s.TimeOnUtc,
            TimeOffUtc = s.TimeOffUtc,
            FrequencyMHz = txFrequency,
            Mode = ProtocolName(CurrentProtocol),
            RstSent = s.ReportSent,
            RstReceived = s.ReportReceived ?? "",
            SerialSent = ContestSerialForNewQso(),
            ContestId = ContestIdForNewQso(),
            StationCallsign = _config.MyCall,
            MyGridsquare = _config.MyLocator
        };
        if (_config.FtxReportInComments)
        {
            // The report comment is built from the final mode and both reports, so it matches the
            // record.
            record.Comment = FtxQso.ReportComment(record.Mode, record.RstSent, record.RstReceived);
        }
        if (prompt)
        {
            // The dialog hint reflects where the frequency came from: the radio, the last used
            // frequency, or neither, in which case the user is asked to enter it.
            var window = new QsoSummaryWindow(record, Rig.LastVfo is not null
                    ? Strings.T("FreqFromRadio")
                    : _config.LastFrequencyMHz is not null ? Strings.T("FreqLastUsed") : Strings.T("FreqEnter"))
            { Owner = this };
            // Closing or cancelling the dialog skips logging entirely.
            if (window.ShowDialog() != true)
            {
                return;
            }
        }
        LogQso(record, false);
        StatusText.Text = Strings.T("FtxLogged", record.Call);
    }

    /// <summary>Manual logging of the current FT8/FT4 QSO through the summary dialog.</summary>
    private void OpenFtxLogManually()
    {
        // The call falls back to CallBox when there is no QSO or it has no DX call.
        string dxCall = (_qso?.DxCall ?? CallBox.Text).Trim().ToUpperInvariant();
        DateTime now = DateTime.UtcNow;
        string? grid = _qso?.DxGrid;
        // Reports typed into the boxes take priority; empty boxes fall back to the configured
        // report and the QSO's received report.
        string sent = string.IsNullOrWhiteSpace(RstBox.Text) ? FtxQso.FormatReport(_config.FtxReport) : RstBox.Text.Trim();
        string? rcvd = string.IsNullOrWhiteSpace(RstRcvdBox.Text) ? _qso?.ReportReceived : RstRcvdBox.Text.Trim();
        // Time on falls back from the QSO's start to _qsoStartUtc and finally to now, so the
        // snapshot always has one.
        var snapshot = new FtxQsoSnapshot(dxCall, grid, sent, rcvd, _qso?.TimeOnUtc ?? _qsoStartUtc ?? now, now);
        LogFtxQso(snapshot, prompt: true);
    }

    // ========================================================================
    // SSTV/FAX mode UI
    // ========================================================================

    private bool IsSstv => _config.Mode == DigitalMode.Sstv;
    private bool IsFax => _config.Mode == DigitalMode.Fax;

    /// <summary>True while an SSTV or FAX mode is active.</summary>
    private bool IsImage => IsSstv || IsFax;

    /// <summary>Folder for saved images of the given kind.</summary>
    private static string ImagesFolder(string kind) => System.IO.Path.Combine(RttyStation.Core.Config.DataPaths.ImagesFolder, kind);

    /// <summary>Wires up the SSTV/FAX panel from the config.</summary>
    private void InitImage()
    {
        // ---- SSTV ------------------------------------------------------------
        SstvRxModeCombo.Items.Add(Strings.T("SstvAutoVis"));
        // RX index 0 is the automatic VIS entry, so RX combo indices are one above SstvMode.All,
        // while TX combo indices match it directly.
        foreach (SstvMode m in SstvMode.All)
        {
            SstvRxModeCombo.Items.Add(m.Name);
            SstvTxModeCombo.Items.Add($"{m.Name} · {m.DurationSeconds:0} s");
        }
        SstvRxModeCombo.SelectedIndex = 0;
        // An unknown or empty saved mode falls back to the first SSTV mode.
        SstvMode txMode = SstvMode.FromName(_config.SstvTxMode) ?? SstvMode.All[0];
        SstvTxModeCombo.SelectedIndex = SstvMode.All.ToList().IndexOf(txMode);
        SstvOverlayBox.Text = _config.SstvOverlay;
        BuildSstvFrequencies();

        // ---- FAX -------------------------------------------------------------
        foreach (FaxFrequency f in FaxStations.AllFrequencies)
        {
            FaxStationCombo.Items.Add(new ComboBoxItem { Content = f.ToString(), Tag = f });
        }
        // Stations are matched by a "name|kHz" key with invariant formatting; when none matches,
        // the first entry is selected.
        FaxStationCombo.SelectedItem = FaxStationCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => i.Tag is FaxFrequency f
                && f.Station.Name + "|" + f.PublishedKHz.ToString(System.Globalization.CultureInfo.InvariantCulture) == _config.FaxStation)
            ?? FaxStationCombo.Items[0];

        int[] lpms = [60, 90, 120, 240];
        foreach (int l in lpms)
        {
            FaxLpmCombo.Items.Add($"{l} LPM");
        }
        // A saved LPM not in the list makes IndexOf return -1, which Math.Max turns into 60 LPM.
        FaxLpmCombo.SelectedIndex = Math.Max(0, Array.IndexOf(lpms, _config.FaxLpm));

        FaxIocCombo.Items.Add("IOC 576");
        FaxIocCombo.Items.Add("IOC 288");
        // Only 288 selects IOC 288; any other saved value selects 576.
        FaxIocCombo.SelectedIndex = _config.FaxIoc == 288 ? 1 : 0;

        FaxPpmSpin.SetValueSilently((int)Math.Round(_config.FaxPpm));
        // The new PPM is saved and handed to the current FAX receiver under _imageLock; when no
        // receiver exists, only the config changes.
        FaxPpmSpin.ValueChanged += v =>
        {
            _config.FaxPpm = v;
            lock (_imageLock)
            {
                if (_faxRx is not null)
                {
                    _faxRx.ClockPpm = v;
                }
            }
        };
        FaxAutoCheck.IsChecked = _config.FaxAutomatic;

        AutoSaveCheck.IsChecked = _config.AutoSaveImages;
        SstvAutoDetectCheck.IsChecked = _config.SstvAutoDetect;

        UpdateFaxDialText();
        // The ready flag is set only after every control is filled from the config, just before
        // the first preview is drawn.
        _imageUiReady = true;
        RefreshSstvTxPreview();
    }
}
