/*
 * Turns characters fed to the _navtex decoder into a grid of NAVTEX messages. The decoder's
 * started, updated and ended events add or replace one row per message object and refresh the text
 * pane for the selected message. When a message ends, it is deduplicated by ID, keeping the lower
 * error rate. It is then reported in the status bar, optionally placed on the map as a
 * transmitter, and appended to navtex.txt. Rows resolve stations against the selected NAVTEX area,
 * so changing the area or the language rebuilds every row. _syncingNavArea mutes the area combo's
 * handler while the combo is being refilled.
 */
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using RttyStation.Core;
using RttyStation.Core.Config;
using RttyStation.Core.Localization;
using RttyStation.Core.Map;
using RttyStation.Core.Sitor;

namespace RttyStation.App;

public partial class MainWindow
{
    private static string NavtexFilePath => Path.Combine(DataPaths.DataFolder, "navtex.txt");
    /// <summary>
    /// The panel counts as shown only when it is enabled and the mode is RTTY with the NAVTEX type.
    /// </summary>
    private bool ShowsNavtexPanel => _config.ShowNavtexPanel
        && _config.Mode == DigitalMode.Rtty && _config.RttyType == Core.Config.RttyType.Navtex;

    // ----- NAVTEX -----

    private void InitNavtex()
    {
        _navtex.MessageStarted += m => AddOrReplaceNavtexRow(m, ended: false);
        // Updates during reception only refresh the text pane of the selected message; the grid
        // row itself is rebuilt only when the message ends.
        _navtex.MessageUpdated += m =>
        {
            if (SelectedNavtex() == m)
                NavtexText.Text = m.Text;
        };
        _navtex.MessageEnded += OnNavtexEnded;

        NavtexGrid.ItemsSource = _navtexRows;
        LogWindow.StyleGrid(NavtexGrid);
        NavtexGrid.FontSize = 12.5;
        NavtexGrid.SelectionMode = DataGridSelectionMode.Single;
        BuildNavtexColumns();

        NavtexPanelMenuItem.IsChecked = _config.ShowNavtexPanel;
        // The count label follows every collection change, including clears, duplicate removals
        // and trimming.
        _navtexRows.CollectionChanged += (_, _) =>
            NavtexCount.Text = Strings.T("NavtexCount", _navtexRows.Count);
        NavtexCount.Text = Strings.T("NavtexCount", 0);
        BuildNavAreaCombo();
        NavtexText.Text = Strings.T("NavtexPick");
    }

    private void BuildNavtexColumns()
    {
        NavtexGrid.Columns.Clear();
        Col(Strings.T("ColTime"), nameof(NavtexRow.Time), 104);
        Col(Strings.T("NxId"), nameof(NavtexRow.Id), 76);
        Col(Strings.T("WxStation"), nameof(NavtexRow.Station), 150);
        Col(Strings.T("NxType"), nameof(NavtexRow.Type), 190);
        Col(Strings.T("NxState"), nameof(NavtexRow.State), 140);
        Col(Strings.T("NxText"), nameof(NavtexRow.FirstLine), 160, star: true);

        // Varovania zvýraznené tučne.
        var style = new System.Windows.Style(typeof(DataGridRow));
        // A row whose IsWarning is true is drawn in bold.
        var trigger = new DataTrigger { Binding = new System.Windows.Data.Binding(nameof(NavtexRow.IsWarning)), Value = true };
        trigger.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
        style.Triggers.Add(trigger);
        NavtexGrid.RowStyle = style;
    }

    private void BuildNavAreaCombo()
    {
        _syncingNavArea = true;
        try
        {
            // Počas plnenia sa SelectionChanged ignoruje — volá sa aj pri zmene jazyka.
            NavAreaCombo.Items.Clear();
            foreach (var key in new[] { "NavAreaOther", "NavArea1", "NavArea2", "NavArea3" })
                NavAreaCombo.Items.Add(Strings.T(key));
            // The stored area is clamped to the four combo entries, so 5 becomes 3 and -1 becomes
            // 0.
            NavAreaCombo.SelectedIndex = Math.Clamp(_config.NavtexArea, 0, 3);
        }
        finally { _syncingNavArea = false; }
    }

    private void NavArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made while the combo is being filled and the -1 index that appears while
        // it is empty.
        if (_syncingNavArea || NavAreaCombo.SelectedIndex < 0) return;
        _config.NavtexArea = NavAreaCombo.SelectedIndex;
        // Rows are rebuilt because each NavtexRow takes the area when it is constructed.
        RefreshNavtexRows();
        try { _config.Save(); } catch { }
    }

    private void FeedNavtex(char c)
    {
        _navtex.Feed(c);
    }

    private void NavtexClear_Click(object sender, RoutedEventArgs e)
    {
        _navtexRows.Clear();
        NavtexText.Text = Strings.T("NavtexPick");
    }

    private NavtexMessage? SelectedNavtex()
        => (NavtexGrid.SelectedItem as NavtexRow)?.Message;

    private void AddOrReplaceNavtexRow(NavtexMessage m, bool ended)
    {
        // A fresh row object is built on each call with the current area. An ended message that is
        // not complete is marked as incomplete.
        var row = new NavtexRow(m, _config.NavtexArea);
        if (ended && !m.Complete) row.MarkIncomplete();

        var index = -1;
        // The search runs from the end and matches by reference, because rows for the newest
        // messages sit at the end.
        for (var i = _navtexRows.Count - 1; i >= 0; i--)
            if (ReferenceEquals(_navtexRows[i].Message, m)) { index = i; break; }

        // The selection is captured before the replacement so it can be restored on the new row
        // object.
        var wasSelected = index >= 0 && NavtexGrid.SelectedIndex == index;
        if (index >= 0)
            _navtexRows[index] = row;
        else
            _navtexRows.Add(row);
        while (_navtexRows.Count > MaxNavtexRows) _navtexRows.RemoveAt(0);

        if (wasSelected) NavtexGrid.SelectedItem = row;
        // Only newly added rows are scrolled into view, and only while the panel is visible.
        if (index < 0 && NavtexPanel.IsVisible) NavtexGrid.ScrollIntoView(row);
    }

    private void OnNavtexEnded(NavtexMessage m)
    {
        // Opakovaná úplná správa s rovnakým ID: ponechá sa tá s menšou chybovosťou.
        if (m.Complete && m.HeaderValid && m.Number != "00")
        {
            // Only complete messages with a valid header are deduplicated, and those with Number
            // "00" never are. A duplicate is another complete row with the same Id.
            var duplicate = _navtexRows.FirstOrDefault(r => !ReferenceEquals(r.Message, m)
                && r.Message.Id == m.Id && r.Message.Complete);
            if (duplicate != null)
            {
                // On a tie or lower error rate the older copy wins. For example, an old 0.02
                // against a new 0.05 removes the new row, reports the repeat and returns without
                // logging to the file or the map.
                if (duplicate.Message.ErrorRate <= m.ErrorRate)
                {
                    var detection = _navtexRows.FirstOrDefault(r => ReferenceEquals(r.Message, m));
                    if (detection != null) _navtexRows.Remove(detection);
                    StatusText.Text = Strings.T("NxRepeated", m.Id);
                    return;
                }
                // Otherwise the older, worse copy is dropped and the new message goes on through
                // the normal end path.
                _navtexRows.Remove(duplicate);
            }
        }

        AddOrReplaceNavtexRow(m, ended: true);
        if (SelectedNavtex() == m) NavtexText.Text = m.Text;

        // Známa stanica vysielača → bod na mape, ak je zapnuté počasie na mape.
        var known = _config.NavtexArea > 0 ? NavtexInfo.Find(_config.NavtexArea, m.Station) : null;
        StatusText.Text = $"NAVTEX {m.Id}: {(known != null ? known.Site + " · " : "")}"
            + $"{NavtexInfo.Subject(m.Subject)}";
        // The transmitter is added to the heard list under "NAVTEX " plus the station, with mode
        // "NAVTEX", only when the site is known and weather-on-map is enabled.
        if (known != null && _config.WeatherOnMap)
            _heard.Add(new HeardStation("NAVTEX " + m.Station, known.Lat, known.Lon, true,
                null, known.Site + " (" + known.Country + ")", null, "NAVTEX", null, false, DateTime.UtcNow));

        // Každá ukončená správa sa pripíše do navtex.txt.
        try
        {
            var path = NavtexFilePath;
            // Each entry has a UTC timestamp, the ZCZC header, an incomplete marker if needed, the
            // text and an NNNN line, written as UTF-8. Write errors are swallowed.
            File.AppendAllText(path,
                $"{m.StartedUtc:yyyy-MM-dd HH:mm:ss} UTC  ZCZC {m.Id}"
                + (m.Complete ? "" : "  (" + Strings.T("NxIncomplete") + ")")
                + Environment.NewLine + m.Text + Environment.NewLine + "NNNN" + Environment.NewLine
                + Environment.NewLine, System.Text.Encoding.UTF8);
        }
        catch { }
    }

    private void NavtexGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection leaves the last text in place.
        if (SelectedNavtex() is { } m)
        {
            var info = _config.NavtexArea > 0 ? NavtexInfo.Find(_config.NavtexArea, m.Station) : null;
            var head = $"ZCZC {m.Id}  ·  {(info != null ? info.Site + " (" + info.Country + ")" : m.Station.ToString())}"
                + $"  ·  {NavtexInfo.Subject(m.Subject)}";
            NavtexText.Text = head + Environment.NewLine + Environment.NewLine + m.Text;
        }
    }

    private void RefreshNavtexRows()
    {
        var snapshot = _navtexRows
            .Select(r => (r.Message, unfinished: r.Message.CompletedUtc == null && r.Message != _navtex.Current))
            .ToList();
        _navtexRows.Clear();
        foreach (var (m, unfinished) in snapshot)
        {
            var row = new NavtexRow(m, _config.NavtexArea);
            if (unfinished) row.MarkIncomplete();
            _navtexRows.Add(row);
        }
    }

    private void RefreshNavtexTexts()
    {
        // After a language change, the headers, the area names and the row texts are rebuilt in
        // the new language.
        BuildNavtexColumns();
        BuildNavAreaCombo();
        RefreshNavtexRows();
        NavtexCount.Text = Strings.T("NavtexCount", _navtexRows.Count);
        if (NavtexGrid.SelectedItem == null) NavtexText.Text = Strings.T("NavtexPick");
    }

    private void NavtexHide_Click(object sender, RoutedEventArgs e)
    {
        _config.ShowNavtexPanel = false;
        // ApplySynopPanel reapplies the panel layout after the flag changes.
        ApplySynopPanel();
        try { _config.Save(); } catch { }
    }

    private void NavtexPanelMenu_Click(object sender, RoutedEventArgs e)
    {
        _config.ShowNavtexPanel = NavtexPanelMenuItem.IsChecked;
        ApplySynopPanel();
        try { _config.Save(); } catch { }
    }

}
