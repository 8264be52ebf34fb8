/*
 * Receives SSTV and FAX pictures. Decoders are built for the current mode and fed under
 * _imageLock, and their events pass through the _imageEvents queue. TickImage drains that queue on
 * the UI thread, paints SSTV lines into a fixed-size bitmap and FAX rows into a bitmap that grows,
 * and refreshes the state and status lines. Button and combo handlers start, stop, clear and save
 * images as PNG, and retune the rig. While _imageUiReady is false, the selection handlers ignore
 * changes, so refilling combos in code neither writes config nor tunes the radio.
 */
#nullable enable
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RttyStation.Core.Fax;
using RttyStation.Core.Localization;
using RttyStation.Core.Rig;
using RttyStation.Core.Sstv;

namespace RttyStation.App;

public partial class MainWindow
{
    /// <summary>
    /// The ready flag is turned off while items are replaced so SstvFreq_SelectionChanged cannot
    /// tune, then restored to its previous value rather than forced true. Below 10 MHz the label
    /// says LSB, e.g. 7.000 → "LSB", 14.230 → "USB". Tag keeps the MHz as a double, which the
    /// selection handler pattern-matches.
    /// </summary>
    private void BuildSstvFrequencies()
    {
        bool ready = _imageUiReady;
        _imageUiReady = false;
        SstvFreqCombo.Items.Clear();
        foreach (var (usage, mhz) in ModeBandPlan.SstvFrequencies)
            SstvFreqCombo.Items.Add(new ComboBoxItem
            {
                Content = $"{usage} · {mhz.ToString("0.000", CultureInfo.InvariantCulture)} MHz {(mhz < 10 ? "LSB" : "USB")}",
                Tag = mhz
            });
        _imageUiReady = ready;
    }

    /// <summary>
    /// Item 0 of the receive mode combo is the automatic VIS entry, and replacing it can drop the
    /// selection. The index is therefore saved and put back with the ready flag off before
    /// dependent texts are refreshed.
    /// </summary>
    private void RefreshImageTexts()
    {
        bool ready = _imageUiReady;
        _imageUiReady = false;
        int sstvIndex = SstvRxModeCombo.SelectedIndex;
        SstvRxModeCombo.Items[0] = Strings.T("SstvAutoVis");
        SstvRxModeCombo.SelectedIndex = sstvIndex;
        _imageUiReady = ready;
        UpdateFaxDialText();
        ApplyImageModeUi();
    }

    // ===== common ==============================================================

    private void EnsureImageDecoders(int sampleRate)
    {
        // Both decoders are replaced inside the lock so FeedImage never sees a half-built pair.
        // Only the decoder for the current mode is created and the other stays null, which is how
        // FeedImage, ImageStateLine and the click handlers tell the modes apart.
        lock (_imageLock)
        {
            _sstvRx = null;
            _faxRx = null;
            if (IsSstv)
            {
                // Decoder events are forwarded via a queue
                // because the WriteableBitmap belongs to the UI thread.
                var decoder = new SstvDecoder(sampleRate) { AutoDetect = _config.SstvAutoDetect };
                // StartedBySync travels in the Line field as 1 or 0 and is read back in TickImage
                // as bySync, while Flag carries the VIS flag.
                decoder.ImageStarted += (mode, vis) => _imageEvents.Enqueue(new ImageEvent(ImageEventKind.SstvStart, decoder.StartedBySync ? 1 : 0, null, mode, vis));
                decoder.LineDecoded += (line, rgb) => _imageEvents.Enqueue(new ImageEvent(ImageEventKind.SstvLine, line, rgb, null, false));
                decoder.ImageEnded += (mode, complete) => _imageEvents.Enqueue(new ImageEvent(ImageEventKind.SstvEnd, 0, null, mode, complete));
                // The unrecognised VIS code rides in Line and is shown by TickImage in the status.
                decoder.UnknownVis += vis => _imageEvents.Enqueue(new ImageEvent(ImageEventKind.SstvUnknownVis, vis, null, null, false));
                _sstvRx = decoder;
            }
            else if (IsFax)
            {
                // The decoder takes its settings from config; FaxParams_Changed later updates Lpm,
                // Ioc and Automatic on the live decoder, but ClockPpm is set only here.
                var decoder = new FaxDecoder(sampleRate)
                {
                    Lpm = _config.FaxLpm,
                    Ioc = _config.FaxIoc,
                    ClockPpm = _config.FaxPpm,
                    Automatic = _config.FaxAutomatic
                };
                decoder.StartToneDetected += () => _imageEvents.Enqueue(new ImageEvent(ImageEventKind.FaxStartTone, 0, null, null, false));
                decoder.ImageStarted += auto => _imageEvents.Enqueue(new ImageEvent(ImageEventKind.FaxStart, 0, null, null, auto));
                decoder.LineDecoded += (line, row) => _imageEvents.Enqueue(new ImageEvent(ImageEventKind.FaxLine, line, row, null, false));
                decoder.ImageEnded += fromStop => _imageEvents.Enqueue(new ImageEvent(ImageEventKind.FaxEnd, 0, null, null, fromStop));
                _faxRx = decoder;
            }
        }
        // When neither mode is active, the status becomes an empty string.
        _imageStatus = IsSstv ? Strings.T("SstvWaiting")
            : IsFax ? (_config.FaxAutomatic ? Strings.T("FaxWaiting") : Strings.T("FaxWaitingManual"))
            : "";
    }

    private void FeedImage(float[] samples)
    {
        // Audio is dropped while transmitting, so the decoders only ever see received audio.
        if (_tx.IsTransmitting) return;
        // This is the same lock EnsureImageDecoders uses to swap decoders; at most one of the two
        // calls does any work.
        lock (_imageLock)
        {
            _sstvRx?.Process(samples);
            _faxRx?.Process(samples);
        }
    }

    private void ApplyImageModeUi()
    {
        // Any mode other than SSTV gets the FAX layout.
        bool sstv = IsSstv;
        SstvSide.Visibility = sstv ? Visibility.Visible : Visibility.Collapsed;
        FaxSide.Visibility = sstv ? Visibility.Collapsed : Visibility.Visible;
        SstvImage.Visibility = sstv ? Visibility.Visible : Visibility.Collapsed;
        FaxScroll.Visibility = sstv ? Visibility.Collapsed : Visibility.Visible;
        ImageModeBadge.Text = sstv ? "SSTV" : "FAX";
        ImageHint.Text = sstv ? Strings.T("SstvHint") : Strings.T("FaxHint");
        // Keep the transmit progress title.
        if (!_imageTransmitting)
            ImageTitle.Text = sstv ? Strings.T("SstvTitle") : Strings.T("FaxTitle");
    }

    private void TickImage()
    {
        // faxAdded counts rows queued since the last draw, so the bitmap is redrawn once per batch
        // instead of once per row.
        int faxAdded = 0;
        while (_imageEvents.TryDequeue(out var ev))
        {
            switch (ev.Kind)
            {
                case ImageEventKind.SstvStart:
                    // Line == 1 decodes the StartedBySync value packed in EnsureImageDecoders.
                    OnSstvStart(ev.Mode!, ev.Flag, bySync: ev.Line == 1);
                    break;
                case ImageEventKind.SstvLine:
                    OnSstvLine(ev.Line, ev.Row!);
                    break;
                case ImageEventKind.SstvEnd:
                    OnSstvEnd(ev.Mode!, ev.Flag);
                    break;
                case ImageEventKind.SstvUnknownVis:
                    _imageStatus = Strings.T("SstvUnknownVis", ev.Line);
                    break;
                case ImageEventKind.FaxStartTone:
                    _imageStatus = Strings.T("FaxStartTone");
                    break;
                case ImageEventKind.FaxStart:
                    OnFaxStart(ev.Flag);
                    break;
                case ImageEventKind.FaxLine:
                    _faxRows.Add(ev.Row!);
                    faxAdded++;
                    break;
                case ImageEventKind.FaxEnd:
                    // Pending rows are drawn before OnFaxEnd, so an auto-save crops a bitmap that
                    // already holds them.
                    if (faxAdded > 0) DrawFaxRows();
                    faxAdded = 0;
                    OnFaxEnd(ev.Flag);
                    break;
            }
        }
        if (faxAdded > 0) DrawFaxRows();

        if (_imageTransmitting)
        {
            // Elapsed time is clamped to the total, so 120 s into a 114 s send shows "114" of
            // "114".
            double elapsed = (DateTime.UtcNow - _imageTxStart).TotalSeconds;
            ImageStateText.Text = Strings.T("SstvTxProgress",
                Math.Min(elapsed, _imageTxSeconds).ToString("0", CultureInfo.InvariantCulture),
                _imageTxSeconds.ToString("0", CultureInfo.InvariantCulture));
        }
        else
        {
            ImageStateText.Text = ImageStateLine();
        }
        StatusText.Text = _imageStatus + HoverText();
    }

    /// <summary>
    /// Reads live decoder state under the lock. The SSTV checks come first and only one decoder
    /// exists at a time.
    /// </summary>
    private string ImageStateLine()
    {
        lock (_imageLock)
        {
            if (_sstvRx is { } sstv)
            {
                if (sstv.SearchingSync) return Strings.T("SstvSearchingSync");
                // The "+0;-0;0" format always shows a sign: 12.4 → "+12", -3.2 → "-3", 0 → "0".
                if (sstv.Receiving && sstv.Mode is { } m)
                    return Strings.T("SstvProgress", sstv.LinesDone, m.Height,
                        sstv.OffsetHz.ToString("+0;-0;0", CultureInfo.InvariantCulture),
                        sstv.ClockPpm.ToString("+0;-0;0", CultureInfo.InvariantCulture));
                return Strings.T("ImgStateWaiting");
            }
            if (_faxRx is { } fax)
            {
                if (fax.Phasing) return Strings.T("FaxPhasing");
                return fax.Receiving ? Strings.T("FaxProgress", fax.Line) : Strings.T("ImgStateWaiting");
            }
        }
        return "";
    }

    // ===== reception handling on the UI thread =================================

    private void OnSstvStart(SstvMode mode, bool fromVis, bool bySync = false)
    {
        // Per-image state is reset and a full-size Bgr24 bitmap is allocated; saving later crops
        // it to the lines received.
        _sstvRxMode = mode;
        _sstvRxLines = 0;
        _sstvSaved = false;
        _sstvBitmap = new WriteableBitmap(mode.Width, mode.Height, 96, 96, PixelFormats.Bgr24, null);
        SstvImage.Source = _sstvBitmap;
        // fromVis takes precedence over bySync for the title suffix.
        string via = fromVis ? $" · VIS {mode.Vis}" : bySync ? " · " + Strings.T("SstvBySync") : "";
        ImageTitle.Text = $"{mode.Name}{via} · {DateTime.UtcNow:HH:mm} UTC";
        _imageStatus = bySync ? Strings.T("SstvReceivingBySync", mode.Name) : Strings.T("SstvReceiving", mode.Name);
    }

    private void OnSstvLine(int line, byte[] rgb)
    {
        // Lines arriving before any start, or past the mode height, are dropped.
        if (_sstvBitmap == null || _sstvRxMode == null || line >= _sstvRxMode.Height) return;
        int width = _sstvRxMode.Width;
        // Decoder rows are RGB but the bitmap is Bgr24, so bytes 0 and 2 of each pixel are
        // swapped: (r,g,b) → (b,g,r).
        var bgr = new byte[width * 3];
        for (int x = 0; x < width; x++)
        {
            bgr[x * 3] = rgb[x * 3 + 2];
            bgr[x * 3 + 1] = rgb[x * 3 + 1];
            bgr[x * 3 + 2] = rgb[x * 3];
        }
        _sstvBitmap.WritePixels(new Int32Rect(0, line, width, 1), bgr, width * 3, 0);
        // This stores the highest line plus one, not a count, so a skipped line still counts. It
        // is the crop height on save and the basis for the auto-save threshold.
        _sstvRxLines = Math.Max(_sstvRxLines, line + 1);
    }

    private void OnSstvEnd(SstvMode mode, bool complete)
    {
        _imageStatus = complete ? Strings.T("SstvComplete", mode.Name) : Strings.T("SstvInterrupted", mode.Name, _sstvRxLines);
        // Auto-save needs at least a quarter of the height, e.g. 64 lines of a 256-line mode.
        // _sstvSaved stops a second save after a manual save or a Clear during reception.
        if (_config.AutoSaveImages && _sstvBitmap != null && _sstvRxLines >= mode.Height / 4 && !_sstvSaved)
            SaveSstvImage(auto: true);
    }

    private void OnFaxStart(bool automatic)
    {
        _faxRows.Clear();
        _faxShownRows = 0;
        _faxSaved = false;
        int dots;
        // The width comes from the decoder, or 1810 dots when there is none.
        lock (_imageLock) dots = _faxRx?.Width ?? 1810;
        _faxBitmap = new WriteableBitmap(dots, FaxGrowRows, 96, 96, PixelFormats.Gray8, null);
        // The image stays empty until DrawFaxRows shows the first rows.
        FaxImage.Source = null;
        ImageTitle.Text = $"{Strings.T("FaxTitle")} · {DateTime.UtcNow:HH:mm} UTC";
        _imageStatus = automatic ? Strings.T("FaxReceivingAuto") : Strings.T("FaxReceiving");
    }

    private void OnFaxEnd(bool fromStopTone)
    {
        _imageStatus = fromStopTone ? Strings.T("FaxComplete", _faxRows.Count) : Strings.T("FaxInterrupted", _faxRows.Count);
        // Auto-save needs at least 50 rows.
        if (_config.AutoSaveImages && _faxRows.Count >= 50 && !_faxSaved)
            SaveFaxImage(auto: true);
    }

    private void DrawFaxRows()
    {
        if (_faxRows.Count == 0) return;
        // The width is taken from the first row.
        int dots = _faxRows[0].Length;
        // Recreate the bitmap when the width changed or it is too small.
        if (_faxBitmap == null || _faxBitmap.PixelWidth != dots || _faxRows.Count > _faxBitmap.PixelHeight)
        {
            // The height rounds up past the row count to the next step. With a step of 500 and
            // 1200 rows: (2 + 1) × 500 = 1500. Resetting _faxShownRows forces every row into the
            // new bitmap.
            int height = (_faxRows.Count / FaxGrowRows + 1) * FaxGrowRows;
            _faxBitmap = new WriteableBitmap(dots, height, 96, 96, PixelFormats.Gray8, null);
            _faxShownRows = 0;
        }
        // Only rows not yet drawn are written.
        for (int r = _faxShownRows; r < _faxRows.Count; r++)
            _faxBitmap.WritePixels(new Int32Rect(0, r, dots, 1), _faxRows[r], dots, 0);
        _faxShownRows = _faxRows.Count;

        // Auto-scroll happens only if the view was within 4 px of the bottom, checked before the
        // new source changes the height. The CroppedBitmap shows only filled rows, not the spare
        // height.
        bool atBottom = FaxScroll.VerticalOffset >= FaxScroll.ScrollableHeight - 4;
        FaxImage.Source = new CroppedBitmap(_faxBitmap, new Int32Rect(0, 0, dots, _faxRows.Count));
        if (atBottom) FaxScroll.ScrollToEnd();
    }

    /// <summary>
    /// Click on the image moves the 0 deg IOC line there; every already received
    /// line is rotated by the same amount so the image stays aligned.
    /// </summary>
    private void FaxImage_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_faxRows.Count == 0 || FaxImage.ActualWidth <= 0) return;
        // The click position as a fraction of the width becomes a shift in dots, e.g. 0.5 of 1810
        // → 905. The modulo turns a click at the far right edge into 0, meaning no change.
        double fraction = Math.Clamp(e.GetPosition(FaxImage).X / FaxImage.ActualWidth, 0, 1);
        int dots = _faxRows[0].Length;
        int shift = (int)Math.Round(fraction * dots) % dots;
        if (shift == 0) return;
        for (int i = 0; i < _faxRows.Count; i++)
        {
            var row = _faxRows[i];
            var moved = new byte[dots];
            // Rotates left, so the byte at index shift becomes column 0.
            Array.Copy(row, shift, moved, 0, dots - shift);
            Array.Copy(row, 0, moved, dots - shift, shift);
            _faxRows[i] = moved;
        }
        // The decoder is told the same fraction so rows decoded later line up with the rotated
        // ones.
        lock (_imageLock) _faxRx?.ShiftLineStart(fraction);
        // Every row changed, so the whole bitmap is redrawn.
        _faxShownRows = 0;
        DrawFaxRows();
    }

    private void SstvStartNow_Click(object sender, RoutedEventArgs e)
    {
        // Index 0 is the automatic VIS entry, so the modes sit one place further down than in
        // SstvMode.All.
        if (SstvRxModeCombo.SelectedIndex <= 0)
        {
            MessageBox.Show(this, Strings.T("SstvChooseModeFirst"), "SSTV");
            return;
        }
        var mode = SstvMode.All[SstvRxModeCombo.SelectedIndex - 1];
        lock (_imageLock) _sstvRx?.StartManual(mode);
        if (_sstvRx == null)
            MessageBox.Show(this, Strings.T("ImgStartListeningFirst"), "SSTV");
    }

    private void FaxStartNow_Click(object sender, RoutedEventArgs e)
    {
        lock (_imageLock) _faxRx?.StartManual();
        if (_faxRx == null)
            MessageBox.Show(this, Strings.T("ImgStartListeningFirst"), "FAX");
    }

    private void ImageStop_Click(object sender, RoutedEventArgs e)
    {
        lock (_imageLock)
        {
            _sstvRx?.Stop();
            _faxRx?.Stop();
        }
    }

    private void FaxParams_Changed(object sender, RoutedEventArgs e)
    {
        if (!_imageUiReady) return;
        // The LPM index maps to 60/90/120/240, and no selection (-1) is treated as 60. IOC index 1
        // gives 288 and any other index gives 576.
        _config.FaxLpm = new[] { 60, 90, 120, 240 }[Math.Max(0, FaxLpmCombo.SelectedIndex)];
        _config.FaxIoc = FaxIocCombo.SelectedIndex == 1 ? 288 : 576;
        _config.FaxAutomatic = FaxAutoCheck.IsChecked == true;
        lock (_imageLock)
        {
            // The running decoder is updated in place; with no FAX decoder only the config
            // changes.
            if (_faxRx is { } fax)
            {
                fax.Lpm = _config.FaxLpm;
                fax.Ioc = _config.FaxIoc;
                fax.Automatic = _config.FaxAutomatic;
            }
        }
        UpdateParamsText();
    }

    private void AutoSave_Click(object sender, RoutedEventArgs e) => _config.AutoSaveImages = AutoSaveCheck.IsChecked == true;

    private void SstvAutoDetect_Click(object sender, RoutedEventArgs e)
    {
        _config.SstvAutoDetect = SstvAutoDetectCheck.IsChecked == true;
        lock (_imageLock)
            if (_sstvRx is { } s) s.AutoDetect = _config.SstvAutoDetect;
    }

    private void ImageClear_Click(object sender, RoutedEventArgs e)
    {
        if (IsSstv)
        {
            bool receiving;
            // During reception, clearing only blanks the bitmap and keeps the mode and line count,
            // so later lines keep painting into it. _sstvSaved is set so the partial image is not
            // auto-saved.
            lock (_imageLock) receiving = _sstvRx?.Receiving == true;
            if (receiving && _sstvRxMode is { } mode)
            {
                _sstvBitmap = new WriteableBitmap(mode.Width, mode.Height, 96, 96, PixelFormats.Bgr24, null);
                SstvImage.Source = _sstvBitmap;
                _sstvSaved = true;
                return;
            }
            _sstvBitmap = null;
            _sstvRxMode = null;
            _sstvRxLines = 0;
            SstvImage.Source = null;
            if (!_imageTransmitting) ImageTitle.Text = Strings.T("SstvTitle");
        }
        else
        {
            bool receiving;
            lock (_imageLock) receiving = _faxRx?.Receiving == true;
            // Rows are always dropped; DrawFaxRows rebuilds the bitmap from null when new rows
            // arrive. While receiving, _faxSaved blocks auto-saving the remainder and the title is
            // kept.
            _faxRows.Clear();
            _faxShownRows = 0;
            _faxBitmap = null;
            FaxImage.Source = null;
            if (receiving) _faxSaved = true;
            else ImageTitle.Text = Strings.T("FaxTitle");
        }
    }

    private void ImageSave_Click(object sender, RoutedEventArgs e)
    {
        if (IsSstv) SaveSstvImage(auto: false);
        else SaveFaxImage(auto: false);
    }

    private void ImageOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        string folder = ImagesFolder(IsSstv ? "SSTV" : "FAX");
        // The folder is created first so Explorer has something to open, and the path is quoted in
        // case it contains spaces.
        Directory.CreateDirectory(folder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
    }

    private void SaveSstvImage(bool auto)
    {
        if (_sstvBitmap == null || _sstvRxMode == null || _sstvRxLines == 0)
        {
            if (!auto) MessageBox.Show(this, Strings.T("ImgNothingToSave"), "SSTV");
            return;
        }
        // The name is a UTC timestamp plus the mode name without spaces, and the image is cropped
        // to the lines actually received.
        string name = $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{_sstvRxMode.Name.Replace(" ", "")}.png";
        var cropped = new CroppedBitmap(_sstvBitmap, new Int32Rect(0, 0, _sstvRxMode.Width, _sstvRxLines));
        string? saved = SavePng(cropped, ImagesFolder("SSTV"), name);
        if (saved != null)
        {
            _sstvSaved = true;
            _imageStatus = Strings.T("ImgSaved", saved);
        }
    }

    private void SaveFaxImage(bool auto)
    {
        if (_faxBitmap == null || _faxRows.Count == 0)
        {
            if (!auto) MessageBox.Show(this, Strings.T("ImgNothingToSave"), "FAX");
            return;
        }
        // Only the part of the call sign before any '/' goes into the file name.
        string station = SelectedFax is { } f ? "_" + f.Station.CallSign.Split('/')[0] : "";
        string name = $"{DateTime.UtcNow:yyyyMMdd_HHmmss}{station}.png";
        var cropped = new CroppedBitmap(_faxBitmap, new Int32Rect(0, 0, _faxRows[0].Length, _faxRows.Count));
        string? saved = SavePng(cropped, ImagesFolder("FAX"), name);
        if (saved != null)
        {
            _faxSaved = true;
            _imageStatus = Strings.T("ImgSaved", saved);
        }
    }

    /// <summary>
    /// Returns the full path, or null after putting the error in the status instead of throwing, so
    /// auto-save calls from TickImage carry on. Callers set their saved flag only on a non-null
    /// result.
    /// </summary>
    private string? SavePng(BitmapSource image, string folder, string name)
    {
        try
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = File.Create(path);
            encoder.Save(stream);
            return path;
        }
        catch (Exception ex)
        {
            _imageStatus = Strings.T("ImgSaveFailed", ex.Message);
            return null;
        }
    }

    // ===== frequencies and ground lines (shared with FAX) ======================

    private void SstvFreq_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Sideband byte 0 below 10 MHz and 1 otherwise, matching the LSB/USB labels built in
        // BuildSstvFrequencies.
        if (_imageUiReady && SstvFreqCombo.SelectedItem is ComboBoxItem { Tag: double mhz })
            TuneRadioTo(mhz, mhz < 10 ? (byte)0 : (byte)1 /* USB */, "SSTV");
    }

    private FaxFrequency? SelectedFax => (FaxStationCombo.SelectedItem as ComboBoxItem)?.Tag as FaxFrequency;

    private void FaxStation_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_imageUiReady) return;
        // Stored as "name|kHz" with the invariant culture.
        if (SelectedFax is { } f) _config.FaxStation = f.Station.Name + "|" + f.PublishedKHz.ToString(System.Globalization.CultureInfo.InvariantCulture);
        UpdateFaxDialText();
    }

    private void UpdateFaxDialText()
    {
        if (SelectedFax is not { } freq)
        {
            FaxDialText.Text = "";
            return;
        }
        var c = System.Globalization.CultureInfo.InvariantCulture;
        FaxDialText.Text = Strings.T("FaxDial", freq.DialKHz.ToString("0.0", c), freq.PublishedKHz.ToString("0.0", c), freq.Station.Region);
    }

    private void FaxTune_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedFax is not { } freq) return;
        // The dial frequency in kHz is converted to MHz and always tuned on USB.
        TuneRadioTo(freq.DialKHz / 1000.0, 1 /* USB */, freq.Station.CallSign);
    }

    private void TuneRadioTo(double mhz, byte side, string label)
    {
        // Without CAT configured, the failure goes straight to StatusText because no tune is
        // attempted.
        if (!_config.CatConfigured)
        {
            StatusText.Text = Strings.T("RadioCommandFailed", Strings.T("CivNotConfigured"));
            return;
        }
        // A fixed decision is built whose segment collapses to the single frequency, and the
        // Rig.Tune callback returns it whatever arguments it gets.
        var decision = new TuneDecision(label, mhz, new RigSetting(side, true), new ModeSegment(mhz, mhz, mhz));
        System.Threading.Tasks.Task.Run(() =>
        {
            // Tuning runs on the thread pool, and the outcome is posted back through the
            // Dispatcher, so _imageStatus is written on the UI thread where TickImage reads it.
            var (result, error) = Rig.Tune((_, _, _) => decision);
            Dispatcher.InvokeAsync(() => _imageStatus = error != null
                ? Strings.T("RadioCommandFailed", error)
                : Strings.T("BandPlanTuned", label, mhz.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + " MHz", decision.Rig.Name));
        });
    }

}
