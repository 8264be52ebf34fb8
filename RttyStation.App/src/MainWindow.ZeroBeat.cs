/*
 * Zero-beats a received CW signal and formats NAVTEX messages as list rows. The zero-beat routine
 * reads the rig's CW state, computes a dial correction that should move the heard tone onto the
 * configured pitch, and retunes. It then reacquires the signal to check which side the tone landed
 * on; if it landed on the wrong side, it moves the dial to the opposite side and inverts the
 * stored side sign. A busy flag and a disabled button stop a second run from starting, and rig
 * calls run on the thread pool. NavtexRow turns one message into display strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RttyStation.Core.Cw;
using RttyStation.Core.Localization;
using RttyStation.Core.Log;
using RttyStation.Core.Sitor;
using RttyStation.Core.Dsp;
using RttyStation.Core.Rig;
using RttyStation.Core.Fax;
using RttyStation.Core.Sstv;
using RttyStation.Core.Weather;

namespace RttyStation.App;

public partial class MainWindow : Window
{
    private enum DragBand
    {
        None = 0,
        Rx = 1,
        Tx = 2,
    }

    private enum ImageEventKind
    {
        SstvStart = 0,
        SstvLine = 1,
        SstvEnd = 2,
        SstvUnknownVis = 3,
        FaxStartTone = 4,
        FaxStart = 5,
        FaxLine = 6,
        FaxEnd = 7,
    }

    // Moves the dial so the received CW signal sits on the configured pitch, then checks the sideband.
    private async Task ZeroBeatAsync()
    {
        if (_zeroBeatBusy) return;
        var rx = _cwRx;
        if (rx == null || _tx.IsTransmitting) return;
        if (!CwSignalPresent(rx))
        {
            CwNotice(Strings.T("ZeroBeatNoSignal"));
            return;
        }

        _zeroBeatBusy = true;
        ZeroBeatButton.IsEnabled = false;
        try
        {
            var (mode, pitchHz, error) = await Task.Run(() => Rig.ReadCwState());
            if (error != null)
            {
                CwNotice(Strings.T("ZeroBeatFailed", error));
                return;
            }
            // Only modes 3 and 7 are accepted, and 7 sets the reverse flag used to pick the
            // effective side.
            if (mode is not (3 or 7))
            {
                CwNotice(Strings.T("ZeroBeatNotCw"));
                return;
            }

            bool reverse = mode == 7;
            // Falls back to 600 Hz when the rig reports no pitch.
            double pitch = pitchHz.GetValueOrDefault(600);
            double heard = rx.Frequency;
            // An 8 Hz window counts as already tuned: heard 605, pitch 600 gives 5, so nothing is
            // retuned.
            if (Math.Abs(heard - pitch) < 8)
            {
                CwNotice(Strings.T("ZeroBeatAlready"));
                return;
            }

            var lastVfo = Rig.LastVfo;
            // Uses the cached VFO reading when there is one, otherwise queries the rig off the UI
            // thread.
            double? dial = lastVfo != null
                ? lastVfo.SelectedMHz
                : (await Task.Run(() => Rig.ReadVfo()))?.SelectedMHz;
            if (dial == null)
            {
                CwNotice(Strings.T("ZeroBeatFailed", Strings.T("CivNotConfigured")));
                return;
            }
            double dialMHz = dial.Value;

            double correction = CwZeroBeat.DialCorrectionHz(heard, pitch,
                CwZeroBeat.EffectiveSide(_config.CwSideSign, reverse));
            var err = await Task.Run(() => ZeroBeatRetune(dialMHz, correction));
            if (err != null)
            {
                CwNotice(Strings.T("ZeroBeatFailed", err));
                return;
            }

            // The second argument grows with the offset: heard 700 and pitch 600 give 2·100+40 =
            // 240.
            rx.Acquire(pitch, Math.Abs(2 * (heard - pitch)) + 40);
            // Polls every 100 ms for at most 3.5 s until acquisition finishes.
            var until = DateTime.UtcNow.AddSeconds(3.5);
            while (rx.Acquiring && DateTime.UtcNow < until)
                await Task.Delay(100);

            // Verification runs only when acquisition reported a find, with a 15 Hz tolerance;
            // otherwise the result is Unknown.
            var check = rx.LastAcquireFound.GetValueOrDefault()
                ? CwZeroBeat.Verify(pitch, heard, rx.Frequency, 15)
                : ZeroBeatCheck.Unknown;
            var inv = CultureInfo.InvariantCulture;
            if (check == ZeroBeatCheck.WrongSide)
            {
                // Starts again from the original dial, so the dial ends at dialMHz minus the
                // correction. The side sign is inverted even if the rig rejects the move, but it
                // is marked verified only when the rig accepts it.
                err = await Task.Run(() => ZeroBeatFlipSide(dialMHz, correction));
                _config.CwSideSign = -_config.CwSideSign;
                _config.CwSideVerified = err == null;
                rx.Acquire(pitch, 40);
                // Shows the rig's error if there is one, otherwise the correction actually
                // applied, with an explicit sign: a correction of -150 reads "+150".
                CwNotice(err ?? Strings.T("ZeroBeatSideFixed", (-correction).ToString("+0;-0", inv)));
            }
            else if (check == ZeroBeatCheck.Confirmed)
            {
                _config.CwSideVerified = true;
                CwNotice(Strings.T("ZeroBeatDone", correction.ToString("+0;-0", inv)));
            }
            else
            {
                // With no verification, the receiver is just retuned to the pitch.
                rx.RetuneTo(pitch);
                CwNotice(Strings.T("ZeroBeatUnverified", correction.ToString("+0;-0", inv)));
            }

            // Save failures are swallowed, so the notice already shown stands.
            _config.CwFrequency = pitch;
            try
            {
                _config.Save(null);
            }
            catch
            {
            }
        }
        finally
        {
            // Runs on every exit, including the early returns, so the button is always re-enabled.
            _zeroBeatBusy = false;
            ZeroBeatButton.IsEnabled = true;
        }
    }

    /// <summary>Moves the dial by the correction (Hz); null on success, else the rig's error.</summary>
    private string? ZeroBeatRetune(double dialMHz, double correctionHz)
        => Rig.SetFrequency(dialMHz + correctionHz / 1_000_000.0, false);

    /// <summary>
    /// After a retune that landed on the wrong side: puts the dial on the other side of the
    /// original one, as if the correction had been applied with the opposite sign.
    /// </summary>
    private string? ZeroBeatFlipSide(double dialMHz, double correctionHz)
        => Rig.SetFrequency(dialMHz - correctionHz / 1_000_000.0, false);
}

// One received NAVTEX message, as a list row.
public sealed class NavtexRow
{
    /// <summary>
    /// A station name is looked up only when area is above 0; otherwise the raw station value is
    /// shown. An error rate of 0.034 rounds to 3%, and a rate that rounds to 0 adds no error
    /// suffix.
    /// </summary>
    public NavtexRow(NavtexMessage m, int area)
    {
        Message = m;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        Time = m.StartedUtc.ToString("dd/MM HH:mm", inv);
        Id = m.Id;
        var station = area > 0 ? NavtexInfo.Find(area, m.Station) : null;
        Station = station != null ? $"{m.Station} {station.Site}" : m.Station.ToString();
        Type = NavtexInfo.Subject(m.Subject);
        var pct = (int)Math.Round(m.ErrorRate * 100);
        State = (m.Complete ? Strings.T("NxComplete") : Strings.T("NxReceiving"))
                + (pct > 0 ? " · " + Strings.T("NxErrors", pct) : "");
        FirstLine = m.FirstLine;
        IsWarning = NavtexInfo.IsWarning(m.Subject);
    }

    /// <summary>
    /// Replaces only State, recomputing the percentage from the message's current error rate with
    /// the same suffix rule.
    /// </summary>
    public void MarkIncomplete()
    {
        var pct = (int)Math.Round(Message.ErrorRate * 100);
        State = Strings.T("NxIncomplete")
                + (pct > 0 ? " · " + Strings.T("NxErrors", pct) : "");
    }

    public NavtexMessage Message { get; }
    public string Time { get; }
    public string Id { get; }
    public string Station { get; }
    public string Type { get; }
    public string State { get; private set; }
    public string FirstLine { get; }
    public bool IsWarning { get; }
}
