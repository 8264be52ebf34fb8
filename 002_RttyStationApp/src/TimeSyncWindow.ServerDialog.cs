using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RttyStation.Core.Localization;
using RttyStation.Core.Time;

namespace RttyStation.App;

public sealed partial class TimeSyncWindow
{
    /// <summary>The nearest ancestor of type T in the visual tree, or null.</summary>
    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        for (var d = VisualTreeHelper.GetParent(child); d != null; d = VisualTreeHelper.GetParent(d))
            if (d is T found) return found;
        return null;
    }

    /// <summary>
    /// Adds or edits one NTP server: host, note and enabled. On OK, Result is a new entry (the
    /// edited one is left as it was, so the caller decides what to replace).
    /// </summary>
    private sealed class ServerDialog : Window
    {
        private readonly TextBox _host = new() { MinWidth = 260 };
        private readonly TextBox _note = new();
        private readonly CheckBox _enabled = new() { VerticalAlignment = VerticalAlignment.Center };

        public ServerDialog(NtpServerEntry? entry)
        {
            Title = Strings.T(entry == null ? "TimeAdd" : "TimeEdit");
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
            SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
            _host.Text = entry?.Host ?? "";
            _note.Text = entry?.Note ?? "";
            _enabled.IsChecked = entry?.Enabled ?? true;

            var form = new Grid { Margin = new Thickness(14) };
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            void Row(string label, FrameworkElement control)
            {
                int row = form.RowDefinitions.Count;
                form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 10, 3) };
                control.Margin = new Thickness(0, 3, 0, 3);
                Grid.SetRow(text, row);
                Grid.SetRow(control, row);
                Grid.SetColumn(control, 1);
                form.Children.Add(text);
                form.Children.Add(control);
            }
            Row(Strings.T("TimeColServer"), _host);
            Row(Strings.T("TimeColNote"), _note);
            Row(Strings.T("TimeColEnabled"), _enabled);

            var ok = new Button { Content = "OK", Width = 90, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
            ok.Click += (_, _) => Accept();
            var cancel = new Button { Content = Strings.T("Cancel"), Width = 90, IsCancel = true };
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0),
            };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            Row("", buttons);
            Content = form;
            Loaded += (_, _) => _host.Focus();
        }

        /// <summary>The entry as entered; set when the dialog closes with OK.</summary>
        public NtpServerEntry? Result { get; private set; }

        private void Accept()
        {
            // A server needs a host; the dialog stays open until one is typed.
            string host = _host.Text.Trim();
            if (host.Length == 0)
            {
                _host.Focus();
                return;
            }
            string note = _note.Text.Trim();
            Result = new NtpServerEntry(host, note.Length > 0 ? note : null, _enabled.IsChecked == true);
            DialogResult = true;
        }
    }
}
