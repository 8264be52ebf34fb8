using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace RttyStation.Core.Rotator;

/// <summary>
/// UDP-klient for <b>RotoStation</b> på localhost: <c>&lt;AZIMUTH&gt;</c>-meldingen svinger, <c>STOP</c> avbryter,
/// og <c>AZ?</c> ber om posisjonen, som kommer tilbake som <c>AZ:&lt;az&gt;</c>. Altså én UDP-pakke ut pr kommando,
/// ingen svarbehandling utenom på <c>AZ?</c>.
///
/// På Windows slås <c>SIO_UDP_CONNRESET</c> av på socketen, slik at ICMP port-unreachable (når RotoStation er nede)
/// ikke ødelegger senere mottak.
/// </summary>
public sealed partial class RotoStationLink : IDisposable
{
    public const int DefaultPort = 12000;
    public const string StopMessage = "<PST><STOP>1</STOP></PST>";
    public const string QueryMessage = "<PST>AZ?</PST>";

    /// <summary>
    /// Bound to an ephemeral loopback port so that RotoStation's AZ: replies come back to this
    /// socket.
    /// </summary>
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly IPEndPoint _target;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RotoStationLink(int port = DefaultPort)
    {
        _target = new IPEndPoint(IPAddress.Loopback, port is > 0 and < 65536 ? port : DefaultPort);
        if (OperatingSystem.IsWindows())
        {
            // A failure to switch this off is ignored, and the link still sends.
            try { _udp.Client.IOControl(unchecked((int)0x9800000C), new byte[] { 0, 0, 0, 0 }, null); }   // -1744830452 (bevisst signert literal)
            catch { }
        }
    }

    /// <summary>Normalisert azimut til [0, 360).</summary>
    public static double Normalize(double deg) => ((deg % 360) + 360) % 360;

    /// <summary>
    /// Math.Round sends halves to even, so 44.5 gives 44. Invariant culture keeps local number
    /// formatting out of the message.
    /// </summary>
    public static string AzimuthMessage(double bearing) =>
        $"<PST><AZIMUTH>{Math.Round(Normalize(bearing)).ToString(CultureInfo.InvariantCulture)}</AZIMUTH></PST>";

    [GeneratedRegex(@"^\s*AZ\s*:\s*(-?\d+(?:[.,]\d+)?)", RegexOptions.IgnoreCase)]
    private static partial Regex ReplyRx();

    /// <summary>Parser «AZ: nnn»-svaret.</summary>
    public static double? ParseReply(string? text)
    {
        // Comma decimals are accepted and the result is normalized: "AZ:-10" gives 350. Null or
        // unmatched text gives null.
        var m = ReplyRx().Match(text ?? "");
        return m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? Normalize(v) : null;
    }

    /// <summary>Svinger roteren; et eventuelt svar leses ikke her.</summary>
    public Task TurnAsync(double bearing) => SendAsync(AzimuthMessage(bearing));

    public Task StopAsync() => SendAsync(StopMessage);

    private async Task SendAsync(string text)
    {
        // Only socket errors and disposal are swallowed here. With RotoStation down or the link
        // disposed, the command is lost without notice.
        try
        {
            await _udp.SendAsync(Encoding.ASCII.GetBytes(text), _target).ConfigureAwait(false);
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Be om nåværende azimut: tøm evt. restdatagrammer først, send <c>AZ?</c>, vent på svaret til
    /// <paramref name="timeout"/> går. Datagrammer som ikke er et «AZ:»-svar hoppes over.</summary>
    public async Task<double?> QueryAsync(TimeSpan timeout)
    {
        // Queries run one at a time, so concurrent callers cannot take each other's replies.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Leftover datagrams, such as a reply that arrived after an earlier timeout, are
            // dropped so they are not read as this answer.
            while (_udp.Available > 0)
            {
                try { _udp.Client.Receive(new byte[512]); }
                catch (SocketException) { break; }
            }
            await SendAsync(QueryMessage).ConfigureAwait(false);
            using var cts = new CancellationTokenSource(timeout);
            while (true)
            {
                try
                {
                    // The timeout cancels this receive. Socket errors before the timeout only skip
                    // a datagram, and waiting continues.
                    var res = await _udp.ReceiveAsync(cts.Token).ConfigureAwait(false);
                    var az = ParseReply(Encoding.ASCII.GetString(res.Buffer));
                    if (az is not null) return az;
                }
                catch (OperationCanceledException) { return null; }
                catch (SocketException) { if (cts.IsCancellationRequested) return null; }
                catch (ObjectDisposedException) { return null; }
            }
        }
        finally { _gate.Release(); }
    }

    public void Dispose() => _udp.Dispose();
}
