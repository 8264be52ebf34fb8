using System.Globalization;
using System.IO;
using System.Text;

namespace RttyStation.Core.Audio;

/// <summary>
/// Registra la ricezione audio in un file WAV PCM a 16 bit mono.
///
/// L'intestazione sta nei 44 byte iniziali e si riscrive ogni cinque secondi di audio:
/// se l'applicazione muore col file aperto, il file resta leggibile fino all'ultimo
/// aggiornamento; <see cref="Stop"/> riporta le dimensioni esatte.
/// </summary>
public sealed class WavRecorder : IDisposable
{
    /// <summary>
    /// Tetto alla dimensione dei dati: l'intestazione la dichiara su 32 bit, insieme ai
    /// 36 byte che la precedono.
    /// </summary>
    public const long MaxDataBytes = 4_000_000_000;

    /// <summary>
    /// Guards _stream and both counters; Write can run while another thread calls Stop.
    /// </summary>
    private readonly object _lock = new();
    private FileStream? _stream;
    /// <summary>
    /// Grows to the largest block seen and is reused; it never shrinks.
    /// </summary>
    private byte[] _buffer = [];
    private long _dataBytes;
    /// <summary>
    /// Counts bytes written since the last header refresh.
    /// </summary>
    private long _bytesSinceFlush;

    /// <summary>Percorso del file in stesura.</summary>
    public string Path { get; }

    /// <summary>Frequenza di campionamento del file.</summary>
    public int SampleRate { get; }

    /// <summary>Istante in cui è iniziata la registrazione, in UTC.</summary>
    public DateTime StartedUtc { get; }

    /// <summary>Il registratore si è fermato da solo (errore o tetto): il file resta valido, con i campioni fino a quel momento. L'argomento è il messaggio d'errore, null se si è raggiunto il tetto.</summary>
    public event Action<string?>? StoppedByItself;

    public bool IsRecording
    {
        get { lock (_lock) return _stream != null; }
    }

    public TimeSpan Duration
    {
        // Mono 16-bit audio uses 2 bytes per sample: 96000 bytes at 48000 Hz make 1 second.
        get { lock (_lock) return TimeSpan.FromSeconds(_dataBytes / 2.0 / SampleRate); }
    }

    public long DataBytes
    {
        get { lock (_lock) return _dataBytes; }
    }

    public WavRecorder(string path, int sampleRate, DateTime startedUtc)
    {
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        Path = path;
        SampleRate = sampleRate;
        StartedUtc = startedUtc;

        // La cartella si crea qui, se manca.
        string? folder = System.IO.Path.GetDirectoryName(path);
        if (!String.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

        // CreateNew throws if the file exists, so pass a name from UniquePath. FileShare.Read lets
        // other programs read the file while it is being written.
        _stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        // A header with zero sizes goes first, so the samples start at byte 44.
        WriteHeader(_stream, sampleRate, 0);
    }

    /// <summary>Aggiunge campioni al file. Non scrive mai a vuoto.</summary>
    public void Write(ReadOnlySpan<float> samples)
    {
        string? errorMessage = null;
        bool stopped = false;
        lock (_lock)
        {
            // After a stop, or with empty input, nothing is written and no event fires.
            if (_stream == null || samples.Length == 0) return;

            int byteCount = samples.Length * sizeof(short);
            if (_buffer.Length < byteCount) _buffer = new byte[byteCount];
            for (int i = 0; i < samples.Length; i++)
            {
                // 32768, non 32767: f è in [-1, 1] e 0x8000 lo lascerebbe fuori. Il tetto corregge il picco.
                short v = (short)Math.Clamp(Math.Round(samples[i] * 32768.0), short.MinValue, short.MaxValue);
                _buffer[2 * i]     = (byte)v;
                // Little-endian order, as WAV requires.
                _buffer[2 * i + 1] = (byte)((ushort)v >> 8);
            }

            try
            {
                _stream.Write(_buffer, 0, byteCount);
                _dataBytes      += byteCount;
                _bytesSinceFlush += byteCount;

                // La testa la aggiorno ogni 5 secondi di audio, non a ogni scrittura:
                // se sparisce la corrente il file è leggibile perché la testa c'è già.
                if (_bytesSinceFlush >= SampleRate * sizeof(short) * 5L)
                {
                    // Five seconds of audio at 48000 Hz is 480000 bytes.
                    _bytesSinceFlush = 0;
                    UpdateHeader();
                    _stream.Flush();
                }

                // The 4000000000-byte cap stays below 4294967295 minus 36, so the RIFF size fits
                // in 32 bits.
                if (_dataBytes >= MaxDataBytes)
                {
                    CloseLocked();
                    stopped = true;
                }
            }
            catch (Exception ex)
            {
                // Disco pieno, supporto rimosso, cartella rinominata: si chiude il file e si avvisa.
                errorMessage = ex.Message;
                // Closing can fail again on a broken stream; that is swallowed so the event below
                // still fires.
                try { CloseLocked(); } catch { }
                stopped = true;
            }
        }

        // The event is raised after the lock is released, so the handler does not run while
        // holding it.
        if (stopped) StoppedByItself?.Invoke(errorMessage);
    }

    /// <summary>
    /// Ferma la registrazione e chiude il file coi numeri giusti nell'intestazione.
    /// </summary>
    public void Stop()
    {
        lock (_lock) CloseLocked();
    }

    public void Dispose() => Stop();

    // Col lock preso: aggiorna l'intestazione e chiude il file.
    private void CloseLocked()
    {
        // _stream is cleared before the header is written, so a failing header still leaves the
        // recorder stopped. A second Stop does nothing.
        var stream = _stream;
        if (stream == null) return;
        _stream = null;
        try { UpdateHeader(stream); }
        finally { stream.Dispose(); }
    }

    private void UpdateHeader()
    {
        if (_stream != null) UpdateHeader(_stream);
    }

    private void UpdateHeader(FileStream stream)
    {
        // The position is restored so that later samples append at the end.
        long end = stream.Position;
        stream.Position = 0;
        WriteHeader(stream, SampleRate, _dataBytes);
        stream.Position = end;
    }

    private static void WriteHeader(Stream stream, int sampleRate, long dataBytes)
    {
        // Il tetto non lascia mai la dimensione fuori dai 32 bit.
        uint dataSize = (uint)Math.Min(dataBytes, 0xFFFFFFFFL - 36);
        // leaveOpen keeps the file open when the writer is disposed.
        using var w = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36u + dataSize);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
        w.Write((short)1); w.Write((short)1);
        // Byte rate is rate × 2 and block align is 2, for one 16-bit channel.
        w.Write(sampleRate); w.Write(sampleRate * sizeof(short));
        w.Write((short)sizeof(short)); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataSize);
    }

    /// <summary>Cartella predefinita delle registrazioni, nei documenti dell'utente.</summary>
    public static string DefaultFolder =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RttyStation", "Audio");

    /// <summary>
    /// La cartella scelta, con le variabili d'ambiente sviluppate.
    /// Vuota vuol dire la predefinita.
    /// </summary>
    public static string FolderFor(string? configured) =>
        String.IsNullOrWhiteSpace(configured)
            ? DefaultFolder
            : Environment.ExpandEnvironmentVariables(configured.Trim());

    /// <summary>
    /// Nome del file: data e ora in UTC, la frequenza in kHz con tre decimali e il modo
    /// se li sapevamo.
    /// </summary>
    public static string FileName(DateTime utc, double? dialMHz, string? mode)
    {
        var name = new StringBuilder("RttyStation_");
        // InvariantCulture keeps digits and separators independent of the machine's locale.
        name.Append(utc.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture)).Append('Z');
        // Null, zero, negative, NaN or infinite frequencies omit the frequency part. 14.0835 MHz
        // becomes "_14083.500kHz".
        if (dialMHz is { } mhz && mhz > 0 && Double.IsFinite(mhz))
            name.Append('_').Append((mhz * 1000).ToString("0.000", CultureInfo.InvariantCulture)).Append("kHz");

        string m = CleanPart(mode);
        if (m.Length > 0) name.Append('_').Append(m);

        return name.Append(".wav").ToString();
    }

    /// <summary>
    /// Aggiunge -2, -3... se il nome c'è già: non si sovrascrive mai una registrazione.
    /// </summary>
    public static string UniquePath(string folder, string fileName)
    {
        string path = System.IO.Path.Combine(folder, fileName);
        string stem = System.IO.Path.GetFileNameWithoutExtension(fileName);
        string ext = System.IO.Path.GetExtension(fileName);
        for (int n = 2; File.Exists(path); n++)
            path = System.IO.Path.Combine(folder, $"{stem}-{n}{ext}");
        return path;
    }

    // Il nome resta usabile ovunque: i caratteri vietati, spazi compresi, diventano
    // trattini, e più trattini di fila se ne fanno uno.
    private static string CleanPart(string? text)
    {
        if (String.IsNullOrWhiteSpace(text)) return "";
        var sb = new StringBuilder();
        foreach (char c in text.Trim())
        {
            char o = "/\\:*?\"<>| ".Contains(c) || Char.IsControl(c) ? '-' : c;
            // Runs of replaced characters collapse to one dash: "a / b" becomes "a-b".
            if (o != '-' || sb.Length == 0 || sb[^1] != '-') sb.Append(o);
        }
        // Leading and trailing dashes and dots are removed; if nothing remains, the mode part is
        // omitted.
        return sb.ToString().Trim('-', '.');
    }
}
