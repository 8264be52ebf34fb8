using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace RttyStation.App;

/// <summary>
/// The radio's meter: an analog needle on an arc, or a segmented bar (BarStyle). The position
/// runs 0..1: on receive S9 sits at 0.6 and S9+60 at 1 (as RadioMeters scales it); on transmit
/// the scale reads 0..120 % power. Drawn with ThemeManager's Gauge* brushes, fetched at each
/// render, so Refresh after a theme change repaints it in the new colours.
/// </summary>
public sealed class SMeterGauge : FrameworkElement
{
    /// <summary>Receive scale: label and position. Above S9 the marks are drawn in GaugeOverBrush.</summary>
    private static readonly (string Label, double Pos)[] RxScale =
        [("1", 0.6 / 9), ("3", 0.2), ("5", 1.0 / 3), ("7", 0.6 * 7 / 9), ("9", 0.6), ("+20", 0.6 + 0.4 / 3), ("+40", 0.6 + 0.8 / 3), ("+60", 1.0)];
    private static readonly (string Label, double Pos)[] TxScale =
        [("0", 0), ("25", 25 / 120.0), ("50", 50 / 120.0), ("75", 75 / 120.0), ("100", 100 / 120.0), ("%", 1.0)];
    private const int Segments = 30;
    private const double StartDeg = -50, SweepDeg = 100;

    private bool _barStyle;
    private double _target, _shown;
    private string _text = "";
    private bool _tx;

    /// <summary>True draws the bar, false the analog needle.</summary>
    public bool BarStyle
    {
        get => _barStyle;
        set { _barStyle = value; InvalidateVisual(); }
    }

    /// <summary>Sets the target position (0..1, clamped), the reading text and whether it is a TX (power) reading.</summary>
    public void SetReading(double position, string text, bool tx)
    {
        _target = Math.Clamp(double.IsFinite(position) ? position : 0, 0, 1);
        if (text != _text || tx != _tx) InvalidateVisual();
        _text = text;
        _tx = tx;
    }

    /// <summary>
    /// Moves the shown position one step toward the target: quick rise, slower fall, like a
    /// damped meter. Called once per UI tick.
    /// </summary>
    public void Animate()
    {
        double diff = _target - _shown;
        if (Math.Abs(diff) < 0.002) { if (_shown == _target) return; _shown = _target; }
        else _shown += diff * (diff > 0 ? 0.6 : 0.25);
        InvalidateVisual();
    }

    /// <summary>Repaints with the current theme brushes.</summary>
    public void Refresh() => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 20 || h < 20) return;
        var scaleBrush = ThemeManager.Get("GaugeScaleBrush");
        var overBrush = ThemeManager.Get("GaugeOverBrush");
        var needleBrush = ThemeManager.Get("GaugeNeedleBrush");
        var offBrush = ThemeManager.Get("GaugeBarOffBrush");
        var scale = _tx ? TxScale : RxScale;
        // Where the scale turns red: S9 on receive, 100 % on transmit.
        double over = _tx ? 100 / 120.0 : 0.6;
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));   // the whole area takes clicks

        if (_barStyle)
        {
            double left = 4, width = w - 8, barH = Math.Min(14, h / 4), top = h / 2 - barH / 2;
            double seg = width / Segments;
            for (int i = 0; i < Segments; i++)
            {
                double mid = (i + 0.5) / Segments;
                var brush = mid > _shown ? offBrush : mid > over ? overBrush : needleBrush;
                dc.DrawRectangle(brush, null, new Rect(left + i * seg + 0.5, top, seg - 1.5, barH));
            }
            foreach (var (label, pos) in scale)
                DrawText(dc, label, pos > over ? overBrush : scaleBrush, 10, left + pos * width, top + barH + 2, center: true);
            DrawText(dc, _text, _tx ? overBrush : scaleBrush, 13, left + width, top - 18, center: false, right: true);
            return;
        }

        // Analog: the pivot sits below the bottom edge, the arc spans StartDeg..StartDeg+SweepDeg.
        var pivot = new Point(w / 2, h * 1.25);
        double radius = h * 0.95;
        Point At(double pos, double r)
        {
            double a = (StartDeg + SweepDeg * pos) * Math.PI / 180;
            return new Point(pivot.X + r * Math.Sin(a), pivot.Y - r * Math.Cos(a));
        }
        DrawArc(dc, new Pen(scaleBrush, 1.5), radius, 0, over, At);
        DrawArc(dc, new Pen(overBrush, 3), radius, over, 1, At);
        foreach (var (label, pos) in scale)
        {
            var brush = pos > over ? overBrush : scaleBrush;
            dc.DrawLine(new Pen(brush, 1.5), At(pos, radius), At(pos, radius + 5));
            var p = At(pos, radius + 13);
            DrawText(dc, label, brush, 10, p.X, p.Y - 7, center: true);
        }
        DrawText(dc, _tx ? "PO" : "S", scaleBrush, 10, 6, 2, center: false);
        DrawText(dc, _text, _tx ? overBrush : scaleBrush, 12, w - 4, h - 17, center: false, right: true);
        dc.DrawLine(new Pen(needleBrush, 2), At(_shown, h * 0.45), At(_shown, radius + 6));
    }

    private static void DrawArc(DrawingContext dc, Pen pen, double r, double from, double to, Func<double, double, Point> at)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(at(from, r), false, false);
            ctx.ArcTo(at(to, r), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
        }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }

    private void DrawText(DrawingContext dc, string text, Brush brush, double size, double x, double y, bool center, bool right = false)
    {
        if (text.Length == 0) return;
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        double left = center ? x - ft.Width / 2 : right ? x - ft.Width : x;
        dc.DrawText(ft, new Point(left, y));
    }
}
