using System;
using System.Drawing;
using System.Drawing.Imaging;
using Localization;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace BrinoRen.Remote;

// Captures the desktop output, writing every frame directly into one
// (width × height) 24bpp bitmap owned by the caller — no per-frame bitmap
// allocation. CPU readback goes through a staging texture. When the duplication
// is lost or fails, it is dropped and re-created on the next capture.
internal sealed class DesktopDuplicator : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly IDXGIOutput1 _output;
    private readonly ID3D11Texture2D _staging;
    private readonly int _width;
    private readonly int _height;
    private IDXGIOutputDuplication? _duplication;
    private bool _haveFrame;

    public int Width => _width;
    public int Height => _height;

    /// <summary>
    /// Takes ownership of device, context and output; Dispose releases all three.
    /// </summary>
    private DesktopDuplicator(ID3D11Device device, ID3D11DeviceContext context,
        IDXGIOutput1 output, IDXGIOutputDuplication duplication, int width, int height)
    {
        _device = device;
        _context = context;
        _output = output;
        _duplication = duplication;
        _width = width;
        _height = height;

        // CPU-readable staging copy of the desktop texture (BGRA).
        _staging = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = ResourceOptionFlags.None
        });
    }

    /// <summary>
    /// Duplicates the adapter output whose desktop rectangle is <paramref name="screenBounds"/>.
    /// Null when Direct3D 11 or desktop duplication is unavailable (the caller then captures with
    /// GDI) or no output covers exactly that rectangle.
    /// </summary>
    public static DesktopDuplicator? TryCreate(Rectangle screenBounds)
    {
        ID3D11Device? device = null;
        ID3D11DeviceContext? context = null;
        IDXGIOutput1? output = null;
        IDXGIOutputDuplication? duplication = null;
        try
        {
            if (D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, null,
                    out device, out context).Failure)
            {
                return null;
            }

            using (var dxgiDevice = device.QueryInterface<IDXGIDevice>())
            {
                dxgiDevice.GetAdapter(out var adapter).CheckError();
                using (adapter)
                {
                    // Outputs are numbered from 0 until EnumOutputs reports none left.
                    for (uint index = 0; output is null && adapter.EnumOutputs(index, out var candidate).Success; index++)
                    {
                        using (candidate)
                        {
                            var area = candidate.Description.DesktopCoordinates;
                            if (Rectangle.FromLTRB(area.Left, area.Top, area.Right, area.Bottom) == screenBounds)
                            {
                                output = candidate.QueryInterface<IDXGIOutput1>();
                            }
                        }
                    }
                }
            }

            if (output is null)
            {
                context.Dispose();
                device.Dispose();
                return null;
            }

            duplication = output.DuplicateOutput(device);
            return new DesktopDuplicator(device, context, output, duplication, screenBounds.Width, screenBounds.Height);
        }
        catch (SharpGenException)
        {
            // Each object is released once; whatever was created before the failure goes here.
            duplication?.Dispose();
            output?.Dispose();
            context?.Dispose();
            device?.Dispose();
            return null;
        }
    }

    // Writes the latest desktop into `target` (the caller's reusable
    // bitmap). Returns true if a new frame was copied, false if no change
    // happened within timeoutMs (target keeps its previous content).
    public bool CaptureFrame(Bitmap target, int timeoutMs = 15)
    {
        // A dropped duplication is rebuilt here. If that fails, the call returns false without
        // throwing and leaves target untouched.
        if (_duplication is null && !TryRecreate())
        {
            return false;
        }

        IDXGIResource? resource = null;
        // Tracks whether a frame is held, so ReleaseFrame runs only after a successful acquire.
        var frameAcquired = false;
        try
        {
            var result = _duplication!.AcquireNextFrame((uint)timeoutMs, out var _, out resource);
            if (result == ResultCode.WaitTimeout)
            {
                return false;
            }

            if (result == ResultCode.AccessLost)
            {
                DisposeDuplication();
                return false; // re-created on the next call
            }

            // Any other failure code throws and is handled by the SharpGenException catch below.
            result.CheckError();
            frameAcquired = true;

            using var desktop = resource.QueryInterface<ID3D11Texture2D>();
            // CopyResource needs matching size and format and copies nothing otherwise. After a mode
            // change the output no longer has the size _staging was created with: the duplication
            // is dropped, so the caller captures with GDI until it makes one for the new size.
            var described = desktop.Description;
            if (described.Width != _width || described.Height != _height)
            {
                DisposeDuplication();
                return false;
            }
            _context.CopyResource(_staging, desktop);

            var mapped = _context.Map(_staging, 0, MapMode.Read, MapFlags.None);
            try
            {
                // RowPitch can exceed width × 4 because of row padding, so rows are addressed by
                // pitch.
                WriteFrame(mapped.DataPointer, (int)mapped.RowPitch, target);
            }
            finally
            {
                _context.Unmap(_staging, 0);
            }

            _haveFrame = true;
            return true;
        }
        catch (SharpGenException ex)
        {
            // Resolution/mode change, secure desktops, or transient GPU faults —
            // recover by re-creating the duplicator rather than failing.
            CrashLog.Write(Strings.GpuCaptureReinit(), ex);
            DisposeDuplication();
            return false;
        }
        finally
        {
            if (frameAcquired)
            {
                // The frame must be released before the next AcquireNextFrame. Errors are
                // swallowed so they don't replace the result or exception already in flight.
                try { _duplication?.ReleaseFrame(); } catch (SharpGenException) { }
            }
            resource?.Dispose();
        }
    }

    public bool HasFrame => _haveFrame;
    public bool IsAlive => _duplication is not null;

    private bool TryRecreate()
    {
        try
        {
            _duplication = _output.DuplicateOutput(_device);
            return true;
        }
        catch (SharpGenException)
        {
            return false;
        }
    }

    private void DisposeDuplication()
    {
        try { _duplication?.Dispose(); } catch (SharpGenException) { }
        // Null makes the next CaptureFrame try TryRecreate.
        _duplication = null;
    }

    // Row-by-row BGRA sysmem → 24bpp BGR strided copy straight into the bitmap.
    private static unsafe void WriteFrame(nint src, int srcPitch, Bitmap target)
    {
        var data = target.LockBits(new Rectangle(0, 0, target.Width, target.Height),
            ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        try
        {
            var w = target.Width;
            var h = target.Height;
            for (var y = 0; y < h; y++)
            {
                // Offsets are computed in long so row × pitch cannot overflow int.
                var s = (byte*)(src + (nint)((long)y * srcPitch));
                // 24bpp rows are padded to a multiple of 4 bytes. A 1366-wide row needs 4098
                // bytes, so its Stride is 4100.
                var d = (byte*)(data.Scan0 + (nint)((long)y * data.Stride));
                for (var x = 0; x < w; x++)
                {
                    d[0] = s[0]; // B
                    d[1] = s[1]; // G
                    d[2] = s[2]; // R
                    d += 3;
                    // Source pixels are 4 bytes (BGRA) and destination pixels 3 bytes; alpha is
                    // dropped.
                    s += 4;
                }
            }
        }
        finally
        {
            target.UnlockBits(data);
        }
    }

    public void Dispose()
    {
        // Released in reverse order of dependency: duplication and staging first, then output,
        // context and device.
        DisposeDuplication();
        // Defensive catches on every teardown call, so one failure does not
        // abort the rest below.
        try { _staging.Dispose(); } catch (SharpGenException) { }
        try { _output.Dispose(); } catch (SharpGenException) { }
        try { _context.Dispose(); } catch (SharpGenException) { }
        try { _device.Dispose(); } catch (SharpGenException) { }
    }
}
