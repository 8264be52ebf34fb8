/*
 * Shows the station map in a separate owned window that is created on first use, keeps its
 * position and size in the config, and turns the map off when the user closes it instead of
 * closing. TickMap and RefreshMap redraw the map when the heard-station list version changes or 20
 * seconds pass, filtering stations by age, band and CQ before handing them to the map view.
 * Clicking a station selects its latest FT decode or copies its call into the call box. The
 * _closingMapWindow flag is what lets CloseMapWindow close the window past the cancelling Closing
 * handler.
 */
using System.Data;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RttyStation.App.Radio;
using RttyStation.Core;
using RttyStation.Core.Config;
using RttyStation.Core.Ftx;
using RttyStation.Core.Localization;
using RttyStation.Core.Log;
using RttyStation.Core.Map;
using RttyStation.Core.Rig;
using RttyStation.Core.Sitor;

namespace RttyStation.App;

public partial class MainWindow
{
    private void EnsureMapWindow()
    {
        // Returns early once the window exists, so the event handlers below are attached only once
        // per window.
        if (_mapWindow != null) return;

        // The host border is kept in a field so that CloseMapWindow can detach the map content
        // from it before this window goes away.
        _mapWindowHost = new Border { Padding = new Thickness(8, 6, 8, 8) };
        // Stored sizes are raised to the 480×320 minimum; for example, a saved width of 300 opens
        // at 480.
        var window = new Window
        {
            Title = "RttyStation · " + Strings.T("MapTitle"),
            Owner = this,
            ShowInTaskbar = false,
            Content = _mapWindowHost,
            Width = Math.Max(480, _config.MapWindowWidth),
            Height = Math.Max(320, _config.MapWindowHeight),
            MinWidth = 480,
            MinHeight = 320,
            Icon = Icon,
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        // Resource references are used rather than fixed brushes, so the window follows later
        // theme brush changes.
        window.SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
        window.SetResourceReference(ForegroundProperty, "TextPrimaryBrush");

        // Zapamätaná poloha mimo obrazovky (odpojený monitor) → vedľa hlavného okna.
        if (_config.MapWindowLeft is double left && _config.MapWindowTop is double top
            && IsOnScreen(left, top, window.Width))
        {
            window.Left = left;
            window.Top = top;
        }
        else
        {
            // The default position is just right of the main window, pulled back so it stays
            // inside the work area. For example, with the main window ending at 1800, a 1920-wide
            // work area and a 480-wide map, Left = min(1800, 1440) = 1440.
            window.Left = Math.Min(Left + ActualWidth, SystemParameters.WorkArea.Right - window.Width);
            window.Top = Top;
        }

        // Every move or resize writes the bounds to the config; SaveMapWindowBounds ignores calls
        // made before load or outside the normal window state.
        window.LocationChanged += (_, _) => SaveMapWindowBounds();
        window.SizeChanged += (_, _) => SaveMapWindowBounds();
        // Ctrl+M prepína mapu aj z okna samotného.
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.M && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ToggleMap();
                e.Handled = true;
            }
        };
        window.Closing += (_, e) =>
        {
            // During CloseMapWindow the flag is set, so the window really closes instead of
            // switching the map off.
            if (_closingMapWindow) return;

            // Titulkové X = vypnutie mapy; zatvorenie okna sa zruší a rozloženie
            // sa prepočíta podľa nastavenia.
            e.Cancel = true;
            _config.ShowMap = false;
            // The layout and save are queued on the dispatcher, so they run after the Closing
            // event has finished.
            Dispatcher.BeginInvoke(() =>
            {
                ApplyMapLayout();
                try { _config.Save(); } catch { }
            });
        };

        _mapWindow = window;
    }

    private void CloseMapWindow()
    {
        if (_mapWindow == null) return;
        SaveMapWindowBounds();
        // Obsah mapy sa odpojí z hostiteľa zanikajúceho okna.
        if (_mapContent?.Parent is Border mapHost && ReferenceEquals(mapHost, _mapWindowHost))
            mapHost.Child = null;
        // The flag covers only the Close call and is reset afterwards, so a later title-bar close
        // again means "map off".
        _closingMapWindow = true;
        _mapWindow.Close();
        _closingMapWindow = false;
        _mapWindow = null;
        _mapWindowHost = null;
    }

    private void SaveMapWindowBounds()
    {
        // Iba z načítaného okna v normálnom stave (nie maximalizovaného/minimalizovaného).
        if (_mapWindow is not { WindowState: WindowState.Normal, IsLoaded: true }) return;
        _config.MapWindowLeft = _mapWindow.Left;
        _config.MapWindowTop = _mapWindow.Top;
        _config.MapWindowWidth = _mapWindow.ActualWidth;
        _config.MapWindowHeight = _mapWindow.ActualHeight;
    }

    private void TickMap()
    {
        if (!_config.ShowMap) return;
        // The 20-second timer forces a redraw even without new stations, so the age filter in
        // RefreshMap drops stale ones.
        if (_heard.Version != _mapShownVersion || DateTime.UtcNow >= _mapNextRefresh)
            RefreshMap(force: false);
    }

    private void RefreshMap(bool force)
    {
        if (!_config.ShowMap) return;
        var now = DateTime.UtcNow;
        _mapShownVersion = _heard.Version;
        _mapNextRefresh = now.AddSeconds(20);

        var band = CurrentBand();
        // With MapMinutes = 30, only stations heard in the last 30 minutes stay. The band filter
        // lets a station pass when either the current band or the station's band is unknown.
        var stations = _heard.Snapshot(now)
            .Where(s => now - s.LastHeardUtc <= TimeSpan.FromMinutes(_config.MapMinutes))
            .Where(s => !_config.MapBandOnly || band == null || s.Band == null || s.Band == band)
            .Where(s => !_config.MapCqOnly || s.IsCq)
            .ToList();

        // The home point is recomputed from the locator on each refresh, so a locator change shows
        // up at the next redraw.
        _mapView.Home = Maidenhead.ToLatLon(_config.MyLocator);
        _mapView.ShowGreyline = _config.MapGreyline;
        _mapView.ColorBySnr = _config.MapColorBySnr;
        _mapView.NowUtc = now;
        _mapView.SetStations(stations);

        if (_mapCount != null)
        {
            // Počet presne umiestnených staníc a zvyšok.
            var precise = stations.Count(s => s.Precise);
            // With 12 stations, 9 of them precise, the format arguments are 12, 9, 3 and the
            // minute window.
            _mapCount.Text = Strings.T("MapCount", stations.Count, precise, stations.Count - precise,
                _config.MapMinutes);
        }
    }

    private void OnMapStationClicked(HeardStation st)
    {
        // SYNOP points are ignored on click.
        if (st.Mode == "SYNOP") return;
        // FT modes look up the newest activity-list line whose sender matches the call, ignoring
        // case. If one is found it is selected and the method stops; otherwise the text-mode check
        // below still runs.
        if (IsFtx)
        {
            // Posledný decode danej stanice v zozname aktivity → vybrať ho.
            var info = ActivityList.Items
                .OfType<FrameworkElement>()
                .Select(e => e.Tag)
                .OfType<FtxLine>()
                .LastOrDefault(l => string.Equals(l.Info.From, st.Call, StringComparison.OrdinalIgnoreCase));
            if (info != null) { SelectStation(info); return; }
        }
        if (IsTextMode)
        {
            CallBox.Text = st.Call;
            AutoTurnAntenna();
        }
    }
}
