/*
 * Sends a single NTP client request over UDP and turns the reply into a clock offset and a
 * round-trip delay. QueryAsync splits off an optional port, resolves the host, and sends a 48-byte
 * packet stamped with LocalUtcNow. It validates the reply before computing the result. Failures
 * come back as an unsuccessful NtpResult built by Fail instead of being thrown, except when the
 * caller's token is cancelled. WriteTimestamp and ReadTimestamp convert between DateTime and the
 * 64-bit NTP timestamp format, and Describe maps exceptions to an error kind plus a localized
 * message.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using RttyStation.Core.Localization;

namespace RttyStation.Core.Time;

public static class NtpClient
{
    /// <summary>
    /// Zero point of NTP seconds; both timestamp helpers count from here.
    /// </summary>
    private static readonly DateTime NtpEpoch = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Klok-bron voor de T1 van het verzoek. De probelaag vervangt dit tijdelijk
    /// door de PPS-locked wandklok, die zelf NTP levert (tussen syncs); er is dan
    /// dus geen tweede timeserver voor nodig. Standaard: de systeemklok.
    /// </summary>
    public static Func<DateTime> LocalUtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>Één pakket vragen aan <paramref name="host"/> en offset/deelbereik berekenen.</summary>
    public static async Task<NtpResult> QueryAsync(string host, int timeoutMs = 2000, CancellationToken ct = default)
    {
        var target = host.Trim();
        var port = 123;

        // "host:port" (enkel één dubbele punt, geen IPv6).
        var colon = target.LastIndexOf(':');
        // The port is split off only when exactly one colon is present and the suffix parses as an
        // integer, so "server:1234" yields port 1234, while IPv6 literals such as "fe80::1" or
        // "2001:db8:0:1" stay whole.
        if (colon > 0 && !target.Contains("::") && target.IndexOf(':') == colon
            && int.TryParse(target[(colon + 1)..], out var customPort))
        {
            port = customPort;
            target = target[..colon];
        }

        IPAddress[] addresses;
        try
        {
            // A literal address skips DNS; otherwise the lookup is capped at timeoutMs, and its
            // TimeoutException lands in the catch below.
            addresses = IPAddress.TryParse(target, out var literal)
                ? [literal]
                : await Dns.GetHostAddressesAsync(target, ct).WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), ct);
        }
        catch (Exception ex)
        {
            // The kind from Describe is discarded, so any lookup failure is reported as Dns, with
            // Describe's text as detail.
            var (_, msg) = Describe(ex);
            return Fail(host, NtpErrorKind.Dns, Strings.T("NtpErrDns", msg));
        }

        // IPv4 is preferred, and the first address of any family is the fallback; an empty result
        // gives a Dns failure.
        var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                      ?? addresses.FirstOrDefault();
        if (address is null)
        {
            return Fail(host, NtpErrorKind.Dns, Strings.T("NtpErrDns", Strings.T("NtpErrNoAddress")));
        }

        try
        {
            // The using disposes the socket on every return, including the timeout path where the
            // receive is still pending.
            using var udp = new UdpClient(address.AddressFamily);

            // Geconnecteerde socket: de OS filtert op bron, en een gesloten poort laat zich
            // via SocketError herkennen i.p.v. als timeout te verdwijnen.
            udp.Connect(address, port);

            var request = new byte[48];
            request[0] = 0x23;                 // LI=0, VN=4, Mode=3 (client)
            var sw = Stopwatch.StartNew();
            var t1 = LocalUtcNow();
            WriteTimestamp(request, 40, t1);   // Transmit = T1

            await udp.SendAsync(request, ct);
            var receiveTask = udp.ReceiveAsync(ct).AsTask();
            // The receive is raced against a delay; if the delay wins, the receive is abandoned
            // and the using closes the socket.
            var finished = await Task.WhenAny(receiveTask, Task.Delay(timeoutMs, ct));
            if (finished != receiveTask)
            {
                return Fail(host, NtpErrorKind.Timeout, Strings.T("NtpErrTimeout"), address.ToString());
            }

            var reply = (await receiveTask).Buffer;
            // T4 comes from the stopwatch rather than a second clock read, so a step of
            // LocalUtcNow during the exchange cannot distort the round trip.
            var t4 = t1 + sw.Elapsed;

            if (reply.Length < 48)
            {
                return Fail(host, NtpErrorKind.Invalid, Strings.T("NtpErrInvalid"), address.ToString());
            }

            // The leap indicator is the top two bits of the first byte and the mode is the low
            // three; 4 is server and 5 is broadcast.
            var leap = reply[0] >> 6;
            var mode = reply[0] & 0x07;
            var stratum = reply[1];
            var refText = ReferenceIdText(reply, stratum);

            if (mode is not (4 or 5))
            {
                return Fail(host, NtpErrorKind.Invalid, Strings.T("NtpErrInvalid"), address.ToString());
            }

            // Stratum 0 marks a kiss-of-death reply, whose reference ID carries the kiss code
            // shown in the message.
            if (stratum == 0)
            {
                return Fail(host, NtpErrorKind.Kiss, Strings.T("NtpErrKiss", refText), address.ToString(), stratum);
            }

            // Leap 3 or a stratum of 16 or more means the server itself is not synchronized.
            if (leap == 3 || stratum >= 16)
            {
                return Fail(host, NtpErrorKind.Unsynchronized, Strings.T("NtpErrUnsync"), address.ToString(), stratum);
            }

            // The server must echo our transmit timestamp in its originate field; any other value
            // means the reply does not answer this request.
            if (!reply.AsSpan(24, 8).SequenceEqual(request.AsSpan(40, 8)))
            {
                return Fail(host, NtpErrorKind.Mismatch, Strings.T("NtpErrMismatch"), address.ToString(), stratum);
            }

            var t2 = ReadTimestamp(reply, 32);
            var t3 = ReadTimestamp(reply, 40);
            // A zero transmit timestamp is rejected here, even though t3 was already read from it.
            if (BinaryPrimitives.ReadUInt64BigEndian(reply.AsSpan(40)) == 0)
            {
                return Fail(host, NtpErrorKind.Invalid, Strings.T("NtpErrInvalid"), address.ToString(), stratum);
            }

            // Example: t1=10.000, t2=10.060, t3=10.061, t4=10.021 gives offset
            // (0.060+0.040)/2=0.050 s and delay 0.021-0.001=0.020 s; a positive offset means the
            // server is ahead of the local clock.
            var offset = ((t2 - t1).TotalSeconds + (t3 - t4).TotalSeconds) / 2.0;
            var delay = (t4 - t1).TotalSeconds - (t3 - t2).TotalSeconds;
            // A server processing time longer than the measured round trip can make the delay
            // negative, so it is clamped to zero.
            if (delay < 0)
            {
                delay = 0;
            }

            return new NtpResult(host, true, offset, delay, stratum, refText, null, address.ToString(), NtpErrorKind.None);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's token propagates; other cancellations fall through
            // to Describe.
            throw;
        }
        catch (Exception ex)
        {
            var (kind, message) = Describe(ex);
            // The address is non-null here because the null case returned earlier.
            return Fail(host, kind, message, address.ToString());
        }
    }

    /// <summary>
    /// Failure results carry zero offset and delay and no reference text; the stratum is filled in
    /// once the reply has been read far enough.
    /// </summary>
    private static NtpResult Fail(string host, NtpErrorKind kind, string? error,
        string? address = null, int stratum = 0) =>
        new NtpResult(host, false, 0, 0, stratum, null, error, address, kind);

    /// <summary>Socketfout/time-out → (soort, korte toelichting voor de gebruiker).</summary>
    private static (NtpErrorKind Kind, string Detail) Describe(Exception ex)
    {
        // AggregateException uitpakken tot de eigenlijke fout.
        while (ex is AggregateException { InnerException: not null } ae)
        {
            // Unwraps nested aggregates until a non-aggregate remains, or an aggregate with no
            // inner exception.
            ex = ae.InnerException;
        }

        if (ex is TimeoutException)
        {
            return (NtpErrorKind.Timeout, Strings.T("NtpErrTimeout"));
        }

        if (ex is SocketException se)
        {
            return se.SocketErrorCode switch
            {
                SocketError.ConnectionReset or SocketError.ConnectionRefused => (NtpErrorKind.Refused, Strings.T("NtpErrRefused")),
                SocketError.HostNotFound or SocketError.NoData => (NtpErrorKind.Dns, Strings.T("NtpErrNotFound")),
                SocketError.TryAgain => (NtpErrorKind.Dns, Strings.T("NtpErrDnsServer")),
                SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable
                    => (NtpErrorKind.Network, Strings.T("NtpErrNetwork")),
                SocketError.TimedOut => (NtpErrorKind.Timeout, Strings.T("NtpErrTimeout")),
                SocketError.AccessDenied => (NtpErrorKind.Denied, Strings.T("NtpErrDenied")),
                _ => (NtpErrorKind.Other, se.SocketErrorCode.ToString()),
            };
        }

        // Unmapped exceptions keep their own message as detail, with kind Other.
        return (NtpErrorKind.Other, ex.Message);
    }

    public static void WriteTimestamp(byte[] buffer, int offset, DateTime utc)
    {
        var seconds = (utc - NtpEpoch).TotalSeconds;
        var whole = (ulong)Math.Floor(seconds);
        // The fraction is scaled by 2^32, so 0.25 s becomes 1073741824.
        var fraction = (ulong)((seconds - Math.Floor(seconds)) * 4294967296.0);
        // The uint cast keeps only the low 32 bits of the whole seconds.
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(offset), (uint)whole);
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(offset + 4), (uint)fraction);
    }

    public static DateTime ReadTimestamp(byte[] buffer, int offset)
    {
        var whole = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(offset));
        var fraction = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(offset + 4));
        var seconds = whole + fraction / 4294967296.0;
        // Values with the top bit clear are taken to lie after the 32-bit seconds counter wrapped,
        // so 2^32 seconds are added; values from the first half of the original range are
        // therefore mapped forward.
        if (whole < 0x80000000)
        {
            seconds += 4294967296.0;
        }

        // Converting to ticks drops precision below 100 ns.
        return NtpEpoch.AddTicks((long)(seconds * TimeSpan.TicksPerSecond));
    }

    private static string ReferenceIdText(byte[] reply, int stratum)
    {
        var raw = reply.AsSpan(12, 4);
        // For stratum 0 and 1 the reference ID is read as ASCII up to the first zero byte, with
        // non-printable bytes shown as '?'; higher strata show the four bytes as a dotted IPv4
        // address.
        if (stratum <= 1)
        {
            return new string(raw.ToArray().TakeWhile(b => b != 0).Select(b => b is >= 32 and < 127 ? (char)b : '?').ToArray());
        }

        return $"{raw[0]}.{raw[1]}.{raw[2]}.{raw[3]}";
    }
}
