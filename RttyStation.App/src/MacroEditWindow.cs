/*
 * Builds a resizable WPF dialog, entirely in code, for editing one MacroDefinition: its label,
 * enabled flag, TX text, sending options and the modes it applies to. The constructor assembles
 * the control tree and then calls Load to copy the macro into the controls. Result builds a fresh
 * definition from whatever the controls hold at the moment it is read. The _settingModes flag is
 * raised around bulk updates of the mode checkboxes so the per-mode click handlers stay out of the
 * way. Confirm validates the input before it sets DialogResult, and the three tag lists insert
 * their tokens into the text at the caret.
 */
using RttyStation.Core.Config;
using RttyStation.Core.Localization;
using RttyStation.Core.Tx;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using GroupBox = System.Windows.Controls.GroupBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Key = System.Windows.Input.Key;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using UniformGrid = System.Windows.Controls.Primitives.UniformGrid;
using Window = System.Windows.Window;

namespace RttyStation.App;

/// <summary>
/// Editor of a single macro: label, enabled, TX text (label on top) and sending options
/// + mode filter (on the right in the same row). Below the text pane the available
/// <see cref="MacroTags"/> are listed in three groups. A double click (or Enter) inserts
/// the selected tag at the cursor position. The dialog is resizable.
/// </summary>
public sealed class MacroEditWindow : Window
{
    private readonly TextBox _label = new() { Margin = new Thickness(0, 0, 12, 0), Width = 220, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly CheckBox _enabled = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Multi-line TX text in a monospaced font; typed letters are upper-cased as they are entered.
    /// </summary>
    private readonly TextBox _text = new()
    {
        AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        FontFamily = new FontFamily("Consolas"), FontSize = 14,
        CharacterCasing = CharacterCasing.Upper, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        MinHeight = 140
    };
    private readonly CheckBox _sendNow = new() { Margin = new Thickness(0, 2, 0, 4) };
    private readonly CheckBox _newLine = new() { Margin = new Thickness(0, 2, 0, 4) };
    private readonly CheckBox _eraseTx = new() { Margin = new Thickness(0, 2, 0, 4) };
    private readonly CheckBox _allModes = new() { Margin = new Thickness(0, 2, 0, 6), FontWeight = FontWeights.SemiBold };
    /// <summary>
    /// One checkbox per entry of Macros.TextModes, filled in the constructor; Result compares the
    /// number of checked boxes against this count to decide between a mode list and null.
    /// </summary>
    private readonly Dictionary<DigitalMode, CheckBox> _modes = [];
    private readonly TextBlock _tagInfo = new() { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// True while code sets the mode checkboxes in bulk; the per-mode click handlers return early
    /// while it is set.
    /// </summary>
    private bool _settingModes;

    /// <summary>
    /// <paramref name="defaultMacro"/> is the untouched default definition — when present,
    /// a "Default restore" button lets the operator restore the label, text and mode
    /// selection at any point while editing (finishing with OK/Cancel as usual).
    /// </summary>
    public MacroEditWindow(string title, MacroDefinition macro, MacroDefinition? defaultMacro)
    {
        Title = title;
        Width = 900;
        Height = 680;
        MinWidth = 720;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Header: macro label + enabled (at the same height)
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        header.Children.Add(new TextBlock { Text = Strings.T("MacroLabel") + ":", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        header.Children.Add(_label);
        _enabled.Content = Strings.T("MacroEnabled");
        header.Children.Add(_enabled);

        // Sending options, above the mode filter
        _sendNow.Content = Strings.T("MacroSendImmediately");
        _sendNow.ToolTip = Strings.T("MacroSendImmediatelyTooltip");
        _newLine.Content = Strings.T("MacroStartOnNewLine");
        _eraseTx.Content = Strings.T("MacroEraseTx");
        _eraseTx.ToolTip = Strings.T("MacroEraseTxTooltip");
        var options = new StackPanel();
        options.Children.Add(_sendNow);
        options.Children.Add(_newLine);
        options.Children.Add(_eraseTx);

        _allModes.Content = Strings.T("MacroAllModes");
        // Copies the all-modes state onto every mode checkbox, with the guard raised for the whole
        // loop.
        _allModes.Click += (_, _) =>
        {
            _settingModes = true;
            foreach (var cb in _modes.Values)
                cb.IsChecked = _allModes.IsChecked == true;
            _settingModes = false;
        };
        var modesBox = new StackPanel();
        modesBox.Children.Add(_allModes);
        var modesGrid = new UniformGrid { Columns = 2 };
        // Olivia gets a plain caption plus a tooltip saying it also covers Contestia; every other
        // mode is captioned by Macros.ModeName.
        foreach (var mode in Macros.TextModes)
        {
            var cb = new CheckBox
            {
                Content = mode == DigitalMode.Olivia ? "Olivia" : Macros.ModeName(mode),
                Margin = new Thickness(0, 1, 4, 3)
            };
            if (mode == DigitalMode.Olivia)
                cb.ToolTip = "Olivia / Contestia";
            cb.Click += (_, _) =>
            {
                if (_settingModes) return;
                // After a user click the all-modes box shows whether every mode is now checked, so
                // unchecking any single mode clears it.
                _allModes.IsChecked = _modes.Values.All(x => x.IsChecked == true);
            };
            _modes[mode] = cb;
            modesGrid.Children.Add(cb);
        }
        modesBox.Children.Add(modesGrid);

        // Sending options and mode filter in a column next to the editing surface
        var filters = new StackPanel
        {
            Width = 210,
            Margin = new Thickness(10, 0, 0, 0),
            Children =
            {
                new GroupBox { Header = Strings.T("MacroOptions"), Padding = new Thickness(6), Content = options },
                new GroupBox { Header = Strings.T("MacroEnableByMode"), Padding = new Thickness(6), Margin = new Thickness(0, 8, 0, 0), Content = modesBox }
            }
        };

        // TX pane on the left (label top), sending options + mode filter in the
        // same vertical space on the right
        var textRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // The filter column is added before the text column because the DockPanel's last child
        // fills the leftover space, which leaves the text area to take the remaining width.
        DockPanel.SetDock(filters, Dock.Right);
        textRow.Children.Add(filters);
        var textColumn = new DockPanel();
        var textLabel = new TextBlock { Text = Strings.T("MacroText") + ":", Margin = new Thickness(0, 0, 0, 3) };
        DockPanel.SetDock(textLabel, Dock.Top);
        textColumn.Children.Add(textLabel);
        // Added after its top-docked label, so the text box fills the rest of the column's height.
        textColumn.Children.Add(_text);
        textRow.Children.Add(textColumn);

        var tagGrid = new Grid();
        // Produces five columns: star columns at indexes 0, 2 and 4, with the last weighted 1.4,
        // separated by 8-pixel spacers at 1 and 3. That layout is why the AddTagList calls use
        // columns 0, 2 and 4.
        for (var c = 0; c < 3; c++)
        {
            tagGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c == 2 ? 1.4 : 1, GridUnitType.Star) });
            if (c < 2)
                tagGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        }
        AddTagList(tagGrid, 0, Strings.T("MacroTagsMine"), MacroTagGroup.Mine);
        AddTagList(tagGrid, 2, Strings.T("MacroTagsHis"), MacroTagGroup.His);
        AddTagList(tagGrid, 4, Strings.T("MacroTagsSpecial"), MacroTagGroup.Special);
        _tagInfo.Text = Strings.T("MacroTagsHint");
        var tagPanel = new DockPanel { MinHeight = 190 };
        DockPanel.SetDock(_tagInfo, Dock.Bottom);
        // The hint is added before the grid so it docks at the bottom and the grid fills the space
        // above it.
        tagPanel.Children.Add(_tagInfo);
        tagPanel.Children.Add(tagGrid);

        // Buttons: OK/Cancel on the right, default restore button on the left
        var ok = new Button { Content = "OK", Width = 90, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        ok.Click += (_, _) => Confirm();
        var cancel = new Button { Content = Strings.T("Cancel"), Width = 90, IsCancel = true };
        // LastChildFill is off so OK is not stretched. Cancel is docked right first, which places
        // it at the far right with OK to its left.
        var buttonPanel = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        if (defaultMacro != null)
        {
            var restore = new Button { Content = Strings.T("RestoreDefault"), Padding = new Thickness(8, 2, 8, 2) };
            // Only the controls are reloaded from the default; nothing is committed until OK, and
            // Cancel still discards the restored values.
            restore.Click += (_, _) => Load(defaultMacro);
            DockPanel.SetDock(restore, Dock.Left);
            buttonPanel.Children.Add(restore);
        }
        DockPanel.SetDock(cancel, Dock.Right);
        DockPanel.SetDock(ok, Dock.Right);
        buttonPanel.Children.Add(cancel);
        buttonPanel.Children.Add(ok);

        // Two equal star rows around a 6-pixel splitter row, so the operator can drag space
        // between the text area and the tag lists.
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(textRow, 0);
        var sizer = new GridSplitter
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 6,
            Background = Brushes.Transparent,
            ResizeDirection = GridResizeDirection.Rows
        };
        Grid.SetRow(sizer, 1);
        Grid.SetRow(tagPanel, 2);
        layout.Children.Add(textRow);
        layout.Children.Add(sizer);
        layout.Children.Add(tagPanel);

        var body = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(buttonPanel, Dock.Bottom);
        body.Children.Add(header);
        body.Children.Add(buttonPanel);
        // Header and buttons are docked first; the layout grid is added last and fills the middle.
        body.Children.Add(layout);
        Content = body;

        // Load runs before the window is shown. The Loaded handler then focuses the label if it is
        // empty, and otherwise the text with the caret at its end.
        Load(macro);
        Loaded += (_, _) =>
        {
            if (_label.Text.Length == 0) _label.Focus();
            else { _text.Focus(); _text.CaretIndex = _text.Text.Length; }
        };
    }

    /// <summary>Tag list in one column: token + plain description (description also as tooltip).</summary>
    private void AddTagList(Grid grid, int column, string header, MacroTagGroup group)
    {
        // Builds one titled list of the MacroTags entries in the given group and places it in the
        // given grid column. Each ListBoxItem carries its MacroTag in Tag, which is where the
        // insert and selection handlers read it from.
        var list = new ListBox
        {
            FontSize = 12.5
        };
        // Disabling horizontal scrolling keeps rows at the list's width, so long descriptions get
        // the ellipsis instead of a scroll bar.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        foreach (var tag in MacroTags.All.Where(t => t.Group == group))
        {
            var row = new DockPanel { Tag = tag, ToolTip = tag.Description };
            var token = new TextBlock
            {
                Text = tag.Token, FontFamily = new FontFamily("Consolas"),
                FontWeight = FontWeights.SemiBold, MinWidth = 92
            };
            var desc = new TextBlock
            {
                Text = tag.Description, Foreground = Brushes.DimGray, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(6, 0, 0, 0)
            };
            DockPanel.SetDock(token, Dock.Left);
            row.Children.Add(token);
            row.Children.Add(desc);
            list.Items.Add(new ListBoxItem { Content = row, Tag = tag });
        }
        list.MouseDoubleClick += (_, _) => InsertSelected(list);
        // Enter inserts the selected tag just as a double click does; the event is marked handled
        // so other handlers of this key press do not act on it.
        list.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            InsertSelected(list);
            e.Handled = true;
        };
        list.SelectionChanged += (_, _) =>
        {
            // Replaces the general hint text with the selected tag's token and description.
            if (list.SelectedItem is ListBoxItem item && item.Tag is MacroTag tag)
                _tagInfo.Text = tag.Token + "  —  " + tag.Description;
        };

        var panel = new DockPanel();
        var title = new TextBlock { Text = header, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 3) };
        DockPanel.SetDock(title, Dock.Top);
        panel.Children.Add(title);
        panel.Children.Add(list);
        Grid.SetColumn(panel, column);
        grid.Children.Add(panel);
    }

    private void InsertSelected(ListBox list)
    {
        // Does nothing when no item is selected.
        if (list.SelectedItem is not ListBoxItem { Tag: MacroTag tag })
            return;
        // SelectedText replaces the current selection, or inserts at the caret when nothing is
        // selected. The caret is then moved past the token: with SelectionStart 10 and a
        // 6-character token it ends up at 16. Focus goes back to the text box because the list had
        // it.
        var selection = _text.SelectionStart;
        _text.SelectedText = tag.Token;
        _text.Focus();
        _text.CaretIndex = selection + tag.Token.Length;
    }

    private void Load(MacroDefinition macro)
    {
        // The label shown to the operator is localized.
        _label.Text = Macros.LocalizedLabel(macro.Label);
        // Stored text uses "\n" line breaks while the multi-line TextBox works with "\r\n"; Result
        // converts them back.
        _text.Text = macro.Text.Replace("\n", "\r\n");
        _enabled.IsChecked = macro.Enabled;
        _sendNow.IsChecked = macro.SendImmediately;
        _newLine.IsChecked = macro.StartOnNewLine;
        _eraseTx.IsChecked = macro.EraseTx;
        // The guard covers the whole bulk update, including the all-modes box, which is derived
        // from the individual boxes.
        _settingModes = true;
        foreach (var (mode, cb) in _modes)
            cb.IsChecked = macro.AppliesTo(mode);
        _allModes.IsChecked = _modes.Values.All(c => c.IsChecked == true);
        _settingModes = false;
    }

    private void Confirm()
    {
        // A blank or whitespace-only label keeps the dialog open and moves focus to the label
        // field, without any message.
        if (string.IsNullOrWhiteSpace(_label.Text))
        {
            _label.Focus();
            return;
        }
        // At least one mode must be checked, since a macro limited to no modes could never apply.
        if (_modes.Values.All(c => c.IsChecked != true))
        {
            MessageBox.Show(this, Strings.T("MacroNoMode"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Setting DialogResult to true closes a dialog opened with ShowDialog and reports
        // acceptance.
        DialogResult = true;
    }

    /// <summary>The resulting definition.</summary>
    public MacroDefinition Result
    {
        get
        {
            // Mode names are stored as the enum's ToString text. For example, if three of the
            // boxes are checked, Modes holds those three names; if every box is checked, it
            // becomes null.
            var checked_ = _modes.Where(p => p.Value.IsChecked == true).Select(p => p.Key.ToString()).ToList();
            return new MacroDefinition
            {
                Label = _label.Text.Trim(),
                Text = _text.Text.Replace("\r\n", "\n"),
                Enabled = _enabled.IsChecked == true,
                SendImmediately = _sendNow.IsChecked == true,
                StartOnNewLine = _newLine.IsChecked == true,
                EraseTx = _eraseTx.IsChecked == true,
                // All relevant modes checked -> null (applies to everything, like a new macro)
                Modes = checked_.Count == _modes.Count ? null : checked_
            };
        }
    }
}
