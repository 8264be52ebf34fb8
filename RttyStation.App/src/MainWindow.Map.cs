using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using RttyStation.Core.Dxcc;
using RttyStation.Core.Ftx;
using RttyStation.Core.Localization;
using RttyStation.Core.Log;
using RttyStation.Core.Map;
using RttyStation.Core.Rotator;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace RttyStation.App;

/// <summary>The map panel and its docking, the rotator link, and the live LogBook draft.</summary>
public partial class MainWindow
{
    private static readonly string[] MapDockSides = ["Left", "Right", "Bottom"];

    // ── Map ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Builds the map panel: a row of options (band only, CQ only, colours by SNR, greyline, time
    /// window, dock side, dock/undock) above <see cref="_mapView"/> and the station count below.
    /// The layout is applied once the window has rendered, as a floating map is placed beside it.
    /// </summary>
    private void InitMap()
    {
        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        bar.Children.Add(MapOption("MapBandOnly", _config.MapBandOnly, v => _config.MapBandOnly = v));
        bar.Children.Add(MapOption("MapCqOnly", _config.MapCqOnly, v => _config.MapCqOnly = v));
        bar.Children.Add(MapOption("MapSnrColours", _config.MapColorBySnr, v => _config.MapColorBySnr = v));
        bar.Children.Add(MapOption("MapGreyline", _config.MapGreyline, v => _config.MapGreyline = v));

        var minutes = new ComboBox { Margin = new Thickness(0, 0, 8, 0), ItemStringFormat = "{0} min",
            ItemsSource = new[] { 15, 30, 60, 120, 180, _config.MapMinutes }.Distinct().Order().ToList(),
            SelectedItem = _config.MapMinutes };
        minutes.SelectionChanged += (_, _) =>
        {
            if (minutes.SelectedItem is int m) { _config.MapMinutes = m; RefreshMap(force: true); }
        };
        bar.Children.Add(minutes);

        var side = new ComboBox { Margin = new Thickness(0, 0, 8, 0) };
        foreach (var s in MapDockSides)
        {
            var item = new ComboBoxItem { Tag = s };
            item.SetResourceReference(ContentControl.ContentProperty, "L_MapDock" + s);
            side.Items.Add(item);
        }
        side.SelectedIndex = Array.IndexOf(MapDockSides, _config.MapDockSide);
        side.SelectionChanged += (_, _) =>
        {
            if (side.SelectedItem is not ComboBoxItem { Tag: string s }) return;
            _config.MapDockSide = s;
            if (!_config.MapFloating) ApplyMapLayout();
        };
        bar.Children.Add(side);

        _mapDockButton = new Button { Padding = new Thickness(8, 1, 8, 1) };
        _mapDockButton.Click += (_, _) =>
        {
            _config.MapFloating = !_config.MapFloating;
            ApplyMapLayout();
            try { _config.Save(); } catch { }
        };
        bar.Children.Add(_mapDockButton);

        _mapCount = new TextBlock { Margin = new Thickness(0, 4, 0, 0), FontSize = 11.5 };
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(_mapCount, Dock.Bottom);
        _mapContent = new DockPanel { Margin = new Thickness(6) };
        _mapContent.Children.Add(bar);
        _mapContent.Children.Add(_mapCount);
        _mapContent.Children.Add(_mapView);
        _mapView.StationClicked += OnMapStationClicked;

        MapMenuItem.IsChecked = _config.ShowMap;
        ContentRendered += (_, _) => ApplyMapLayout();
    }

    private CheckBox MapOption(string key, bool value, Action<bool> set)
    {
        var box = new CheckBox { IsChecked = value, Margin = new Thickness(0, 3, 12, 0) };
        box.SetResourceReference(ContentControl.ContentProperty, "L_" + key);
        box.Click += (_, _) => { set(box.IsChecked == true); RefreshMap(force: true); };
        return box;
    }

    /// <summary>
    /// Puts the map where the config says: hidden, in its own window, or docked on the left, the
    /// right or the bottom of the main window with the splitter beside it at the saved size.
    /// </summary>
    private void ApplyMapLayout()
    {
        MapMenuItem.IsChecked = _config.ShowMap;
        if (_mapContent == null) return;
        _mapDockButton.SetResourceReference(ContentControl.ContentProperty,
            _config.MapFloating ? "L_RecentDock" : "L_RecentUndock");

        var none = new GridLength(0);
        MapLeftColumn.Width = MapLeftSplitterColumn.Width = MapRightSplitterColumn.Width = MapRightColumn.Width = none;
        MapBottomSplitterRow.Height = MapBottomRow.Height = none;
        MapDockHost.Visibility = MapSplitter.Visibility = Visibility.Collapsed;

        if (_config.ShowMap && _config.MapFloating)
        {
            EnsureMapWindow();
            MoveMapContent(_mapWindowHost);
            if (!_mapWindow.IsVisible) _mapWindow.Show();
        }
        else
        {
            CloseMapWindow();
            MoveMapContent(MapDockHost);
            if (_config.ShowMap)
            {
                bool bottom = _config.MapDockSide == "Bottom", left = _config.MapDockSide == "Left";
                Grid.SetRow(MapDockHost, bottom ? 2 : 0);
                Grid.SetColumn(MapDockHost, bottom ? 2 : left ? 0 : 4);
                Grid.SetRow(MapSplitter, bottom ? 1 : 0);
                Grid.SetColumn(MapSplitter, bottom ? 2 : left ? 1 : 3);
                MapSplitter.ResizeDirection = bottom ? GridResizeDirection.Rows : GridResizeDirection.Columns;
                var splitter = new GridLength(6);
                if (bottom)
                {
                    MapBottomSplitterRow.Height = splitter;
                    MapBottomRow.Height = new GridLength(Math.Max(120, _config.MapDockHeight));
                }
                else
                {
                    (left ? MapLeftSplitterColumn : MapRightSplitterColumn).Width = splitter;
                    (left ? MapLeftColumn : MapRightColumn).Width = new GridLength(Math.Max(200, _config.MapDockWidth));
                }
                MapDockHost.Visibility = MapSplitter.Visibility = Visibility.Visible;
            }
        }
        RefreshMap(force: true);
    }

    private void MoveMapContent(Border target)
    {
        if (_mapContent.Parent == target) return;
        if (_mapContent.Parent is Border old) old.Child = null;
        target.Child = _mapContent;
    }

    /// <summary>Shows or hides the map (Ctrl+M, also from the map window).</summary>
    private void ToggleMap()
    {
        _config.ShowMap = !_config.ShowMap;
        ApplyMapLayout();
    }

    private void MapMenu_Click(object sender, RoutedEventArgs e)
    {
        _config.ShowMap = MapMenuItem.IsChecked;
        ApplyMapLayout();
    }

    /// <summary>Keeps the docked map's new width (left/right) or height (bottom).</summary>
    private void MapSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (_config.MapDockSide == "Bottom") _config.MapDockHeight = Math.Round(MapBottomRow.ActualHeight);
        else _config.MapDockWidth = Math.Round((_config.MapDockSide == "Left" ? MapLeftColumn : MapRightColumn).ActualWidth);
    }

    /// <summary>
    /// Puts a heard station on the map: at its locator when one decodes, else at the centre of the
    /// country its call belongs to; a call of no known country is left out.
    /// </summary>
    private void AddHeard(string call, string? grid, int snr, string mode, bool isCq)
    {
        if (string.IsNullOrWhiteSpace(call)) return;
        var country = CountryLookup.Default.Find(call);
        var now = DateTime.UtcNow;
        if (Maidenhead.ToLatLon(grid) is (var lat, var lon))
            _heard.Add(new HeardStation(call, lat, lon, true, grid!.ToUpperInvariant(), country?.Name, snr, mode, CurrentBand(), isCq, now));
        else if (country != null)
            _heard.Add(new HeardStation(call, country.Latitude, country.Longitude, false, null, country.Name, snr, mode, CurrentBand(), isCq, now));
    }

    // ── Rotator ──────────────────────────────────────────────────────────

    /// <summary>
    /// Works out the bearing to the station in the call box (from its locator in FT, else from
    /// its country) and enables the SP/LP buttons, whose tooltips show the two bearings.
    /// </summary>
    private void UpdateRotorButtons()
    {
        if (_rotor == null) { _rotorBearing = null; return; }
        _rotorBearing = AntennaBearing.For(_config.MyLocator, CallBox.Text.Trim(), DxLocatorForRotor());
        foreach (var button in new[] { RotorCallSpButton, RotorCallLpButton, RotorDxSpButton, RotorDxLpButton })
        {
            button.IsEnabled = _rotorBearing != null;
            if (_rotorBearing is { } b)
                button.ToolTip = (button.Tag as string == "lp" ? $"LP {b.LongPath:0}°" : $"SP {b.ShortPath:0}°") + " · " + b.Source;
        }
    }

    /// <summary>The heading RotoStation reports, and the bearing it is turning to.</summary>
    private void UpdateRotorStatus()
    {
        RotorStatusText.Text = _rotorOnline && _rotorHeading is { } h
            ? _rotorTarget is { } t ? $"{h:0}° → {t:0}°" : $"AZ {h:0}°"
            : Strings.T(_rotorStarting ? "RotorStarting" : "RotorOffline");
    }

    /// <summary>
    /// Polls RotoStation for the heading; once it answers, sends the turn that waited for it, and
    /// forgets the target when the antenna has reached it.
    /// </summary>
    private async Task RotorTickAsync()
    {
        if (_rotor is not { } rotor || _rotorPolling) return;
        _rotorPolling = true;
        try
        {
            _rotorHeading = await rotor.QueryAsync(TimeSpan.FromSeconds(1));
            _rotorOnline = _rotorHeading != null;
            if (_rotorOnline) _rotorStarting = false;
            if (_rotorOnline && _rotorPending is { } pending)
            {
                _rotorPending = null;
                await TurnAntennaAsync(pending, false, _rotorPendingWhat);
            }
            if (_rotorTarget is { } t && _rotorHeading is { } h && BearingGap(t, h) <= 2) _rotorTarget = null;
        }
        finally { _rotorPolling = false; }
        UpdateRotorStatus();
    }

    private static double BearingGap(double a, double b) => Math.Min(RotoStationLink.Normalize(a - b), RotoStationLink.Normalize(b - a));

    /// <summary>
    /// Turns the antenna to <paramref name="bearing"/> for <paramref name="what"/> (a call). While
    /// RotoStation does not answer the turn waits for the next poll that finds it. An automatic
    /// turn is skipped when the antenna already points there or is turning there.
    /// </summary>
    private async Task TurnAntennaAsync(double bearing, bool auto, string what)
    {
        if (_rotor is not { } rotor) return;
        bearing = Math.Round(RotoStationLink.Normalize(bearing)) % 360;
        if (auto && (_rotorTarget is { } t ? BearingGap(t, bearing) < 1 : _rotorHeading is { } h && BearingGap(h, bearing) <= 2)) return;
        if (!_rotorOnline)
        {
            _rotorPending = bearing;
            _rotorPendingWhat = what;
            StatusText.Text = Strings.T("RotorWaiting", bearing.ToString("0"), what);
            return;
        }
        _rotorTarget = bearing;
        await rotor.TurnAsync(bearing);
        StatusText.Text = Strings.T("RotorTurning", bearing.ToString("0"), what);
        UpdateRotorStatus();
    }

    /// <summary>Turns to the short path of the station just picked, if the config asks for it.</summary>
    private void AutoTurnAntenna()
    {
        if (!_config.RotorAutoTurn || _rotor == null) return;
        UpdateRotorButtons();
        if (_rotorBearing is { } b) _ = TurnAntennaAsync(b.ShortPath, true, CallBox.Text.Trim());
    }

    private async void RotorStop_Click(object sender, RoutedEventArgs e)
    {
        if (_rotor is not { } rotor) return;
        _rotorPending = null;
        _rotorTarget = null;
        await rotor.StopAsync();
        UpdateRotorStatus();
    }

    /// <summary>
    /// With RotoStation not answering, starts it; otherwise turns to the short path of the station
    /// in the call box, or to its long path when the antenna is already on the short one.
    /// </summary>
    private async void RotorStatus_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_rotor == null) return;
        if (!_rotorOnline)
        {
            if (_rotorStarting || _rotorExe == null) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_rotorExe) { UseShellExecute = true });
                _rotorStarting = true;
            }
            catch (Exception ex) { StatusText.Text = Strings.T("OpenFailed") + ex.Message; }
            UpdateRotorStatus();
            return;
        }
        UpdateRotorButtons();
        if (_rotorBearing is not { } b) return;
        double at = _rotorTarget ?? _rotorHeading ?? -1;
        bool onShort = at >= 0 && BearingGap(at, b.ShortPath) <= 2;
        await TurnAntennaAsync(onShort ? b.LongPath : b.ShortPath, false, CallBox.Text.Trim());
    }

    // ── LogBook live draft ───────────────────────────────────────────────

    /// <summary>
    /// Mirrors the QSO being typed to the LogBook destinations: each change of the call, name, QTH
    /// or DX locator restarts <see cref="_liveTimer"/>, whose tick sends the draft, or a clear when
    /// the call is emptied without the QSO having been logged. The same message is not sent twice.
    /// </summary>
    private void InitLogBookLive()
    {
        _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _liveTimer.Tick += (_, _) => { _liveTimer.Stop(); SendLiveDraft(); };
        foreach (var box in new[] { CallBox, NameBox, QthBox, DxGridBox })
            box.TextChanged += (_, _) => RestartLiveTimer();
    }

    private void SendLiveDraft()
    {
        var destinations = _config.LogDestinations.ToList();
        if (!LogBookLive.Targets(destinations).Any()) return;
        var call = CallBox.Text.Trim().ToUpperInvariant();
        string record;
        if (call.Length > 0 && !string.Equals(call, _liveLoggedCall, StringComparison.OrdinalIgnoreCase))
        {
            _liveLoggedCall = "";
            DateTime? start = IsFtx ? _qso?.TimeOnUtc ?? _qsoStartUtc : _qsoStartUtc;
            record = LogBookLive.Draft(call, NameBox.Text, QthBox.Text, ContestModeName(), DxLocatorForRotor() ?? "", start);
        }
        else
        {
            // A draft that became a logged QSO is closed by the QSO itself; any other one is cleared.
            bool logged = string.Equals(_liveLastCall, _liveLoggedCall, StringComparison.OrdinalIgnoreCase);
            record = _liveLastCall.Length > 0 && !logged ? LogBookLive.Clear() : "";
            call = "";
        }
        _liveLastCall = call;
        if (record == _liveLastSent) return;
        _liveLastSent = record;
        if (record.Length > 0) Task.Run(() => LogBookLive.Send(record, destinations));
    }
}
