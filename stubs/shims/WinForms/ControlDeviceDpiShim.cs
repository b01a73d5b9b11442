global using static ControlDeviceDpiScope;
using System.Runtime.InteropServices;

// Stand-in for Control.DeviceDpi (.NET Framework 4.7+), which Mono's WinForms lacks; the custom
// controls and forms scale their layout by it. Mono has one DPI for the whole screen, so every
// control reports the screen's (96 where it cannot be read). The extension serves control.DeviceDpi;
// the global using static serves a bare DeviceDpi inside a control's own code, which extension
// members cannot.
internal static class ControlDeviceDpiShim
{
    extension(Control control)
    {
        public int DeviceDpi => ControlDeviceDpiScope.DeviceDpi;
    }
}

internal static class ControlDeviceDpiScope
{
    private static readonly Lazy<int> ScreenDpi = new(ReadScreenDpi);

    public static int DeviceDpi => ScreenDpi.Value;

    private static int ReadScreenDpi()
    {
        try
        {
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            return graphics.DpiX > 0 ? (int)Math.Round(graphics.DpiX) : 96;
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException)
        {
            return 96;
        }
    }
}
