using System.Drawing.Imaging;

namespace BrinoRen.Remote;

/// <summary>
/// GDI screen capture (Graphics.CopyFromScreen) of one screen rectangle into a reusable 24bpp bitmap;
/// the fallback wherever desktop duplication is unavailable. <see cref="CaptureOne"/> returns the
/// capture as JPEG for streaming.
/// </summary>
internal sealed class ScreenCapturer : IDisposable
{
    /// <summary>The JPEG encoder GDI+ offers.</summary>
    public static ImageCodecInfo JpegCodec { get; } =
        ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);

    private readonly Bitmap _frame;
    private readonly EncoderParameters _jpeg;

    /// <summary>Captures the primary screen.</summary>
    public ScreenCapturer(long quality)
        : this(quality, Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1024, 768))
    {
    }

    /// <summary>Captures <paramref name="area"/> (virtual-screen pixels); JPEG quality 0 to 100.</summary>
    public ScreenCapturer(long quality, Rectangle area)
    {
        Area = area;
        _frame = new Bitmap(area.Width, area.Height, PixelFormat.Format24bppRgb);
        _jpeg = new EncoderParameters(1) { Param = { [0] = new EncoderParameter(Encoder.Quality, quality) } };
    }

    public Rectangle Area { get; }
    public int Width => Area.Width;
    public int Height => Area.Height;

    /// <summary>Copies the area into the capturer's bitmap and returns it; the bitmap stays owned by
    /// the capturer and is overwritten by the next call.</summary>
    public Bitmap Capture()
    {
        Capture(Area, _frame);
        return _frame;
    }

    /// <summary>Copies a screen rectangle into the top-left corner of <paramref name="target"/>.</summary>
    public static void Capture(Rectangle area, Bitmap target)
    {
        using var graphics = Graphics.FromImage(target);
        graphics.CopyFromScreen(area.Location, Point.Empty, area.Size, CopyPixelOperation.SourceCopy);
    }

    /// <summary>One capture as JPEG bytes.</summary>
    public byte[] CaptureOne()
    {
        using var stream = new MemoryStream();
        Capture().Save(stream, JpegCodec, _jpeg);
        return stream.ToArray();
    }

    public void Dispose()
    {
        _frame.Dispose();
        _jpeg.Dispose();
    }
}
