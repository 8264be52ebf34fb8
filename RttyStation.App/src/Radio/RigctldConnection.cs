using System.IO;
using System.Net.Sockets;
using System.Text;

namespace RttyStation.App.Radio;

/// <summary>
/// One TCP link to rigctld, speaking its extended-response protocol (each command is sent with a
/// leading '+', so every answer ends in an "RPRT n" line). Send is serialised, so the VFO timer,
/// the state timer and the CW keyer can share one connection.
/// </summary>
public sealed class RigctldConnection : IDisposable
{
    private readonly TcpClient _client;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly object _sendLock = new();
    private volatile bool _broken;

    private RigctldConnection(TcpClient client)
    {
        _client = client;
        var stream = client.GetStream();
        stream.ReadTimeout = 3000;
        _reader = new StreamReader(stream, Encoding.ASCII);
        _writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\n", AutoFlush = true };
    }

    /// <summary>Dials rigctld; null when nothing answers within the timeout.</summary>
    public static RigctldConnection? TryConnect(string host, int port, int timeoutMs)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            if (client.ConnectAsync(host, port).Wait(timeoutMs) && client.Connected)
                return new RigctldConnection(client);
        }
        catch (Exception) { /* refused or unreachable: no connection */ }
        client.Dispose();
        return null;
    }

    /// <summary>False once the socket has failed or been disposed.</summary>
    public bool Connected => !_broken && _client.Connected;

    /// <summary>Sends one command and reads its whole reply.</summary>
    /// <exception cref="IOException">The link is broken or rigctld closed it.</exception>
    public RigctldReply Send(string command)
    {
        lock (_sendLock)
        {
            try
            {
                _writer.WriteLine("+" + command);
                var lines = new List<string>();
                while (true)
                {
                    var line = _reader.ReadLine() ?? throw new IOException("rigctld closed the connection");
                    if (line.StartsWith("RPRT ", StringComparison.Ordinal))
                        // The first line echoes the command ("get_freq:"), the rest is the answer.
                        return new RigctldReply(int.TryParse(line[5..].Trim(), out int code) ? code : -1,
                            lines.Skip(1).ToList());
                    lines.Add(line);
                }
            }
            catch (Exception ex) when (ex is not IOException)
            {
                _broken = true;
                throw new IOException(ex.Message, ex);
            }
            catch (IOException)
            {
                _broken = true;
                throw;
            }
        }
    }

    public void Dispose()
    {
        _broken = true;
        _client.Dispose();
    }
}

/// <summary>
/// A parsed extended reply: the RPRT code and the lines between the echoed command and it.
/// </summary>
public sealed record RigctldReply(int Code, IReadOnlyList<string> Lines)
{
    /// <summary>True for RPRT 0.</summary>
    public bool Ok => Code == 0;

    /// <summary>The value of a "Key: value" line, null when absent.</summary>
    public string? Value(string key) => Lines
        .Where(l => l.StartsWith(key + ":", StringComparison.OrdinalIgnoreCase))
        .Select(l => l[(key.Length + 1)..].Trim()).FirstOrDefault();

    /// <summary>The first line without a key, as level and function reads answer; null when none.</summary>
    public string? Bare => Lines.Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.Contains(':'));
}
