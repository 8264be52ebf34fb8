/*
 * Runs the CAT radio control strip and the S-meter. TickRadio reads Rig.State and enables controls
 * according to the rig's capabilities. It updates the meter on every tick, mirrors rig settings
 * into the controls at most every 500 ms, and stores the tuned frequency per band and mode group
 * in BandMemory at most every 2 s. User changes go to the rig through SendRadio. _radioSync marks
 * changes made by the mirroring so they are not sent back, and power-slider changes are debounced
 * before a CAT command is sent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RttyStation.App.Radio;
using RttyStation.Core;
using RttyStation.Core.Config;
using RttyStation.Core.Localization;
using RttyStation.Core.Log;
using RttyStation.Core.Rig;

namespace RttyStation.App;

public partial class MainWindow
{
    // ----- Ovládací panel rádia cez CAT -----

    private void InitRadio()
    {
        // The combo lists the default bands; the same list later decides whether a frequency needs
        // a temporary out-of-band item.
        foreach (var band in BandDefaults.Bands)
            RadioBandCombo.Items.Add(band);
        RadioMenuItem.IsChecked = _config.ShowRadioControls;
        ApplyRadioVisibility();
        ApplySMeterStyle();

        // Výkon tiahneme — CAT príkaz len po zastavení ťahania.
        PowerSlider.ValueChanged += (_, _) =>
        {
            PowerText.Text = $"{PowerSlider.Value:0} %";
            if (_radioSync) return;   // zápis prišiel zo SyncRadioControls, nie od užívateľa
            // Restarting the timer on each change means only the value after the slider stops is
            // sent.
            _powerDebounce.Stop();
            _powerDebounce.Start();
        };
        _powerDebounce.Tick += (_, _) =>
        {
            // The timer is stopped on its first tick, so each pause sends one command; 47.6 % is
            // rounded to 48.
            _powerDebounce.Stop();
            var percent = (int)Math.Round(PowerSlider.Value);
            SendRadio(rig => rig.SetRfPower(percent));
        };
    }

    // Analógová ručička alebo stĺpcový meter.
    private void ApplySMeterStyle()
    {
        SMeter.BarStyle = _config.SMeterBar;
        // The bar meter is centred vertically, while the analog needle fills the panel height.
        SMeterPanel.VerticalAlignment = _config.SMeterBar
            ? VerticalAlignment.Center
            : VerticalAlignment.Stretch;
        SMeterAnalogMenuItem.IsChecked = !_config.SMeterBar;
        SMeterBarMenuItem.IsChecked = _config.SMeterBar;
        QueueDisplayLayout();
    }

    private void SMeterStyleMenu_Click(object sender, RoutedEventArgs e)
    {
        // Any sender other than the bar menu item selects the analog style.
        _config.SMeterBar = sender == SMeterBarMenuItem;
        ApplySMeterStyle();
    }

    private void SMeterPanel_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Klik na samotný meter prepína štýl.
        _config.SMeterBar = !_config.SMeterBar;
        ApplySMeterStyle();
    }

    private void RadioMenu_Click(object sender, RoutedEventArgs e)
    {
        _config.ShowRadioControls = RadioMenuItem.IsChecked;
        ApplyRadioVisibility();
    }

    private void ApplyRadioVisibility()
    {
        var vis = _config.ShowRadioControls ? Visibility.Visible : Visibility.Collapsed;
        RadioBar.Visibility = vis;
        SMeterPanel.Visibility = vis;
    }

    // Kľúč pamäte pásma podľa skupiny aktuálneho režimu.
    private string BandModeKey()
    {
        var mode = _config.Mode;
        // FT8 and FT4 share the key "FT", and any mode not listed falls back to "RTTY".
        return mode switch { DigitalMode.Cw => "CW", DigitalMode.Psk => "PSK", DigitalMode.Hell => "HELL",
            DigitalMode.Olivia => "OLIVIA", DigitalMode.Mfsk => "MFSK", DigitalMode.Dominoex => "DOMINOEX",
            DigitalMode.Thor => "THOR", DigitalMode.Wspr => "WSPR", DigitalMode.Ft8 or DigitalMode.Ft4 => "FT",
            DigitalMode.Q65 => "Q65", DigitalMode.Jt65 => "JT65", DigitalMode.Msk144 => "MSK144",
            DigitalMode.Sstv => "SSTV", DigitalMode.Fax => "FAX", _ => "RTTY" };
    }

    private void TickRadio()
    {
        // With the controls hidden, neither the meter nor the controls are updated.
        if (!_config.ShowRadioControls) return;
        var state = Rig.State;
        var configured = _config.CatConfigured;

        // Bez nastaveného CAT je panel neaktívny.
        RadioBar.IsEnabled = configured;
        // Called on every tick; it returns at once unless the capabilities have changed.
        ApplyRadioCapabilities();

        if (_tx.IsTransmitting && state.PoMeter is { } po)
        {
            // While transmitting, the power reading drives the needle as percent/120, so 60 fills
            // half the scale.
            var percent = RadioMeters.PoPercent(po);
            SMeter.SetReading(percent / 120.0, $"{percent:0} W", tx: true);
        }
        else if (state.SMeter is { } s)
        {
            SMeter.SetReading(RadioMeters.SMeterPosition(s), RadioMeters.SMeterText(s), tx: false);
        }
        else
        {
            // Bez údaja prázdny meter; bez nastaveného CAT „CAT?“.
            SMeter.SetReading(0, configured ? "--" : "CAT?", tx: false);
        }
        SMeter.Animate();
        var now = DateTime.UtcNow;
        // Control mirroring is throttled to every 500 ms, while the meter animates on every tick.
        if (now >= _radioUiNext)
        {
            _radioUiNext = now.AddMilliseconds(500);
            SyncRadioControls(state);
        }
        // Posledná naladená frekvencia pre (pásmo, režim) sa zapamätá najviac raz
        // za 2 s, nie počas vysielania.
        if (now >= _bandMemoryNext && Rig.LastVfo?.SelectedMHz is { } mhz && !_tx.IsTransmitting)
        {
            // The key is the band plus "|" plus the BandModeKey group. The frequency is rounded to
            // 6 decimals (1 Hz), so 14.0740004 is stored as 14.074.
            _bandMemoryNext = now.AddSeconds(2);
            if (RttyStation.Core.Log.Bands.FromFrequency(mhz) is { } band
                && BandDefaults.Bands.Contains(band))
                _config.BandMemory[band + "|" + BandModeKey()] = Math.Round(mhz, 6);
        }
    }

    private void ApplyRadioCapabilities()
    {
        var cap = Rig.Capabilities;
        // A changed flag set updates the enabled state of every capability-dependent control at
        // once.
        if (cap == _shownCapabilities) return;   // prekresľovať iba pri zmene
        _shownCapabilities = cap;
        RadioBandCombo.IsEnabled = cap.HasFlag(RadioCapabilities.Frequency);
        Fil1Button.IsEnabled = Fil2Button.IsEnabled = Fil3Button.IsEnabled =
            cap.HasFlag(RadioCapabilities.Filters);
        PowerSlider.IsEnabled = cap.HasFlag(RadioCapabilities.RfPower);
        TuneButton.IsEnabled = TunerCheck.IsEnabled = cap.HasFlag(RadioCapabilities.Tuner);
        NbCheck.IsEnabled = cap.HasFlag(RadioCapabilities.NoiseBlanker);
        NrCheck.IsEnabled = cap.HasFlag(RadioCapabilities.NoiseReduction);
    }

    // Zrkadlenie stavu rádia do ovládacích prvkov; _radioSync zabráni spätnému
    // odoslaniu týchto zmien do rádia.
    private void SyncRadioControls(RadioState r)
    {
        _radioSync = true;
        try
        {
            // The band is not changed while the dropdown is open, so the rig does not override the
            // user's choice.
            if (Rig.LastVfo?.SelectedMHz is { } hz && !RadioBandCombo.IsDropDownOpen)
                ShowRadioBand(hz);

            Fil1Button.IsChecked = r.Filter == 1;
            Fil2Button.IsChecked = r.Filter == 2;
            Fil3Button.IsChecked = r.Filter == 3;

            // The slider is left alone while it is being dragged or a debounced send is pending,
            // or the rig's old value would jump it back.
            if (r.RfPower is { } p && !PowerSlider.IsMouseCaptureWithin && !_powerDebounce.IsEnabled)
                PowerSlider.Value = RadioMeters.RfPowerPercent(p);

            // A null reading leaves the matching checkbox unchanged.
            if (r.Tuner is { } t) TunerCheck.IsChecked = t;
            if (r.Nb is { } nb) NbCheck.IsChecked = nb;
            if (r.Nr is { } nr) NrCheck.IsChecked = nr;
        }
        finally { _radioSync = false; }
    }

    // Frekvencia mimo predvolených pásiem: v kombe dočasná položka.
    private void ShowRadioBand(double mhz)
    {
        if (RttyStation.Core.Log.Bands.FromFrequency(mhz) is { } band
            && BandDefaults.Bands.Contains(band))
        {
            // A known default band removes any temporary item and selects the matching entry.
            RemoveOutOfBandItem();
            RadioBandCombo.SelectedItem = band;
            return;
        }
        // A band missing from the defaults uses its band name, otherwise OutOfBandLabel. The
        // temporary item is replaced only when that label changes.
        var label = RttyStation.Core.Log.Bands.FromFrequency(mhz) ?? OutOfBandLabel(mhz);
        if (_outOfBandItem != label)
        {
            RemoveOutOfBandItem();
            RadioBandCombo.Items.Add(label);
            _outOfBandItem = label;
        }
        RadioBandCombo.SelectedItem = label;
    }

}
