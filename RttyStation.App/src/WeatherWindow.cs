/*
 * Shows decoded SYNOP reports in a table window. WeatherRow formats a SynopReport once, at
 * construction, through SynopText. WeatherWindow displays a collection it receives from its caller
 * and does not own: clearing is only raised as ClearRequested, and the on-map checkbox writes
 * AppConfig.WeatherOnMap and then raises MapOptionChanged. The count label follows every change to
 * that collection, and copying writes either the selected rows or, if none are selected, all rows.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RttyStation.Core.Config;
using RttyStation.Core.Localization;
using RttyStation.Core.Weather;

namespace RttyStation.App;

/// <summary>
/// Một bản tin SYNOP đã giải mã, một hàng trong bảng (Time/Station/Place/Wind/Temp/Pressure/Weather/Details);
/// khi copy gồm câu diễn giải + bản tin thô.
/// </summary>
public sealed class WeatherRow
{
    /// <summary>
    /// All display strings are computed here once; later reads return these stored values.
    /// </summary>
    public WeatherRow(SynopReport report, DateTime receivedUtc)
    {
        Report = report;
        ReceivedUtc = receivedUtc;
        var s = SynopText.Describe(report);
        Time = s.Time;
        Station = s.Station;
        Place = s.Place;
        Wind = s.Wind;
        Temperature = s.Temperature;
        Pressure = s.Pressure;
        Weather = s.Weather;
        Details = s.Details;
        Line = SynopText.Line(report);
    }

    public SynopReport Report { get; }
    public DateTime ReceivedUtc { get; }
    public string Time { get; }
    public string Station { get; }
    public string Place { get; }
    public string Wind { get; }
    public string Temperature { get; }
    public string Pressure { get; }
    public string Weather { get; }
    public string Details { get; }
    public string Line { get; }

    public string Raw => Report.Raw;
    /// <summary>
    /// For station 48900, day 12 and hour 6 this gives "48900|12|6".
    /// </summary>
    public string Key => $"{Report.Station}|{Report.Day}|{Report.Hour}";
}

public sealed class WeatherWindow : Window
{
    private readonly AppConfig _config;
    private readonly ObservableCollection<WeatherRow> _rows;
    private readonly DataGrid _grid = new();
    private readonly TextBlock _count = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };

    public event Action? ClearRequested;
    public event Action? MapOptionChanged;

    public WeatherWindow(AppConfig config, ObservableCollection<WeatherRow> rows)
    {
        _config = config;
        _rows = rows;
        Title = Strings.T("WeatherWindowTitle");
        Width = 1320;
        Height = 560;
        MinWidth = 700;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextPrimaryBrush");

        var hint = new TextBlock
        {
            Text = Strings.T("WeatherHint"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            Opacity = 0.8,
        };

        // Bound to the caller's collection, so rows added or removed elsewhere appear here
        // directly.
        _grid.ItemsSource = _rows;
        SetupGrid(_grid);
        // Ctrl+C is intercepted so the clipboard gets CopySelected's line-plus-raw format instead
        // of the grid's default copy.
        _grid.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                CopySelected();
                e.Handled = true;
            }
        };

        var bar = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        bar.Children.Add(Btn(Strings.T("WeatherCopy"), CopySelected));
        bar.Children.Add(Btn(Strings.T("WeatherClear"), () => ClearRequested?.Invoke()));
        bar.Children.Add(Btn(Strings.T("LogOpenFolder"), OpenFolder, left: 20));

        // Bật/tắt hiển thị trên bản đồ
        var onMap = new CheckBox
        {
            Content = Strings.T("WeatherOnMap"),
            IsChecked = _config.WeatherOnMap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0),
        };
        onMap.SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        // Click fires only on user action, and the config is updated before listeners are told.
        onMap.Click += (_, _) =>
        {
            _config.WeatherOnMap = onMap.IsChecked == true;
            MapOptionChanged?.Invoke();
        };
        bar.Children.Add(onMap);
        bar.Children.Add(_count);

        var dock = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(hint, Dock.Top);
        DockPanel.SetDock(bar, Dock.Bottom);
        dock.Children.Add(hint);
        dock.Children.Add(bar);
        // The grid is added last, so the DockPanel gives it the space left between hint and bar.
        dock.Children.Add(_grid);
        Content = dock;

        _rows.CollectionChanged += (_, _) => UpdateCount();
        UpdateCount();
        // Scrolling waits for Loaded, when the grid has been laid out.
        Loaded += (_, _) => ScrollToLast();
    }

    /// <summary>Dựng kiểu và các cột cho bảng bản tin SYNOP.</summary>
    public static void SetupGrid(DataGrid grid)
    {
        // Columns are cleared first, so calling this again on the same grid does not duplicate
        // columns.
        LogWindow.StyleGrid(grid);
        grid.FontSize = 12.5;
        grid.SelectionMode = DataGridSelectionMode.Extended;
        grid.Columns.Clear();

        // Chữ dài thì xuống dòng thay vì cắt
        var wrap = new Style(typeof(TextBlock));
        wrap.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        wrap.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(2, 2, 6, 2)));

        // A fixed column is width wide; the star column takes the leftover space but never shrinks
        // below width.
        void Col(string header, string path, double width, bool star = false)
        {
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(path),
                Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
                MinWidth = star ? width : 30, // cột giãn giữ tối thiểu bằng width
                ElementStyle = wrap,
            });
        }

        Col(Strings.T("ColTime"), nameof(WeatherRow.Time), 64);
        Col(Strings.T("WxStation"), nameof(WeatherRow.Station), 72);
        Col(Strings.T("WxPlace"), nameof(WeatherRow.Place), 190);
        Col(Strings.T("WxWind"), nameof(WeatherRow.Wind), 170);
        Col(Strings.T("WxTemp"), nameof(WeatherRow.Temperature), 135);
        Col(Strings.T("WxPressure"), nameof(WeatherRow.Pressure), 150);
        Col(Strings.T("WxWeather"), nameof(WeatherRow.Weather), 190);
        Col(Strings.T("WxDetails"), nameof(WeatherRow.Details), 220, star: true);

        // Rê chuột: hiện bản tin thô
        var rowStyle = new Style(typeof(DataGridRow));
        // Each row's tooltip shows its raw report.
        rowStyle.Setters.Add(new Setter(ToolTipProperty, new System.Windows.Data.Binding(nameof(WeatherRow.Raw))));
        grid.RowStyle = rowStyle;
    }

    public void ScrollToLast()
    {
        if (_rows.Count > 0)
        {
            _grid.ScrollIntoView(_rows[^1]);
        }
    }

    private void UpdateCount() => _count.Text = Strings.T("WeatherCount", _rows.Count);

    private void CopySelected()
    {
        // With nothing selected, everything is copied; with no rows at all, nothing is written.
        var picked = _grid.SelectedItems.Cast<WeatherRow>().ToList();
        if (picked.Count == 0)
        {
            picked = _rows.ToList();
        }

        if (picked.Count == 0)
        {
            return;
        }

        try
        {
            // Each report becomes its descriptive line followed by the raw text indented four
            // spaces on the next line.
            System.Windows.Clipboard.SetText(string.Join(Environment.NewLine,
                picked.Select(r => r.Line + Environment.NewLine + "    " + r.Raw)));
        }
        catch
        {
            /* clipboard bận */
        }
    }

    private static void OpenFolder()
    {
        try
        {
            // Shell execution lets the system open the folder in its file browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = DataPaths.DataFolder,
                UseShellExecute = true,
            });
        }
        catch
        {
            /* không mở được thư mục */
        }
    }

    private static Button Btn(string text, Action action, double left = 0)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(left, 0, 6, 0) };
        b.Click += (_, _) => action();
        return b;
    }
}
