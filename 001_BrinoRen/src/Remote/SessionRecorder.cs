using System.Buffers.Binary;
using System.Diagnostics;
using BrinoRen.Shared;

namespace BrinoRen.Remote;

/// <summary>
/// Writes the screen messages a viewer receives to a <c>.nmrec</c> file: the 8-byte magic
/// "BRNMREC1", then one record per message: Int64 milliseconds since the start, the message type
/// byte, Int32 body length (all little-endian) and the body.
/// </summary>
internal sealed class SessionRecorder : IDisposable
{
    internal static readonly byte[] Magic = "BRNMREC1"u8.ToArray();
    internal const int HeaderSize = 13;

    private readonly FileStream _file;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly object _gate = new();
    private bool _closed;

    /// <summary>Documents\BrinoRen Recordings, used when no folder is set.</summary>
    public static string DefaultFolder =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrinoRen Recordings");

    /// <summary>Creates the file (and its folder); an existing file is never overwritten.</summary>
    public SessionRecorder(string path)
    {
        Path = path;
        var folder = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        _file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 1 << 16);
        _file.Write(Magic, 0, Magic.Length);
    }

    public string Path { get; }

    /// <summary>Raised once, on the recording thread, when a write fails; recording stops then.</summary>
    public event Action<string>? WriteFailed;

    /// <summary>The messages a recording keeps: what the player shows.</summary>
    public static bool IsRecorded(MessageType type) =>
        type is MessageType.ScreenInfo or MessageType.Frame or MessageType.FrameTiles or MessageType.Chat;

    public void Record(MessageType type, byte[] body)
    {
        string? error = null;
        lock (_gate)
        {
            if (_closed) return;
            try
            {
                var header = new byte[HeaderSize];
                BinaryPrimitives.WriteInt64LittleEndian(header, _clock.ElapsedMilliseconds);
                header[8] = (byte)type;
                BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(9), body.Length);
                _file.Write(header, 0, header.Length);
                _file.Write(body, 0, body.Length);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // What was written so far stays readable; the player drops a cut-off last record.
                _closed = true;
                error = ex.Message;
                try { _file.Dispose(); } catch (IOException) { }
            }
        }
        if (error is not null) WriteFailed?.Invoke(error);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            try { _file.Dispose(); } catch (IOException) { }
        }
    }
}

/// <summary>One record of a recording: its time, type and where its body lies in the file.</summary>
internal readonly record struct RecordEntry(long TimeMs, MessageType Type, long Offset, int Length);

/// <summary>
/// Reads a <c>.nmrec</c> file: indexes its records on open and reads bodies on demand. A file
/// without the magic, or with impossible record fields, is refused with
/// <see cref="InvalidDataException"/>; a record cut off at the end (a recording that stopped
/// abruptly) is dropped.
/// </summary>
internal sealed class RecordingReader : IDisposable
{
    private const int MaxBody = 64 * 1024 * 1024;
    private readonly FileStream _file;

    public RecordingReader(string path)
    {
        _file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            var magic = new byte[SessionRecorder.Magic.Length];
            if (ReadFully(magic) != magic.Length || !magic.AsSpan().SequenceEqual(SessionRecorder.Magic))
                throw new InvalidDataException("The file is not a BrinoRen session recording.");
            var header = new byte[SessionRecorder.HeaderSize];
            long previous = 0;
            while (ReadFully(header) == header.Length)
            {
                var time = BinaryPrimitives.ReadInt64LittleEndian(header);
                var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(9));
                if (time < previous || length < 0 || length > MaxBody)
                    throw new InvalidDataException("The recording is damaged.");
                if (_file.Position + length > _file.Length) break;
                Entries.Add(new RecordEntry(time, (MessageType)header[8], _file.Position, length));
                _file.Position += length;
                previous = time;
            }
        }
        catch
        {
            _file.Dispose();
            throw;
        }
    }

    public List<RecordEntry> Entries { get; } = new();

    public long DurationMs => Entries.Count == 0 ? 0 : Entries[^1].TimeMs;

    public byte[] ReadBody(RecordEntry entry)
    {
        var body = new byte[entry.Length];
        _file.Position = entry.Offset;
        if (ReadFully(body) != body.Length) throw new InvalidDataException("The recording is damaged.");
        return body;
    }

    public void Dispose() => _file.Dispose();

    private int ReadFully(byte[] buffer)
    {
        var total = 0;
        int read;
        while (total < buffer.Length && (read = _file.Read(buffer, total, buffer.Length - total)) > 0) total += read;
        return total;
    }
}
