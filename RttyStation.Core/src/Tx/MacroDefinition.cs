using RttyStation.Core.Config;

namespace RttyStation.Core.Tx;

/// <summary>A user macro: a button label, the text with its &lt;TOKENS&gt;, and the modes it shows in.</summary>
public sealed class MacroDefinition
{
    /// <summary>For JSON.</summary>
    public MacroDefinition() { }

    public MacroDefinition(string label, string text, IEnumerable<DigitalMode> modes)
    {
        Label = label;
        Text = text;
        Modes = modes.Select(m => m.ToString()).ToList();
    }

    public string Label { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool SendImmediately { get; set; }
    public bool StartOnNewLine { get; set; }
    public bool EraseTx { get; set; }

    /// <summary>Names of the <see cref="DigitalMode"/>s the macro applies to; null means every mode,
    /// an empty list none.</summary>
    public List<string>? Modes { get; set; }

    public bool AppliesTo(DigitalMode mode) => Modes is null || Modes.Contains(mode.ToString());

    /// <summary>A copy with its own mode list.</summary>
    public MacroDefinition Clone()
    {
        var copy = (MacroDefinition)MemberwiseClone();
        copy.Modes = Modes?.ToList();
        return copy;
    }
}

/// <summary>The station, QSO and clock values that <see cref="Macros.Prepare"/> puts in place of the tokens.</summary>
public sealed class MacroContext
{
    public string MyCall { get; set; } = "";
    public string MyName { get; set; } = "";
    public string MyQth { get; set; } = "";
    public string MyLocator { get; set; } = "";
    public string MyExchange { get; set; } = "";
    public string MyRig { get; set; } = "";
    public string MyAntenna { get; set; } = "";
    public string MyPower { get; set; } = "";
    public string MyInfo1 { get; set; } = "";
    public string MyInfo2 { get; set; } = "";
    public string MyInfo3 { get; set; } = "";
    public string Call { get; set; } = "";
    public string Rst { get; set; } = "599";
    public string RstReceived { get; set; } = "";
    public string Name { get; set; } = "";
    public string Qth { get; set; } = "";
    public string ExchangeReceived { get; set; } = "";
    public string Country { get; set; } = "";
    public string Band { get; set; } = "";
    public string Frequency { get; set; } = "";
    public string Mode { get; set; } = "";
    /// <summary>The text of the last macro sent, for &lt;LAST&gt;.</summary>
    public string LastSent { get; set; } = "";
    /// <summary>The serial number to send, before any &lt;NR+&gt;/&lt;NR-&gt; delta.</summary>
    public int Serial { get; set; } = 1;
    /// <summary>Send 0 as T and 9 as N in serials (CW contests).</summary>
    public bool CutNumbers { get; set; }
    public DateTime UtcNow { get; set; } = DateTime.UtcNow;
    /// <summary>Counts the logged QSOs when &lt;QSOS&gt; is expanded.</summary>
    public Func<int>? QsoCount { get; set; }
    /// <summary>Counts the logged QSOs of the current mode when &lt;QSOSMODE&gt; is expanded.</summary>
    public Func<int>? QsoCountMode { get; set; }
}

/// <summary>An expanded macro and the control requests it carried (clear RX/TX, serial change).</summary>
public sealed record PreparedMacro(string Text, bool ClearRx, bool ClearTx, int SerialDelta);
