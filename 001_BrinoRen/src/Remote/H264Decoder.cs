/*
 * Decodes H.264 frames into 24-bit Bitmaps through a Media Foundation decoder transform. The
 * constructor takes a runtime reference, sets low latency, gives the transform an H.264 input
 * type, picks an NV12 output type and starts streaming. Dispose ends the stream and returns the
 * reference. Each Decode call wraps the bytes in a timestamped sample and feeds it in. DrainOutput
 * then pulls every frame that is ready, and ToBitmap converts the newest one through the shared
 * _nv12 buffer. The decoded size in _width/_height can change mid-stream and may be larger than
 * the display size, which caps the Bitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BrinoRen.Remote;

/// <summary>
/// فاك تشفير H.264 عبر Media Foundation (H264Decoder MFT).
/// الخرج NV12 يُحوّل إلى Bitmap وفق أبعاد نوع الخرج، إذ قد تختلف عن أبعاد
/// الشاشة المبلغة بسبب محاذاة الكتل 16×16.
/// </summary>
internal sealed class H264Decoder : IDisposable
{
    private readonly MediaFoundation.IMFTransform _mft;
    /// <summary>
    /// Decoded frame size. It starts at the requested size and is replaced by the frame size of
    /// whichever NV12 output type SelectNv12Output picks, so it can exceed the display size.
    /// </summary>
    private int _width;
    private int _height;
    /// <summary>
    /// Size the caller asked for. It caps every produced Bitmap and is what Width and Height
    /// report.
    /// </summary>
    private readonly int _displayWidth;
    private readonly int _displayHeight;
    /// <summary>
    /// Running sample timestamp. It advances by one FrameDuration for each submitted chunk, whether
    /// or not the decoder accepts it.
    /// </summary>
    private long _time;

    public H264Decoder(int width, int height)
    {
        // The runtime reference is taken before any Media Foundation call; every exit after this
        // point must give it back, either through the catch below or through Dispose.
        if (!MediaFoundationRuntime.Acquire())
        {
            throw new InvalidOperationException(Translate.Get("WebPlayer_MfUnavailable"));
        }
        _displayWidth = width;
        _displayHeight = height;
        _width = width;
        _height = height;
        try
        {
        _mft = MediaFoundation.CreateMft(MediaFoundation.CLSID_CMSH264DecoderMFT);

        if (_mft.GetAttributes(out MediaFoundation.IMFAttributes? attrs) >= 0 && attrs is not null)
        {
            Guid lowLatency = MediaFoundation.CODECAPI_AVLowLatencyMode;
            attrs.SetUINT32(ref lowLatency, 1);
            Marshal.ReleaseComObject(attrs);
        }

        // The input type uses the display size and a fixed 25 fps, built by the same helper the
        // encoder uses.
        MediaFoundation.IMFMediaType inType = H264Encoder.CreateMediaType(
            MediaFoundation.MFVideoFormat_H264, width, height, 25);
        MediaFoundation.Check(_mft.SetInputType(0, inType, 0), Translate.Get("WebPlayer_MftDecoder"));
        SelectNv12Output();

        // Streaming is begun before the start-of-stream notice; Dispose sends the matching end
        // messages in reverse order.
        _mft.ProcessMessage(MediaFoundation.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, IntPtr.Zero);
        _mft.ProcessMessage(MediaFoundation.MFT_MESSAGE_NOTIFY_START_OF_STREAM, IntPtr.Zero);
        }
        catch
        {
            // Returns the reference taken above so a failed construction does not keep Media
            // Foundation started.
            MediaFoundationRuntime.Release();
            throw;
        }
    }

    /// <summary>
    /// Walks the decoder's offered output types from index 0 and sets the first NV12 one. This also
    /// runs again whenever DrainOutput reports a format change, so _width and _height track the
    /// current stream.
    /// </summary>
    private void SelectNv12Output()
    {
        for (int i = 0; ; i++)
        {
            // A failed lookup ends the enumeration; if no NV12 type was offered, an NV12 type is
            // built from the current _width and _height instead.
            if (_mft.GetOutputAvailableType(0, i, out MediaFoundation.IMFMediaType mt) < 0)
            {
                // لا حاجة لعرض داخلي زوجي — المحوّل يعالج أي أبعاد فردية.
                MediaFoundation.IMFMediaType fallback = H264Encoder.CreateMediaType(
                    MediaFoundation.MFVideoFormat_NV12, _width, _height, 25);
                MediaFoundation.Check(_mft.SetOutputType(0, fallback, 0), Translate.Get("WebPlayer_MftDecoder"));
                return;
            }
            Guid subtype = MediaFoundation.MF_MT_SUBTYPE;
            mt.GetGUID(ref subtype, out Guid value);
            if (value == MediaFoundation.MFVideoFormat_NV12)
            {
                MediaFoundation.Check(_mft.SetOutputType(0, mt, 0), Translate.Get("WebPlayer_MftDecoder"));
                Guid frameSize = MediaFoundation.MF_MT_FRAME_SIZE;
                // The frame size packs width in the high 32 bits and height in the low 32, for
                // example 1920 and 1088 unpack to _width 1920, _height 1088; if the attribute is
                // missing the old size is kept.
                if (mt.GetUINT64(ref frameSize, out ulong packed) >= 0)
                {
                    _width = (int)(packed >> 32);
                    _height = (int)(packed & 0xFFFFFFFF);
                }
                Marshal.ReleaseComObject(mt);
                return;
            }
            // Non-NV12 types are released before moving to the next index so each enumerated COM
            // object is freed.
            Marshal.ReleaseComObject(mt);
        }
    }

    /// <summary>
    /// Returns the newest Bitmap the decoder produced for this input, or null when the input was
    /// rejected or the decoder is still buffering. The caller owns and must dispose the result.
    /// </summary>
    public Bitmap? Decode(byte[] annexB)
    {
        MediaFoundation.IMFSample input = H264Encoder.CreateSample(annexB, annexB.Length);
        input.SetSampleTime(_time);
        input.SetSampleDuration(H264Encoder.FrameDuration);
        _time += H264Encoder.FrameDuration;
        int hr = _mft.ProcessInput(0, input, 0);
        Marshal.ReleaseComObject(input);
        if (hr < 0)
        {
            return null;
        }
        return DrainOutput();
    }

    /// <summary>
    /// Repeatedly asks for output until the decoder needs more input or fails. Each success
    /// replaces and disposes the previous Bitmap, so only the last frame of the batch survives.
    /// </summary>
    private Bitmap? DrainOutput()
    {
        Bitmap? latest = null;
        while (true)
        {
            MediaFoundation.MFT_OUTPUT_DATA_BUFFER[] output = new MediaFoundation.MFT_OUTPUT_DATA_BUFFER[1];
            MediaFoundation.Check(MediaFoundation.MFCreateSample(out MediaFoundation.IMFSample sample),
                Translate.Get("WebPlayer_MftOutputSample"));
            // Output buffer sized for one full NV12 frame at the current decoded size; Math.Max
            // keeps the allocation at least one byte when the size is zero.
            MediaFoundation.Check(
                MediaFoundation.MFCreateMemoryBuffer(
                    Math.Max(Nv12.FrameSize(_width, _height), 1), out MediaFoundation.IMFMediaBuffer buf),
                Translate.Get("WebPlayer_MftOutputSample"));
            sample.AddBuffer(buf);

            output[0].pSample = sample;
            int hr = _mft.ProcessOutput(0, 1, ref output[0], out _);
            // Normal end of a drain: the unused sample and buffer are released and whatever frame
            // was decoded so far is returned.
            if (hr == MediaFoundation.MF_E_TRANSFORM_NEED_MORE_INPUT)
            {
                Marshal.ReleaseComObject(buf);
                Marshal.ReleaseComObject(sample);
                break;
            }
            // The decoder changed its output format, so the new NV12 type and frame size are
            // picked up and the next iteration allocates a buffer of the new size.
            if (hr == unchecked((int)0xC00D6D61)) // STREAM_CHANGE — أعد التهيئة لنوع الخرج الجديد
            {
                Marshal.ReleaseComObject(buf);
                Marshal.ReleaseComObject(sample);
                SelectNv12Output();
                continue;
            }
            if (hr >= 0)
            {
                latest?.Dispose();
                latest = ToBitmap(output[0].pSample!);
            }
            Marshal.ReleaseComObject(buf);
            if (output[0].pSample is not null)
            {
                Marshal.ReleaseComObject(output[0].pSample);
            }
            // Any other failure stops draining but still returns a frame decoded earlier in this
            // call.
            if (hr < 0) break;
        }
        return latest;
    }

    /// <summary>
    /// Copies the decoded NV12 bytes into _nv12 and converts them to a 24-bit Bitmap cropped to the
    /// display size. The source rows are read with a stride equal to _width.
    /// </summary>
    private unsafe Bitmap? ToBitmap(MediaFoundation.IMFSample sample)
    {
        sample.ConvertToContiguousBuffer(out MediaFoundation.IMFMediaBuffer buf);
        buf.Lock(out nint data, out _, out int len);
        try
        {
            // المخزن مؤقت يُعاد استخدامه عوضاً عن تخصيص إطار جديد لكل صورة.
            int needed = Nv12.FrameSize(_width, _height);
            if (_nv12.Length < needed)
            {
                _nv12 = new byte[needed];
            }
            // Copies no more than one frame's worth, even if the buffer reports a longer length.
            Marshal.Copy(data, _nv12, 0, Math.Min(len, needed));
            // Crops away padding rows, for example decoded 1920×1088 with display 1920×1080 gives
            // a 1920×1080 Bitmap.
            int w = Math.Min(_displayWidth, _width);
            int h = Math.Min(_displayHeight, _height);
            Bitmap bmp = new(w, h, PixelFormat.Format24bppRgb);
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h),
                ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                Nv12.FromNv12ToBgra(_nv12, _width, _height, w, h, (byte*)bd.Scan0, bd.Stride);
            }
            finally
            {
                bmp.UnlockBits(bd);
            }
            return bmp;
        }
        finally
        {
            buf.Unlock();
            Marshal.ReleaseComObject(buf);
        }
    }

    /// <summary>
    /// Starts empty and only grows to fit the largest decoded frame seen; it is never shrunk.
    /// </summary>
    private byte[] _nv12 = [];

    /// <summary>
    /// Reports the display size, not the possibly larger decoded size.
    /// </summary>
    public int Width => _displayWidth;
    public int Height => _displayHeight;

    /// <summary>
    /// Sends end-of-stream and end-streaming, releases the transform, then drops this instance's
    /// runtime reference.
    /// </summary>
    public void Dispose()
    {
        _mft.ProcessMessage(MediaFoundation.MFT_MESSAGE_NOTIFY_END_OF_STREAM, IntPtr.Zero);
        _mft.ProcessMessage(MediaFoundation.MFT_MESSAGE_NOTIFY_END_STREAMING, IntPtr.Zero);
        Marshal.ReleaseComObject(_mft);
        MediaFoundationRuntime.Release();
    }
}
