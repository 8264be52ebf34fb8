/*
 * Edits the Cabrillo header stored in the configuration through a two-column form with tag names
 * or localized captions on the left and text boxes or editable combos on the right. Fields start
 * from the saved header, falling back to the station's own call, name and locator when a header
 * value is empty. Add and Place share the _row counter, so the order of their calls is the visual
 * order. Accept writes trimmed values back into the same header object only when a callsign is
 * present and signals acceptance through DialogResult; nothing is saved here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RttyStation.Core.Config;
using RttyStation.Core.Localization;
using RttyStation.Core.Log;

namespace RttyStation.App
{
    /// <summary>Intestazione Cabrillo della gara del log: indicativo, operatori,
    /// categorie e scambio inviato. Lo stesso dialogo serve sia all'esportazione dei QSO sia
    /// alla sola modifica dei dati di gara.</summary>
    public sealed class CabrilloWindow : Window
    {
        /// <summary>
        /// Its Cabrillo header object is modified in place by Accept.
        /// </summary>
        private readonly AppConfig _config;
        private readonly Grid _form = new();
        /// <summary>
        /// Next free grid row; each Add or Place call consumes exactly one row.
        /// </summary>
        private int _row;

        private readonly TextBox _contest = new();
        private readonly TextBox _callsign = new();
        private readonly TextBox _operators = new();
        private readonly TextBox _name = new();
        private readonly TextBox _email = new();
        private readonly TextBox _club = new();
        private readonly TextBox _grid = new();
        private readonly TextBox _soapbox = new();
        private readonly TextBox _address = new() { AcceptsReturn = true, Height = 54,
                                                      TextWrapping = TextWrapping.Wrap,
                                                      VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        /// <summary>
        /// Editable combos offer common category values but accept any typed text, so a value
        /// outside the list survives a round trip through the dialog.
        /// </summary>
        private readonly ComboBox _catOperator = Editable("SINGLE-OP", "MULTI-OP", "CHECKLOG");
        private readonly ComboBox _catAssisted = Editable("NON-ASSISTED", "ASSISTED");
        private readonly ComboBox _catBand = Editable("ALL", "160M", "80M", "40M", "20M", "15M",
                                                       "10M", "6M", "4M", "2M", "70CM");
        private readonly ComboBox _catMode = Editable("RTTY", "CW", "DIGI", "SSB", "FM", "MIXED");
        private readonly ComboBox _catPower = Editable("HIGH", "LOW", "QRP");
        private readonly ComboBox _catTransmitter = Editable("ONE", "TWO", "LIMITED", "UNLIMITED",
                                                              "SWL");
        /// <summary>
        /// Not editable; item positions match CabrilloSentExchange values by index, as both the
        /// constructor and Accept cast between them.
        /// </summary>
        private readonly ComboBox _sent = new();

        public CabrilloWindow(AppConfig config, string suggestedContest, int qsoCount,
                              bool dataOnly = false)
        {
            _config = config;
            CabrilloHeader header = config.Cabrillo;

            // Data-only mode uses its caption without the trailing period as title and labels the
            // accept button OK; otherwise the title includes the QSO count.
            Title = dataOnly ? Strings.T("ContestCabrilloData").TrimEnd('.')
                             : Strings.T("CabTitle", qsoCount);
            Width = 560;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
            SetResourceReference(ForegroundProperty, "TextPrimaryBrush");

            _form.Margin = new Thickness(14);
            _form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            _form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // A non-empty suggested contest overrides the saved one; the other fallbacks fill
            // blanks from station settings, so an empty header callsign shows MyCall.
            _contest.Text = suggestedContest.Length > 0 ? suggestedContest : header.Contest;
            _callsign.Text = header.Callsign.Length > 0 ? header.Callsign : config.MyCall;
            _operators.Text = header.Operators.Length > 0 ? header.Operators : config.MyCall;
            _name.Text = header.Name.Length > 0 ? header.Name : config.MyName;
            _address.Text = header.Address;
            _email.Text = header.Email;
            _club.Text = header.Club;
            _grid.Text = header.GridLocator.Length > 0 ? header.GridLocator : config.MyLocator;
            _soapbox.Text = header.Soapbox;
            _catOperator.Text = header.CategoryOperator;
            _catAssisted.Text = header.CategoryAssisted;
            _catBand.Text = header.CategoryBand;
            _catMode.Text = header.CategoryMode;
            _catPower.Text = header.CategoryPower;
            _catTransmitter.Text = header.CategoryTransmitter;
            foreach (string key in new[] { "CabExchAuto", "CabExchSerial", "CabExchFixed", "CabExchBoth" })
            {
                _sent.Items.Add(Strings.T(key));
            }
            // The enum's numeric value selects the caption added at the same position above.
            _sent.SelectedIndex = (int)header.SentExchange;

            // Tag rows use literal Cabrillo keywords and stay untranslated; only the descriptive
            // rows use localized captions.
            Add("CONTEST", _contest);
            Add("CALLSIGN", _callsign);
            Add("CATEGORY-OPERATOR", _catOperator);
            Add("CATEGORY-ASSISTED", _catAssisted);
            Add("CATEGORY-BAND", _catBand);
            Add("CATEGORY-MODE", _catMode);
            Add("CATEGORY-POWER", _catPower);
            Add("CATEGORY-TRANSMITTER", _catTransmitter);
            Add("OPERATORS", _operators);
            Add(Strings.T("CabName"), _name);
            Add(Strings.T("CabAddress"), _address);
            Add("EMAIL", _email);
            Add(Strings.T("CabClub"), _club);
            Add("GRID-LOCATOR", _grid);
            Add(Strings.T("CabSentExch"), _sent);
            Add("SOAPBOX", _soapbox);

            TextBlock hint = new()
            {
                Text = Strings.T("CabHint"), TextWrapping = TextWrapping.Wrap,
                FontSize = 11.5, Opacity = 0.75, Margin = new Thickness(0, 6, 0, 0)
            };
            // Spanning rows cover both columns and are used only for the hint and the button bar
            // beneath the fields.
            Place(hint, true);

            Button export = new()
            {
                Content = dataOnly ? "OK" : Strings.T("CabExport"), Width = 130, IsDefault = true,
                Margin = new Thickness(0, 0, 8, 0)
            };
            export.Click += (_, _) => Accept();
            Button cancel = new() { Content = Strings.T("Cancel"), Width = 90, IsCancel = true };
            StackPanel buttons = new()
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            buttons.Children.Add(export);
            buttons.Children.Add(cancel);
            Place(buttons, true);

            Content = _form;
        }

        /// <summary>
        /// Items keep the given order and none is selected; the constructor then sets Text from the
        /// header.
        /// </summary>
        private static ComboBox Editable(params string[] values)
        {
            ComboBox combo = new() { IsEditable = true };
            foreach (string value in values)
            {
                combo.Items.Add(value);
            }
            return combo;
        }

        /// <summary>
        /// Label and control share the current row, the control in column 1 with vertical margins
        /// matching the label's.
        /// </summary>
        private void Add(string label, Control control)
        {
            _form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock labelControl = new()
            {
                Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 8, 3)
            };
            Grid.SetRow(labelControl, _row);
            Grid.SetRow(control, _row);
            Grid.SetColumn(control, 1);
            control.Margin = new Thickness(0, 3, 0, 3);
            _form.Children.Add(labelControl);
            _form.Children.Add(control);
            _row++;
        }

        private void Place(UIElement element, bool span)
        {
            _form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(element, _row++);
            if (span)
            {
                Grid.SetColumnSpan(element, 2);
            }
            _form.Children.Add(element);
        }

        private void Accept()
        {
            // A blank callsign blocks acceptance and leaves the header untouched; every other
            // field may be empty.
            if (string.IsNullOrWhiteSpace(_callsign.Text))
            {
                MessageBox.Show(this, Strings.T("CabCallsignMissing"), Title);
                return;
            }
            CabrilloHeader header = _config.Cabrillo;
            header.Contest = _contest.Text.Trim();
            // The callsign is trimmed and upper-cased, so " ab1cd " is stored as "AB1CD"; other
            // fields are only trimmed.
            header.Callsign = _callsign.Text.Trim().ToUpperInvariant();
            header.CategoryOperator = _catOperator.Text.Trim();
            header.CategoryAssisted = _catAssisted.Text.Trim();
            header.CategoryBand = _catBand.Text.Trim();
            header.CategoryMode = _catMode.Text.Trim();
            header.CategoryPower = _catPower.Text.Trim();
            header.CategoryTransmitter = _catTransmitter.Text.Trim();
            header.Operators = _operators.Text.Trim();
            header.Name = _name.Text.Trim();
            header.Address = _address.Text.Trim();
            header.Email = _email.Text.Trim();
            header.Club = _club.Text.Trim();
            header.GridLocator = _grid.Text.Trim();
            header.Soapbox = _soapbox.Text.Trim();
            // Math.Max turns an unselected list, index -1, into the first option.
            header.SentExchange = (CabrilloSentExchange)Math.Max(0, _sent.SelectedIndex);
            // Setting DialogResult closes the window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }
    }
}
