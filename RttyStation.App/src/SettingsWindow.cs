/*
 * Builds a tabbed settings dialog in which every row helper registers a write into the shared
 * AppConfig and, for fields that can be wrong, a check. The constructor calls Tab to open each tab
 * and then the row helpers, which add their controls to the current _form. The checks go into
 * _checks and the writes into _apply, both in the order the rows were built. Accept runs the
 * checks first and the writes only if all of them pass. Some checks and writes share captured
 * locals, so a check parses a value and the matching write stores it.
 */
using System.Globalization;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using RttyStation.App.Radio;
using RttyStation.Core.Config;
using RttyStation.Core.Log;
using static RttyStation.Core.Localization.Strings;

namespace RttyStation.App;

/// <summary>
/// The settings dialog: one tab per <see cref="SettingsTab"/>, holding the config members that
/// no other window edits. Nothing is written until OK, and OK writes nothing while a field does
/// not parse (that field is shown and named). The caller applies the changes afterwards.
/// </summary>
public sealed class SettingsWindow : Window
{
    private readonly AppConfig _config;
    private readonly Transmitter _tx;
    private readonly TabControl _tabs = new();
    /// <summary>The form of the tab being built; the row helpers add to it.</summary>
    private Grid _form = null!;
    /// <summary>Each checks one field (refusing it when bad); all pass before anything is written.</summary>
    private readonly List<Func<bool>> _checks = [];
    /// <summary>The writes into the config, run in order after the checks.</summary>
    private readonly List<Action> _apply = [];

    public SettingsWindow(AppConfig config, SettingsTab tab, Transmitter tx)
    {
        _config = config;
        _tx = tx;
        var c = config;
        DialogForm.Setup(this, T("SettingsTitle"), 640);
        // Set after DialogForm.Setup so the fixed, resizable height overrides what Setup chose.
        SizeToContent = SizeToContent.Manual;
        Height = 660;
        ResizeMode = ResizeMode.CanResize;
        // Read once; the FSK, PTT, CW and CAT port lists all share this snapshot.
        string[] ports = SerialPort.GetPortNames();

        // The tabs are built in the order of SettingsTab's values.
        Tab(T("SetTabReceive"));
        Editable(T("SetAudioIn"), AudioInput.GetDeviceNames(), c.AudioInputDevice, v => c.AudioInputDevice = v);
        // With integer true, "44100" passes but "44100.5" or "7000" is refused, so the (int) cast
        // in the write never drops a fraction.
        Number(T("SetSampleRate"), c.SampleRate, 8000, 192000, v => c.SampleRate = (int)v, true);
        Text(T("SetRecordingFolder"), c.RecordingFolder, v => c.RecordingFolder = v);
        Number(T("SetWaterfallFrom"), c.WaterfallMinHz, AppConfig.WaterfallMinLimitHz, AppConfig.WaterfallMinTopHz, v => c.WaterfallMinHz = v);
        Number(T("SetWaterfallTo"), c.WaterfallMaxHz, AppConfig.WaterfallMaxLowHz, AppConfig.WaterfallMaxLimitHz, v => c.WaterfallMaxHz = v);
        // The ranges of the main window's squelch slider for each mode.
        Number(T("SetSquelch", "RTTY"), c.SquelchDb, 0, 12, v => c.SquelchDb = v);
        Number(T("SetSquelch", "CW"), c.CwSquelch, 0, 20, v => c.CwSquelch = v);
        Number(T("SetSquelch", "PSK"), c.PskSquelch, 0, 100, v => c.PskSquelch = v);
        Number(T("SetSquelch", "Olivia"), c.OliviaSquelch, 0, 100, v => c.OliviaSquelch = v);
        Number(T("SetSquelch", "MFSK"), c.MfskSquelch, 0, 100, v => c.MfskSquelch = v);
        Number(T("SetSquelch", "DominoEX"), c.DominoexSquelch, 0, 100, v => c.DominoexSquelch = v);
        Number(T("SetSquelch", "THOR"), c.ThorSquelch, 0, 100, v => c.ThorSquelch = v);
        Check("AFC", c.Afc, v => c.Afc = v);
        Check("ATC", c.Atc, v => c.Atc = v);
        Check(T("SetUnshift"), c.UnshiftOnSpace, v => c.UnshiftOnSpace = v);
        Check(T("SetAutoStart"), c.AutoStartListening, v => c.AutoStartListening = v);
        // Zero is inside the range, so it passes the check like any other value.
        Number(T("SetTxTimeout"), c.TxTimeoutSeconds, 0, 3600, v => c.TxTimeoutSeconds = (int)v, true);
        Number(T("SetFtxWatchdog"), c.FtxWatchdogMinutes, 0, 60, v => c.FtxWatchdogMinutes = (int)v, true);

        Tab(T("Transmit"));
        Editable(T("SetAudioOut"), Transmitter.GetOutputDeviceNames(), c.AudioOutputDevice, v => c.AudioOutputDevice = v);
        Number(T("SetAfskLevel"), c.AfskLevel, 0.01, 1, v => c.AfskLevel = v);
        Choice(T("SetTxMode"), Enum.GetValues<TxMode>(), c.TxMode, v => c.TxMode = v);
        Editable(T("SetFskPort"), ports, c.FskPort, v => c.FskPort = v);
        Choice(T("SetFskLine"), Enum.GetValues<SerialLine>(), c.FskLine, v => c.FskLine = v);
        Check(T("SetFskInvert"), c.FskInvert, v => c.FskInvert = v);
        Choice("PTT", Enum.GetValues<PttMethod>(), c.PttMethod, v => c.PttMethod = v);
        Editable(T("SetPttPort"), ports, c.PttPort, v => c.PttPort = v);
        Choice(T("SetCwKeying"), Enum.GetValues<CwKeyMethod>(), c.CwKeying, v => c.CwKeying = v);
        Editable(T("SetCwPort"), ports, c.CwPort, v => c.CwPort = v);
        Check(T("SetCwAutoZeroBeat"), c.CwAutoZeroBeat, v => c.CwAutoZeroBeat = v);

        Tab(T("SetTabStation"));
        // Letters typed into the call box are shown upper-case (next line), but the locator is
        // upper-cased only when written.
        var call = Text(T("SetCall"), c.MyCall, v => c.MyCall = v.ToUpperInvariant());
        call.CharacterCasing = CharacterCasing.Upper;
        var locator = Text(T("SetLocator"), c.MyLocator, v => c.MyLocator = v.ToUpperInvariant());
        // Registered after both boxes exist and after the earlier tabs' checks, so a bad number on
        // an earlier tab is refused before the call sign is checked.
        _checks.Add(() => StationSetupWindow.CheckStation(this, call, locator));
        Text(T("Name"), c.MyName, v => c.MyName = v);
        Text("QTH", c.MyQth, v => c.MyQth = v);
        Text(T("SetExchange"), c.MyExchange, v => c.MyExchange = v);
        Text(T("SetRig"), c.MyRig, v => c.MyRig = v);
        Text(T("SetAntenna"), c.MyAntenna, v => c.MyAntenna = v);
        Text(T("SetPower"), c.MyPower, v => c.MyPower = v);
        Text(T("SetInfo", 1), c.MyInfo1, v => c.MyInfo1 = v);
        Text(T("SetInfo", 2), c.MyInfo2, v => c.MyInfo2 = v);
        Text(T("SetInfo", 3), c.MyInfo3, v => c.MyInfo3 = v);
        Check(T("SetCutNumbers"), c.CwCutNumbers, v => c.CwCutNumbers = v);
        Number(T("SetNextSerial"), c.NextSerial, 1, 99999, v => c.NextSerial = (int)v, true);

        Tab(T("SetTabLog"));
        for (int i = 0; i < c.LogDestinations.Count; i++)
            Destination(i + 1, c.LogDestinations[i]);
        // Added after every Destination's write, so it runs once all destinations hold their new
        // values.
        _apply.Add(() => c.NormalizeLogDestinations(true));
        Text(T("SetWorkedAdif"), c.WorkedAdifPath, v => c.WorkedAdifPath = v);
        Log4Om();
        Check(T("SetContestEnabled"), c.ContestEnabled, v => c.ContestEnabled = v);
        Text(T("SetContestFolder"), c.ContestFolder, v => c.ContestFolder = v);
        Check(T("SetContestAdif"), c.ContestAdifFile, v => c.ContestAdifFile = v);
        Check(T("SetContestCabrillo"), c.ContestCabrilloFile, v => c.ContestCabrilloFile = v);
        Check(T("SetCtyUpdate"), c.CtyAutoUpdate, v => c.CtyAutoUpdate = v);
        Choice(T("SetFtxLogMode"), Enum.GetValues<FtxLogMode>(), c.FtxLogMode, v => c.FtxLogMode = v);
        Check(T("SetFtxReportInComments"), c.FtxReportInComments, v => c.FtxReportInComments = v);

        Tab(T("SetTabRadio"));
        // The list shows EffectiveRigType but the write goes to RigType.
        Choice(T("SetRigType"), new[] { RigTypes.None, RigTypes.IcomCiv, RigTypes.Hamlib, RigTypes.HamlibNet },
            c.EffectiveRigType, v => c.RigType = v);
        Editable(T("SetCatPort"), ports, c.CivPort, v => c.CivPort = v);
        // The row's own write does nothing; the Parsed call below adds the check and the write for
        // the typed or picked baud text.
        var baud = Editable(T("SetCatBaud"), ["4800", "9600", "19200", "38400", "57600", "115200"],
            c.CivBaudRate.ToString(CultureInfo.InvariantCulture), _ => { });
        // "9600" passes and is written as 9600; "250" is below 300 and "9600.5" is not whole, so
        // both are refused.
        Parsed(baud, () => baud.Text, T("SetCatBaud"), 300, 1_000_000, true, v => c.CivBaudRate = (int)v);
        var civ = Text(T("SetCivAddress"), c.CivAddress, v => c.CivAddress = v);
        _checks.Add(() =>
        {
            // Only InvalidOperationException counts as a bad address; any other exception is not
            // caught here.
            try { IcomCivRadio.ParseCivAddress(civ.Text); return true; }
            catch (InvalidOperationException) { return DialogForm.Refuse(this, civ, T("SetCivAddress")); }
        });
        HamlibModelRow();
        Text(T("SetHamlibPath"), c.HamlibPath, v => c.HamlibPath = v);
        Text(T("SetHamlibServer"), c.HamlibServer, v => c.HamlibServer = v);
        Choice(T("SetCatDataBits"), Enum.GetValues<SerialDataBits>(), c.CatDataBits, v => c.CatDataBits = v);
        Choice(T("SetCatStopBits"), Enum.GetValues<SerialStopBits>(), c.CatStopBits, v => c.CatStopBits = v);
        Choice(T("SetCatHandshake"), Enum.GetValues<SerialHandshake>(), c.CatHandshake, v => c.CatHandshake = v);
        Choice("DTR", Enum.GetValues<ControlLineState>(), c.CatDtr, v => c.CatDtr = v);
        Choice("RTS", Enum.GetValues<ControlLineState>(), c.CatRts, v => c.CatRts = v);
        Number(T("SetRigPoll"), c.RigPollSeconds, 1, 10, v => c.RigPollSeconds = (int)v, true);
        Choice("Split", Enum.GetValues<SplitMode>(), c.SplitMode, v => c.SplitMode = v);
        Check(T("SetAutoBandPlan"), c.AutoBandPlan, v => c.AutoBandPlan = v);
        Check(T("SetAutoRigMode"), c.AutoRigMode, v => c.AutoRigMode = v);
        Number(T("SetRotorPort"), c.RotorUdpPort, 1, 65535, v => c.RotorUdpPort = (int)v, true);
        Check(T("SetRotorAuto"), c.RotorAutoTurn, v => c.RotorAutoTurn = v);

        // Clamped so a tab value beyond the built tabs selects the last one instead of failing.
        _tabs.SelectedIndex = Math.Clamp((int)tab, 0, _tabs.Items.Count - 1);
        var buttons = DialogForm.Buttons(Accept);
        buttons.Margin = new Thickness(14, 8, 14, 12);
        DockPanel.SetDock(buttons, Dock.Bottom);
        // The buttons are added first with Dock.Bottom, so the tab control, as the last child,
        // fills the rest.
        Content = new DockPanel { Children = { buttons, _tabs } };
    }

    /// <summary>Starts a tab; the rows that follow go on it.</summary>
    private void Tab(string header)
    {
        // Must run before any row helper, since _form starts as null! and each helper adds to it.
        _form = DialogForm.Form();
        _tabs.Items.Add(new TabItem
        {
            Header = header,
            Content = new ScrollViewer { Content = _form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        });
    }

    private TextBox Text(string label, string? value, Action<string> set)
    {
        // A null config value shows as an empty box.
        var box = _form.Row(label, new TextBox { Text = value ?? "" });
        // The write reads the box when Accept runs, so only the text at OK time is saved, trimmed.
        _apply.Add(() => set(box.Text.Trim()));
        return box;
    }

    private void Check(string label, bool value, Action<bool> set)
    {
        var box = _form.Row("", new CheckBox { Content = label, IsChecked = value });
        // An indeterminate (null) check state is written as false.
        _apply.Add(() => set(box.IsChecked == true));
    }

    /// <summary>A list to pick from that also takes typed text (device names, ports); the text is saved.</summary>
    private ComboBox Editable(string label, IEnumerable<string> items, string? value, Action<string> set)
    {
        var box = _form.Row(label, new ComboBox { IsEditable = true, ItemsSource = items.ToList(), Text = value ?? "" });
        _apply.Add(() => set(box.Text.Trim()));
        return box;
    }

    /// <summary>One of fixed values; with none selected the config keeps its value.</summary>
    private ComboBox Choice<TValue>(string label, IEnumerable<TValue> items, TValue value, Action<TValue> set)
    {
        var box = _form.Row(label, new ComboBox { ItemsSource = items.ToList(), SelectedItem = value });
        // With no selection, SelectedItem is null and fails the pattern, so nothing is written.
        _apply.Add(() => { if (box.SelectedItem is TValue v) set(v); });
        return box;
    }

    private TextBox Number(string label, double value, double min, double max, Action<double> set, bool integer = false)
    {
        var box = _form.Row(label, new TextBox { Text = value.ToString(CultureInfo.InvariantCulture) });
        Parsed(box, () => box.Text, label, min, max, integer, set);
        return box;
    }

    /// <summary>A number field: refused unless it parses within [min, max] (whole when <paramref name="integer"/>).</summary>
    private void Parsed(Control box, Func<string> text, string label, double min, double max, bool integer, Action<double> set)
    {
        // Shared by the check and the write: the write stores whatever the last check parsed,
        // which Accept guarantees ran just before.
        double value = 0;
        // && binds tighter than ||, so the field passes when it parses within range and, if
        // integer, is whole; otherwise Refuse runs. With [1, 120] and integer, "12.5" fails
        // because Math.Floor gives 12.
        _checks.Add(() => DialogForm.TryNumber(text(), out value) && value >= min && value <= max
                          && (!integer || value == Math.Floor(value)) || DialogForm.Refuse(this, box, label));
        _apply.Add(() => set(value));
    }

    /// <summary>
    /// A log destination in two rows: enabled, program and format, then "host:port" (or the file's
    /// path for an ADIF file). Picking a program sets its format and usual port.
    /// </summary>
    private void Destination(int number, LogDestination destination)
    {
        // A program not found by Find leaves IndexOf at -1, so the list starts with no selection.
        var programs = LogPrograms.All.ToList();
        var enabled = new CheckBox { IsChecked = destination.Enabled, VerticalAlignment = VerticalAlignment.Center };
        var program = new ComboBox
        {
            ItemsSource = programs.Select(p => p.Name.Length > 0 ? p.Name : T("SetLogCustom")).ToList(),
            SelectedIndex = programs.IndexOf(LogPrograms.Find(destination.Program)), Width = 180, Margin = new Thickness(8, 0, 8, 0)
        };
        var format = new ComboBox { ItemsSource = Enum.GetValues<LogFormat>(), SelectedItem = destination.Format, Width = 100 };
        var line = new StackPanel { Orientation = Orientation.Horizontal, Children = { enabled, program, format } };
        _form.Row(T("SetLogDest", number), line);
        var address = _form.Row(T("SetLogAddress"), new TextBox { Text = destination.Target });
        program.SelectionChanged += (_, _) =>
        {
            // Picking the custom entry, or clearing the selection, leaves format and address as
            // typed.
            if (program.SelectedIndex < 0 || programs[program.SelectedIndex].Id == LogPrograms.Custom) return;
            var p = programs[program.SelectedIndex];
            format.SelectedItem = p.Format;
            // An ADIF file target is a path, so the address is cleared for the user to enter one.
            address.Text = p.Format == LogFormat.AdifFile ? "" : $"127.0.0.1:{p.Port}";
        };

        // Filled by the check and read by the write, so the address is split only once.
        string host = "";
        int port = 0;
        _checks.Add(() =>
        {
            var text = address.Text.Trim();
            // A file destination passes with any non-empty path, or with an empty one while it is
            // disabled.
            if (format.SelectedItem is LogFormat.AdifFile)
                return text.Length > 0 || enabled.IsChecked != true || DialogForm.Refuse(this, address, T("SetLogAddress"));
            int colon = text.LastIndexOf(':');
            host = colon > 0 ? text[..colon].Trim() : "";
            return host.Length > 0 && int.TryParse(text[(colon + 1)..], out port) && port is > 0 and <= 65535
                   || DialogForm.Refuse(this, address, T("SetLogAddress"));
        });
        _apply.Add(() =>
        {
            destination.Enabled = enabled.IsChecked == true;
            // With no program selected, index 0 of the list is written.
            destination.Program = programs[Math.Max(0, program.SelectedIndex)].Id;
            // With no format selected, the destination keeps its old format.
            destination.Format = format.SelectedItem is LogFormat f ? f : destination.Format;
            // Only the field that matches the format is written; the other keeps its old value.
            if (destination.Format == LogFormat.AdifFile)
                destination.FilePath = address.Text.Trim();
            else
                (destination.Host, destination.Port) = (host, port);
        });
    }

    /// <summary>The Log4OM (or LogBook) database read for worked-before, with the two finders.</summary>
    private void Log4Om()
    {
        var c = _config;
        Check(T("SetDbEnabled"), c.Log4OmDbEnabled, v => c.Log4OmDbEnabled = v);
        var type = Choice(T("SetDbType"), new[] { "MySql", "Sqlite" }, c.Log4OmDbType, v => c.Log4OmDbType = v);
        var host = Text(T("SetDbHost"), c.Log4OmDbHost, v => c.Log4OmDbHost = v);
        var port = Number(T("SetDbPort"), c.Log4OmDbPort, 1, 65535, v => c.Log4OmDbPort = (int)v, true);
        var name = Text(T("SetDbName"), c.Log4OmDbName, v => c.Log4OmDbName = v);
        var user = Text(T("SetDbUser"), c.Log4OmDbUser, v => c.Log4OmDbUser = v);
        // The plain text is kept so the write below can tell whether the password was changed.
        string oldPassword = Log4OmDatabase.Unprotect(c.Log4OmDbPasswordProtected);
        var password = _form.Row(T("SetDbPassword"), new PasswordBox { Password = oldPassword });
        // Protecting again gives another text, which would look like a changed source to the caller.
        _apply.Add(() =>
        {
            if (password.Password != oldPassword)
                c.Log4OmDbPasswordProtected = Log4OmDatabase.Protect(password.Password);
        });
        var file = Text(T("SetDbFile"), c.Log4OmSqlitePath, v => c.Log4OmSqlitePath = v);
        Number(T("SetDbRefresh"), c.Log4OmRefreshMinutes, 1, 120, v => c.Log4OmRefreshMinutes = (int)v, true);

        // Fills only the form's boxes; the config changes only if OK is pressed later, through the
        // rows' own writes.
        void Fill(Func<Log4OmDetected?> detect)
        {
            try
            {
                // A finder returning null means nothing was found; the boxes stay as they are.
                if (detect() is not { } found)
                {
                    MessageBox.Show(this, T("SetDbNotFound"), Title);
                    return;
                }
                type.SelectedItem = found.Type;
                host.Text = found.Host;
                // Written as text so the port's own check still validates it on OK.
                port.Text = found.Port.ToString(CultureInfo.InvariantCulture);
                name.Text = found.Database;
                user.Text = found.User;
                file.Text = found.SqlitePath ?? "";
            }
            catch (Exception ex)
            {
                // Any failure in detection is shown as a warning and leaves the boxes as far as
                // they were filled.
                MessageBox.Show(this, ex.Message, T("ErrorCaption"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        var fromLog4Om = new Button { Content = T("SetDetect", "Log4OM"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 8, 0) };
        fromLog4Om.Click += (_, _) => Fill(Log4OmDatabase.DetectFromLog4Om);
        var fromLogBook = new Button { Content = T("SetDetect", "LogBook"), Padding = new Thickness(8, 2, 8, 2) };
        fromLogBook.Click += (_, _) => Fill(Log4OmDatabase.DetectFromLogBook);
        _form.Row("", new StackPanel { Orientation = Orientation.Horizontal, Children = { fromLog4Om, fromLogBook } });
    }

    /// <summary>
    /// Hamlib's model list from the rigctld found (empty without one), as "number name"; the
    /// leading number is saved, so a number typed by hand works too.
    /// </summary>
    private void HamlibModelRow()
    {
        // Each entry starts with the model number and a space, the form the check below splits on.
        var items = HamlibCatalog.Models(HamlibCatalog.FindRigctld(_config.HamlibPath))
            .Select(m => $"{m.Number} {m.DisplayName}").ToList();
        // A model of zero or less shows as empty; otherwise the matching "number name" entry, or
        // the bare number when the list has no entry for it. The trailing space keeps model 30
        // from matching an entry for 3073.
        string current = _config.HamlibModel <= 0 ? ""
            : items.FirstOrDefault(i => i.StartsWith(_config.HamlibModel + " ", StringComparison.Ordinal))
              ?? _config.HamlibModel.ToString(CultureInfo.InvariantCulture);
        var box = Editable(T("SetHamlibModel"), items, current, _ => { });
        int model = 0;
        // Empty text passes; otherwise the first space-separated token must be an integer of zero
        // or more, so "3073 Name" and "3073" both give 3073.
        _checks.Add(() => box.Text.Trim().Length == 0
                          || int.TryParse(box.Text.Trim().Split(' ')[0], out model) && model >= 0
                          || DialogForm.Refuse(this, box, T("SetHamlibModel")));
        // Empty text writes 0; otherwise the model parsed by the check.
        _apply.Add(() => _config.HamlibModel = box.Text.Trim().Length == 0 ? 0 : model);
    }

    private void Accept()
    {
        // An automatic transmission (FT8/FT4, WSPR) may have started while the dialog was open.
        if (_tx.IsTransmitting)
        {
            MessageBox.Show(this, T("StopTxFirstSettings"), Title);
            return;
        }
        // All() stops at the first refused field.
        if (!_checks.All(check => check())) return;
        // Reached only when every check passed, so the config is written completely or not at all.
        foreach (var apply in _apply) apply();
        // Setting DialogResult on a dialog window closes it, and the caller sees true.
        DialogResult = true;
    }
}
