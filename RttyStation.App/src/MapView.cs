/*
 * Draws a pannable, zoomable equirectangular world map and the heard stations on it. Ocean, land
 * rings, graticule and night shading are drawn in degree space under a single matrix transform,
 * with latitude stored negated so north is up. The home marker, station dots, labels and hover tip
 * are then drawn in screen pixels through ToScreen. The view is a centre plus a pixels-per-degree
 * scale, where a scale of zero means "fit the whole world". The mouse handlers call FixView before
 * changing the centre or scale, then call Clamp, then redraw.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RttyStation.Core.Map;

namespace RttyStation.App;

/// <summary>Stations seen on a world map: continents, the day/night terminator, a graticule,
/// station markers with callsign labels, and your own QTH for distance and bearing.
/// Drag to pan, wheel to zoom around the cursor —
/// there are no scroll bars; the pannable area simply is the world, so you see
/// there is more beyond the edges.</summary>
public sealed class MapView : FrameworkElement
{
    /// <summary>
    /// Replaced only through SetStations. It defaults to an empty array, so rendering and hit tests
    /// work before the first list arrives.
    /// </summary>
    public IReadOnlyList<HeardStation> Stations { get; private set; } = System.Array.Empty<HeardStation>();

    /// <summary>The user's own locator position, drawn as its own marker and used as the
    /// anchor for distance and bearing.</summary>
    public (double Lat, double Lon)? Home { get; set; }

    public bool ShowGreyline { get; set; } = true;
    public bool ColorBySnr { get; set; }
    /// <summary>
    /// The class itself never advances this value. The greyline position and the age fading of
    /// markers only change when a caller sets it.
    /// </summary>
    public DateTime NowUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Clicking a station without dragging raises this.</summary>
    public event Action<HeardStation>? StationClicked;

    /// <summary>
    /// Each brush and pen is frozen once and shared by every render.
    /// </summary>
    private static readonly Brush Ocean = Frozen(Color.FromRgb(20, 43, 69));
    private static readonly Brush Land = Frozen(Color.FromRgb(60, 90, 62));
    private static readonly Brush Night = Frozen(Color.FromArgb(105, 0, 0, 0));
    private static readonly Brush TipBack = Frozen(Color.FromArgb(235, 25, 30, 40));
    private static readonly Pen GridPen = FrozenPen(Color.FromArgb(45, 255, 255, 255), 1);
    private static readonly Pen TerminatorPen = FrozenPen(Color.FromArgb(150, 255, 210, 90), 1.2);
    private static readonly Typeface LabelFace = new("Segoe UI");
    private static readonly Typeface MonoFace = new("Consolas");
    /// <summary>
    /// Built lazily by LandGeometry on the first render, then cached and shared by all instances
    /// because it is static.
    /// </summary>
    private static StreamGeometry? _landGeometry;

    /// <summary>
    /// Freezing makes the brush immutable, so WPF can share it without tracking changes.
    /// </summary>
    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static Pen FrozenPen(Color c, double w)
    {
        var p = new Pen(Frozen(c), w);
        p.Freeze();
        return p;
    }

    public MapView()
    {
        ClipToBounds = true;
        Focusable = false;
        Cursor = Cursors.Arrow;
    }

    /// <summary>
    /// The hovered station is looked up again by callsign, because the rest of the class compares
    /// stations by reference. It becomes null if that call is no longer in the list.
    /// </summary>
    public void SetStations(IReadOnlyList<HeardStation> stations)
    {
        Stations = stations;
        if (_hover is not null)
            _hover = Stations.FirstOrDefault(s => s.Call == _hover.Call);
        InvalidateVisual();
    }

    // ---- view (centre + scale). scale 0 = fit the whole world (fixed on first zoom or drag) ----

    private double _centerLon, _centerLat;
    /// <summary>
    /// Pixels per degree. Zero means fit mode, in which Scale, CLon and CLat are computed instead
    /// of read from the fields.
    /// </summary>
    private double _scale;
    private Point? _dragFrom;
    /// <summary>
    /// Set once a press moves past the drag threshold, so that releasing the button does not count
    /// as a click.
    /// </summary>
    private bool _dragged;
    private Point _mouse;
    private HeardStation? _hover;

    /// <summary>Back to the whole world.</summary>
    public void ResetView() { _scale = 0; InvalidateVisual(); }

    /// <summary>
    /// Chooses the smaller of the two axis fits so the whole 360×180 world is visible. For example,
    /// a 720×300 view gives min(2, 1.667) = 1.667 px per degree. The result never drops below 0.1.
    /// </summary>
    private double FitScale => Math.Max(0.1, Math.Min(ActualWidth / 360.0, ActualHeight / 180.0));
    private double Scale => _scale > 0 ? _scale : FitScale;
    /// <summary>
    /// In fit mode the centre reads as 0,0, whatever the stored fields hold.
    /// </summary>
    private double CLon => _scale > 0 ? _centerLon : 0;
    private double CLat => _scale > 0 ? _centerLat : 0;

    /// <summary>
    /// Example: centre 0,0, scale 2, view 720×360. The point lat 45, lon 90 maps to x = 90·2 + 360
    /// = 540 and y = (0 − 45)·2 + 180 = 90.
    /// </summary>
    private Point ToScreen(double lat, double lon)
        => new((lon - CLon) * Scale + ActualWidth / 2, (CLat - lat) * Scale + ActualHeight / 2);

    /// <summary>
    /// The exact inverse of ToScreen, used by the wheel zoom to find the degree position under the
    /// cursor.
    /// </summary>
    private (double Lat, double Lon) ToGeo(Point p)
        => (CLat - (p.Y - ActualHeight / 2) / Scale, CLon + (p.X - ActualWidth / 2) / Scale);

    private Transform GeoTransform()
    {
        double s = Scale;
        // Maps degree-space points (lon, −lat) with x = lon·s + w/2 − CLon·s and y = −lat·s + h/2
        // + CLat·s. This matches ToScreen, which is why every geometry drawn under it stores
        // latitude negated.
        var t = new MatrixTransform(new Matrix(s, 0, 0, s,
            ActualWidth / 2 - CLon * s, ActualHeight / 2 + CLat * s));
        t.Freeze();
        return t;
    }

    // ---------------- geometry ----------------

    private static StreamGeometry LandGeometry()
    {
        if (_landGeometry is not null) return _landGeometry;
        // With EvenOdd, a ring lying inside another ring is cut out instead of being filled twice.
        var g = new StreamGeometry { FillRule = FillRule.EvenOdd };
        using (var ctx = g.Open())
        {
            foreach (var ring in WorldMap.Rings)
            {
                // Each ring opens a closed, filled figure at its first point. The remaining points
                // follow in one PolyLineTo.
                ctx.BeginFigure(new Point(ring[0].lon, -ring[0].lat), isFilled: true, isClosed: true);
                var pts = new Point[ring.Length - 1];
                for (int i = 1; i < ring.Length; i++)
                    pts[i - 1] = new Point(ring[i].lon, -ring[i].lat);
                ctx.PolyLineTo(pts, isStroked: true, isSmoothJoin: false);
            }
        }
        g.Freeze();
        return _landGeometry = g;
    }

    // ---------------- render ----------------

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Skips drawing while layout has given the control almost no area.
        if (w < 10 || h < 10) return;
        dc.DrawRectangle(Ocean, null, new Rect(0, 0, w, h));

        var geo = GeoTransform();
        double s = Scale;
        dc.PushTransform(geo);

        // The pen widths are divided by the scale because they are drawn under the scale
        // transform. So 0.8 / s comes out as 0.8 screen pixels at any zoom.
        var landPen = new Pen(Frozen(Color.FromArgb(150, 160, 200, 160)), 0.8 / s);
        landPen.Freeze();
        dc.DrawGeometry(Land, landPen, LandGeometry());

        var gridPen = new Pen(GridPen.Brush, 1.0 / s);
        for (int lon = -180; lon <= 180; lon += 30)
            dc.DrawLine(gridPen, new Point(lon, -90), new Point(lon, 90));
        // Parallels run only from −60 to 60. The ±90 lines would lie on the world's top and bottom
        // edges.
        for (int lat = -60; lat <= 60; lat += 30)
            dc.DrawLine(gridPen, new Point(-180, -lat), new Point(180, -lat));

        if (ShowGreyline) DrawNight(dc, s);
        // The transform is popped before markers and text, so those keep a fixed pixel size at
        // every zoom.
        dc.Pop();

        if (Home is var (hlat, hlon))
            DrawHome(dc, ToScreen(hlat, hlon));

        // Oldest stations are drawn first, so the most recently heard dots end up on top.
        foreach (var st in Stations.OrderBy(x => x.LastHeardUtc)) DrawStation(dc, st);
        var placed = new List<Rect>();
        // Labels go newest first, so recent stations claim free space before older ones. The
        // shared placed list prevents overlapping labels.
        foreach (var st in Stations.OrderByDescending(x => x.LastHeardUtc)) DrawLabel(dc, st, placed);
        if (_hover is not null) DrawTip(dc, _hover);
    }

    private void DrawNight(DrawingContext dc, double s)
    {
        var (slat, slon) = GeoMath.SubsolarPoint(NowUtc);
        // The night polygon is closed along the pole on the opposite side of the equator from the
        // subsolar latitude.
        double nightLat = slat >= 0 ? -90.0 : 90.0;

        var nightGeo = new StreamGeometry();
        var lineGeo = new StreamGeometry();
        using (var ctx = nightGeo.Open())
        using (var lns = lineGeo.Open())
        {
            ctx.BeginFigure(new Point(-180, -nightLat), true, true);
            bool first = true;
            // Samples every 2° of longitude. The 180.001 bound keeps the final sample at 180 from
            // being lost to rounding.
            for (double lon = -180; lon <= 180.001; lon += 2)
            {
                double lat = GeoMath.TerminatorLat(lon, slat, slon);
                var sc = new Point(lon, -lat);
                // Fill edges are unstroked. The visible terminator line comes from the separate
                // lineGeo, so no outline runs along the pole or the map edges.
                ctx.LineTo(sc, false, false);
                if (first) { lns.BeginFigure(sc, false, false); first = false; }
                else lns.LineTo(sc, true, false);
            }
            ctx.LineTo(new Point(180, -nightLat), false, false);
        }
        nightGeo.Freeze(); lineGeo.Freeze();
        dc.DrawGeometry(Night, null, nightGeo);
        dc.DrawGeometry(null, new Pen(TerminatorPen.Brush, 1.2 / s), lineGeo);
    }

    /// <summary>
    /// Drawn in screen pixels at a fixed size: the apex is 8 px above the point and the base is 6
    /// px below it.
    /// </summary>
    private static void DrawHome(DrawingContext dc, Point p)
    {
        // Your own station: a small red house shape with a white outline.
        var fill = Frozen(Color.FromRgb(255, 77, 77));
        var pen = new Pen(Brushes.White, 1.5);
        var house = new StreamGeometry();
        using (var ctx = house.Open())
        {
            // Roof apex at the top, walls down to the base.
            ctx.BeginFigure(new Point(p.X, p.Y - 8), isFilled: true, isClosed: true);
            ctx.PolyLineTo(new[]
            {
                new Point(p.X + 7, p.Y - 2),
                new Point(p.X + 5, p.Y - 2),
                new Point(p.X + 5, p.Y + 6),
                new Point(p.X - 5, p.Y + 6),
                new Point(p.X - 5, p.Y - 2),
                new Point(p.X - 7, p.Y - 2)
            }, true, false);
        }
        house.Freeze();
        dc.DrawGeometry(fill, pen, house);
    }

    private Color StationColor(HeardStation st)
    {
        if (ColorBySnr && st.Snr is { } snr)
        {
            // -24 dB (red) to +10 dB (green), via amber
            double t = Math.Clamp((snr + 24) / 34.0, 0, 1);
            byte r = (byte)(t < 0.5 ? 235 : 235 - (t - 0.5) * 2 * 175);
            byte g = (byte)(t < 0.5 ? 70 + t * 2 * 160 : 230);
            return Color.FromRgb(r, g, 60);
        }
        // In SNR mode, a station without a report is drawn grey.
        if (ColorBySnr) return Color.FromRgb(170, 170, 170);
        double ageMin = (NowUtc - st.LastHeardUtc).TotalMinutes;
        // Alpha drops by 2.5 per minute since the station was last heard and reaches its floor of
        // 70 after 74 minutes. A time after NowUtc clamps to 255.
        byte a = (byte)Math.Clamp(255 - ageMin * 2.5, 70, 255);
        return Color.FromArgb(a, 92, 214, 255);
    }

    private void DrawLabel(DrawingContext dc, HeardStation st, List<Rect> placed)
    {
        var p = ToScreen(st.Lat, st.Lon);
        // Only stations whose point is inside the view get a label.
        if (p.X < 0 || p.Y < 0 || p.X > ActualWidth || p.Y > ActualHeight) return;
        var dim = StationColor(st);
        var ft = new FormattedText(st.Call, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            LabelFace, 11, Frozen(Color.FromArgb(System.Math.Max(dim.A, (byte)160), 235, 240, 245)), 1.0);
        // The candidate positions are, in order: upper right, lower right, upper left, lower left
        // of the dot, each with a 6 px gap.
        Point[] spots =
        {
            new(p.X + 6, p.Y - ft.Height - 1), new(p.X + 6, p.Y + 1),
            new(p.X - ft.Width - 6, p.Y - ft.Height - 1), new(p.X - ft.Width - 6, p.Y + 1)
        };
        foreach (var spot in spots)
        {
            var r = new Rect(spot, new Size(ft.Width, ft.Height));
            // A spot that would cross a view edge, or overlap an earlier label, is skipped. If all
            // four fail, the station gets no label.
            if (r.Right > ActualWidth || r.Left < 0 || r.Top < 0 || r.Bottom > ActualHeight) continue;
            if (placed.Any(x => x.IntersectsWith(r))) continue;
            placed.Add(r);
            dc.DrawText(ft, spot);
            return;
        }
    }

    private void DrawStation(DrawingContext dc, HeardStation st)
    {
        var p = ToScreen(st.Lat, st.Lon);
        // A 20 px margin keeps markers that sit partly off the edge visible.
        if (p.X < -20 || p.Y < -20 || p.X > ActualWidth + 20 || p.Y > ActualHeight + 20) return;
        Brush fill = Frozen(StationColor(st));
        // The hovered station is drawn larger. It is matched by reference, which SetStations keeps
        // current.
        double r = ReferenceEquals(st, _hover) ? 6 : 4.2;
        if (st.Precise)
        {
            // CQ stations get a thicker white ring, while other stations get a thin dark one.
            dc.DrawEllipse(fill, new Pen(st.IsCq ? Brushes.White : Frozen(Color.FromArgb(160, 0, 0, 0)),
                st.IsCq ? 1.6 : 1.0), p, r, r);
        }
        else
        {
            // Grid-square resolution only: a hollow marker marks the spot as approximate.
            dc.DrawEllipse(null, new Pen(fill, 2.0), p, r, r);
        }
    }

    private void DrawTip(DrawingContext dc, HeardStation st)
    {
        var inv = CultureInfo.InvariantCulture;
        var lines = new List<string> { st.Call + (st.Country is null ? "" : "  ·  " + st.Country) };
        if (Home is var (hlat, hlon))
        {
            double dist = GeoMath.DistanceKm(hlat, hlon, st.Lat, st.Lon);
            double brg = GeoMath.BearingDeg(hlat, hlon, st.Lat, st.Lon);
            // Distance and bearing are measured from Home. The "(≈)" suffix flags a station whose
            // position is approximate.
            lines.Add(string.Format(inv, "{0:0} km  ·  {1:0}°{2}", dist, brg, st.Precise ? "" : " (≈)"));
        }
        string place = st.Locator ?? Core.Localization.Strings.T("MapApproximate");
        lines.Add(place);
        // The format shows an explicit sign, for example "+5 dB" or "-12 dB".
        string snr = st.Snr is { } v ? $"{v:+0;-0} dB  ·  " : "";
        lines.Add($"{snr}{st.Mode}{(st.Band is null ? "" : "  ·  " + st.Band)}  ·  " +
                  $"{st.LastHeardUtc:HH:mm} UTC");

        var ft = new FormattedText(string.Join("\n", lines), inv, FlowDirection.LeftToRight,
            MonoFace, 12, Brushes.White, 1.0);
        var p = ToScreen(st.Lat, st.Lon);
        double x = p.X + 12, y = p.Y + 10;
        // The tip flips to the left or above the point when it would run past the right or bottom
        // edge.
        if (x + ft.Width + 12 > ActualWidth) x = p.X - ft.Width - 20;
        if (y + ft.Height + 10 > ActualHeight) y = p.Y - ft.Height - 18;

        dc.DrawRoundedRectangle(TipBack, new Pen(Brushes.Gray, 1),
            new Rect(x, y, ft.Width + 12, ft.Height + 8), 4, 4);
        dc.DrawText(ft, new Point(x + 6, y + 4));
    }

    // ---------------- input ----------------

    private HeardStation? StationAt(Point m)
    {
        HeardStation? best = null;
        // The hit radius is 9 px. The nearest station inside it wins, and comparing squared
        // distances avoids a square root.
        double bestD2 = 9.0 * 9.0;
        foreach (var st in Stations)
        {
            var p = ToScreen(st.Lat, st.Lon);
            double d2 = (p.X - m.X) * (p.X - m.X) + (p.Y - m.Y) * (p.Y - m.Y);
            if (d2 < bestD2) { bestD2 = d2; best = st; }
        }
        return best;
    }

    /// <summary>
    /// Turns fit mode into a concrete scale and a 0,0 centre, so the first zoom or drag starts from
    /// the view that was on screen.
    /// </summary>
    private void FixView()
    {
        if (_scale > 0) return;
        _scale = FitScale;
        _centerLon = 0; _centerLat = 0;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        FixView();
        var m = e.GetPosition(this);
        var (mlat, mlon) = ToGeo(m);
        double factor = e.Delta > 0 ? 1.25 : 1.0 / 1.25;
        // Each notch zooms by 1.25×. The scale is kept between the world fit and 60 px per degree.
        _scale = Math.Clamp(_scale * factor, FitScale, 60);
        // keep the point under the cursor fixed
        _centerLon = mlon - (m.X - ActualWidth / 2) / _scale;
        _centerLat = mlat + (m.Y - ActualHeight / 2) / _scale;
        Clamp();
        InvalidateVisual();
        e.Handled = true;
    }

    // Keep the view inside the world; an axis whose full span fits on screen stays centred.
    private void Clamp()
    {
        double halfW = ActualWidth / 2 / _scale;
        double halfH = ActualHeight / 2 / _scale;
        // Example: a width of 800 at scale 4 gives halfW = 100, so the centre longitude is held to
        // the range −80…80.
        _centerLon = halfW >= 180 ? 0 : Math.Clamp(_centerLon, -180 + halfW, 180 - halfW);
        _centerLat = halfH >= 90 ? 0 : Math.Clamp(_centerLat, -90 + halfH, 90 - halfH);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // A double-click returns to fit mode instead of starting a drag.
        if (e.ClickCount == 2) { ResetView(); e.Handled = true; return; }
        _dragFrom = e.GetPosition(this);
        _dragged = false;
        // Capturing the mouse keeps move and button-up events coming while the pointer is outside
        // the control.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        ReleaseMouseCapture();
        // A press that never became a drag is treated as a click on the nearest station, if there
        // is one.
        if (!_dragged && _dragFrom is not null)
        {
            var st = StationAt(e.GetPosition(this));
            if (st is not null) StationClicked?.Invoke(st);
        }
        _dragFrom = null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        _mouse = e.GetPosition(this);
        if (_dragFrom is { } from && e.LeftButton == MouseButtonState.Pressed)
        {
            var d = _mouse - from;
            // Panning starts after 3 px of combined movement. From then on, every move pans.
            if (Math.Abs(d.X) + Math.Abs(d.Y) > 3 || _dragged)
            {
                FixView();
                _dragged = true;
                // The map follows the cursor. Resetting _dragFrom makes the next delta
                // incremental.
                _centerLon -= d.X / _scale;
                _centerLat += d.Y / _scale;
                Clamp();
                _dragFrom = _mouse;
                InvalidateVisual();
                return;
            }
        }
        // Hover tracking also runs while the button is held but below the drag threshold.
        var over = StationAt(_mouse);
        if (!ReferenceEquals(over, _hover))
        {
            _hover = over;
            Cursor = over is null ? Cursors.Arrow : Cursors.Hand;
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        if (_hover is null) return;
        _hover = null;
        InvalidateVisual();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        if (_scale > 0)
        {
            // After a resize, a zoomed view is not allowed below the new fit, and it is
            // re-clamped. Fit mode needs nothing here because Scale recomputes it on every read.
            _scale = Math.Max(_scale, FitScale);
            Clamp();
        }
    }
}
