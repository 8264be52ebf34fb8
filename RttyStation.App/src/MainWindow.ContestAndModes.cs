using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Media;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using RttyStation.Core.Audio;
using RttyStation.Core.Config;
using RttyStation.Core.Dsp;
using RttyStation.Core.Ftx;
using RttyStation.Core.Jt65;
using RttyStation.Core.Log;
using RttyStation.Core.Localization;
using RttyStation.Core.Psk;
using RttyStation.Core.Cw;
using RttyStation.Core.Hell;
using RttyStation.Core.Dominoex;
using RttyStation.Core.Mfsk;
using RttyStation.Core.Olivia;
using RttyStation.Core.Rig;
using RttyStation.Core.Thor;
using RttyStation.Core.Sstv;
using RttyStation.Core.Dxcc;
using RttyStation.Core.Time;
using RttyStation.Core.Text;
using RttyStation.Core.Q65;
using RttyStation.Core.Msk144;
using RttyStation.Core.Wspr;

namespace RttyStation.App;

public partial class MainWindow : Window
{
    // ---- v1.29.0: concurso ----
    // La casilla de concurso lee config.ContestMode en vez de llevar un bool propio;
    // hay menos de dónde desincronizarse.
    private void InitContest()
    {
        ContestCheck.IsChecked = _config.ContestMode;
        ContestNameBox.Text = _config.ContestName;

        ContestNameBox.TextChanged += (_, _) =>
        {
            // The stored name is trimmed, so a name of spaces counts as empty when writing contest
            // files.
            _config.ContestName = ContestNameBox.Text.Trim();
            // Typing before the window is loaded only updates the config.
            if (IsLoaded) RefreshRecent();
        };

        // El cartel de "repetida" se comprueba al cambiar el indicativo, no al cerrar el QSO.
        CallBox.TextChanged += (_, _) => CheckDupe();

        ApplyContestUi();
    }

    private void ContestCheck_Click(object sender, RoutedEventArgs e)
    {
        _config.ContestMode = ContestCheck.IsChecked == true;
        // The start time is set only for a fresh contest. Turning the box back on over an existing
        // log keeps the original start.
        if (_config.ContestMode && _config.ContestStartedUtc == null && _config.ContestLog.Count == 0)
            _config.ContestStartedUtc = DateTime.UtcNow;
        ApplyContestUi();
        try { _config.Save(); } catch { }
    }

    /// <summary>
    /// Muestra u oculta los controles del concurso según el switch global y la casilla de concurso.
    /// </summary>
    private void ApplyContestUi()
    {
        // Sin el switch sería concurso activado sin interfaz para apagarlo.
        if (!_config.ContestEnabled && _config.ContestMode)
        {
            // Contest mode is forced off in both the config and the check box, so the hidden box
            // cannot keep the mode on.
            _config.ContestMode = false;
            ContestCheck.IsChecked = false;
        }

        // Switch global: sin él ni la casilla ni el campo del concurso se ven.
        var enabledVisibility = _config.ContestEnabled ? Visibility.Visible : Visibility.Collapsed;
        ContestCheck.Visibility = enabledVisibility;
        SerialText.Visibility = enabledVisibility;

        // v1.47: los campos TX/RX del concurso solo con el switch global.
        ExchRcvdLabel.Visibility = enabledVisibility;
        ExchRcvdBox.Visibility = enabledVisibility;

        // v1.47.0: la visibilidad del panel de QSO la lleva UpdateQsoPanelVisibility().
        UpdateQsoPanelVisibility();

        // The contest name and file buttons follow the check box, not the global switch. The
        // switch alone only shows the box.
        var modeVisibility = _config.ContestMode ? Visibility.Visible : Visibility.Collapsed;
        ContestNameBox.Visibility = modeVisibility;
        ContestNewButton.Visibility = modeVisibility;
        ContestFilesButton.Visibility = modeVisibility;

        // El número de serie depende de si hay concurso; la repetida también, pero SOLO dentro
        // del concurso: indicativos repetidos fuera de él son lo normal en digitales.
        UpdateSerialText();
        CheckDupe();
        // RefreshRecent is skipped during InitContest, which runs before the window is loaded.
        if (IsLoaded) RefreshRecent();
    }

    /// <summary>
    /// v1.47.0: el panel de QSO se oculta en WSPR, en solo recepción y en FTX fuera de concurso.
    /// </summary>
    private void UpdateQsoPanelVisibility() =>
        QsoPanel.Visibility =
            IsWspr || IsReceiveOnly || (IsFtx && !_config.ContestEnabled) ? Visibility.Collapsed : Visibility.Visible;

    private void ContestNew_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, Strings.T("ContestNewConfirm"), Strings.T("Contest"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        _config.ContestSerial = 1;
        _config.ContestLog.Clear();
        _config.ContestStartedUtc = DateTime.UtcNow;
        // The serial restarts at 1 and the log is emptied, so CheckDupe afterwards always clears
        // the badge.
        try { _config.Save(); } catch { }
        UpdateSerialText();
        CheckDupe();
    }

    /// <summary>
    /// Banda que manda para el concurso: la del VFO del transceptor o, a falta de él,
    /// la de la última frecuencia guardada.
    /// </summary>
    private string ContestBand()
    {
        if (Rig.LastVfo is { } v) return Bands.FromFrequency(v.SelectedMHz);
        // With no rig VFO and no saved frequency, 0 MHz is passed to the band lookup.
        return Bands.FromFrequency(_config.LastFrequencyMHz ?? 0);
    }

    /// <summary>
    /// Modo del concurso: el nombre del modo de texto o el del protocolo FTX.
    /// </summary>
    private string ContestModeName()
    {
        if (!IsFtx) return TextModeName;
        return ProtocolName(CurrentProtocol);
    }

    private void CheckDupe()
    {
        // Duplicates are looked up only in contest mode. Outside it dupe stays null, so leaving
        // the contest also clears the badge.
        var dupe = _config.ContestMode
            ? ContestLog.FindDupe(_config.ContestLog, CallBox.Text, ContestBand(), ContestModeName())
            : null;
        if (dupe == null)
        {
            DupeBadge.Visibility = Visibility.Collapsed;
            // Sin repetida en banda+modo: fuera el rojo.
            CallBox.ClearValue(Control.BackgroundProperty);
            CallBox.SetResourceReference(FrameworkElement.ToolTipProperty, "L_CallTooltip");
            return;
        }

        DupeBadge.Visibility = Visibility.Visible;
        // Alpha 0x60 keeps the red semi-transparent over the box's own background.
        CallBox.Background =
            new SolidColorBrush(Color.FromArgb(0x60, 0xC6, 0x28, 0x28));
        var tip = Strings.T("DupeTooltip", dupe.Call, dupe.Band, dupe.Mode,
            dupe.Serial.ToString("000", System.Globalization.CultureInfo.InvariantCulture),
            dupe.TimeUtc.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        CallBox.ToolTip = tip;
        DupeBadge.ToolTip = tip;
    }

    private void CountLoggedQso(QsoRecord qso)
    {
        // Con número de serie enviado, el QSO cuenta para el concurso.
        var serial = qso.SerialSent;
        if (serial is { } n)
        {
            _config.ContestLog.Add(new ContestQso
            {
                Call = qso.Call.Trim().ToUpperInvariant(),
                Band = qso.Band ?? ContestBand() ?? "",
                Mode = qso.Mode,
                Serial = n,
                TimeUtc = qso.TimeOffUtc,
            });
            // The counter never goes backwards. Logging serial 7 while it stands at 5 moves it to
            // 8, and logging an older serial 3 leaves it at 8.
            _config.ContestSerial = Math.Max(_config.ContestSerial, n + 1);
        }
        else
        {
            // QSOs without a sent serial count only toward NextSerial and never enter the contest
            // log.
            _config.NextSerial++;
        }
    }

    /// <summary>
    /// v1.47.0: genera los archivos del concurso a partir del registro ADIF.
    /// Devuelve null cuando va bien o no hay nada que hacer; el texto del error en caso contrario.
    /// </summary>
    private string? UpdateContestFiles()
    {
        // No contest mode or a blank name means no files and no error, so null is returned.
        if (!_config.ContestMode || _config.ContestName.Trim().Length <= 0)
            return null;

        try
        {
            var paths = ContestFiles.Write(_config, QsoLog.Load(LogSender.DefaultAdifPath).Records,
                "RttyStation " + AboutWindow.AppVersion);

            // Tooltip con los nombres (sin la ruta) de los archivos generados
            if (paths.Count > 0)
                ContestFilesButton.ToolTip =
                    Strings.T("ContestFilesTooltip") + "\n" + string.Join("\n", paths.Select(System.IO.Path.GetFileName));
            return null;
        }
        catch (Exception ex)
        {
            return Strings.T("ContestFilesFailed") + ex.Message;
        }
    }

    /// <summary>
    /// v1.47.0: El boton CSV/EDI: genera los archivos del concurso y abre su carpeta
    /// </summary>
    private void ContestFiles_Click(object sender, RoutedEventArgs e)
    {
        var error = UpdateContestFiles();
        if (error != null) MessageBox.Show(this, error, Strings.T("Contest"));
        var folder = ContestFiles.Folder(_config);
        try
        {
            // Creating the folder first gives the shell a folder to open even before any file has
            // been written.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Strings.T("Contest"));
        }
    }

    /// <summary>Número para etiquetar un QSO nuevo: el siguiente del concurso, o ninguno fuera de él.</summary>
    private int? ContestSerialForNewQso() => _config.ContestMode ? _config.ContestSerial : null;

    /// <summary>
    /// Concurso de un QSO nuevo: en blanco fuera del concurso.
    /// </summary>
    private string ContestIdForNewQso() => _config.ContestMode ? _config.ContestName : "";

    private void InitCtyUpdate()
    {
        _ctyTimer.Tick += async (_, _) => await CheckCtyAsync();
        _ctyTimer.Start();

        // Al arrancar: el registro DXCC debe existir y estar al día desde la primera QSO.
        // Retardado unos segundos para no competir con la radio y el spotter al abrir la sesión.
        var first = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        first.Tick += async (_, _) =>
        {
            // Stopped before the await, so this startup timer fires exactly once.
            first.Stop();
            await CheckCtyAsync();
        };
        first.Start();
    }

    /// <summary>
    /// Consulta si toca actualizar cty.dat y lo descarga y recarga en silencio.
    /// Si falla (sin red, servidor caído), lo deja para el próximo chequeo.
    /// </summary>
    private async Task CheckCtyAsync()
    {
        // The flag is set before the first await, so a periodic tick that lands while the startup
        // check is still downloading returns here instead of running a second check. The finally
        // clears it even when the check throws.
        if (_ctyChecking || !CtyUpdater.IsDue(_config, DateTime.UtcNow)) return;
        _ctyChecking = true;
        try
        {
            var result = await CtyUpdater.CheckAsync(_config, "RttyStation/" + AboutWindow.AppVersion);
            // The config is saved after every check, whatever the outcome.
            try { _config.Save(); } catch { }
            if (result.Outcome == CtyUpdateOutcome.Updated)
            {
                // The worked index is reloaded only when a new list was downloaded.
                LoadWorkedIndex();
                StatusText.Text = Strings.T("CtyUpdatedStatus", FormatCtyVersion(result.Version));
            }
        }
        finally { _ctyChecking = false; }
    }

    public static string FormatCtyVersion(string? version)
    {
        // Only an 8-digit, all-digit string is reordered, e.g. "12345678" becomes "78/56/1234".
        // Any other text is shown as is, and null shows "?".
        if (version is { Length: 8 } && version.All(char.IsDigit))
            version = $"{version[6..8]}/{version[4..6]}/{version[0..4]}";
        return version ?? "?";
    }

    /// <summary>Modo FTX activo: FT8/FT4 o la familia Q65, que usa el mismo montaje (v1.32.4).</summary>
    private bool IsFtx => _config.Mode is DigitalMode.Ft8 or DigitalMode.Ft4 or
        DigitalMode.Q65 or DigitalMode.Jt65 or DigitalMode.Msk144;

    private bool IsMsk144 => _config.Mode == DigitalMode.Msk144;
    private bool IsQ65 => _config.Mode == DigitalMode.Q65;
    private bool IsJt65 => _config.Mode == DigitalMode.Jt65;

    private FtxProtocol CurrentProtocol => _config.Mode switch
    {
        DigitalMode.Ft4 => FtxProtocol.Ft4,
        DigitalMode.Q65 => FtxProtocol.Q65,
        DigitalMode.Jt65 => FtxProtocol.Jt65,
        DigitalMode.Msk144 => FtxProtocol.Msk144,
        _ => FtxProtocol.Ft8,
    };

    /// <summary>
    /// Q65 and MSK144 take their cycle length from the config. FT8 is 15 s, FT4 7.5 s and JT65 60
    /// s.
    /// </summary>
    private double SlotSeconds => SlotLength(CurrentProtocol);

    /// <summary>Largo del ciclo de cada protocolo.</summary>
    private double SlotLength(FtxProtocol protocol) => protocol switch
    {
        // FT4: ciclos de 7.5 s.
        FtxProtocol.Ft4 => 7.5,
        FtxProtocol.Q65 => _config.Q65Period,
        // JT65: 60 s fijos.
        FtxProtocol.Jt65 => 60,
        FtxProtocol.Msk144 => _config.Msk144Period,
        _ => 15,
    };

    private static string ProtocolName(FtxProtocol protocol) => protocol switch
    {
        FtxProtocol.Ft4 => "FT4",
        FtxProtocol.Q65 => "Q65",
        FtxProtocol.Jt65 => "JT65",
        FtxProtocol.Msk144 => "MSK144",
        _ => "FT8",
    };

    private string ProtocolLabel => IsQ65
        ? Q65Mode.Name(_config.Q65Period, _config.Q65Submode)
        : IsJt65
            ? Jt65Mode.Name(_config.Jt65Submode)
            : ProtocolName(CurrentProtocol);

    /// <summary>Reloj corregido del equipo (v1.31.12): de él depende el ciclo y toda la decodificación.</summary>
    private DateTime UtcNow => _time?.UtcNow ?? DateTime.UtcNow;

    private void InitFtx()
    {
        // UtcNow falls back to the system clock while _time is null, so this must be created
        // before anything that depends on the cycle timing.
        _time = new TimeSyncService(_config.TimeSync, new SystemClockSetter());
        _time.Start();

        // Las tiras de banda, debajo de todo lo demás del lienzo (v1.31.6).
        MarkerCanvas.Children.Insert(0, _rxBand);
        MarkerCanvas.Children.Insert(0, _txBand);

        InitFtxParameters();
        InitFtxTx();
        BuildWorkedLegend();
        LoadWorkedIndex();
        BuildModeCombo();
        switch (_config.Mode)
        {
            case DigitalMode.Ft8: ModeFt8.IsChecked = true; break;
            case DigitalMode.Ft4: ModeFt4.IsChecked = true; break;
            case DigitalMode.Q65: ModeQ65.IsChecked = true; break;
            // JT65 no tiene botón propio en la barra lateral: se elige en la lista de modos (v1.40.0).
            case DigitalMode.Jt65: ModeRtty.IsChecked = false; break;
            case DigitalMode.Msk144: ModeRtty.IsChecked = false; break;
            case DigitalMode.Wspr: ModeWspr.IsChecked = true; break;
            case DigitalMode.Cw: ModeCw.IsChecked = true; break;
            case DigitalMode.Psk: ModePsk.IsChecked = true; break;
            case DigitalMode.Hell: ModeHell.IsChecked = true; break;
            case DigitalMode.Olivia: ModeOlivia.IsChecked = true; break;
            case DigitalMode.Mfsk: ModeMfsk.IsChecked = true; break;
            case DigitalMode.Dominoex: ModeDomino.IsChecked = true; break;
            case DigitalMode.Thor: ModeThor.IsChecked = true; break;
            case DigitalMode.Sstv: ModeSstv.IsChecked = true; break;
            case DigitalMode.Fax: ModeFax.IsChecked = true; break;
            default: ModeRtty.IsChecked = true; break;
        }
        ApplyMode();
    }

    private void ShutdownFtx()
    {
        _time?.Dispose();
        // Clearing the field returns UtcNow to the uncorrected system clock.
        _time = null;
    }

    /// <summary>Tamaños de la cuadrícula en RTTY: los del montaje (v1.30.7), o los guardados.</summary>
    private (double Row1, double Scope) RttyPanelSizes() => (
        _rttyLayoutSaved ? _rttyTxHeight : TxRow.ActualHeight,
        ScopeColumn.ActualWidth > 0 ? ScopeColumn.ActualWidth : _rttyScopeWidth);

    private void Mode_Click(object sender, RoutedEventArgs e)
    {
        var mode = sender == ModeFt8 ? DigitalMode.Ft8
                 : sender == ModeFt4 ? DigitalMode.Ft4
                 : sender == ModeQ65 ? DigitalMode.Q65
                 : sender == ModeWspr ? DigitalMode.Wspr
                 : sender == ModeCw ? DigitalMode.Cw
                 : sender == ModePsk ? DigitalMode.Psk
                 : sender == ModeHell ? DigitalMode.Hell
                 : sender == ModeOlivia ? DigitalMode.Olivia
                 : sender == ModeMfsk ? DigitalMode.Mfsk
                 : sender == ModeDomino ? DigitalMode.Dominoex
                 : sender == ModeThor ? DigitalMode.Thor
                 : sender == ModeSstv ? DigitalMode.Sstv
                 : sender == ModeFax ? DigitalMode.Fax
                 : DigitalMode.Rtty;
        ChangeMode(mode);
    }

    private void BuildModeCombo()
    {
        // While the flag is set, ModeCombo_SelectionChanged ignores the selection changes caused
        // by clearing and refilling the list, so rebuilding never calls ChangeMode.
        _syncingModeCombo = true;
        try
        {
            ModeCombo.Items.Clear();

            void Group(string key)
            {
                var header = new ComboBoxItem
                {
                    Content = Strings.T(key),
                    IsEnabled = false,
                    FontWeight = FontWeights.Normal,
                    FontStyle = FontStyles.Italic,
                    Opacity = 0.75,
                    Padding = new Thickness(4, 6, 4, 2),
                };
                ModeCombo.Items.Add(header);
            }

            Group("ModeGroupText");
            AddMode(DigitalMode.Rtty, "RTTY");
            AddMode(DigitalMode.Cw, "CW");
            AddMode(DigitalMode.Psk, "PSK");
            AddMode(DigitalMode.Hell, Strings.T("ModeNameHell"));
            AddMode(DigitalMode.Olivia, Strings.T("ModeNameOlivia"), "OliviaModeTooltip");
            AddMode(DigitalMode.Mfsk, "MFSK", "MfskModeTooltip");
            AddMode(DigitalMode.Dominoex, "DominoEX", "DominoModeTooltip");
            AddMode(DigitalMode.Thor, "THOR", "ThorModeTooltip");

            Group("ModeGroupWsjt");
            AddMode(DigitalMode.Ft8, "FT8");
            AddMode(DigitalMode.Ft4, "FT4");
            AddMode(DigitalMode.Q65, "Q65", "Q65ModeTooltip");
            AddMode(DigitalMode.Jt65, "JT65", "Jt65ModeTooltip");
            AddMode(DigitalMode.Msk144, "MSK144", "Msk144ModeTooltip");
            AddMode(DigitalMode.Wspr, "WSPR", "WsprModeTooltip");

            Group("ModeGroupImage");
            AddMode(DigitalMode.Sstv, "SSTV");
            AddMode(DigitalMode.Fax, Strings.T("ModeNameFax"));
        }
        finally
        {
            _syncingModeCombo = false;
        }

        // Runs after the finally because SyncModeCombo sets and clears the same flag itself.
        SyncModeCombo();
    }

    private void SyncModeCombo()
    {
        _syncingModeCombo = true;
        try
        {
            foreach (var item in ModeCombo.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag is DigitalMode m && m == _config.Mode)
                {
                    ModeCombo.SelectedItem = item;
                    // The return still runs the finally, so the flag is cleared even when a match
                    // is found.
                    return;
                }
            }
        }
        finally
        {
            _syncingModeCombo = false;
        }
    }

    private void ModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections made before the window is loaded never change the mode.
        if (_syncingModeCombo || !IsLoaded) return;
        if (ModeCombo.SelectedItem is not ComboBoxItem { Tag: DigitalMode mode })
        {
            // Header rows carry no mode Tag. Selecting one puts the combo back on the current mode
            // instead of changing it.
            SyncModeCombo();
            return;
        }
        ChangeMode(mode);
    }

    private void ChangeMode(DigitalMode mode)
    {
        if (mode == _config.Mode) return;

        // The mode cannot change while transmitting. When JT65 or MSK144 is active, these lines
        // leave every sidebar button unchecked.
        if (_tx.IsTransmitting)
        {
            MessageBox.Show(this, Strings.T("StopTxFirstSettings"), "RttyStation");
            // El botón pulsado se desmarcó solo al pulsarlo: volvemos a marcar el
            // que corresponde al modo actual, y la Combo vuelve a reflejarlo.
            ModeRtty.IsChecked = _config.Mode == DigitalMode.Rtty;
            ModeCw.IsChecked = _config.Mode == DigitalMode.Cw;
            ModePsk.IsChecked = _config.Mode == DigitalMode.Psk;
            ModeHell.IsChecked = _config.Mode == DigitalMode.Hell;
            ModeOlivia.IsChecked = _config.Mode == DigitalMode.Olivia;
            ModeMfsk.IsChecked = _config.Mode == DigitalMode.Mfsk;
            ModeDomino.IsChecked = _config.Mode == DigitalMode.Dominoex;
            ModeThor.IsChecked = _config.Mode == DigitalMode.Thor;
            ModeFt8.IsChecked = _config.Mode == DigitalMode.Ft8;
            ModeFt4.IsChecked = _config.Mode == DigitalMode.Ft4;
            ModeQ65.IsChecked = _config.Mode == DigitalMode.Q65;
            ModeWspr.IsChecked = _config.Mode == DigitalMode.Wspr;
            ModeSstv.IsChecked = _config.Mode == DigitalMode.Sstv;
            ModeFax.IsChecked = _config.Mode == DigitalMode.Fax;
            SyncModeCombo();
            return;
        }

        // v1.32.6: familias independientes. Pasar de FT8/FT4 a uno de texto (o al revés)
        // no vacía las listas — solo al cambiar dentro de la misma familia.
        bool wasFtx = IsFtx;
        // Evaluated before _config.Mode changes at the assignment below, so it compares the old
        // and new modes. Only an FTX-to-FTX switch clears the lists (FT8 to FT4 clears them, FT8
        // to RTTY keeps them).
        bool sameDecoderFamily = wasFtx && mode is DigitalMode.Ft8 or DigitalMode.Ft4 or
                                 DigitalMode.Q65 or DigitalMode.Jt65 or DigitalMode.Msk144;

        // Parar la TX FTX y la de WSPR antes de cambiar de modo (v1.35.3).
        if (_ftxTxEnabled || _ftxTransmitting) HaltFtxTx();
        if (_wsprTxEnabled || _wsprTxNext) HaltWsprTx();
        _config.Mode = mode;
        if (sameDecoderFamily) ClearFtxLists();
        SyncModeCombo();
        ApplyMode();
        // cambiar de tipo de señal → poner la dial en el punto de ese tipo (v1.44.0).
        TuneToBandPlan();
        try { _config.Save(); } catch { }
    }

    private static System.Windows.Media.Brush Frozen(System.Windows.Media.Color c)
    { var b = new System.Windows.Media.SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>Barra de fase del ciclo y rótulo RX/TX (v1.31.12).</summary>
    private void UpdateCycleBar(double slot, double now)
    {
        // Phase inside the current cycle. For example, now 37.5 with slot 15 gives pos 7.5, and
        // cycle number floor(2.5) = 2 is even.
        double pos = now % slot;
        CycleBar.Maximum = slot;
        CycleBar.Value = pos;
        CycleBar.Foreground = _ftxTransmitting ? CycleTxBrush : CycleRxBrush;
        // Ciclo par/impar por número de ciclo (v1.40.3).
        bool even = ((long)Math.Floor(now / slot)) % 2 == 0;
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // Slots shorter than 10 s (FT4's 7.5) get one decimal so the length is not shown rounded.
        var fmt = slot < 10 ? "0.0" : "0";
        CycleText.Text = string.Format(ci, "{0} {1} / {2} s · {3}",
            _ftxTransmitting ? "TX" : "RX",
            pos.ToString(fmt, ci), slot.ToString(fmt, ci),
            even ? Strings.T("FtxEven") : Strings.T("FtxOdd"));
    }

    private void TxSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        if (IsFtx) _config.FtxTxPanelHeight = Math.Round(TxRow.ActualHeight);

    }

    /// <summary>Pinta la ventana para el modo activo (RTTY o FT8/FT4).</summary>
    private void ApplyMode()
    {
        static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

        bool ftx = IsFtx, img = IsImage, text = IsTextMode;     // modos de texto v1.32.6

        RttyRxPanel.Visibility = Show(text);
        FtxPanel.Visibility = Show(ftx);
        WsprPanel.Visibility = Show(IsWspr);
        ImagePanel.Visibility = Show(img);
        RttyControls.Visibility = Show(text);
        FtxTxArea.Visibility = Show(ftx);
        CyclePanel.Visibility = Show(ftx || IsWspr);
        UpdateQsoPanelVisibility();
        // Leaving FTX through any path, not only ChangeMode, drops an armed FTX transmission.
        if (!ftx && _ftxTxEnabled)
            HaltFtxTx(); // no dejar TX activo al salir del modo FTX

        // El osciloscopio, solo en los modos de texto (v1.35.2).
        ScopePanel.Visibility = Show(text);
        ScopeSplitter.Visibility = Show(text);

        if (img) ApplyImageModeUi();
        ApplyReceiveOnlyLayout();

        // Macros are enabled only in the text modes.
        foreach (Button b in _macroButtons)
            b.IsEnabled = text;

        FtxModeBadge.Text = ProtocolLabel;
        // Parámetros de Q65, JT65 y MSK144.
        Q65ParamsPanel.Visibility = Show(IsQ65 || IsJt65 || IsMsk144);
        // Largo del ciclo: Q65 y MSK144.
        Q65PeriodCombo.Visibility = Show(IsQ65 || IsMsk144);
        // Submodo: Q65 y JT65.
        Q65SubmodeCombo.Visibility = Show(IsQ65 || IsJt65);
        if (IsQ65 || IsJt65 || IsMsk144) SyncQ65Combos();
        BuildBandCombo();
        UpdateRxFrequencyTitle();
        UpdateParamsText();
        PlaceRxBand();

        // An FTX engine is created only while audio is running. It uses the running engine's
        // sample rate and falls back to the configured one.
        if (ftx && _running)
            EnsureFtxEngine(_engine?.SampleRate ?? _config.SampleRate, _ftxFromFile);
        else if (!ftx)
            _ftx = null;   // libera memoria al salir del WSJT

        // v1.44.0: WSPR con su propio motor.
        if (IsWspr && _running)
            EnsureWsprEngine(_engine?.SampleRate ?? _config.SampleRate, _ftxFromFile);
        else if (!IsWspr) _wspr = null;
        if (IsWspr) RefreshWsprMessage();

        if (text)
            ApplyTextModeControls();

        // Demoduladores de los modos de texto.
        if (text && _running)
            EnsureTextDemods(_engine?.SampleRate ?? _config.SampleRate);
        else if (!text)
            _pskRx = null;            // libera memoria al salir de los modos de texto
        // The CW, Hell and Olivia receivers are dropped together with PSK whenever no text mode is
        // active.
        if (!text) { _cwRx = null; _hellRx = null; _oliviaRx = null; }

        // Los decodificadores de imagen, en marcha mientras corre el audio.
        if (_running)
            EnsureImageDecoders(_engine?.SampleRate ?? _config.SampleRate);

        UpdateSitorDecoder();

        _scope.Clear();                 // limpiar el dibujo anterior
        // The stride is four bytes per pixel, e.g. a width of 300 gives 1200 bytes per row. This
        // redraws the bitmap from the cleared buffer.
        _scopeBitmap.WritePixels(new Int32Rect(0, 0, ScopeW, ScopeH), _scope.Pixels, ScopeW * 4, 0);
    }
}
