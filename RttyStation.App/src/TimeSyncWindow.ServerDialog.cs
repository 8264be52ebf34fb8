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
        private readonly TextBox _host = new();
        private readonly TextBox _note = new();
        private readonly CheckBox _enabled = new() { VerticalAlignment = VerticalAlignment.Center };

        public ServerDialog(NtpServerEntry? entry)
        {
            DialogForm.Setup(this, Strings.T(entry == null ? "TimeAdd" : "TimeEdit"));
            var form = DialogForm.Form();
            form.Row(Strings.T("TimeColServer"), _host).Text = entry?.Host ?? "";
            form.Row(Strings.T("TimeColNote"), _note).Text = entry?.Note ?? "";
            form.Row(Strings.T("TimeColEnabled"), _enabled).IsChecked = entry?.Enabled ?? true;
            form.Row("", DialogForm.Buttons(Accept));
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
