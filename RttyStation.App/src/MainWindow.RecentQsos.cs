using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RttyStation.App.Radio;
using RttyStation.Core.Audio;
using RttyStation.Core.Config;
using RttyStation.Core.Ftx;
using RttyStation.Core.Log;
using RttyStation.Core.Rig;
using RttyStation.Core.Rotator;
using RttyStation.Core.Localization;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;

namespace RttyStation.App;

public partial class MainWindow : Window
{
    private bool RotorInstalled => _rotorExe != null;

    /// <summary>Algo está emitiéndose: el RX del descodificador no cuenta.</summary>
    private bool TransmittingNow => _tx.IsTransmitting || _ftxTransmitting;

    /// <summary>
    /// GRID para el puerto UDP, solo en FT con un QSO en curso y con el corresponsal vigente en el
    /// campo de indicativo: primero el del corresponsal y, si no lo hay, el que se teclea en el campo DX.
    /// </summary>
    private string? DxLocatorForRotor()
    {
        if (!IsFtx || _qso == null)
            return null;
        if (!FtxMessageInfo.SameCall(CallBox.Text.Trim().ToUpperInvariant(), _qso.DxCall ?? ""))
            return null;
        if (_qso.DxGrid != null)
            return _qso.DxGrid;
        var typed = DxGridBox.Text.Trim();
        return typed.Length >= 4 ? typed : null;
    }

    /// <summary>Quita del desplegable de bandas la entrada fuera de las bandas amateur.</summary>
    private void RemoveOutOfBandItem()
    {
        if (_outOfBandItem == null) return;
        RadioBandCombo.Items.Remove(_outOfBandItem);
        _outOfBandItem = null;
    }

    /// <summary>Rótulo de una frecuencia fuera de las bandas amateur: LF, MF o los MHz enteros.</summary>
    private static string OutOfBandLabel(double mhz) =>
        mhz < 0.3 ? "LF" : mhz < 3 ? "MF" : $"{(int)mhz} MHz";

    /// <summary>El equipo bajo CAT, el mismo del transmisor.</summary>
    private IRadio Rig => _tx.Rig;

    /// <summary>
    /// Envía un comando al equipo fuera del hilo de la interfaz: en TCP el comando puede esperar. La interfaz deja de seguir al equipo un momento para no pisar el cambio.
    /// </summary>
    private void SendRadio(Func<IRadio, string?> command)
    {
        var rig = Rig;
        Task.Run(() => { var error = command(rig); if (error != null) Dispatcher.InvokeAsync(() => StatusText.Text = Strings.T("RadioCommandFailed", error)); });
        _radioUiNext = DateTime.UtcNow.AddMilliseconds(1500);
    }

    private void RadioBand_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Solo el usuario con el desplegable abierto; cambios programáticos (predecir) pasan de largo.
        if (_radioSync || RadioBandCombo.SelectedItem is not string band ||
            (!RadioBandCombo.IsDropDownOpen && !RadioBandCombo.IsKeyboardFocusWithin)) return;
        if (!BandDefaults.Bands.Contains(band)) return; // entrada fuera de banda ("1 MHz"): el CAT manda
        if (Rig.LastVfo?.SelectedMHz is { } cur && Bands.FromFrequency(cur) == band) return;

        // Política de bandas y modos: el usuario ya ha elegido la banda en el desplegable;
        // aquí se coloca por el modo en que se está.
        if (BandPlanApplies && ModeBandPlan.Find(band, _config.Mode) != null) { TuneToBandPlan(band); return; }

        // Predeterminadas: primero la memoria propia de banda y modo, si el usuario fijó una
        // frecuencia antes; en FT lo siguiente es el plan por protocolo; y en último caso la
        // predeterminada para ese modo.
        var key = BandModeKey();
        double mhz;
        if (_config.BandMemory.TryGetValue(band + "|" + key, out var remembered))
            mhz = remembered;
        else if (key == "FT" && FtxBandPlan.Find(band)?.For(CurrentProtocol) is { } planned)
            mhz = planned;
        else
            mhz = BandDefaults.Frequency(band, key);
        bool usbData = key == "FT";
        Task.Run(() => { var err = Rig.SetFrequency(mhz, usbData); Dispatcher.InvokeAsync(() => { if (err != null) StatusText.Text = Strings.T("RadioCommandFailed", err); else StatusText.Text = Strings.T("RadioBandSet", band, mhz.ToString("0.000", CultureInfo.InvariantCulture)); }); });
    }

    /// <summary>Política de banda y modo aplicable ahora?  Con la política desactivada o sin canal TX por radio, los desplegables son solo informativos.</summary>
    private bool BandPlanApplies => _config.AutoBandPlan
        && (_config.Mode != DigitalMode.Rtty || RttyPresets.CanTransmit(_config.RttyType));

    /// <summary>Sintoniza la banda según el plan del modo actual: la decisión la toma <see cref="ModeBandPlan.Decide"/> con el dial y el modo del equipo.</summary>
    private void TuneToBandPlan(string band)
    {
        if (!BandPlanApplies || !_config.CatConfigured) return;
        var mode = _config.Mode;
        var options = new TuneOptions(_config.TxMode, _config.Reverse, _config.MarkFrequency, _config.Shift, _config.AutoRigMode);
        string? memoryKey = mode is DigitalMode.Ft4 or DigitalMode.Ft8
            or DigitalMode.Msk144 or DigitalMode.Q65 or DigitalMode.Jt65 ? null : BandModeKey();
        var memory = new Dictionary<string, double>(_config.BandMemory);
        Task.Run(() =>
        {
            var (decision, error) = Rig.Tune((dial, rigMode, data) =>
                ModeBandPlan.Decide(mode, options, dial, rigMode, data, band, memory, memoryKey));
            Dispatcher.InvokeAsync(() =>
            {
                if (error != null) StatusText.Text = Strings.T("RadioCommandFailed", error);
                else if (decision is { DialMHz: null, Rig: null })
                    StatusText.Text = Strings.T("BandPlanAlready", decision.Band);
                else if (decision != null)
                {
                    var freq = decision.DialMHz is { } hz
                        ? hz.ToString("0.0000", CultureInfo.InvariantCulture) + " MHz"
                        : Strings.T("BandPlanSameFrequency");
                    StatusText.Text = Strings.T("BandPlanTuned", decision.Band, freq,
                        decision.Rig?.Name ?? Strings.T("BandPlanSameRigMode"));
                    _radioUiNext = DateTime.UtcNow.AddMilliseconds(1500);
                    _bandMemoryNext = DateTime.UtcNow.AddSeconds(3);
                }
            });
        });
    }

    /// <summary>Ancho de filtro RTTY por CI-V: el botón manda su valor (Hz) al equipo.</summary>
    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string tag } || !int.TryParse(tag, out var filter)) return;
        var s = Rig.State;
        if (s.DataMode != true && s.Mode is not byte) { StatusText.Text = Strings.T("RadioCommandFailed", Strings.T("CivNotConfigured")); return; }
        SendRadio(rig => rig.SetFilter(filter));
    }

    /// <summary>Acoplador y test-tono desde la botonera RIG.</summary>
    private void Tuner_Click(object sender, RoutedEventArgs e) { var on = TunerCheck.IsChecked == true; SendRadio(rig => rig.SetTuner(on)); }

    /// <summary>Test-tono: portadora para sintonizar.</summary>
    private void Tune_Click(object sender, RoutedEventArgs e) => SendRadio(rig => rig.StartTune());

    private void Nb_Click(object sender, RoutedEventArgs e) { var on = NbCheck.IsChecked == true; SendRadio(rig => rig.SetNoiseBlanker(on)); }
    private void Nr_Click(object sender, RoutedEventArgs e) { var on = NrCheck.IsChecked == true; SendRadio(rig => rig.SetNoiseReduction(on)); }

    // --- QSOs recientes: panel acoplado o ventana separable (FTX/MSK144) ---

    /// <summary>Rejilla del panel QSOs recientes: las filas del cuaderno, la más reciente arriba.</summary>
    private void InitRecent()
    {
        // Mismo estilo de log que el Cuaderno y las mismas cabeceras cortas.
        LogWindow.StyleGrid(RecentGrid);
        RecentGrid.ItemsSource = _recentRows;
        RecentGrid.FontSize = 12.5; // un punto menos: la banda, no un cuaderno, pero legible
        LogWindow.AddColumn(RecentGrid, "UTC", nameof(LogRow.WhenShort), 92, "When");
        LogWindow.AddColumn(RecentGrid, Strings.T("ColCall"), nameof(LogRow.Call), 100);
        LogWindow.AddColumn(RecentGrid, Strings.T("ColBand"), nameof(LogRow.Band), 52);
        LogWindow.AddColumn(RecentGrid, Strings.T("ColMode"), nameof(LogRow.Mode), 60);
        LogWindow.AddColumn(RecentGrid, Strings.T(""), nameof(LogRow.RstSent), 48);
        LogWindow.AddColumn(RecentGrid, Strings.T(""), nameof(LogRow.RstRcvd), 48);
        LogWindow.AddColumn(RecentGrid, "NR", nameof(LogRow.Nr), 44);
        LogWindow.AddColumn(RecentGrid, Strings.T("ColExch"), nameof(LogRow.ExchRcvd), 70);
        LogWindow.AddColumn(RecentGrid, Strings.T("Name"), nameof(LogRow.Name), 100);
        LogWindow.AddColumn(RecentGrid, "QTH", nameof(LogRow.Qth), 110);
        LogWindow.AddColumn(RecentGrid, Strings.T("Contest"), nameof(LogRow.Contest), 110);
        RecentGrid.MouseDoubleClick += (_, e) =>
        {
            if (e.OriginalSource is FrameworkElement { DataContext: LogRow }) OpenQsoLog();
        };
        LogWindow.Changed += () => Dispatcher.InvokeAsync(() => { RefreshRecent(); UpdateContestFiles(); });
        ContentRendered += (_, _) => ApplyRecentLayout();
        RecentMenuItem.IsChecked = _config.ShowRecentQsos;
        RecentPanel.Visibility = _config.ShowRecentQsos && !_config.RecentQsosFloating && !IsReceiveOnly
            ? Visibility.Visible : Visibility.Collapsed;
        UpdateRecentDockButton();
        RefreshRecent();
    }

    private void RecentMenu_Click(object sender, RoutedEventArgs e)
    {
        _config.ShowRecentQsos = RecentMenuItem.IsChecked;
        ApplyRecentLayout();
    }

    private void RecentDock_Click(object sender, RoutedEventArgs e)
    {
        _config.RecentQsosFloating = !_config.RecentQsosFloating;
        ApplyRecentLayout();
        try { _config.Save(); } catch { }
    }

    private void RecentOpenLog_Click(object sender, RoutedEventArgs e) => OpenQsoLog();

    private void ApplyRecentLayout()
    {
        RecentMenuItem.IsChecked = _config.ShowRecentQsos;
        UpdateRecentDockButton();
        if (_config.ShowRecentQsos && _config.RecentQsosFloating)
        {
            RecentPanel.Visibility = Visibility.Collapsed;
            EnsureRecentWindow();
            MoveRecentContent(_recentHost!);
            RecentGrid.Height = double.NaN;
            if (!_recentWindow!.IsVisible) _recentWindow.Show();
        }
        else
        {
            CloseRecentWindow();
            MoveRecentContent(RecentPanel);
            RecentGrid.Height = RecentDockedGridHeight;
            RecentPanel.Visibility = _config.ShowRecentQsos && !IsReceiveOnly ? Visibility.Visible : Visibility.Collapsed;
        }
        if (_config.ShowRecentQsos) RefreshRecent();
    }

    private void UpdateRecentDockButton()
    {
        RecentDockButton.Content = Strings.T(_config.RecentQsosFloating ? "RecentDock" : "RecentUndock");
        RecentDockButton.ToolTip = Strings.T(_config.RecentQsosFloating ? "RecentDockTooltip" : "RecentUndockTooltip");
    }

    private void MoveRecentContent(Border target)
    {
        if (RecentContent.Parent == target) return;
        if (RecentContent.Parent is Border oldHost) oldHost.Child = null;
        target.Child = RecentContent;
    }

    private void EnsureRecentWindow()
    {
        if (_recentWindow != null) return;

        _recentHost = new Border { Padding = new Thickness(8, 6, 8, 8) };
        var window = new Window
        {
            Title = $"RttyStation · {Strings.T("MenuRecentQsos")}",
            Content = _recentHost,
            Owner = this,
            Icon = Icon,
            Width = Math.Max(400, _config.RecentWindowWidth),
            Height = Math.Max(160, _config.RecentWindowHeight),
            MinWidth = 400,
            MinHeight = 160,
            ShowInTaskbar = false
        };
        window.SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
        window.SetResourceReference(ForegroundProperty, "TextPrimaryBrush");

        if (_config.RecentWindowLeft is { } left
            && _config.RecentWindowTop is { } top
            && IsOnScreen(left, top, window.Width))
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = left;
            window.Top = top;
        }
        else
        {
            // Sin posición guardada visible: bajo la ventana del programa, sin salirse
            // del área de trabajo.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = Left;
            window.Top = Math.Min(Top + ActualHeight, SystemParameters.WorkArea.Bottom - window.Height);
        }

        window.LocationChanged += (_, _) => SaveRecentWindowBounds();
        window.SizeChanged += (_, _) => SaveRecentWindowBounds();
        window.Closing += (_, e) =>
        {
            if (_closingRecentWindow) return;
            e.Cancel = true;
            _config.ShowRecentQsos = false;
            Dispatcher.BeginInvoke(() =>
            {
                ApplyRecentLayout();
                try { _config.Save(); } catch { }
            });
        };
        _recentWindow = window;
    }

    private void CloseRecentWindow()
    {
        if (_recentWindow == null) return;
        SaveRecentWindowBounds();
        MoveRecentContent(RecentPanel);
        _closingRecentWindow = true;
        _recentWindow.Close();
        _closingRecentWindow = false;
        _recentWindow = null;
        _recentHost = null;
    }

    private void SaveRecentWindowBounds()
    {
        var w = _recentWindow;
        if (w == null || w.WindowState != WindowState.Normal || !w.IsLoaded) return;
        _config.RecentWindowLeft = w.Left;
        _config.RecentWindowTop = w.Top;
        _config.RecentWindowWidth = w.ActualWidth;
        _config.RecentWindowHeight = w.ActualHeight;
    }

    private static bool IsOnScreen(double left, double top, double width)
    {
        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        return screen.IntersectsWith(new Rect(left + 40, top, Math.Max(80, width - 80), 30));
    }

    private void RefreshRecent()
    {
        if (!_config.ShowRecentQsos) return;
        List<QsoRecord> records;
        try { records = QsoLog.Load(LogSender.DefaultAdifPath).Records; } catch { records = []; }

        // Concurso en curso: solo sus QSOs, para no leer la actividad del contest
        // revuelta con el resto del cuaderno.
        var contest = _config.ContestMode && _config.ContestName.Length > 0;
        IEnumerable<QsoRecord> shown = contest ? ContestFiles.Select(_config, records) : records;
        _recentRows.Clear();
        foreach (var r in shown.OrderByDescending(q => q.TimeOnUtc).Take(RecentMax))
            _recentRows.Add(new LogRow(r));
        RecentTitle.Text = contest ? Strings.T("RecentContestTitle", _config.ContestName) : Strings.T("RecentTitle");
        RecentCount.Text = contest ? Strings.T("RecentContestCount", shown.Count())
            : Strings.T("RecentCount", records.Count);
    }

    // --- Grabación de la recepción en WAV ---

    /// <summary>Carpeta de la grabación: la de la configuración, o la ruta por defecto si no se ha fijado otra.</summary>
    private string RecordingFolder => WavRecorder.FolderFor(_config.RecordingFolder);

    private void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        if (_recorder != null) StopRecording();
        else StartRecording();
    }

    private void StartRecording()
    {
        if (_running && !_audio.IsRunning)
        {
            // El audio puede no haber arrancado por un mensaje previo sin que la interfaz deje de mostrar la recepción en marcha.
            MessageBox.Show(this, Strings.T("RecordingNeedsSoundCard"), "RttyStation",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!_audio.IsRunning) StartListening(false);
        if (!_audio.IsRunning) return; // con mensaje previo (misma regla que la decodificación)

        try
        {
            var started = DateTime.UtcNow;
            var hz = Rig.LastVfo?.SelectedMHz;
            var name = WavRecorder.FileName(started, hz, ContestModeName());
            var folder = RecordingFolder;
            Directory.CreateDirectory(folder);
            var recorder = new WavRecorder(WavRecorder.UniquePath(folder, name), _config.SampleRate, started);
            recorder.StoppedByItself += reason => Dispatcher.InvokeAsync(() => RecordingStoppedByItself(recorder, reason));
            _recorder = recorder;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Strings.T("RecordingCannotStart") + "\n" + ex.Message, "RttyStation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        RecordButton.Foreground = RecordingBrush;
        RecordButton.FontWeight = FontWeights.SemiBold;
        RecordButton.ToolTip = Strings.T("RecordingTooltip", _recorder.Path);
        _recordTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background,
            (_, _) => ShowRecordingTime(), Dispatcher);
        _recordTimer.Start();
        ShowRecordingTime();
    }

    /// <summary>Para la grabación y deja el botón como estaba; con <paramref name="messageKey"/> el aviso de la barra de estado es otro.</summary>
    private void StopRecording(string? messageKey = null)
    {
        var recorder = _recorder;
        _recorder = null;
        _recordTimer?.Stop();
        RecordButton.ClearValue(ForegroundProperty);
        RecordButton.ClearValue(FontWeightProperty);
        RecordButton.SetResourceReference(ContentProperty, "L_Record");
        RecordButton.SetResourceReference(ToolTipProperty, "L_RecordTooltip");
        if (recorder == null) return;
        try { recorder.Stop(); }
        catch { }
        var file = Path.GetFileName(recorder.Path);
        StatusText.Text = messageKey == null
            ? Strings.T("RecordingSaved", file, FormatDuration(recorder.Duration))
            : Strings.T(messageKey, file);
    }

    /// <summary>El propio recorder se ha parado al llegar a su tope (reason null) o por un error de escritura.</summary>
    private void RecordingStoppedByItself(WavRecorder recorder, string? reason)
    {
        if (!ReferenceEquals(_recorder, recorder)) return; // ya se paró con el usuario
        if (reason == null) StopRecording("RecordingLimit");
        else { StopRecording(); StatusText.Text = Strings.T("RecordingWriteError", reason); }
    }

    private void ShowRecordingTime()
    {
        if (_recorder is { } r) RecordButton.Content = "■ " + FormatDuration(r.Duration);
    }

    private static string FormatDuration(TimeSpan t) =>
        ((int)t.TotalHours).ToString("00", CultureInfo.InvariantCulture) + t.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture);

    private void MenuOpenRecordings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = RecordingFolder;
            Directory.CreateDirectory(folder); // aunque aún no se haya grabado nada
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Strings.T("OpenFailed") + ex.Message, "RttyStation", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // --- Rotor (RotoStation por UDP) ---

    private void InitRotor()
    {
        _rotorExe = FindRotoStation();
        if (_rotorExe == null) return; // sin RotoStation: los campos del rotor siguen ocultos

        _rotor = new RotoStationLink(_config.RotorUdpPort);
        RotorCallPanel.Visibility = Visibility.Visible;
        RotorDxPanel.Visibility = Visibility.Visible;
        RotorStatusText.Visibility = Visibility.Visible;
        // los botones del rotor siguen a los campos de indicativo y locator
        CallBox.TextChanged += (_, _) => UpdateRotorButtons();
        DxGridBox.TextChanged += (_, _) => UpdateRotorButtons();
        UpdateRotorButtons();
        UpdateRotorStatus();
        _rotorTimer.Tick += async (_, _) => await RotorTickAsync();
        _rotorTimer.Start();
    }

    private void ShutdownRotor()
    {
        _rotorTimer.Stop();
        _rotor?.Dispose();
        _rotor = null;
    }

    /// <summary>
    /// RotoStation donde su instalador lo deja: la ruta que anuncia el registro (usuario y
    /// equipo, vista de 64 bits), luego las carpetas habituales y la del programa, y por último un
    /// proceso RotoStation en marcha. RttyStation nunca lo instala.
    /// </summary>
    internal static string? FindRotoStation()
    {
        var candidates = new List<string?>();
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine })
        {
            try
            {
                using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry64);
                using var sub = baseKey.OpenSubKey(@"Software\ExampleVendor\RotoStation");
                candidates.Add(sub?.GetValue("InstallPath") as string);
            }
            catch (Exception) { /* sin permisos sobre la rama */ }
        }
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RotoStation"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "RotoStation"));
        candidates.Add(AppContext.BaseDirectory);

        foreach (var dir in candidates)
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            try
            {
                var exe = Path.GetFullPath(Path.Combine(dir!, "RotoStation.exe"));
                if (File.Exists(exe)) return exe;
            }
            catch (Exception) { /* ruta rara */ }
        }

        // Ejecutándose sin ruta registrada: le vale su proceso
        try
        {
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("RotoStation"))
            {
                using (p)
                {
                    try
                    {
                        if (p.MainModule?.FileName is { } fn && File.Exists(fn)) return fn;
                    }
                    catch (Exception) { /* proceso ajeno sin acceso a MainModule */ }
                }
            }
        }
        catch (Exception) { /* sin acceso a la lista de procesos */ }
        return null;
    }
}
