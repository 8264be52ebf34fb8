using System.IO.Ports;

namespace RttyStation.App.Radio;

/// <summary>
/// The serial ports the program holds, each opened once and shared by the CI-V radio and the
/// PTT, CW and FSK lines that name the same port. Lock guards every request/reply exchange.
/// </summary>
public sealed class SharedSerialPorts : IDisposable
{
    /// <summary>Taken around each exchange on a shared port.</summary>
    public object Lock { get; } = new();

    public PortPool Pool { get; } = new();

    public void Dispose() => Pool.Dispose();

    /// <summary>Open ports by name.</summary>
    public sealed class PortPool : IDisposable
    {
        private readonly Dictionary<string, SerialPort> _ports = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The open port of that name, opening it at the given speed on first use.</summary>
        public SerialPort Get(string portName, int baudRate)
        {
            lock (_ports)
            {
                if (_ports.TryGetValue(portName, out var port) && port.IsOpen)
                    return port;
                port?.Dispose();
                port = new SerialPort(portName, baudRate) { ReadTimeout = 500, WriteTimeout = 500 };
                port.Open();
                _ports[portName] = port;
                return port;
            }
        }

        public void Dispose()
        {
            lock (_ports)
            {
                foreach (var port in _ports.Values)
                    port.Dispose();
                _ports.Clear();
            }
        }
    }
}
