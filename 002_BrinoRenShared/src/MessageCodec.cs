using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace BrinoRen.Shared;

public sealed class RequestFailedMessage
{
    /// <summary>
    /// Request whose failure is being reported; nothing in this file checks it against any open
    /// request.
    /// </summary>
    public int RequestId { get; set; }
    public string Error { get; set; } = "";
}

public static class MessageCodec
{
    public static byte[] EncodeHello(HelloMessage hello)
        => JsonSerializer.SerializeToUtf8Bytes(hello);

    public static HelloMessage DecodeHello(byte[] body)
    {
        // A JSON null body deserializes to null and is rejected here, as is any other unusable
        // body.
        var hello = JsonSerializer.Deserialize<HelloMessage>(body) ?? throw new InvalidDataException();
        // Limits peer-supplied text before it is shown: at most 80 characters for the name, 20 for
        // the id, 80 for the user name.
        hello.Name = Truncate(hello.Name ?? "", 80);
        hello.Id = Truncate(hello.Id ?? "", 20);
        // A missing user name stays null rather than becoming empty, so it can be told apart from
        // an empty one.
        hello.UserName = hello.UserName is null ? null : Truncate(hello.UserName, 80);
        return hello;
    }

    public static byte[] EncodeText(string text) => Encoding.UTF8.GetBytes(text);

    public static string DecodeText(byte[] body)
        => Truncate(Encoding.UTF8.GetString(body), 300);

    public static byte[] EncodeSize(int width, int height)
    {
        var result = new byte[8];
        // Fixed 8-byte layout: width then height, each little-endian Int32; e.g. 1920x1080 becomes
        // 80 07 00 00 38 04 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(result, width);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(4), height);
        return result;
    }

    public static (int Width, int Height) DecodeSize(byte[] body)
    {
        RequireLength(body, 8);
        return (BinaryPrimitives.ReadInt32LittleEndian(body),
                BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(4)));
    }

    /// <summary>
    /// Points share the size layout, so the same 8-byte length check covers both.
    /// </summary>
    public static byte[] EncodePoint(int x, int y) => EncodeSize(x, y);
    public static (int X, int Y) DecodePoint(byte[] body) => DecodeSize(body);

    public static byte[] EncodeMouseButton(RemoteMouseButton button, bool down)
        => [(byte)button, (byte)(down ? 1 : 0)];

    public static (RemoteMouseButton Button, bool Down) DecodeMouseButton(byte[] body)
    {
        RequireLength(body, 2);
        // Only button values 0 to 2 are accepted; anything higher is rejected, not mapped.
        if (body[0] > 2)
            throw new InvalidDataException("Pulsante del mouse non valido.");
        return ((RemoteMouseButton)body[0], body[1] != 0);
    }

    public static byte[] EncodeWheel(int delta)
    {
        var result = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(result, delta);
        return result;
    }

    public static int DecodeWheel(byte[] body)
    {
        RequireLength(body, 4);
        // Each wheel event is capped to plus or minus 1200, so a single message cannot scroll
        // without limit.
        return Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(body), -1200, 1200);
    }

    public static byte[] EncodeKey(int virtualKey, bool down, bool extended)
        => [(byte)virtualKey, (byte)((down ? 1 : 0) | (extended ? 2 : 0))];

    public static (int VirtualKey, bool Down, bool Extended) DecodeKey(byte[] body)
    {
        RequireLength(body, 2);
        // Flag bits above bit 1 are ignored rather than rejected.
        return (body[0], (body[1] & 1) != 0, (body[1] & 2) != 0);
    }

    public static byte[] EncodeFileStart(FileStartMessage start)
        => JsonSerializer.SerializeToUtf8Bytes(start);

    public static FileStartMessage DecodeFileStart(byte[] body)
    {
        var start = JsonSerializer.Deserialize<FileStartMessage>(body)
                    ?? throw new InvalidDataException();
        // A missing name becomes empty, so callers never receive null here.
        start.Name ??= "";
        return start;
    }

    public static byte[] EncodeJson<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value);

    public static T DecodeJson<T>(byte[] body) where T : class
        => JsonSerializer.Deserialize<T>(body) ?? throw new InvalidDataException("Messaggio non valido.");

    public static byte[] EncodeFileData(int transferId, ReadOnlySpan<byte> data)
    {
        // Layout: 4-byte little-endian transfer id, then the raw chunk; an empty chunk gives a
        // 4-byte message.
        var result = new byte[4 + data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(result, transferId);
        data.CopyTo(result.AsSpan(4));
        return result;
    }

    // Il corpo ricevuto va conservato finché il frame non viene scritto su disco.
    public static (int TransferId, ReadOnlyMemory<byte> Data) DecodeFileData(byte[] body)
    {
        if (body.Length < 4)
            throw new InvalidDataException("Messaggio di file non valido.");
        // The data slice points into body and is not a copy.
        return (BinaryPrimitives.ReadInt32LittleEndian(body), body.AsMemory(4));
    }

    private static void RequireLength(byte[] body, int length)
    {
        // Requires an exact length; both shorter and longer bodies are rejected.
        if (body.Length != length)
            throw new InvalidDataException("Messaggio di lunghezza non valida.");
    }

    // Il contenuto remoto può avere dimensione arbitraria: mai interpretarlo per intero.
    private static string Truncate(string text, int maxLength)
        => text.Length <= maxLength ? text : text[..maxLength];
}
