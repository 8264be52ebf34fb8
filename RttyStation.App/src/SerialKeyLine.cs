using System.IO.Ports;
using RttyStation.Core.Config;
using RttyStation.Core.Tx;

namespace RttyStation.App;

/// <summary>
/// The DTR or RTS pin of a serial port as a key line (FSK, CW) or a PTT line. A PTT or a CW key is
/// on while the pin is raised; for FSK the pin is raised on space, or on mark when inverted.
/// </summary>
public sealed class SerialKeyLine : IKeyLine, IPtt
{
    private readonly SerialPort _port;
    private readonly SerialLine _line;
    private readonly bool _raiseOnMark;

    public SerialKeyLine(SerialPort port, SerialLine line, bool raiseOnMark)
    {
        _port = port;
        _line = line;
        _raiseOnMark = raiseOnMark;
    }

    public void SetMark(bool mark) => Set(mark == _raiseOnMark);

    /// <summary>Raises (true) or drops (false) the pin.</summary>
    public void Set(bool raised)
    {
        if (_line == SerialLine.Rts) _port.RtsEnable = raised;
        else _port.DtrEnable = raised;
    }
}
