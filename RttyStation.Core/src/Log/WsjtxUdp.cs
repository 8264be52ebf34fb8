using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace RttyStation.Core.Log;

/// <summary>
/// Encoder for the WSJT-X UDP protocol used by amateur-radio applications.
///
/// Format: big-endian datagrams of QByteArray(utf-8) strings — magic
/// 0xADBCCBDA, schema version 2, message kind, our client id. Heartbeat (0),
/// QSO Logged (5) and LoggedADIF (12) are emitted.
/// </summary>
public static class WsjtxUdp
{
    private const uint Magic = 0xADBC_CBDA;
    private const uint Schema = 2;

    /// <summary>Client identifier carried in every datagram.</summary>
    public const string ClientId = "RttyStation";

    /// <summary>Heartbeat (kind 0): announces presence so listeners auto-connect.</summary>
    public static byte[] Heartbeat(string version)
    {
        var w = new Writer(0);
        w.UInt32(3); // max schema this client understands
        w.Utf8(version);
        w.Utf8("");  // revision
        return w.ToArray();
    }

    /// <summary>
    /// QSO Logged (kind 5): carries the full record. <paramref name="txPower"/>
    /// is the TX output power (null → empty).
    /// </summary>
    public static byte[] QsoLogged(QsoRecord q, string? txPower = null)
    {
        var (mode, submode) = Adif.ModeFields(q.Mode);
        // MFSK and PSK are sent as their submode when one exists.
        string txMode = mode is "MFSK" or "PSK" && submode is not null ? submode : mode;
        var w = new Writer(5);
        // Readers decode these fields by position, so none may be skipped or reordered.
        w.DateTimeUtc(q.TimeOffUtc);                                // datetime_off
        w.Utf8(q.Call.ToUpperInvariant());                          // dx_call
        w.Utf8(q.Gridsquare.ToUpperInvariant());                    // dx_grid
        // Rounding turns the MHz-to-Hz product into a whole count, so 14.0835 becomes 14083500. An
        // unknown frequency is sent as 0.
        w.UInt64(q.FrequencyMHz is { } f ? (ulong)Math.Round(f * 1e6) : 0); // tx_freq (Hz)
        w.Utf8(txMode);                                             // mode
        w.Utf8(q.RstSent);                                          // report_sent
        w.Utf8(q.RstReceived);                                      // report_received
        w.Utf8(txPower ?? "");                                      // tx_power
        w.Utf8(q.Comment);                                          // comments
        w.Utf8(q.Name);                                             // name
        w.DateTimeUtc(q.TimeOnUtc);                                 // datetime_on
        w.Utf8(q.StationCallsign.ToUpperInvariant());               // operator_call
        w.Utf8(q.StationCallsign.ToUpperInvariant());               // my_call
        w.Utf8(q.MyGridsquare.ToUpperInvariant());                  // my_grid
        // The serial is zero-padded to at least three digits and joined to the exchange by a
        // space, so 7 with "NY" gives "007 NY".
        w.Utf8(q.SerialSent is { } serial ? serial.ToString("000") + (q.ExchangeSent.Length > 0 ? " " + q.ExchangeSent : "")
                                          : q.ExchangeSent);        // exchange_sent
        w.Utf8(q.ExchangeReceived);                                 // exchange_rcvd
        w.Utf8("");                                                 // propmode
        return w.ToArray();
    }

    /// <summary>
    /// LoggedADIF (kind 12): the record as a complete ADIF document (header +
    /// record).
    /// </summary>
    public static byte[] LoggedAdif(QsoRecord q)
    {
        // Each ADIF tag length must match its value: "3.1.0" is 5 and "RttyStation" is 11.
        // Changing a value means changing its count too.
        string adi = "\n<adif_ver:5>3.1.0\n" +
                     "<programid:11>RttyStation\n<EOH>\n" +
                     Adif.ToRecord(q);
        var w = new Writer(12);
        w.Utf8(adi);
        return w.ToArray();
    }

    /// <summary>Minimal big-endian datagram assembler.</summary>
    private sealed class Writer
    {
        private readonly MemoryStream _ms = new MemoryStream();

        public Writer(uint type)
        {
            UInt32(Magic);
            UInt32(Schema);
            UInt32(type);
            Utf8(ClientId);
        }

        public void UInt32(uint v)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(b, v);
            _ms.Write(b);
        }

        public void UInt64(ulong v)
        {
            Span<byte> b = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(b, v);
            _ms.Write(b);
        }

        public void Int64(long v)
        {
            Span<byte> b = stackalloc byte[8];
            BinaryPrimitives.WriteInt64BigEndian(b, v);
            _ms.Write(b);
        }

        public void Utf8(string? s)
        {
            // A length of 0xFFFFFFFF marks null, which readers can tell apart from a zero-length
            // string.
            if (s is null) { UInt32(0xFFFFFFFF); return; } // null string
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            // The prefix counts UTF-8 bytes, not chars, so "é" counts as 2.
            UInt32((uint)bytes.Length);
            _ms.Write(bytes);
        }

        /// <summary>
        /// QDateTime serialization, UTC only: Julian day (days since
        /// 2000-01-01, which is Julian day 2451545), milliseconds of the day,
        /// then the time spec.
        /// </summary>
        public void DateTimeUtc(DateTime utc)
        {
            // Using utc.Date keeps the day count whole. For example, 2024-01-01 is 8766 days after
            // 2000-01-01, so it is sent as 2451545 + 8766 = 2460311.
            long julianDay = (long)(utc.Date - new DateTime(2000, 1, 1)).TotalDays + 2451545L;
            Int64(julianDay);
            // A day has at most 86,399,999 ms, which fits in uint.
            UInt32((uint)utc.TimeOfDay.TotalMilliseconds);
            _ms.WriteByte(1); // Qt::UTC
        }

        public byte[] ToArray() => _ms.ToArray();
    }
}
