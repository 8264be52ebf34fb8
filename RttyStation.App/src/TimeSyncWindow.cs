/*
 * Edits the time-synchronization settings held in AppConfig and shows the live state of
 * TimeSyncService. The constructor builds the whole layout in code: a server list with side
 * buttons, options and status side by side, and a log table. It then copies the saved settings
 * into the controls. Server edits go to a separate observable collection, and option text is
 * parsed and range-checked only in ReadOptions. Commit writes the result to the config, hands it
 * to the service and saves, both for OK and before a manual sync. RefreshStatus redraws status and
 * log from a one-second timer and the service's Changed event, and both are detached when the
 * window closes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RttyStation.Core.Config;
using RttyStation.Core.Localization;
using RttyStation.Core.Time;

namespace RttyStation.App;

public sealed partial class TimeSyncWindow : Window
{
    private readonly AppConfig _config;
    private readonly TimeSyncService _service;

    /// <summary>
    /// Working list bound to the server grid, filled from config.TimeSync.Servers at construction.
    /// Add, edit, remove, move and defaults all change only this collection; ReadOptions builds the
    /// saved list from it.
    /// </summary>
    private readonly ObservableCollection<NtpServerEntry> _servers;
    private readonly DataGrid _serverGrid;

    private readonly CheckBox _enabled;
    private readonly TextBox _interval, _retry, _perSync, _timeout, _maxOffset;
    private readonly RadioButton _modeInternal, _modeSystem;
    private readonly CheckBox _useSignals;

    private readonly System.Windows.Controls.TextBlock _status;
    private readonly DataGrid _logGrid;
    private readonly Button _syncNow;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// Starts at -1 so the first RefreshStatus always fills the log grid, even when the service log
    /// is empty (0 differs from -1).
    /// </summary>
    private int _logCount = -1;

    public TimeSyncWindow(AppConfig config, TimeSyncService service)
    {
        _config = config;
        _service = service;
        // The grid edits this collection rather than the config's own list, so the config only
        // takes the new server list through Commit.
        _servers = new ObservableCollection<NtpServerEntry>(
            config.TimeSync.Servers.Select(s => s.Clone()));

        _serverGrid = new DataGrid();
        _enabled = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        _interval = new TextBox { Width = 70 };
        _retry = new TextBox { Width = 70 };
        _perSync = new TextBox { Width = 70 };
        _timeout = new TextBox { Width = 70 };
        _maxOffset = new TextBox { Width = 70 };
        _modeInternal = new RadioButton { GroupName = "TimeMode", Margin = new Thickness(0, 2, 0, 2) };
        _modeSystem = new RadioButton { GroupName = "TimeMode", Margin = new Thickness(0, 2, 0, 2) };
        _useSignals = new CheckBox { Margin = new Thickness(0, 6, 0, 0) };
        _status = new System.Windows.Controls.TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12.5
        };
        _logGrid = new DataGrid();
        _syncNow = new Button { Padding = new Thickness(14, 4, 14, 4), FontWeight = FontWeights.SemiBold };
        // Drives RefreshStatus once a second, which keeps the clock comparison and next-sync lines
        // moving even when the service raises no event.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        Title = Strings.T("TimeTitle");
        Width = 860;
        Height = 760;
        MinWidth = 700;
        MinHeight = 560;
        ResizeMode = ResizeMode.CanResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new Grid { Margin = new Thickness(10) };
        // The server list and the log share spare height equally, each with a floor. The middle
        // options/status row and the button row take only the height they need.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 150 });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 120 });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var servers = BuildServers();
        Grid.SetRow(servers, 0);
        root.Children.Add(servers);

        var middle = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var opts = BuildOptions();
        var status = BuildStatus();
        Grid.SetColumn(status, 1);
        middle.Children.Add(opts);
        middle.Children.Add(status);
        Grid.SetRow(middle, 1);
        root.Children.Add(middle);

        var log = BuildLog();
        Grid.SetRow(log, 2);
        root.Children.Add(log);

        var ok = new Button { Content = "OK", Width = 90, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        ok.Click += (_, _) =>
        {
            // The dialog closes only when the options validate; on bad input ReadOptions has
            // already shown a warning and the window stays open.
            if (Commit())
                DialogResult = true;
        };
        var cancel = new Button { Content = Strings.T("Cancel"), Width = 90, IsCancel = true };
        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        Grid.SetRow(buttons, 3);
        root.Children.Add(buttons);

        Content = root;

        // Controls are filled after the layout is built, because BuildOptions sets their content
        // and placement first.
        LoadOptions(config.TimeSync);
        _service.Changed += OnServiceChanged;
        _timer.Tick += (_, _) => RefreshStatus();
        _timer.Start();
        // Stopping the timer and leaving the service event on close keeps the service from calling
        // RefreshStatus on a window that is gone.
        Closed += (_, _) =>
        {
            _timer.Stop();
            _service.Changed -= OnServiceChanged;
        };
        RefreshStatus();
    }

    private UIElement BuildServers()
    {
        _serverGrid.AutoGenerateColumns = false;
        _serverGrid.CanUserAddRows = false;
        _serverGrid.CanUserDeleteRows = false;
        _serverGrid.CanUserSortColumns = false;
        _serverGrid.CanUserReorderColumns = false;
        _serverGrid.SelectionMode = DataGridSelectionMode.Single;
        _serverGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
        _serverGrid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        _serverGrid.ItemsSource = _servers;

        _serverGrid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = Strings.T("TimeColEnabled"),
            Binding = new System.Windows.Data.Binding("Enabled")
                { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = 60
        });
        _serverGrid.Columns.Add(new DataGridTextColumn
        {
            Header = Strings.T("TimeColServer"),
            Binding = new System.Windows.Data.Binding("Host"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            IsReadOnly = true
        });
        _serverGrid.Columns.Add(new DataGridTextColumn
        {
            Header = Strings.T("TimeColNote"),
            Binding = new System.Windows.Data.Binding("Note"),
            Width = new DataGridLength(1.5, DataGridLengthUnitType.Star),
            IsReadOnly = true
        });

        _serverGrid.MouseDoubleClick += (_, _) => EditServer();
        // PreviewMouseLeftButtonDown runs before the DataGrid's own handling. Without it, a first
        // click would only select the row or enter edit mode before the box changes.
        _serverGrid.PreviewMouseLeftButtonDown += (s, e) =>
        {
            // One click on the checkbox should toggle it.
            if (e.OriginalSource is FrameworkElement fe)
            {
                // A null cell, from a click outside any cell, fails the cell?.Column test, so the
                // click falls through to normal selection.
                var cell = FindParent<DataGridCell>(fe);
                if (cell?.Column is DataGridCheckBoxColumn && cell.DataContext is NtpServerEntry entry)
                {
                    entry.Enabled = !entry.Enabled;
                    // Items.Refresh makes the grid redraw the checkbox from the flipped Enabled
                    // value. Setting Handled stops the grid from also processing the click, so
                    // this click does not change the selection.
                    _serverGrid.Items.Refresh();
                    e.Handled = true;
                }
            }
        };

        var buttons = new System.Windows.Controls.StackPanel { Margin = new Thickness(8, 0, 0, 0), Width = 150 };
        buttons.Children.Add(SideButton(Strings.T("TimeAdd"), AddServer));
        buttons.Children.Add(SideButton(Strings.T("TimeEdit"), EditServer));
        buttons.Children.Add(SideButton(Strings.T("TimeRemove"), RemoveServer));
        // The larger top margin (12 instead of the default 4) sets Up and Test apart from the
        // buttons above them, grouping the side buttons visually.
        buttons.Children.Add(SideButton(Strings.T("TimeUp"), () => MoveServer(-1), 12));
        buttons.Children.Add(SideButton(Strings.T("TimeDown"), () => MoveServer(1)));
        buttons.Children.Add(SideButton(Strings.T("TimeTest"), TestServer, 12));
        buttons.Children.Add(SideButton(Strings.T("TimeDefaults"), RestoreDefaults, 12));

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(_serverGrid);
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);

        return new GroupBox { Header = Strings.T("TimeServers"), Content = grid, Padding = new Thickness(6) };
    }

    /// <summary>
    /// Wraps an Action in a Click handler; top is the gap above the button, used to space the
    /// groups.
    /// </summary>
    private static Button SideButton(string text, System.Action action, double top = 4)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, top, 0, 0), Padding = new Thickness(8, 3, 8, 3) };
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>
    /// Null when no row is selected; every row command checks this first and does nothing without a
    /// selection.
    /// </summary>
    private NtpServerEntry? Selected => _serverGrid.SelectedItem as NtpServerEntry;

    private void AddServer()
    {
        // ServerDialog gets null here and an existing entry in EditServer, and reports its entry
        // through Result after a true ShowDialog.
        var dlg = new ServerDialog(null) { Owner = this };
        if (dlg.ShowDialog() != true)
            return;
        // Insert next to the selected row, otherwise at the end.
        int index = Selected is { } sel ? _servers.IndexOf(sel) + 1 : _servers.Count;
        _servers.Insert(index, dlg.Result!);
        _serverGrid.SelectedItem = dlg.Result;
    }

    private void EditServer()
    {
        var entry = Selected;
        if (entry == null)
            return;
        var dlg = new ServerDialog(entry) { Owner = this };
        if (dlg.ShowDialog() != true)
            return;
        int index = _servers.IndexOf(entry);
        // The edited row is replaced by the dialog's Result object at the same position, and that
        // new object is selected.
        _servers[index] = dlg.Result!;
        _serverGrid.SelectedItem = dlg.Result;
    }

    private void RemoveServer()
    {
        var entry = Selected;
        if (entry == null)
            return;
        int index = _servers.IndexOf(entry);
        _servers.Remove(entry);
        // Keeps a selection at the same position: removing index 1 of 5 selects the row that moved
        // up into index 1, and removing the last (index 4) selects the new last row (Min(4, 3) =
        // 3). Nothing is selected once the list is empty.
        if (_servers.Count > 0)
            _serverGrid.SelectedIndex = Math.Min(index, _servers.Count - 1);
    }

    private void MoveServer(int delta)
    {
        var entry = Selected;
        if (entry == null)
            return;
        int index = _servers.IndexOf(entry);
        int to = index + delta;
        // Up on the first row (to = -1) or Down on the last (to = Count) is ignored rather than
        // wrapping.
        if (to < 0 || to >= _servers.Count)
            return;
        _servers.Move(index, to);
        // Reselecting the same entry keeps the moved row highlighted, so repeated Up/Down clicks
        // keep moving it.
        _serverGrid.SelectedItem = entry;
    }

    private void RestoreDefaults()
    {
        // Replaces the whole list, including any enabled flags the user changed. Like every server
        // edit, this is kept only if the dialog is confirmed.
        _servers.Clear();
        foreach (var s in TimeSyncSettings.DefaultServers())
            _servers.Add(s);
    }

    private async void TestServer()
    {
        var entry = Selected;
        if (entry == null)
            return;
        Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // Uses the timeout currently typed, not the saved one, clamped to the same 200–10000
            // ms range ReadOptions enforces: "50" becomes 200, and text that is not a number falls
            // back to 2000.
            int timeout = int.TryParse(_timeout.Text, out var t) ? Math.Clamp(t, 200, 10000) : 2000;
            // ConfigureAwait(true) resumes on the UI thread, which MessageBox and the Cursor reset
            // need.
            var result = await NtpClient.QueryAsync(entry.Host, timeout).ConfigureAwait(true);
            // Offset keeps an explicit sign (0.0125 gives "+0.013"). Delay is converted from
            // seconds to milliseconds, so 0.0234 gives "23.4".
            string text = result.Success
                ? Strings.T("ServerTestOk",
                    entry.Host,
                    result.OffsetSeconds.ToString("+0.000;-0.000", CultureInfo.InvariantCulture),
                    (result.DelaySeconds * 1000.0).ToString("0.0", CultureInfo.InvariantCulture),
                    result.Stratum)
                : Strings.T("ServerTestFailed", entry.Host, result.Error ?? "?");
            MessageBox.Show(this, text, Strings.T("TimeTest"), MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            // Restores the default cursor whether the query succeeds, fails or throws.
            Cursor = null;
        }
    }

    private UIElement BuildOptions()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        int row = 0;

        // Local helper that appends a label/control pair as a new auto-height row, using and
        // advancing the shared row counter.
        void AddRow(string label, FrameworkElement control)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lab = new System.Windows.Controls.TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 3, 8, 3),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(lab, row);
            Grid.SetRow(control, row);
            Grid.SetColumn(control, 1);
            control.Margin = new Thickness(0, 3, 0, 3);
            grid.Children.Add(lab);
            grid.Children.Add(control);
            row++;
        }

        _enabled.Content = Strings.T("TimeEnabled");
        // The enable checkbox takes row 0 across both columns, and row is advanced by hand so the
        // AddRow rows start at 1.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumnSpan(_enabled, 2);
        _enabled.Margin = new Thickness(0, 0, 0, 4);
        grid.Children.Add(_enabled);
        row++;

        AddRow(Strings.T("TimeInterval"), _interval);
        AddRow(Strings.T("TimeRetry"), _retry);
        AddRow(Strings.T("TimeServersPerSync"), _perSync);
        AddRow(Strings.T("TimeTimeout"), _timeout);
        AddRow(Strings.T("TimeMaxOffset"), _maxOffset);

        var modePanel = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        modePanel.Children.Add(new System.Windows.Controls.TextBlock
            { Text = Strings.T("TimeMode"), FontWeight = FontWeights.SemiBold });
        // Both mode buttons share GroupName "TimeMode", so checking one clears the other.
        _modeInternal.Content = Strings.T("TimeModeInternal");
        _modeSystem.Content = new System.Windows.Controls.TextBlock
            { Text = Strings.T("TimeModeSystem"), TextWrapping = TextWrapping.Wrap };
        modePanel.Children.Add(_modeInternal);
        modePanel.Children.Add(_modeSystem);

        _useSignals.Content = new System.Windows.Controls.TextBlock
            { Text = Strings.T("TimeUseSignals"), TextWrapping = TextWrapping.Wrap };
        modePanel.Children.Add(_useSignals);

        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(grid);
        panel.Children.Add(modePanel);

        return new GroupBox
        {
            Header = Strings.T("TimeOptions"),
            Content = panel,
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 4, 0)
        };
    }

    private void LoadOptions(TimeSyncSettings s)
    {
        _enabled.IsChecked = s.Enabled;
        _interval.Text = s.IntervalMinutes.ToString(CultureInfo.InvariantCulture);
        _retry.Text = s.RetryMinutes.ToString(CultureInfo.InvariantCulture);
        _perSync.Text = s.ServersPerSync.ToString(CultureInfo.InvariantCulture);
        _timeout.Text = s.TimeoutMs.ToString(CultureInfo.InvariantCulture);
        // The maximum offset is shown with its full value, so 2.6 appears as "2.6".
        _maxOffset.Text = s.MaxOffsetSeconds.ToString(CultureInfo.InvariantCulture);
        _modeInternal.IsChecked = s.Mode == TimeCorrectionMode.Internal;
        // A Mode other than these two leaves both radio buttons unchecked; ReadOptions then saves
        // Internal.
        _modeSystem.IsChecked = s.Mode == TimeCorrectionMode.SystemClock;
        _useSignals.IsChecked = s.UseDecodedSignals;
    }

    private TimeSyncSettings? ReadOptions()
    {
        // Pre-set so the variables are definitely assigned. Once bad is true, the || chain skips
        // the remaining TryParse calls and these values are never read.
        int retry = 0, perSync = 0, timeout = 0;
        double maxOffset = 0;
        // Accepted ranges are interval and retry 1–1440 minutes, servers per sync 1–10, timeout
        // 200–10000 ms, and max offset 1–86400 seconds. One failure rejects the whole form with a
        // single message that does not name the field.
        bool bad =
            !int.TryParse(_interval.Text, out int interval) || interval is < 1 or > 1440;
        bad = bad || !int.TryParse(_retry.Text, out retry) || retry is < 1 or > 1440;
        bad = bad || !int.TryParse(_perSync.Text, out perSync) || perSync is < 1 or > 10;
        bad = bad || !int.TryParse(_timeout.Text, out timeout) || timeout is < 200 or > 10000;
        // Commas become dots before invariant parsing, so "2,5" and "2.5" both read as 2.5.
        bad = bad || !double.TryParse(_maxOffset.Text.Replace(',', '.'), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out maxOffset)
               || maxOffset is < 1 or > 86400;
        if (bad)
        {
            MessageBox.Show(this, Strings.T("InvalidTimeSettings"), Strings.T("TimeTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        // The server list is taken from the Clone results of the working entries rather than the
        // grid's own objects.
        return new TimeSyncSettings
        {
            Enabled = _enabled.IsChecked == true,
            Servers = _servers.Select(x => x.Clone()).ToList(),
            IntervalMinutes = interval,
            RetryMinutes = retry,
            ServersPerSync = perSync,
            TimeoutMs = timeout,
            MaxOffsetSeconds = maxOffset,
            Mode = _modeSystem.IsChecked == true ? TimeCorrectionMode.SystemClock : TimeCorrectionMode.Internal,
            UseDecodedSignals = _useSignals.IsChecked == true
        };
    }

    // Saves into the config and applies the new options to the running service.
    private bool Commit()
    {
        var settings = ReadOptions();
        if (settings == null)
            return false;
        // The config and the running service get the new settings before saving. A failed Save is
        // reported but still returns true, so OK closes the dialog and a manual sync goes ahead
        // with the unsaved settings.
        _config.TimeSync = settings;
        _service.UpdateSettings(settings);
        try
        {
            _config.Save();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Strings.T("TimeTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        return true;
    }

    private UIElement BuildStatus()
    {
        _syncNow.Content = Strings.T("TimeSyncNow");
        _syncNow.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        _syncNow.Margin = new Thickness(0, 10, 0, 0);
        // The lambda awaits SyncNow so that, after its first await, it resumes on the UI thread
        // like the rest of the handler.
        _syncNow.Click += async (_, _) => await SyncNow();

        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(_status);
        panel.Children.Add(_syncNow);
        return new GroupBox
        {
            Header = Strings.T("TimeStatus"),
            Content = panel,
            Padding = new Thickness(8),
            Margin = new Thickness(4, 0, 0, 0)
        };
    }

    private async Task SyncNow()
    {
        // Committing first makes the sync use exactly what the form shows. The settings are then
        // already applied and saved, and a later Cancel does not undo them.
        if (!Commit())
            return; // validation failure is already reported
        // Disabled for the whole sync, including the confirmation dialog, so a second click cannot
        // start a parallel sync.
        _syncNow.IsEnabled = false;
        try
        {
            // The manual sync keeps the plausibility check, so a too-large
            // offset is only applied after one confirmation.
            if (!await _service.SyncNowAsync(default, false).ConfigureAwait(true)
                && _service.LastRejectedOffset is not null)
            {
                var offset = _service.LastRejectedOffset.Value;
                string text = Strings.T("ConfirmLargeOffset",
                    offset.ToString("+0.0;-0.0", CultureInfo.InvariantCulture),
                    _service.Settings.MaxOffsetSeconds.ToString("0", CultureInfo.InvariantCulture));
                var answer = MessageBox.Show(this, text, Strings.T("TimeTitle"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (answer == MessageBoxResult.Yes)
                    await _service.SyncNowAsync(default, true).ConfigureAwait(true);
            }
        }
        finally
        {
            _syncNow.IsEnabled = true;
            // Refreshes immediately in finally, so the result shows without waiting for the next
            // timer tick.
            RefreshStatus();
        }
    }

    private UIElement BuildLog()
    {
        _logGrid.AutoGenerateColumns = false;
        _logGrid.IsReadOnly = true;
        _logGrid.CanUserAddRows = false;
        _logGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
        _logGrid.GridLinesVisibility = DataGridGridLinesVisibility.None;
        _logGrid.FontFamily = new FontFamily("Consolas");
        // The binding paths Time, Server, Result, Offset, Delay and Details must match the
        // anonymous-type property names built in RefreshStatus; a mismatch leaves a column empty
        // without an error.
        _logGrid.Columns.Add(new DataGridTextColumn { Header = Strings.T("LogColTime"),
            Binding = new System.Windows.Data.Binding("Time"), Width = 70 });
        _logGrid.Columns.Add(new DataGridTextColumn { Header = Strings.T("TimeColServer"),
            Binding = new System.Windows.Data.Binding("Server"), Width = 170 });
        _logGrid.Columns.Add(new DataGridTextColumn { Header = Strings.T("LogColResult"),
            Binding = new System.Windows.Data.Binding("Result"), Width = 80 });
        _logGrid.Columns.Add(new DataGridTextColumn { Header = Strings.T("LogColOffset"),
            Binding = new System.Windows.Data.Binding("Offset"), Width = 90 });
        _logGrid.Columns.Add(new DataGridTextColumn { Header = Strings.T("LogColDelay"),
            Binding = new System.Windows.Data.Binding("Delay"), Width = 90 });
        _logGrid.Columns.Add(new DataGridTextColumn { Header = Strings.T("LogColDetails"),
            Binding = new System.Windows.Data.Binding("Details"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

        var clear = new Button
        {
            Content = Strings.T("TimeClearLog"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(10, 3, 10, 3)
        };
        // Refreshing right away lets the count check in RefreshStatus see the changed log size and
        // rebuild the table.
        clear.Click += (_, _) => { _service.ClearLog(); RefreshStatus(); };

        var panel = new System.Windows.Controls.DockPanel();
        // The button is docked at the bottom before the grid is added, so the grid, as last child,
        // fills the remaining space.
        System.Windows.Controls.DockPanel.SetDock(clear, System.Windows.Controls.Dock.Bottom);
        panel.Children.Add(clear);
        panel.Children.Add(_logGrid);

        return new GroupBox
        {
            Header = Strings.T("TimeLog"),
            Content = panel,
            Padding = new Thickness(6),
            Margin = new Thickness(0, 8, 0, 0)
        };
    }

    private void OnServiceChanged()
    {
        // The service raises the event from the worker thread.
        Dispatcher.InvokeAsync(RefreshStatus);
    }

    /// <summary>
    /// Any value not listed, including unknown ones, is shown as the "none" source.
    /// </summary>
    private static string SourceName(TimeSource source) => source switch
    {
        TimeSource.Ntp => Strings.T("ClockSourceNtp"),
        TimeSource.DecodedSignals => Strings.T("ClockSourceSignals"),
        TimeSource.Manual => Strings.T("ClockSourceManual"),
        _ => Strings.T("ClockSourceNone")
    };

    private void RefreshStatus()
    {
        var st = _service.Status;
        var inv = CultureInfo.InvariantCulture;
        var lines = new List<string>();
        lines.Add(Strings.T("TimeOffsetLine",
            st.OffsetSeconds.ToString("+0.000;-0.000;0.000", inv), SourceName(st.Source)));
        // LastSyncUtc is shown in local time. A missing LastServer shows "-", and the delay is
        // shown in milliseconds.
        lines.Add(st.LastSyncUtc is { } last
            ? Strings.T("TimeLastLine",
                last.ToLocalTime().ToString("HH:mm:ss", inv),
                st.LastServer ?? "-",
                (st.LastDelaySeconds * 1000.0).ToString("0.0", inv),
                st.LastStratum)
            : Strings.T("TimeNever"));

        // While a sync is running the next-sync time is not shown; with neither busy nor a
        // scheduled time, no line is added.
        if (st.Busy)
            lines.Add(Strings.T("TimeBusy"));
        else if (st.NextSyncLocal is { } next)
            lines.Add(Strings.T("TimeNextLine", next.ToString("HH:mm:ss", inv)));
        if (!string.IsNullOrEmpty(st.LastError))
            lines.Add(Strings.T("TimeErrorLine", st.LastError));

        // Comparison: system clock and effective (already corrected) time.
        lines.Add(Strings.T("TimeClocksLine",
            DateTime.UtcNow.ToString("HH:mm:ss.f", inv),
            _service.UtcNow.ToString("HH:mm:ss.f", inv)));

        // Rebuilt from scratch on every call, so the lines always match the service's current
        // Status.
        _status.Text = string.Join("\n", lines);

        // Refresh the table only when the number of log entries changes.
        var log = _service.Log;
        // Rebuilding the ItemsSource every second would reset scrolling and selection, so the
        // table is rebuilt only when the count changes.
        if (log.Count != _logCount)
        {
            _logCount = log.Count;
            // Entries are shown in the reverse order of _service.Log. Result prefers Applied, then
            // "ok" for success, then "--". Offset and delay stay blank for failed queries, and
            // delay is also blank when it is zero or less.
            _logGrid.ItemsSource = log.AsEnumerable().Reverse()
                .Select(e => new
                {
                    Time = e.LocalTime.ToString("HH:mm:ss", inv),
                    e.Server,
                    Result = e.Applied ? Strings.T("LogApplied") : e.Success ? "ok" : "--",
                    Offset = e.Success
                        ? e.OffsetSeconds.ToString("+0.000;-0.000;0.000", inv) : "",
                    Delay = e.Success && e.DelaySeconds > 0
                        ? (e.DelaySeconds * 1000.0).ToString("0.0", inv) : "",
                    Details = e.Message
                }).ToList();
        }
    }
}
