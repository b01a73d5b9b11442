using BrinoRen.Shared;

namespace BrinoRen.Remote;

/// <summary>Sends a stream of still images (JPEG) over a channel and decodes received ones.</summary>
internal static class ScreenStreamer
{
    /// <summary>
    /// Captures every <paramref name="interval"/> and sends each image that differs from the last
    /// one as <paramref name="type"/>, until <paramref name="shareToken"/> stops it. Sends use the
    /// session token, so stopping the share never cuts a frame in half (that would break the
    /// channel); a closed session ends the loop with its cancellation.
    /// </summary>
    public static async Task SendAsync(SecureChannel channel, Func<byte[]> capture, MessageType type,
        TimeSpan interval, CancellationToken shareToken, CancellationToken sessionToken)
    {
        byte[]? last = null;
        while (!shareToken.IsCancellationRequested)
        {
            var image = capture();
            if (last is null || !image.AsSpan().SequenceEqual(last))
            {
                await channel.SendAsync(type, image, sessionToken);
                last = image;
            }
            try { await Task.Delay(interval, shareToken); }
            catch (OperationCanceledException) when (!sessionToken.IsCancellationRequested) { return; }
        }
    }

    /// <summary>An image from encoded bytes (JPEG, PNG, BMP), independent of the bytes; null when
    /// they are not an image.</summary>
    public static Bitmap? Decode(byte[] body)
    {
        if (body.Length == 0) return null;
        try
        {
            using var stream = new MemoryStream(body);
            using var image = Image.FromStream(stream);
            // GDI+ needs the stream for the image's lifetime; the copy does not.
            return new Bitmap(image);
        }
        catch (Exception ex) when (ex is ArgumentException or System.Runtime.InteropServices.ExternalException or OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>Same as <see cref="Decode"/>.</summary>
    public static Image? DecodeImage(byte[] body) => Decode(body);
}
