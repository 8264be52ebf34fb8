/*
 * Shows every QSO from the combined ADIF log in a sortable grid and lets the user filter, edit,
 * delete and export them. The constructor builds the filter bar, grid and buttons, then fills the
 * filter combos from the loaded log and rebuilds the visible rows. Edits and deletions change the
 * in-memory QsoLog, save it and raise the static Changed event. Every open LogWindow handles that
 * event by reloading the file and rebuilding its filters and rows, so the grid is always refreshed
 * from disk, not patched in place. Exports write the selection or the filtered rows to a file the
 * user picks.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using RttyStation.Core.Config;
using RttyStation.Core.Log;
using RttyStation.Core.Localization;

namespace RttyStation.App;

/// <summary>
/// Generic Log window: filtering and search over all QSOs in the combined log.adi, edits
/// (fixing a wrong call, adding a comment or an exchange), single / bulk deletion and
/// export of a selection either as an ADIF file or as a Cabrillo contest log.
/// Edits save directly to log.adi.
/// </summary>
public sealed class LogWindow : Window
{
    /// <summary>Raised after log.adi has been changed elsewhere (adif-logger or another window).</summary>
    public static event Action? Changed;

    /// <summary>
    /// Raises Changed for all subscribers; SaveAndRefresh calls it too, so the window that saved
    /// also reloads through its own handler.
    /// </summary>
    public static void NotifyChanged() => Changed?.Invoke();

    private readonly ObservableCollection<LogRow> _rows = [];
    private readonly DataGrid _grid = new();
    private readonly AppConfig _config;
    /// <summary>
    /// Not readonly because Reload swaps in a freshly loaded log; rows already in the grid keep
    /// pointing at records of the log they were built from.
    /// </summary>
    private QsoLog _log;
    private readonly TextBox _search = new() { Width = 130, CharacterCasing = CharacterCasing.Upper };
    private readonly ComboBox _band = new() { Width = 120 };
    private readonly ComboBox _mode = new() { Width = 110 };
    private readonly ComboBox _contest = new() { Width = 160 };
    private readonly TextBlock _count = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
    private bool _filling; // suppress filter events while rebuilding the combos

    public LogWindow(AppConfig config)
    {
        _config = config;
        _log = QsoLog.Load(LogSender.DefaultAdifPath);
        Title = Strings.T("LogWindowTitle");
        Width = 1180; Height = 640; MinWidth = 760; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // DynamicResource wired in code so we don't depend on brush keys baked into XAML Themes.
        SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextPrimaryBrush");

        var filterBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        filterBar.Children.Add(Label(Strings.T("LogSearch")));
        filterBar.Children.Add(_search);
        filterBar.Children.Add(Label(Strings.T("LogBand"), 14));
        filterBar.Children.Add(_band);
        filterBar.Children.Add(Label(Strings.T("LogMode"), 14));
        filterBar.Children.Add(_mode);
        filterBar.Children.Add(Label(Strings.T("Contest"), 14));
        filterBar.Children.Add(_contest);
        filterBar.Children.Add(_count);
        // The text box uppercases input, but Filtered compares ignoring case anyway, so the casing
        // of stored calls does not matter.
        _search.TextChanged += (_, _) => ApplyFilter();
        _band.SelectionChanged += (_, _) => { if (!_filling) ApplyFilter(); };
        _mode.SelectionChanged += (_, _) => { if (!_filling) ApplyFilter(); };
        _contest.SelectionChanged += (_, _) => { if (!_filling) ApplyFilter(); };

        _grid.ItemsSource = _rows;
        StyleGrid(_grid);
        _grid.SelectionMode = DataGridSelectionMode.Extended;
        // Date and Time both sort by When, and Freq sorts by FreqValue, so clicking those headers
        // orders by a separate member instead of the displayed text.
        Column(Strings.T("ColDate"), nameof(LogRow.Date), 92, nameof(LogRow.When));
        Column(Strings.T("ColTime"), nameof(LogRow.Time), 56, nameof(LogRow.When));
        Column(Strings.T("ColCall"), nameof(LogRow.Call), 100);
        Column(Strings.T("ColBand"), nameof(LogRow.Band), 56);
        Column(Strings.T("ColFreq"), nameof(LogRow.Freq), 82, nameof(LogRow.FreqValue));
        Column(Strings.T("ColMode"), nameof(LogRow.Mode), 64);
        Column(Strings.T("RstSent"), nameof(LogRow.RstSent), 52);
        Column(Strings.T("RstRcvd"), nameof(LogRow.RstRcvd), 52);
        Column(Strings.T("Name"), nameof(LogRow.Name), 100);
        Column("QTH", nameof(LogRow.Qth), 120);
        Column(Strings.T("ColGrid"), nameof(LogRow.Grid), 66);
        Column("NR", nameof(LogRow.Nr), 48);
        Column(Strings.T("ColExch"), nameof(LogRow.ExchRcvd), 70);
        Column(Strings.T("Contest"), nameof(LogRow.Contest), 110);
        Column(Strings.T("ColComment"), nameof(LogRow.Comment), 160);
        _grid.MouseDoubleClick += (_, e) =>
        {
            // Requiring a LogRow DataContext keeps double-clicks on the header or the empty area
            // below the rows from opening the editor.
            if (e.OriginalSource is FrameworkElement { DataContext: LogRow }) EditSelected();
        };
        _grid.KeyDown += (_, e) =>
        {
            // Marking the key handled stops the DataGrid's own Enter handling, which would
            // otherwise move the selection to the next row.
            if (e.Key == Key.Delete) { DeleteSelected(); e.Handled = true; }
            else if (e.Key == Key.Enter) { EditSelected(); e.Handled = true; }
        };

        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(Btn(Strings.T("LogEdit"), EditSelected));
        actions.Children.Add(Btn(Strings.T("LogDelete"), DeleteSelected));
        actions.Children.Add(Btn(Strings.T("LogExportAdif"), ExportAdif, 20));
        actions.Children.Add(Btn(Strings.T("LogExportCabrillo"), ExportCabrillo));
        actions.Children.Add(Btn(Strings.T("LogOpenFolder"), OpenFolder, 20));

        var hint = new TextBlock
        {
            Text = Strings.T("LogHint", LogSender.DefaultAdifPath),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5, Opacity = 0.75,
            Margin = new Thickness(0, 6, 0, 0)
        };

        // DockPanel lays out children in the order they are added: the filter bar goes on top, the
        // hint on the bottom edge, the actions above the hint, and the grid, added last, fills the
        // remaining space.
        var panel = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(filterBar, Dock.Top);
        DockPanel.SetDock(hint, Dock.Bottom);
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Add(filterBar);
        panel.Children.Add(hint);
        panel.Children.Add(actions);
        panel.Children.Add(_grid);
        Content = panel;

        FillFilters();
        ApplyFilter();
        // The event is static, so the handler is removed on Closed; otherwise the event would keep
        // a closed window alive and reloading.
        Changed += OnChanged;
        Closed += (_, _) => Changed -= OnChanged;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    private static TextBlock Label(string text, double left = 0) =>
        new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(left, 0, 6, 0) };

    private static Button Btn(string text, Action action, double left = 0)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(left, 0, 8, 0) };
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>Match the app's dark theme: flat rows, themed header band instead of the light platform header.</summary>
    public static void StyleGrid(DataGrid grid)
    {
        grid.AutoGenerateColumns = false;
        // The grid is read-only; all edits go through the dialog opened by EditSelected.
        grid.IsReadOnly = true;
        grid.CanUserAddRows = false;
        grid.HeadersVisibility = DataGridHeadersVisibility.Column;
        grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        grid.FontFamily = (FontFamily)Application.Current.FindResource("MonoFont");
        grid.FontSize = 13;
        grid.SetResourceReference(Control.BackgroundProperty, "PanelBackgroundBrush");
        grid.SetResourceReference(DataGrid.RowBackgroundProperty, "PanelBackgroundBrush");
        grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "InputBackgroundBrush");
        grid.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "PanelBorderBrush");
        grid.SetResourceReference(Control.BorderBrushProperty, "PanelBorderBrush");
        var header = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
        // DynamicResourceExtension setters re-resolve the brushes when the theme dictionary
        // changes, unlike values looked up once.
        header.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("HeaderBackgroundBrush")));
        header.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")));
        header.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("PanelBorderBrush")));
        header.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
        header.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(5, 2, 5, 2)));
        // A style stored in the grid's resources under the header type acts as the implicit header
        // style for this grid only.
        grid.Resources[typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)] = header;
    }

    public static void AddColumn(DataGrid grid, string header, string path, double width, string? sortPath = null)
    {
        // Without an explicit sortPath the column sorts by the same member it displays.
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = header, Binding = new System.Windows.Data.Binding(path),
            Width = new DataGridLength(width), SortMemberPath = sortPath ?? path
        });
    }

    private void Column(string header, string path, double width, string? sortPath = null) =>
        AddColumn(_grid, header, path, width, sortPath);

    /// <summary>
    /// InvokeAsync queues Reload on this window's dispatcher, so NotifyChanged can be called from
    /// any thread and Reload still runs where the controls live.
    /// </summary>
    private void OnChanged() => Dispatcher.InvokeAsync(Reload);

    private void Reload()
    {
        _log = QsoLog.Load(LogSender.DefaultAdifPath);
        FillFilters();
        ApplyFilter();
    }

    /// <summary>Rebuild the Band / Mode / Contest filter lists from the QSOs, keeping the current choice if possible.</summary>
    private void FillFilters()
    {
        void Fill(ComboBox box, string all, IEnumerable<string> values)
        {
            // The current choice is remembered before Clear; if the value no longer occurs after a
            // reload, the box falls back to its "all" entry.
            var current = box.SelectedItem as string;
            box.Items.Clear();
            box.Items.Add(all);
            // Blank values are dropped, and values differing only in case collapse to whichever
            // spelling appears first, then the list is sorted.
            foreach (var v in values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v))
                box.Items.Add(v);
            box.SelectedItem = current is not null && box.Items.Contains(current) ? current : all;
        }
        // Clearing and refilling the items raises SelectionChanged; the flag keeps those events
        // from running ApplyFilter three times with half-built combos.
        _filling = true;
        try
        {
            // A missing band becomes an empty string here and is then dropped by Fill's blank
            // check, so no empty entry appears.
            Fill(_band, Strings.T("LogAllBands"), _log.Records.Select(r => r.Band ?? "").OrderBy(BandOrder).ToList());
            Fill(_mode, Strings.T("LogAllModes"), _log.Records.Select(r => r.Mode));
            Fill(_contest, Strings.T("LogAllContests"), _log.Records.Select(r => r.ContestId));
        }
        finally { _filling = false; }
    }

    /// <summary>Order bands by frequency (160m first), unknown bands at the end.</summary>
    private static double BandOrder(string band) =>
        double.TryParse(band.TrimEnd('m', 'M', 'c'), NumberStyles.Float, CultureInfo.InvariantCulture, out var m) ? -m : 0;

    private IEnumerable<QsoRecord> Filtered()
    {
        var search = _search.Text.Trim();
        // Index 0 is always the "all" entry added by Fill, so only a higher index sets a real
        // filter value; null means no restriction.
        var band = _band.SelectedIndex > 0 ? _band.SelectedItem as string : null;
        var mode = _mode.SelectedIndex > 0 ? _mode.SelectedItem as string : null;
        var contest = _contest.SelectedIndex > 0 ? _contest.SelectedItem as string : null;
        // The search text matches anywhere inside the call, so "DL" finds both a call starting
        // with DL and one containing it later; an empty search matches every record.
        return _log.Records.Where(r =>
            (search.Length == 0 || r.Call.Contains(search, StringComparison.OrdinalIgnoreCase)) &&
            (band is null || string.Equals(r.Band, band, StringComparison.OrdinalIgnoreCase)) &&
            (mode is null || string.Equals(r.Mode, mode, StringComparison.OrdinalIgnoreCase)) &&
            (contest is null || string.Equals(r.ContestId, contest, StringComparison.OrdinalIgnoreCase)));
    }

    private void ApplyFilter()
    {
        _rows.Clear();
        // Rows are rebuilt from scratch, newest contact first, which also drops any grid
        // selection.
        foreach (var q in Filtered().OrderByDescending(r => r.TimeOnUtc))
            _rows.Add(new LogRow(q));
        // The count label gets two numbers: rows shown after filtering and the total number of
        // records in the log.
        _count.Text = Strings.T("LogCount", _rows.Count, _log.Records.Count);
    }

    /// <summary>What an export or a Cabrillo log should cover: the DataGrid selection, or failing that the filtered view.</summary>
    private List<QsoRecord> SelectedOrFiltered()
    {
        var selected = _grid.SelectedItems.OfType<LogRow>().Select(r => r.Q).ToList();
        // Only a selection of two or more rows counts; with a single row selected, the export
        // covers the whole filtered view.
        return selected.Count > 1 ? selected : _rows.Select(r => r.Q).ToList();
    }

    // --- Editing ---

    /// <summary>Deep copy of a QSO via the ADIF writer/reader pair, so edits can be cancelled.</summary>
    private static QsoRecord Clone(QsoRecord q) =>
        Adif.FromFields(AdifReader.Parse("<EOH>" + Adif.ToRecord(q)).First());

    private void EditSelected()
    {
        // Only the current row is edited, even if several rows are selected.
        if (_grid.SelectedItem is not LogRow row) return;
        // The record is looked up in the current log; if it is no longer in the list, nothing
        // happens.
        var index = _log.Records.IndexOf(row.Q);
        if (index < 0) return;
        // The dialog edits a copy, so cancelling leaves the stored record untouched; the copy
        // replaces the original at the same position only when the dialog returns true.
        var edit = Clone(row.Q);
        var dlg = new QsoSummaryWindow(edit, Strings.T("FreqFromLog"), Strings.T("LogSave")) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        _log.Records[index] = edit;
        SaveAndRefresh();
    }

    private void DeleteSelected()
    {
        var selected = _grid.SelectedItems.OfType<LogRow>().Select(r => r.Q).ToList();
        if (selected.Count == 0) return;
        // The confirmation names one QSO by call and UTC time, or shows only the count when
        // several are selected.
        var what = selected.Count == 1 ? $"{selected[0].Call} ({selected[0].TimeOnUtc:yyyy-MM-dd HH:mm})" : selected.Count.ToString(CultureInfo.InvariantCulture);
        if (MessageBox.Show(this, Strings.T("LogDeleteConfirm", what), Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        foreach (var q in selected) _log.Records.Remove(q);
        SaveAndRefresh();
    }

    private void SaveAndRefresh()
    {
        // A failed save is reported but Changed is still raised, and the reload then replaces the
        // in-memory changes with what is actually on disk.
        try { _log.Save(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        NotifyChanged();
    }

    // --- Export ---

    private void ExportAdif()
    {
        // With nothing selected or filtered in, the export stops after a message and no file
        // dialog opens.
        var qsos = SelectedOrFiltered();
        if (qsos.Count == 0) { MessageBox.Show(this, Strings.T("LogNothingToExport"), Title); return; }
        var dlg = new SaveFileDialog
        {
            Filter = Strings.T("AdifFilter"),
            FileName = $"rttystation-{DateTime.UtcNow:yyyyMMdd}.adi"
        };
        if (dlg.ShowDialog(this) != true) return;
        // The file is written in chronological order, oldest first, although the grid shows newest
        // first.
        File.WriteAllText(dlg.FileName, QsoLog.ToAdif(qsos.OrderBy(r => r.TimeOnUtc)), Encoding.UTF8);
        MessageBox.Show(this, Strings.T("LogExported", qsos.Count, dlg.FileName), Title);
    }

    private void ExportCabrillo()
    {
        var qsos = SelectedOrFiltered();
        if (qsos.Count == 0) { MessageBox.Show(this, Strings.T("LogNothingToExport"), Title); return; }
        // Header defaults from the window's current filter / selection; callsign from settings.
        var currentContest = qsos.Where(r => r.ContestId.Length > 0)
            .GroupBy(r => r.ContestId).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "";
        var dlg = new CabrilloWindow(_config, currentContest, qsos.Count, dataOnly: false) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // The header fields are read from the shared config after the dialog closes, since the
        // dialog was given that same config object.
        var h = _config.Cabrillo;
        var saveDialog = new SaveFileDialog
        {
            Filter = Strings.T("CabFilter"),
            FileName = (h.Callsign + "-" + (h.Contest.Length > 0 ? h.Contest : "contest") + ".log").Replace('/', '-')
        };
        if (saveDialog.ShowDialog(this) != true) return;
        // Encoding.ASCII turns any non-ASCII character in names or comments into '?'.
        File.WriteAllText(saveDialog.FileName, Cabrillo.Write(h, qsos, $"RttyStation {AboutWindow.AppVersion}"), Encoding.ASCII);
        // A failure to persist the header settings is ignored because the log file has already
        // been written.
        try { _config.Save(); } catch { /* non-critical */ }
        MessageBox.Show(this, Strings.T("LogExported", qsos.Count, saveDialog.FileName), Title);
    }

    private void OpenFolder()
    {
        try
        {
            // UseShellExecute is needed to open a directory; the shell shows it in the file
            // browser, and any failure is shown in a message box.
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.GetDirectoryName(LogSender.DefaultAdifPath)!,
                UseShellExecute = true
            });
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Title); }
    }
}
