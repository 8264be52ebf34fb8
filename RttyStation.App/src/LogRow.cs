/*
 * Wraps one logged contact as a table row, formatting its time, frequency and serial once at
 * construction and passing its other fields through.
 */
using System;
using System.Globalization;

namespace RttyStation.App;

/// <summary>Zeile in der Logfenster-Tabelle (bindet die QSO-Zeit direkt).</summary>
public sealed class LogRow
{
    public LogRow(RttyStation.Core.Log.QsoRecord q)
    {
        Q = q;
        // Invariant culture keeps dates and the decimal point the same on every system locale.
        var ci = CultureInfo.InvariantCulture;
        Date = q.TimeOnUtc.ToString("yyyy-MM-dd", ci);
        Time = q.TimeOnUtc.ToString("HH:mm", ci);
        // A missing frequency shows as an empty cell, while FreqValue falls back to 0.0.
        Freq = q.FrequencyMHz is double f ? f.ToString("0.0000", ci) : "";
        FreqValue = q.FrequencyMHz ?? 0.0;
        // Pads the sent serial to three digits, so 7 becomes "007".
        Nr = q.SerialSent is int n ? n.ToString("000", ci) : "";
    }

    public RttyStation.Core.Log.QsoRecord Q { get; }

    public string Date { get; }
    /// <summary>
    /// Substring(5) drops the "yyyy-" part of Date, leaving "MM-dd HH:mm".
    /// </summary>
    public string WhenShort => Date.Substring(5) + " " + Time;
    public string Time { get; }
    public DateTime When => Q.TimeOnUtc;
    public string Call => Q.Call;
    public string Band => Q.Band ?? "";
    public string Freq { get; }
    public double FreqValue { get; }
    public string Mode => Q.Mode;
    public string RstSent => Q.RstSent;
    public string RstRcvd => Q.RstReceived;
    public string Name => Q.Name;
    public string Qth => Q.Qth;
    public string Grid => Q.Gridsquare;
    public string Nr { get; }
    public string ExchRcvd => Q.ExchangeReceived;
    public string Contest => Q.ContestId;
    public string Comment => Q.Comment;
}
