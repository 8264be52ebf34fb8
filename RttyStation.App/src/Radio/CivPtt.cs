using System.IO.Ports;
using RttyStation.Core.Rig;

namespace RttyStation.App.Radio;

/// <summary>Transmit on/off by the CI-V command 1C 00 on a shared port.</summary>
public sealed class CivPtt : IPtt
{
    private readonly SerialPort _port;
    private readonly byte _address;

    public CivPtt(SerialPort port, byte address)
    {
        _port = port;
        _address = address;
    }

    public void Set(bool transmit)
    {
        var frame = CivProtocol.Command(_address, [0x1c, 0x00, (byte)(transmit ? 0x01 : 0x00)]);
        _port.Write(frame, 0, frame.Length);
    }
}
