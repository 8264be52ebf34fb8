/*
 * Static brushes and option tables, builders that add mode items, legend chips and grid columns to
 * the window, and small handlers for the DX grid, rig reads and rotator turns. The builders append
 * to existing controls, so each call adds one more item rather than replacing the previous ones.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RttyStation.Core.Ftx;
using RttyStation.Core.Rig;
using RttyStation.Core.Wspr;
using DigitalMode = RttyStation.Core.Config.DigitalMode;

namespace RttyStation.App;
/// <summary>
/// Main application window.
/// </summary>
public partial class MainWindow
{
    private static readonly Brush CycleRxBrush = Frozen(Color.FromRgb(46, 158, 79));
    private static readonly Brush CycleTxBrush = Frozen(Color.FromRgb(198, 40, 40));
    private static readonly Brush RecordingBrush = new SolidColorBrush(Color.FromRgb(224, 60, 60));
    private static readonly double[] ShiftValues = [85, 170, 200, 425, 450, 850];
    private static readonly double[] BaudValues = [45.45, 50, 56.88, 75, 100, 110, 150, 200, 300];
    /// <summary>
    /// Power values 0 through 60 inclusive (Range(0, 61)) filtered by the codec, so only values it
    /// accepts are offered.
    /// </summary>
    private static readonly int[] WsprPowers = Enumerable.Range(0, 61).Where(WsprCodec.IsValidPower).ToArray();
    private static readonly Brush RoleRx = Frozen(31, 111, 58);
    private static readonly Brush RoleTxIdle = Frozen(122, 31, 26);
    private static readonly Brush RoleTxActive = Frozen(224, 53, 42);

    /// <summary>
    /// The mode is stored in Tag so that whatever reads the selected item can recover it. The
    /// tooltip is localized only when a key is given; otherwise it stays null.
    /// </summary>
    private void AddMode(DigitalMode mode, string name, string? tooltipKey = null) =>
        ModeCombo.Items.Add(new ComboBoxItem { Content = name, Tag = mode, Padding = new Thickness(18, 3, 8, 3),
            ToolTip = tooltipKey != null ? Core.Localization.Strings.T(tooltipKey) : null });
    /// <summary>
    /// The brush argument is a resource key, not a colour. SetResourceReference resolves it
    /// dynamically, so the chip follows later resource changes. The light flag only picks which
    /// foreground resource key the label uses.
    /// </summary>
    private void AddLegendChip(string brush, string text, bool light = true)
    {
        var dot = new Border { CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 1, 5, 1), Padding = new Thickness(5, 0, 5, 1) };
        dot.SetResourceReference(Border.BackgroundProperty, brush);
        var label = new TextBlock { Text = text, FontSize = 11.5 };
        label.SetResourceReference(TextBlock.ForegroundProperty, light ? "FtxToMeForegroundBrush" : "RxForegroundBrush");
        dot.Child = label;
        WorkedLegend.Children.Add(dot);
    }

    // ── FTx ──────────────────────────────────────────────────────────────
    sealed record FtxLine(DateTime SlotUtc, FtxProtocol Protocol, FtxDecoded Decoded, FtxMessageInfo Info);

    private void RestartLiveTimer()
    {
        _liveTimer.Stop();
        _liveTimer.Start();
    }

    // ── NAVTEX / SSTV / WEATHER ──────────────────────────────────────────
    private void Col(string header, string path, double width, bool star = false)
        => NavtexGrid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path),
            Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
            MinWidth = star ? width : 30 });

    private readonly record struct ImageEvent(ImageEventKind Kind, int Line = 0, byte[]? Row = null,
        Core.Sstv.SstvMode? Mode = null, bool Flag = false);

    private void DxGridBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Only the first four characters are validated. For example, "jo65ab" becomes "JO65AB",
        // "JO65" is checked, and on success the full string is passed. Input shorter than four
        // characters is checked whole, and any invalid input clears the grid with null.
        string t = DxGridBox.Text.Trim().ToUpperInvariant();
        _qso?.SetDxGrid(Maidenhead.IsGrid4(t.Length >= 4 ? t[..4] : t) ? t : null);
        UpdateDxFields();
    }

    // ── RIG ──────────────────────────────────────────────────────────────
    private (byte?, int?, string?) ReadRigCwState() => Rig.ReadCwState();

    private VfoStatus ReadRigVfo() => Rig.ReadVfo();

    // ══════════ ROTATOR ══════════
    private async void RotorTurn_Click(object sender, RoutedEventArgs e)
    {
        // The buttons are refreshed before the bearing check, so they update even when no bearing
        // is known.
        UpdateRotorButtons();
        if (_rotorBearing is not { } b) return;
        // A Tag of "lp" selects the long path. Any other tag, or a sender that is not a
        // FrameworkElement, selects the short path.
        bool lp = (sender as FrameworkElement)?.Tag as string == "lp";
        await TurnAntennaAsync(lp ? b.LongPath : b.ShortPath, false, CallBox.Text.Trim());
    }
}
