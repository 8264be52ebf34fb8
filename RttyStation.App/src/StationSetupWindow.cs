using System.Windows;
using System.Windows.Controls;
using RttyStation.Core.Config;
using RttyStation.Core.Localization;

namespace RttyStation.App;

/// <summary>
/// First-run dialog, shown while <see cref="StationInfo.IsComplete"/> is false: call sign and
/// locator (both required and checked), name and QTH. OK writes them into the config and closes
/// with true; the caller saves. Cancel writes nothing (App then ends the program).
/// </summary>
public sealed class StationSetupWindow : Window
{
    private readonly AppConfig _config;
    private readonly TextBox _call = new() { CharacterCasing = CharacterCasing.Upper };
    private readonly TextBox _locator = new();
    private readonly TextBox _name = new();
    private readonly TextBox _qth = new();

    public StationSetupWindow(AppConfig config)
    {
        _config = config;
        DialogForm.Setup(this, Strings.T("SetupTitle"), 460);
        var form = DialogForm.Form();
        var hint = form.Row("", new TextBlock { Text = Strings.T("SetupHint"), TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(hint, 0);
        Grid.SetColumnSpan(hint, 2);
        form.Row(Strings.T("SetCall"), _call).Text = config.MyCall;
        form.Row(Strings.T("SetLocator"), _locator).Text = config.MyLocator;
        form.Row(Strings.T("Name"), _name).Text = config.MyName;
        form.Row("QTH", _qth).Text = config.MyQth;
        form.Row("", DialogForm.Buttons(Accept));
        Content = form;
        Loaded += (_, _) => _call.Focus();
    }

    /// <summary>
    /// Checks a call sign and locator as the station needs them; refuses the first empty or bad
    /// one on <paramref name="owner"/> and returns false. Shared with the settings window.
    /// </summary>
    internal static bool CheckStation(Window owner, TextBox call, TextBox locator) =>
        (StationInfo.IsValidCallsign(call.Text) || DialogForm.Refuse(owner, call, Strings.T("SetCall")))
        && (StationInfo.IsValidLocator(locator.Text) || DialogForm.Refuse(owner, locator, Strings.T("SetLocator")));

    private void Accept()
    {
        if (!CheckStation(this, _call, _locator)) return;
        _config.MyCall = _call.Text.Trim().ToUpperInvariant();
        _config.MyLocator = _locator.Text.Trim().ToUpperInvariant();
        _config.MyName = _name.Text.Trim();
        _config.MyQth = _qth.Text.Trim();
        DialogResult = true;
    }
}
