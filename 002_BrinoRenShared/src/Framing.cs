using System.Buffers.Binary;

namespace BrinoRen.Shared;

// Frame con prefisso di lunghezza: 4 byte little-endian, poi il contenuto.
public static class Framing
{
    public const int DefaultMaxLength = 16 * 1024 * 1024;

    public static async Task WriteFrameAsync(Stream stream, byte[] payload, CancellationToken cancellationToken)
    {
        // Header and payload share one buffer, so they go out in a single WriteAsync.
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        await stream.WriteAsync(frame, 0, frame.Length, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    public static Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken cancellationToken)
        => ReadFrameAsync(stream, DefaultMaxLength, cancellationToken);

    // Null alla chiusura pulita tra due frame; un frame troncato o troppo grande e' un errore.
    public static async Task<byte[]?> ReadFrameAsync(Stream stream, int maxLength, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        var read = await ReadFullyAsync(stream, header, cancellationToken);
        // No bytes at all means the peer closed between frames. One to three bytes is a truncated
        // header.
        if (read == 0) return null;
        if (read < header.Length) throw new EndOfStreamException("Frame troncato.");
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A header with the high bit set reads as negative. The cap stops a header from making the
        // reader allocate up to 2 GiB; the default cap is 16 MiB.
        if (length < 0 || length > maxLength)
            throw new InvalidDataException("Frame troppo grande.");
        var payload = new byte[length];
        if (await ReadFullyAsync(stream, payload, cancellationToken) < length)
            throw new EndOfStreamException("Frame troncato.");
        return payload;
    }

    private static async Task<int> ReadFullyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer, total, buffer.Length - total, cancellationToken);
            // End of stream returns the partial count, so the caller can tell a clean close from
            // truncation.
            if (read == 0) break;
            total += read;
        }
        return total;
    }
}
