/*
 * Encodes 24-bit screen Bitmaps into H.264 Baseline byte chunks through a Media Foundation encoder
 * transform. The constructor rounds the size down to even and takes a runtime reference. It then
 * sets low latency, puts the bitrate and profile on the output type, sets an NV12 input type and
 * starts streaming. Encode converts the Bitmap into the reusable _nv12 buffer and submits it with
 * a timestamp. DrainOutput then appends every sample the encoder releases into one byte array.
 * CreateMediaType and CreateSample are also used by H264Decoder, so changes to them affect both
 * directions.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace BrinoRen.Remote;

/// <summary>
/// مشفّر H.264 عبر Microsoft Media Foundation (H264Encoder MFT).
/// المدخل NV12 ويُبنى من Bitmap الشاشة بتحويل RGB→YUV يدوي.
/// </summary>
internal sealed class H264Encoder : IDisposable
{
    /// <summary>
    /// Sample duration in Media Foundation's 100-nanosecond units: 400000 × 100 ns = 40 ms, i.e. 25
    /// frames per second. The decoder uses the same value for its timestamps.
    /// </summary>
    internal const long FrameDuration = 400000;

    private readonly MediaFoundation.IMFTransform _mft;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// One NV12 frame at the even-rounded size, allocated once and overwritten by every Encode
    /// call.
    /// </summary>
    private readonly byte[] _nv12;
    private long _time;
    /// <summary>
    /// Set only after streaming has begun; Dispose sends the end-of-stream messages only when it is
    /// true.
    /// </summary>
    private bool _started;

    public H264Encoder(int width, int height, int bitrate, int fps = 25)
    {
        if (!MediaFoundationRuntime.Acquire())
        {
            throw new InvalidOperationException(Translate.Get("WebPlayer_MfUnavailable"));
        }
        // Clearing bit 0 rounds each dimension down to even, for example 1367×769 becomes
        // 1366×768; the right column or bottom row of an odd-sized source is dropped.
        _width = width & ~1;
        _height = height & ~1;
        width = _width;
        height = _height;
        // For 1366×768 this is 1366×768 + 683×384×2 = 1,573,632 bytes.
        _nv12 = new byte[Nv12.FrameSize(_width, _height)];
        try
        {
        _mft = MediaFoundation.CreateMft(MediaFoundation.CLSID_CMSH264EncoderMFT);

        // تأخير منخفض: يمنع MFT من تجميع إطارات للاستدلال بين الإطارات،
        // وبدونه يظهر الإطار الأول بتأخير يعادل الـ lookahead.
        if (_mft.GetAttributes(out MediaFoundation.IMFAttributes? attrs) >= 0 && attrs is not null)
        {
            Guid lowLatency = MediaFoundation.CODECAPI_AVLowLatencyMode;
            attrs.SetUINT32(ref lowLatency, 1);
            Marshal.ReleaseComObject(attrs);
        }

        // خرج: H.264 Baseline.
        MediaFoundation.IMFMediaType outType = CreateMediaType(
            MediaFoundation.MFVideoFormat_H264, width, height, fps);
        // Average bitrate in bits per second goes on the output type together with the Baseline
        // profile.
        Guid avgBitrate = MediaFoundation.MF_MT_AVG_BITRATE;
        outType.SetUINT32(ref avgBitrate, (uint)bitrate);
        Guid profile = MediaFoundation.MF_MT_MPEG2_PROFILE;
        outType.SetUINT32(ref profile, MediaFoundation.eAVEncH264VProfile_Base);
        // The output type is configured before the input type; the NV12 input then uses the same
        // even size and frame rate.
        MediaFoundation.Check(_mft.SetOutputType(0, outType, 0), Translate.Get("WebPlayer_MftInit"));

        MediaFoundation.IMFMediaType inType = CreateMediaType(
            MediaFoundation.MFVideoFormat_NV12, width, height, fps);
        MediaFoundation.Check(_mft.SetInputType(0, inType, 0), Translate.Get("WebPlayer_MftInit"));

        // Streaming begins before the start-of-stream notice, mirrored in reverse by Dispose.
        _mft.ProcessMessage(MediaFoundation.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, IntPtr.Zero);
        _mft.ProcessMessage(MediaFoundation.MFT_MESSAGE_NOTIFY_START_OF_STREAM, IntPtr.Zero);
        _started = true;
        }
        catch
        {
            // Returns the reference taken above so a failed construction leaves the runtime count
            // balanced.
            MediaFoundationRuntime.Release();
            throw;
        }
    }

    public void SetBitrate(int bps)
    {
    }

    public int Width => _width;
    public int Height => _height;

    /// <summary>
    /// Returns the encoded bytes for this frame, possibly empty while the encoder is still
    /// buffering or when input is rejected. The bitmap must be at least Width×Height, since that
    /// rectangle is locked as 24-bit RGB.
    /// </summary>
    public unsafe byte[] Encode(Bitmap bmp, bool forceKeyFrame = false)
    {
        // forceKeyFrame لا تستعمل هنا.
        BitmapData lockedBmp = bmp.LockBits(
                new Rectangle(0, 0, _width, _height),
                ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            Nv12.FromBgraToNv12(
                (byte*)lockedBmp.Scan0, lockedBmp.Stride, _width, _height, _nv12);
        }
        finally
        {
            bmp.UnlockBits(lockedBmp);
        }

        // The sample copies _nv12, so the buffer can be reused on the next call.
        MediaFoundation.IMFSample input = CreateSample(_nv12, _nv12.Length);
        input.SetSampleTime(_time);
        input.SetSampleDuration(FrameDuration);
        // Timestamps advance by FrameDuration per call, independent of the fps given to the
        // constructor.
        _time += FrameDuration;

        int hr = _mft.ProcessInput(0, input, 0);
        Marshal.ReleaseComObject(input);
        // A rejected input yields an empty array rather than an exception.
        if (hr < 0)
        {
            return System.Array.Empty<byte>();
        }

        using MemoryStream annexB = new();
        DrainOutput(annexB);
        return annexB.ToArray();
    }

    /// <summary>
    /// Pulls output samples until the encoder needs more input or fails, writing each successful
    /// one to the stream in order.
    /// </summary>
    private void DrainOutput(MemoryStream annexB)
    {
        while (true)
        {
            MediaFoundation.MFT_OUTPUT_DATA_BUFFER[] output = new MediaFoundation.MFT_OUTPUT_DATA_BUFFER[1];
            MediaFoundation.Check(
                MediaFoundation.MFCreateSample(out MediaFoundation.IMFSample sample),
                Translate.Get("WebPlayer_MftOutputSample"));

            // Output buffer of two bytes per pixel, for example 1366×768 gives 2,098,176 bytes per
            // attempt.
            MediaFoundation.Check(
                MediaFoundation.MFCreateMemoryBuffer(_width * _height * 2, out MediaFoundation.IMFMediaBuffer buf),
                Translate.Get("WebPlayer_MftOutputSample"));
            sample.AddBuffer(buf);

            output[0].pSample = sample;
            int hr = _mft.ProcessOutput(0, 1, ref output[0], out _);
            // Normal end of a drain: the unused sample and buffer are released.
            if (hr == MediaFoundation.MF_E_TRANSFORM_NEED_MORE_INPUT)
            {
                Marshal.ReleaseComObject(buf);
                Marshal.ReleaseComObject(sample);
                return;
            }
            if (hr >= 0)
            {
                WriteSampleAnnexB(output[0].pSample, annexB);
            }
            Marshal.ReleaseComObject(buf);
            if (output[0].pSample is not null)
            {
                Marshal.ReleaseComObject(output[0].pSample);
            }
            // Any other failure ends the drain and keeps the bytes already written.
            if (hr < 0) return;
        }
    }

    /// <summary>
    /// Flattens the sample into one contiguous buffer and appends its valid bytes to the stream.
    /// </summary>
    private static void WriteSampleAnnexB(MediaFoundation.IMFSample sample, MemoryStream annexB)
    {
        sample.ConvertToContiguousBuffer(out MediaFoundation.IMFMediaBuffer buf);
        // Only len, the buffer's current data length, is copied, not its capacity maxLen.
        buf.Lock(out nint data, out int maxLen, out int len);
        byte[] bytes = new byte[len];
        Marshal.Copy(data, bytes, 0, len);
        buf.Unlock();
        Marshal.ReleaseComObject(buf);
        annexB.Write(bytes);
    }

    /// <summary>
    /// Builds an uncompressed or compressed video media type: subtype, packed frame size, frame
    /// rate fps/1, square pixels and progressive scan. The caller receives the COM object.
    /// </summary>
    internal static MediaFoundation.IMFMediaType CreateMediaType(Guid subtype,
        int width, int height, int fps)
    {
        MediaFoundation.Check(MediaFoundation.MFCreateMediaType(out MediaFoundation.IMFMediaType mt),
            Translate.Get("WebPlayer_MftMediaType"));
        Guid majorType = MediaFoundation.MF_MT_MAJOR_TYPE;
        Guid video = MediaFoundation.MFMediaType_Video;
        mt.SetGUID(ref majorType, ref video);
        Guid formatSubtype = MediaFoundation.MF_MT_SUBTYPE;
        mt.SetGUID(ref formatSubtype, ref subtype);
        Guid frameSize = MediaFoundation.MF_MT_FRAME_SIZE;
        mt.SetUINT64(ref frameSize, MediaFoundation.Pack(width, height));
        Guid frameRate = MediaFoundation.MF_MT_FRAME_RATE;
        mt.SetUINT64(ref frameRate, MediaFoundation.Pack(fps, 1));
        Guid par = MediaFoundation.MF_MT_PIXEL_ASPECT_RATIO;
        mt.SetUINT64(ref par, MediaFoundation.Pack(1, 1));
        Guid interlace = MediaFoundation.MF_MT_INTERLACE_MODE;
        mt.SetUINT32(ref interlace, MediaFoundation.MFVideoInterlace_Progressive);
        return mt;
    }

    /// <summary>
    /// Wraps a copy of the first length bytes of data in a new sample with a single memory buffer.
    /// </summary>
    internal static MediaFoundation.IMFSample CreateSample(byte[] data, int length)
    {
        MediaFoundation.Check(MediaFoundation.MFCreateSample(out MediaFoundation.IMFSample sample),
            Translate.Get("WebPlayer_MftInputSample"));
        MediaFoundation.Check(MediaFoundation.MFCreateMemoryBuffer(length, out MediaFoundation.IMFMediaBuffer buf),
            Translate.Get("WebPlayer_MftInputSample"));
        buf.Lock(out nint ptr, out _, out _);
        Marshal.Copy(data, 0, ptr, length);
        buf.Unlock();
        // The current length marks how many bytes the transform may read from the buffer.
        buf.SetCurrentLength(length);
        sample.AddBuffer(buf);
        // The sample holds its own reference to the buffer, so the local one is released here.
        Marshal.ReleaseComObject(buf);
        return sample;
    }

    /// <summary>
    /// The end messages are sent only if streaming started; the transform and the runtime reference
    /// are released in every case.
    /// </summary>
    public void Dispose()
    {
        if (_started)
        {
            _mft.ProcessMessage(MediaFoundation.MFT_MESSAGE_NOTIFY_END_OF_STREAM, IntPtr.Zero);
            _mft.ProcessMessage(MediaFoundation.MFT_MESSAGE_NOTIFY_END_STREAMING, IntPtr.Zero);
        }
        Marshal.ReleaseComObject(_mft);
        MediaFoundationRuntime.Release();
    }
}
