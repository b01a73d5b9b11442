// Stand-in for the Vortice.Direct3D11 / Vortice.DXGI / Vortice.Direct3D members DesktopDuplicator
// calls: those packages are served only for net8+. D3D11CreateDevice goes to d3d11.dll (on Linux the
// stand-in library, which reports failure); no native object is ever wrapped, so desktop duplication
// is unavailable and capture takes its GDI fallback. ResultCode exists only in Vortice.DXGI and
// MapFlags only in Vortice.Direct3D11, so DesktopDuplicator's unqualified names resolve to one each.
using System;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace Vortice
{
    public struct RawRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}

namespace Vortice.Direct3D
{
    public enum DriverType
    {
        Unknown = 0,
        Hardware = 1,
    }

    public enum FeatureLevel
    {
        Level_11_0 = 0xB000,
    }
}

namespace Vortice.DXGI
{
    public enum Format
    {
        Unknown = 0,
        B8G8R8A8_UNorm = 87,
    }

    public struct SampleDescription
    {
        public SampleDescription(uint count, uint quality)
        {
            Count = count;
            Quality = quality;
        }

        public uint Count;
        public uint Quality;
    }

    public static class ResultCode
    {
        public static readonly Result WaitTimeout = new(unchecked((int)0x887A0027));
        public static readonly Result AccessLost = new(unchecked((int)0x887A0026));
    }

    public struct OutputDescription
    {
        public RawRect DesktopCoordinates;
    }

    public struct OutduplFrameInfo
    {
        public long LastPresentTime;
        public uint AccumulatedFrames;
    }

    public class IDXGIObject : ComObject
    {
    }

    public class IDXGIDevice : IDXGIObject
    {
        /// <summary>
        /// Throws instead of returning a failure Result, as do the other members here. In Vortice
        /// these call the native object.
        /// </summary>
        public Result GetAdapter(out IDXGIAdapter adapter) => throw new SharpGenException(Result.NotImplemented);
    }

    public class IDXGIAdapter : IDXGIObject
    {
        public Result EnumOutputs(uint output, out IDXGIOutput outputOut) => throw new SharpGenException(Result.NotImplemented);
    }

    public class IDXGIOutput : IDXGIObject
    {
        public OutputDescription Description => throw new SharpGenException(Result.NotImplemented);
    }

    public class IDXGIOutput1 : IDXGIOutput
    {
        public IDXGIOutputDuplication DuplicateOutput(ComObject device) => throw new SharpGenException(Result.NotImplemented);
    }

    public class IDXGIResource : IDXGIObject
    {
    }

    public class IDXGIOutputDuplication : IDXGIObject
    {
        public Result AcquireNextFrame(uint timeoutInMilliseconds, out OutduplFrameInfo frameInfo, out IDXGIResource desktopResource) =>
            throw new SharpGenException(Result.NotImplemented);

        public void ReleaseFrame() => throw new SharpGenException(Result.NotImplemented);
    }
}

namespace Vortice.Direct3D11
{
    [Flags]
    public enum DeviceCreationFlags
    {
        None = 0,
        BgraSupport = 0x20,
    }

    public enum ResourceUsage
    {
        Default = 0,
        Staging = 3,
    }

    [Flags]
    public enum BindFlags
    {
        None = 0,
    }

    [Flags]
    public enum CpuAccessFlags
    {
        None = 0,
        Read = 0x20000,
    }

    [Flags]
    public enum ResourceOptionFlags
    {
        None = 0,
    }

    public enum MapMode
    {
        Read = 1,
    }

    [Flags]
    public enum MapFlags
    {
        None = 0,
    }

    public struct Texture2DDescription
    {
        public uint Width;
        public uint Height;
        public uint MipLevels;
        public uint ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CPUAccessFlags;
        public ResourceOptionFlags MiscFlags;
    }

    public struct MappedSubresource
    {
        public nint DataPointer;
        public uint RowPitch;
        public uint DepthPitch;
    }

    public class ID3D11Resource : ComObject
    {
    }

    public class ID3D11Texture2D : ID3D11Resource
    {
        public Texture2DDescription Description => throw new SharpGenException(Result.NotImplemented);
    }

    public class ID3D11Device : ComObject
    {
        public ID3D11Texture2D CreateTexture2D(Texture2DDescription description) => throw new SharpGenException(Result.NotImplemented);
    }

    public class ID3D11DeviceContext : ComObject
    {
        public void CopyResource(ID3D11Resource destination, ID3D11Resource source) => throw new SharpGenException(Result.NotImplemented);

        public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags) =>
            throw new SharpGenException(Result.NotImplemented);

        public void Unmap(ID3D11Resource resource, uint subresource) => throw new SharpGenException(Result.NotImplemented);
    }

    public static class D3D11
    {
        private const uint SdkVersion = 7;

        /// <summary>
        /// Calls d3d11.dll's D3D11CreateDevice. This stand-in cannot wrap the native device, so a
        /// device that was created is released again and the call reports E_NOTIMPL.
        /// </summary>
        public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[]? featureLevels, out ID3D11Device device, out ID3D11DeviceContext immediateContext)
        {
            device = null!;
            immediateContext = null!;
            // The adapter and feature levels are ignored: the default adapter and the runtime's
            // default levels are always used, whereas Vortice passes both on.
            int hr = NativeCreateDevice(0, (int)driverType, 0, (uint)flags, null, 0, SdkVersion,
                out nint nativeDevice, out _, out nint nativeContext);
            if (hr < 0)
            {
                return new Result(hr);
            }

            if (nativeContext != 0) Marshal.Release(nativeContext);
            if (nativeDevice != 0) Marshal.Release(nativeDevice);
            // Even after native success this returns E_NOTIMPL with null outputs, while Vortice
            // returns success with a wrapped device and context.
            return Result.NotImplemented;
        }

        [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice", ExactSpelling = true)]
        private static extern int NativeCreateDevice(nint adapter, int driverType, nint software, uint flags,
            int[]? featureLevels, uint featureLevelCount, uint sdkVersion, out nint device, out int featureLevel, out nint immediateContext);
    }
}
