/*
 * Edits a working list of macro definitions and hands it to the configuration only when OK is
 * pressed. A combo box filters which entries become list rows. Each row's Tag holds that entry's
 * index in the full list, so every action works on full-list indices. Each action finds the
 * selected index, changes the list, and then calls Refresh with the index to reselect.
 * Function-key labels are not stored; they are worked out on each refresh from the order of
 * enabled rows in the filtered mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RttyStation.Core.Config;
using RttyStation.Core.Localization;
using RttyStation.Core.Tx;

namespace RttyStation.App;

/// <summary>
/// Master list of macros: one entry per assignment, with the modes it
/// applies to shown in brackets; a row can be turned off without
/// deleting it; and the list order decides which key a row gets (F1,
/// F2, … inside each filtered mode, ⇧F… past F12). "Show" filters the
/// list by mode so the assignment of the selected mode can be seen
/// without the other modes' macros interleaved.
/// </summary>
public sealed class MacroManagerWindow : Window
{
    /// <summary>
    /// Written to only in Apply; closing with Cancel leaves MacroList as it was.
    /// </summary>
    private readonly AppConfig _config;
    /// <summary>
    /// The working list whose order decides key assignment; its indices are what row Tags, Refresh
    /// and SelectedIndex exchange.
    /// </summary>
    private List<MacroDefinition> _all;
    private readonly ComboBox _show = new() { Width = 190 };
    private readonly ListBox _list = new()
    {
        FontFamily = new FontFamily("Consolas"),
        FontSize = 13,
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
    };
    private readonly TextBlock _count = new()
    {
        Foreground = Brushes.DimGray,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
    };
    private readonly Button _add, _edit, _duplicate, _delete, _up, _down;

    /// <summary>
    /// Maps a keyed-row position to its key label: 0–11 give F1–F12, 12–23 give ⇧F1–⇧F12 (for
    /// example 12 gives ⇧F1 and 23 gives ⇧F12), and 24 or more gives an empty label.
    /// </summary>
    public static string KeyName(int index)
    {
        if (index < 12)
            return $"F{index + 1}";
        return index < 24 ? $"⇧F{index - 11}" : "";
    }

    /// <summary>
    /// The English default for this macro (same label, factory text for
    /// the mode), or null for a macro the user created themselves.
    /// </summary>
    public static MacroDefinition? DefaultFor(DigitalMode mode, MacroDefinition macro)
    {
        // Matches a factory entry by label alone; a negative index means no default carries that
        // label.
        int index = Macros.DefaultIndexOf(macro.Label);
        if (index < 0)
            return null;
        // CW has its own factory table, and every other mode reads Defaults at the same position.
        MacroDefinition factory = (mode == DigitalMode.Cw ? Macros.CwDefaults() : Macros.Defaults())[index];
        // Starting from a clone keeps the macro's other settings, such as its modes and enabled
        // flag; only the label and text come from the factory entry.
        MacroDefinition result = macro.Clone();
        result.Label = factory.Label;
        result.Text = factory.Text;
        return result;
    }

    public MacroManagerWindow(AppConfig config, DigitalMode currentMode)
    {
        _config = config;
        _all = Macros.Copy(config.AllMacros);
        Title = Strings.T("MacroManagerTitle");
        Width = 820;
        Height = 600;
        MinWidth = 620;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Show All first, then one entry per text mode
        _show.Items.Add(Strings.T("MacroShowAll"));
        foreach (DigitalMode mode in Macros.TextModes)
            _show.Items.Add(Macros.ModeName(mode));
        // Opens filtered to the caller's mode when it is a text mode. The combo index is one
        // higher because item 0 is Show All, so TextModes[2] becomes combo item 3; any other mode
        // falls back to Show All.
        int found = Array.IndexOf(Macros.TextModes, currentMode);
        _show.SelectedIndex = found >= 0 ? found + 1 : 0;
        // Rebuilds with no index, so the first row of the new filter gets selected.
        _show.SelectionChanged += (_, _) => Refresh();

        // With horizontal scrolling off, rows are held to the list's width, so the
        // CharacterEllipsis trimming on each row actually cuts long text.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _list.MouseDoubleClick += (_, _) => Edit();
        _list.SelectionChanged += (_, _) => UpdateButtons();
        // Delete and Enter act on the selected row, the same as the side buttons.
        _list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Delete)
                Delete();
            else if (e.Key == Key.Return)
                Edit();
        };

        _add = SideButton(Strings.T("MacroAdd"), Add);
        _edit = SideButton(Strings.T("MacroEdit"), Edit);
        _duplicate = SideButton(Strings.T("MacroDuplicate"), Duplicate);
        _delete = SideButton(Strings.T("MacroDelete"), Delete);
        _up = SideButton(Strings.T("MacroMoveUp"), () => Move(-1));
        _down = SideButton(Strings.T("MacroMoveDown"), () => Move(1));
        var reset = SideButton(Strings.T("MacroResetAll"), ResetAll);
        var sidePanel = new StackPanel { Margin = new Thickness(10, 0, 0, 0), Width = 150 };
        sidePanel.Children.Add(_add);
        sidePanel.Children.Add(_edit);
        sidePanel.Children.Add(_duplicate);
        sidePanel.Children.Add(_delete);
        sidePanel.Children.Add(new Separator { Margin = new Thickness(0, 6, 0, 6) });
        sidePanel.Children.Add(_up);
        sidePanel.Children.Add(_down);
        sidePanel.Children.Add(new Separator { Margin = new Thickness(0, 6, 0, 6) });
        sidePanel.Children.Add(reset);

        var showRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        showRow.Children.Add(new TextBlock { Text = Strings.T("MacroShow"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        showRow.Children.Add(_show);

        var hint = new TextBlock
        {
            Text = Strings.T("MacroManagerHint", Macros.MaxCount),
            Foreground = Brushes.DimGray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };
        var ok = new Button { Content = "OK", Width = 90, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        ok.Click += (_, _) => Apply();
        // IsCancel closes the dialog without Apply running, so the edits are dropped.
        var cancel = new Button { Content = Strings.T("Cancel"), Width = 90, IsCancel = true };
        var buttons = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        // Docking order inside the DockPanel matters: cancel docks right first and takes the far
        // right, OK lands to its left, and the count sits on the left.
        System.Windows.Controls.DockPanel.SetDock(_count, System.Windows.Controls.Dock.Left);
        System.Windows.Controls.DockPanel.SetDock(cancel, System.Windows.Controls.Dock.Right);
        System.Windows.Controls.DockPanel.SetDock(ok, System.Windows.Controls.Dock.Right);
        buttons.Children.Add(_count);
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);

        var body = new DockPanel();
        System.Windows.Controls.DockPanel.SetDock(sidePanel, System.Windows.Controls.Dock.Right);
        body.Children.Add(sidePanel);
        body.Children.Add(_list);

        var root = new DockPanel { Margin = new Thickness(14) };
        // The hint is added after the buttons and also docks to the bottom, so it sits just above
        // them; body is added last and fills the remaining space.
        System.Windows.Controls.DockPanel.SetDock(showRow, System.Windows.Controls.Dock.Top);
        System.Windows.Controls.DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
        System.Windows.Controls.DockPanel.SetDock(hint, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(showRow);
        root.Children.Add(buttons);
        root.Children.Add(hint);
        root.Children.Add(body);
        Content = root;

        // Index 0 is selected when it is visible; otherwise Refresh falls back to the first row.
        Refresh(0);
    }

    private static Button SideButton(string text, Action action)
    {
        var button = new Button { Content = text, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 0, 6) };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Null means Show All; combo index 0, or -1 when nothing is selected, gives null.
    /// </summary>
    private DigitalMode? ShownMode => _show.SelectedIndex <= 0 ? null : Macros.TextModes[_show.SelectedIndex - 1];

    /// <summary>
    /// All the list indices the current filter shows (every one in
    /// Show All, otherwise the macros that apply to the shown mode).
    /// </summary>
    private List<int> Visible()
    {
        DigitalMode? mode = ShownMode;
        // Indices come out in list order, so a row's position here equals its row number in the
        // ListBox.
        return Enumerable.Range(0, _all.Count)
            .Where(i => mode == null || _all[i].AppliesTo(mode.Value))
            .ToList();
    }

    /// <summary>
    /// -1 when no row is selected.
    /// </summary>
    private int SelectedIndex => _list.SelectedItem is ListBoxItem { Tag: int i } ? i : -1;

    private static string Short(DigitalMode x) => x == DigitalMode.Olivia ? "Olivia" : Macros.ModeName(x);

    /// <summary>
    /// A macro excluded from no text mode reads as all modes. One excluded from one or two modes
    /// that still applies to more than two reads as all-except. Any other case lists the included
    /// modes, which gives an empty bracket when none apply.
    /// </summary>
    private static string ModesText(MacroDefinition m)
    {
        var none = Macros.TextModes.Where(x => !m.AppliesTo(x)).ToList();
        if (none.Count == 0)
            return Strings.T("MacroAllModes");
        var all = Macros.TextModes.Where(m.AppliesTo).ToList();
        if (none.Count <= 2 && all.Count > 2)
            return Strings.T("MacroAllModesExcept", string.Join(", ", none.Select(Short)));
        return string.Join(", ", all.Select(Short));
    }

    /// <summary>
    /// Rebuilds the list rows for the current filter. "selectIndex"
    /// is a list INDEX (not a row number); null selects the first
    /// row, as does an index that is not visible.
    /// </summary>
    private void Refresh(int? selectIndex = null)
    {
        _list.Items.Clear();
        DigitalMode? mode = ShownMode;
        // Counts only keyed rows; it stays 0 in Show All, because there a macro has no single key.
        int key = 0;
        ListBoxItem? keep = null;
        foreach (int i in Visible())
        {
            MacroDefinition macro = _all[i];
            // the key (F1..) is the row's position among the rows that
            // actually get a key: enabled ones, in the filtered mode
            string keyText = "";
            if (mode != null && macro.Enabled)
            {
                keyText = KeyName(key);
                key++;
            }
            // Newlines are flattened so the preview stays on one line; the tooltip keeps them
            // visible as ↵.
            string body = macro.Text.Replace("\n", " ").Trim();
            var line = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            // Fixed-width padding in a monospaced font lines the key and label columns up; a label
            // longer than 14 characters shifts the rest of its row.
            line.Inlines.Add(new System.Windows.Documents.Run($"{keyText,-5}{Macros.LocalizedLabel(macro.Label),-14} ") { FontWeight = FontWeights.SemiBold });
            line.Inlines.Add(new System.Windows.Documents.Run("[" + ModesText(macro) + "] ") { Foreground = Brushes.SteelBlue });
            if (!macro.Enabled)
                line.Inlines.Add(new System.Windows.Documents.Run("(" + Strings.T("MacroDisabledMark") + ") ") { Foreground = Brushes.IndianRed });
            line.Inlines.Add(new System.Windows.Documents.Run(body));
            if (!macro.Enabled)
                line.Opacity = 0.6;
            var item = new ListBoxItem
            {
                Content = line,
                Tag = i,
                ToolTip = macro.Text.Replace("\n", " ↵ "),
            };
            _list.Items.Add(item);
            // Keeps the row whose Tag equals selectIndex; with null, the first row built is kept.
            if (selectIndex == i || (selectIndex == null && keep == null))
                keep = item;
        }

        // Covers a selectIndex that is hidden by the filter, or is -1 from Delete.
        if (keep == null && _list.Items.Count > 0)
            keep = (ListBoxItem)_list.Items[0];
        if (keep != null)
        {
            _list.SelectedItem = keep;
            _list.ScrollIntoView(keep);
        }
        _list.Focus();
        // Show All counts every entry; a filtered view counts its keyed rows, capped at
        // Macros.MaxCount.
        _count.Text = mode == null
            ? Strings.T("MacroManagerCountAll", _all.Count)
            : Strings.T("MacroManagerCount", Math.Min(key, Macros.MaxCount), Macros.MaxCount);
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        List<int> visible = Visible();
        // The selection's row position, not its list index, decides the move buttons, so Up and
        // Down follow what is on screen.
        int at = visible.IndexOf(SelectedIndex);
        _edit.IsEnabled = _duplicate.IsEnabled = _delete.IsEnabled = at >= 0;
        _up.IsEnabled = at > 0;
        _down.IsEnabled = at >= 0 && at < visible.Count - 1;
    }

    private void Add()
    {
        DigitalMode? mode = ShownMode;
        // A new macro starts with no label and no modes; in a filtered view it gets the shown mode
        // so it appears in that view after Refresh.
        var fresh = new MacroDefinition("", "\n\n<RX>", Array.Empty<DigitalMode>());
        if (mode != null)
            fresh.Modes = new List<string> { mode.Value.ToString() };
        var dialog = new MacroEditWindow(Strings.T("MacroNewTitle"), fresh, null) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        // Inserts just after the selected entry in the full list, or appends when nothing is
        // selected, so the new row appears directly below the selection.
        int insertAt = SelectedIndex >= 0 ? SelectedIndex + 1 : _all.Count;
        _all.Insert(insertAt, dialog.Result);
        Refresh(insertAt);
    }

    private void Edit()
    {
        int i = SelectedIndex;
        if (i < 0)
            return;
        MacroDefinition macro = _all[i];
        // Chooses which factory text to offer: the shown mode, or RTTY when the macro applies to
        // it, or else CW.
        MacroDefinition? factory = DefaultFor(ShownMode ?? (macro.AppliesTo(DigitalMode.Rtty) ? DigitalMode.Rtty : DigitalMode.Cw), macro);
        var dialog = new MacroEditWindow(Strings.T("MacroTitle", Macros.LocalizedLabel(macro.Label)), macro, factory) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        // Replacing in place keeps the entry's position and therefore its key.
        _all[i] = dialog.Result;
        Refresh(i);
    }

    private void Duplicate()
    {
        int i = SelectedIndex;
        if (i < 0)
            return;
        // The clone goes straight after the original, so it shows directly below it in every view
        // that shows the original.
        _all.Insert(i + 1, _all[i].Clone());
        Refresh(i + 1);
    }

    private void Delete()
    {
        int i = SelectedIndex;
        if (i < 0)
            return;
        // The row position is taken before removal so the selection can land on the row that
        // slides into its place. Deleting row 3 of 5 selects the new row 3; deleting row 5 of 5
        // selects row 4.
        int row = Visible().IndexOf(i);
        _all.RemoveAt(i);
        List<int> visible = Visible();
        // An empty view passes -1, which matches no row and leaves nothing selected.
        int next = visible.Count == 0 ? -1 : visible[Math.Clamp(row, 0, visible.Count - 1)];
        Refresh(next);
    }

    private void Move(int delta)
    {
        List<int> visible = Visible();
        int row = visible.IndexOf(SelectedIndex);
        int other = row + delta;
        // Up on the first row or Down on the last row does nothing. Otherwise, with visible
        // indices [1,4,7] and index 4 selected, Down swaps entries 4 and 7 and reselects index 7.
        if (row < 0 || other < 0 || other >= visible.Count)
            return;
        // only the two swap positions, so macros hidden from this filter
        // stay exactly where they are
        (_all[visible[row]], _all[visible[other]]) = (_all[visible[other]], _all[visible[row]]);
        Refresh(visible[other]);
    }

    private void ResetAll()
    {
        if (MessageBox.Show(this, Strings.T("MacroResetAllConfirm2"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Replaces the whole working list, custom macros included; the configuration is still
        // unchanged until OK.
        _all = Macros.UnifiedDefaults();
        Refresh(0);
    }

    private void Apply()
    {
        // Hands over the working list itself, with its order and enabled flags, as the new macro
        // list.
        _config.MacroList = _all;
        DialogResult = true;
    }
}
